using System;
using System.Collections.Generic;
using System.IO;
using SyvaNex.Unity;
using UnityEngine;

namespace SyvaNex.Tests
{
    /// <summary>
    /// Plays the host on the Unity stand-in: a fresh scene with a UI root, FUniMain and the depth
    /// layers, and the framework's static state emptied.
    /// </summary>
    public abstract class UnityTestBase
    {
        protected readonly string Dir = TestUtil.NewDir();
        protected readonly FUniMain Main;
        protected readonly CanvasGroup RootGroup;
        protected readonly List<string> ViewEvents = new List<string>();

        protected UnityTestBase(bool isDev = true)
        {
            Host.Clear();
            GlobalEvent.Remove();
            ModuleMng.Modules.Clear();
            SetTimeout.Clear();
            Asset.CacheDic.Clear();
            Asset.LoaderDic.Clear();
            Asset.RawMap.Clear();
            Asset.UncompressMap.Clear();
            ViewHistory.Clear();
            BaseMainWindow.LoadingMask = null;
            BaseMainWindow.CloseAllOtherMainViewExcludes.Clear();
            Time.timeScale = 1;
            Runtime.Add(GetType().Assembly);

            Application.streamingAssetsPath = Path.Combine(Dir, "StreamingAssets");
            Application.persistentDataPath = Path.Combine(Dir, "Persistent");
            var root = new GameObject("UIRoot");
            RootGroup = root.AddComponent<CanvasGroup>();
            Main = new GameObject("Main").AddComponent<FUniMain>();
            Main.IsDev = isDev;
            Main.UIRoot = root.AddComponent<Canvas>();
            ViewDepthGroup.GeneralDepthLayers(root.transform, 5);

            foreach (BaseView.EEvent e in Enum.GetValues(typeof(BaseView.EEvent)))
            {
                var name = e;
                GlobalEvent.Add(e, args => ViewEvents.Add($"{name} {((FUIEventParamsDef)args).View.GetType().Name}"));
            }
        }

        protected static void Frames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++) Host.Frame(deltaTime);
        }

        /// <summary>
        /// Runs frames until the condition holds, with a little real time a frame for work on
        /// other threads; false after five seconds.
        /// </summary>
        protected static bool FramesUntil(Func<bool> condition, float deltaTime = 0.05f) =>
            TestUtil.WaitUntil(condition, () => Host.Frame(deltaTime));

        /// <summary>
        /// A layout object as Resources or a bundle would hold it: a CanvasGroup root with named
        /// children, each holding a Text.
        /// </summary>
        protected static GameObject Layout(string name, params string[] children)
        {
            var go = new GameObject(name);
            go.AddComponent<CanvasGroup>();
            foreach (var child in children)
            {
                var parent = go.transform;
                foreach (var part in child.Split('/'))
                {
                    var node = parent.Find(part);
                    if (node == null)
                    {
                        node = new GameObject(part).transform;
                        node.gameObject.AddComponent<UnityEngine.UI.Text>().text = part;
                        node.SetParent(parent, false);
                    }
                    parent = node;
                }
            }
            return go;
        }
    }
}
