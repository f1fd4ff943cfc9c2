/*
 * Holds one module's controller, model and view type, creates its main window on demand and ends
 * it through OnEnd; Dispose closes the window and then disposes the controller and model.
 */
using System;
using UnityEngine;

namespace SyvaNex.Unity
{
    /// <summary>
    /// 模块的内部数据结构, 包含视图、逻辑与数据，用于保存实例化后的对象引用
    /// </summary>
    public class ModuleData
    {
        /// <summary>
        /// 模块的逻辑部分(单例)
        /// </summary>
        public BaseController Controller;
        /// <summary>
        /// 模块的视图类型
        /// </summary>
        public Type View;
        /// <summary>
        /// 模块的可视化部分(显示对象)
        /// </summary>
        public BaseView ViewShowing { get; private set; }
        /// <summary>
        /// 模块的逻辑数据(单例)
        /// </summary>
        public BaseModel Model;
        /// <summary>
        /// 模块的名称
        /// </summary>
        public Enum Name;

        /// <summary>
        /// 展示模块的窗口视图
        /// </summary>
        public T ViewShow<T>() where T : BaseMainWindow => (T)ViewShow();
        /// <summary>
        /// 展示模块的窗口视图
        /// </summary>
        public BaseMainWindow ViewShow()
        {
            // Each call makes a new GameObject; closing the module's earlier main window is left
            // to BaseMainWindow.Awake, unless that window's type is excluded there.
            if (View != null)
            {
                GameObject gobj = new GameObject(View.Name);
                // AddComponent runs the window's Awake at once, so Module is still null and
                // ViewShowing still names the previous view during Awake.
                BaseMainWindow view = (BaseMainWindow)gobj.AddComponent(View);
                view.Module = this;

                ViewShowing = view;

                return view;
            }
            else throw new Exception("not found module view type " + View);
        }

        /// <summary>
        /// 关闭模块的窗口视图
        /// </summary>
        public void ViewClose()
        {
            // Unity's bool conversion treats a destroyed view like null, so closing twice, or
            // closing after destruction, does nothing.
            if (!ViewShowing) return;

            ViewShowing.OnEnd();
            ViewShowing = null;
        }

        internal void Dispose()
        {
            if (ViewShowing) { ViewClose(); }
            Controller?.Dispose();
            Model?.Dispose();
        }
    }
}
