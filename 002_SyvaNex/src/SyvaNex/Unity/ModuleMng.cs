/*
 * A static registry keyed by module enum value. Register builds each module's controller and model
 * from their types and links them back to the ModuleData, while views appear only when ViewShow is
 * called. Unregister and ResetAllModule dispose modules, and ResetAllModule then rebuilds every
 * entry from the same types with fresh instances.
 */
using System;
using System.Collections.Generic;

namespace SyvaNex.Unity
{
    public static class ModuleMng
    {
        /// <summary>
        /// 模块管理
        /// </summary>
        public static Dictionary<Enum, ModuleData> Modules = new Dictionary<Enum, ModuleData>();

        /// <summary>
		/// 快速注册且加载模块
		/// </summary>
        public static void RegisterAndShow(Enum moduleName, Type controller, Type view, Type model)
        {
            Register(moduleName, controller, view, model);
            Modules[moduleName].ViewShow();
        }

        /// <summary>
		/// 注册模块
		/// </summary>
        public static void Register(Enum moduleName, Type controller, Type view, Type model)
        {
            // A repeated key throws before anything is created; the message names the enum's type,
            // not the value.
            if (Modules.ContainsKey(moduleName)) throw new Exception("Module" + moduleName.GetType().FullName + " already exists");

            ModuleData module = new ModuleData()
            {
                View = view,
            };

            // Controller and model are optional; a null type leaves the field null.
            if(controller != null)
            {
                module.Controller = Runtime.Instance(controller).T<BaseController>();
                module.Controller.Module = module;
            }

            if (model != null)
            {
                module.Model = Runtime.Instance(model).T<BaseModel>();
                module.Model.Module = module;
            }

            module.Name = moduleName;
            Modules.Add(moduleName, module);
        }

        /// <summary>
		/// 反注册模块
		/// </summary>
        public static void Unregister(Enum moduleName)
        {
            // An unknown name is ignored; disposing first closes any open view before the entry
            // disappears.
            if(Modules.TryGetValue(moduleName, out ModuleData data))
            {
                data.Dispose();
                Modules.Remove(moduleName);
            }
        }

        /// <summary>
		/// 获取模块
		/// </summary>
		/// 
        /// <param name="moduleName"></param>
        /// <returns></returns>
        public static ModuleData Get(Enum moduleName)
        {
            if (Modules.TryGetValue(moduleName, out ModuleData data))
                return data;
            else throw new Exception("not found module [" + moduleName + "]");
        }

        
        /// <summary>
        /// 获取模块展示的视图
        /// </summary>
        public static T GetModuleShowingView<T>(Enum moduleName) where T : BaseMainWindow => (T)Get(moduleName).ViewShowing;
        /// <summary>
        /// 获取模块数据
        /// </summary>
        public static T GetModuleModel<T>(Enum moduleName) where T : BaseModel => (T)Get(moduleName).Model;
        /// <summary>
        /// 获取模块控制器
        /// </summary>
        public static T GetModuleController<T>(Enum moduleName) where T : BaseController => (T)Get(moduleName).Controller;


        /// <summary>
        /// 重置所有模块
        /// </summary>
        public static void ResetAllModule()
        {
            // The copy is iterated because Modules is cleared and then refilled by Register inside
            // the loop, which would break enumeration of Modules itself.
            var modules = new Dictionary<Enum, ModuleData>(Modules);

            Modules.Clear();
            foreach(var itor in modules)
            {
                // Dispose closes the old view before Register replaces the entry, and GetType
                // still works on the disposed instances; the new entries show no view until
                // ViewShow is called.
                itor.Value.Dispose();

                Register(
                    itor.Key,
                    itor.Value.Controller?.GetType(),
                    itor.Value.View,
                    itor.Value.Model?.GetType()
                    );
            }
        }
    }
}
