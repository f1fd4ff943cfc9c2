/*
 * Canvas view that owns child windows. Every AddWindow overload attaches a BaseChildWindow
 * component of the requested type, sets this view as its parent and records it in ChildWindows.
 * The synchronous overloads work on a given object. The asynchronous ones show the shared loading
 * mask on the parent, load from the OtherResRoot path, and finish in OnLoadWindowComplete, which
 * clones the asset, attaches the component, calls the callback and tries to close the mask. Ending
 * this view ends each recorded child first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SyvaNex.Unity
{
    /// <summary>
    /// 管理子窗口，子窗口处于生命周期时触发
    /// </summary>
    public class BaseWindowView : BaseCanvasView
    {
        public static ViewAssetLoadingMask LoadingChildWindowMask;
        public List<BaseChildWindow> ChildWindows;

        protected override void Awake()
        {
            // Created before base.Awake, which starts this view's own asset load, so the list
            // exists for any code reached from there.
            ChildWindows = new List<BaseChildWindow>();
            base.Awake();
        }

        public T AddWindow<T>(Transform parent, GameObject child) where T : BaseChildWindow
        {
            // An object with no parent is cloned under parent. An object already in a hierarchy is
            // moved instead, or left where it is when parent is null.
            if ( child.transform.parent==null )
                child = FUniUtils.AddChild<GameObject>(child, parent);
            else if (parent!=null)
                child.transform.SetParent(parent,false);
            var c = child.AddComponent<T>();
            c.SetParentView(this);
            ChildWindows.Add(c);
            return c;
        }
        
        /// <summary>
        /// Unlike the generic overload, this one always clones the given object.
        /// </summary>
        public BaseChildWindow AddWindow(Type t, Transform parent, GameObject child)
        {
            var inst = FUniUtils.AddChild<GameObject>(child, parent);
            var c    = (BaseChildWindow)inst.AddComponent(t);
            c.SetParentView(this);
            ChildWindows.Add(c);
            return c;
        }

        public void AddWindow<T>(Transform parent, Callback<T> callback, string paths) where T : BaseChildWindow
        {
            LoadingChildWindowMask?.Show(parent);
            var v = Paths.Get(Paths.EType.OtherResRoot, paths);
            // The extra arguments go in the order parent, window type, callback, and
            // OnLoadWindowComplete reads them by index in that same order.
            Asset.Load(null, v, OnLoadWindowComplete, parent, typeof(T), callback);
        }

        public void AddWindow(Type t,Transform parent, Callback<BaseChildWindow> callback, string paths)
        {
            LoadingChildWindowMask?.Show(parent);
            var v = Paths.Get(Paths.EType.OtherResRoot, paths);
            Asset.Load(null, v, OnLoadWindowComplete, parent, t, callback);
        }
        
        private void OnLoadWindowComplete(AssetCacheData asset, object[] args)
        {
            var parent = (Transform)args[0];
            var t = (Type)args[1];
            var callback = (Delegate)args[2];
            var go = FUniUtils.AddChild<GameObject>((GameObject)asset.Loaded, parent);
            var c=(BaseChildWindow)go.AddComponent(t);
            c.SetParentView(this);
            ChildWindows.Add(c);
            // Invoking through reflection lets one handler serve both Callback<T> and
            // Callback<BaseChildWindow>.
            callback?.Method.Invoke(callback.Target,new object[]{c});
            LoadingChildWindowMask?.TryClose(parent);
        }


        public void RemoveWindow(BaseChildWindow window)
        {
            // Windows not recorded here are ignored, so they are never ended twice through this
            // path.
            if (!ChildWindows.Contains(window)) return;
            window.OnEnd();
            ChildWindows.Remove(window);
        }

        public override void OnEnd()
        {
            // Children are ended but stay in ChildWindows.
            foreach (var c in ChildWindows) 
                c.OnEnd();
            base.OnEnd();
        }
    }
}
