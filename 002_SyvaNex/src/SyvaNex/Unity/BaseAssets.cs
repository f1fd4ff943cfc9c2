/*
 * Describes what travels with an asset load request: the owning object, the caller's own
 * arguments, and the callback that receives the cached asset along with those arguments. Also
 * declares the contract for child views, which expose their root main window and accept a parent
 * canvas view.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace SyvaNex.Unity
{
    /// <summary>
    /// 用于描述被加载素材
    /// </summary>
    public struct AssetLoaderData
    {
        /// <summary>
        /// 所属obj
        /// </summary>
        public object ObjRef;
        /// <summary>
        /// 请求自定义参数
        /// </summary>
        public object[] Args;
        /// <summary>
        /// 回调函数
        /// </summary>
        public Callback<AssetCacheData, object[]> Call;
    }

    public interface IWindowChildView
    {
        BaseMainWindow RootView { get; }
        void SetParentView(BaseCanvasView view);
    }
}
