/*
 * Runs views through their whole life on the scene UnityTestBase prepares. Modules register
 * controller, window and model types; ModuleMng shows and closes windows; and views load their
 * layouts, bind UI_ fields and sit in the depth layers. Loading is asynchronous, so each test
 * advances frames until a condition holds, usually the "ViewBeginFinish" entry in ViewEvents that
 * Begun waits for. ViewTests supplies layouts as Resources under ModuleViews/Type/Type, while
 * BundleViewTests turns IsDev off and supplies them from a compressed bundle listed in
 * Asset.RawMap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyvaNex.Unity;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SyvaNex.Tests
{
    public enum EModule { First, Second }

    public class FirstWindow : BaseMainWindow
    {
        /// <summary>
        /// ParentPath "" binds the root's child named after the field without its UI_ prefix, here
        /// Title.
        /// </summary>
        [ViewBindComponent(ParentPath = "")] public Text UI_Title;
        /// <summary>
        /// Binds the children of Rows under Body, A then B, into the array, and the test expects
        /// UI_Missing to stay null.
        /// </summary>
        [ViewBindComponent(ParentPath = "Body", AbsolutePath = "Rows")] public Text[] UI_Rows;
        [ViewBindComponent(ParentPath = "Body")] public GameObject UI_Missing;
    }

    public class SecondWindow : BaseMainWindow { }

    public class Pane : BaseChildWidget
    {
        [ViewBindComponent(ParentPath = "")] public Transform UI_Label;
    }

    public class Sheet : BaseChildWindow { }

    public class BagWindow : BaseMainWindow { }

    public class InfoSheet : BaseChildWindow
    {
        [ViewBindComponent(ParentPath = "")] public Text UI_Caption;
    }

    public class FirstController : BaseController { }

    public class FirstModel : BaseModel { }

    /// <summary>
    /// Counts OnRecover calls. The history test expects exactly one, made after the reopened window
    /// has begun.
    /// </summary>
    public class Recover : ViewHistory.HistoryRecoverHandler
    {
        public int Count;
        public override void OnRecover() => Count++;
    }

    public class ViewTests : UnityTestBase
    {
        public ViewTests()
        {
            // The FirstWindow layout holds Title and Body/Rows/A and B, matching the bindings
            // above.
            Host.AddResource("ModuleViews/FirstWindow/FirstWindow", Layout("FirstWindow", "Title", "Body/Rows/A", "Body/Rows/B"));
            Host.AddResource("ModuleViews/SecondWindow/SecondWindow", Layout("SecondWindow"));
        }

        bool Begun(string view) => FramesUntil(() => ViewEvents.Contains("ViewBeginFinish " + view));

        [Fact]
        public void ModuleWindowOpensBindsAndCloses()
        {
            ModuleMng.RegisterAndShow(EModule.First, typeof(FirstController), typeof(FirstWindow), typeof(FirstModel));
            Assert.True(Begun("FirstWindow"));
            Assert.Equal(new[] { "ViewStart FirstWindow", "ViewBegin FirstWindow", "ViewBeginFinish FirstWindow" }, ViewEvents);

            var window = ModuleMng.GetModuleShowingView<FirstWindow>(EModule.First);
            Assert.Equal("Title", window.UI_Title.text);
            Assert.Equal(new[] { "A", "B" }, window.UI_Rows.Select(t => t.text));
            Assert.Null(window.UI_Missing);
            // The window is parented to the MainWindow depth layer and put on layer 5, the same 5
            // passed to GeneralDepthLayers in UnityTestBase.
            Assert.Same(ViewDepthGroup.Parents[(int)EDepthGroup.MainWindow], window.transform.parent);
            Assert.Equal(5, window.gameObject.layer);
            Assert.NotNull(window.Panel);
            // The window, controller and model all share one Module object.
            Assert.Same(window.Module, ModuleMng.GetModuleController<FirstController>(EModule.First).Module);
            Assert.Same(window.Module, ModuleMng.GetModuleModel<FirstModel>(EModule.First).Module);

            ViewEvents.Clear();
            ModuleMng.Get(EModule.First).ViewClose();
            // !window uses Unity's check for destroyed objects, so this waits until the window is
            // gone; its Panel then no longer blocks raycasts.
            Assert.True(FramesUntil(() => !window));
            Assert.Equal(new[] { "ViewEnd FirstWindow", "ViewEndFinish FirstWindow" }, ViewEvents.Take(2));
            Assert.False(window.Panel.blocksRaycasts);

            ModuleMng.Unregister(EModule.First);
            Assert.Throws<Exception>(() => ModuleMng.Get(EModule.First));
        }

        [Fact]
        public void AnotherMainWindowClosesTheFirstUnlessExcluded()
        {
            ModuleMng.Register(EModule.First, null, typeof(FirstWindow), null);
            ModuleMng.Register(EModule.Second, null, typeof(SecondWindow), null);
            var first = ModuleMng.Get(EModule.First).ViewShow<FirstWindow>();
            Assert.True(Begun("FirstWindow"));
            ModuleMng.Get(EModule.Second).ViewShow();
            Assert.True(Begun("SecondWindow"));
            // Showing Second's main window destroyed First's and cleared First's ViewShowing.
            Assert.False(first);
            Assert.Null(ModuleMng.Get(EModule.First).ViewShowing);

            // Entries in CloseAllOtherMainViewExcludes are type names, so SecondWindow survives
            // First opening again, even 1.5 s of frames later.
            BaseMainWindow.CloseAllOtherMainViewExcludes.Add(nameof(SecondWindow));
            var second = ModuleMng.GetModuleShowingView<SecondWindow>(EModule.Second);
            ModuleMng.Get(EModule.First).ViewShow();
            Frames(30, 0.05f);
            Assert.True(second);

            // ResetAllModule closes windows even when they are excluded, within three frames.
            ModuleMng.ResetAllModule();
            Frames(3);
            Assert.False(second);
            Assert.Null(ModuleMng.Get(EModule.Second).ViewShowing);

            // A main window closed by the next one before its layout arrives still closes.
            var loading = ModuleMng.Get(EModule.First).ViewShow();
            ModuleMng.Get(EModule.Second).ViewShow();
            Assert.Null(ModuleMng.Get(EModule.First).ViewShowing);
            Assert.True(Begun("SecondWindow"));
            Assert.False(loading);
        }

        [Fact]
        public void LayoutWithoutCanvasGroupIsAnError()
        {
            var errors = new List<string>();
            Application.LogCallback onLog = (text, stack, type) => errors.Add(text);
            Application.logMessageReceivedThreaded += onLog;
            // A plain object without a CanvasGroup replaces SecondWindow's layout, and the error
            // is caught through the threaded log event.
            Host.AddResource("ModuleViews/SecondWindow/SecondWindow", new GameObject("plain"));
            ModuleMng.RegisterAndShow(EModule.Second, null, typeof(SecondWindow), null);
            FramesUntil(() => errors.Count > 0);
            Application.logMessageReceivedThreaded -= onLog;
            Assert.Contains(errors, e => e.Contains("CanvasGroup not found"));
            var window = ModuleMng.GetModuleShowingView<SecondWindow>(EModule.Second);
            ModuleMng.Get(EModule.Second).ViewClose();
            // The window that failed to load can still be closed and destroyed.
            Assert.True(FramesUntil(() => !window));
        }

        [Fact]
        public void WidgetsAndChildWindowsEndWithTheirParent()
        {
            // Registers the resource that the path-based AddWidget below loads as "pane".
            Host.AddResource("OtherRes/pane", Layout("pane", "Label"));
            var window = ModuleMng.Get(RegisterFirst()).ViewShow<FirstWindow>();
            Assert.True(Begun("FirstWindow"));

            // A Pane is added three ways: by object, by type with a parent, and by resource path
            // with a callback. A Sheet child window is added too. The wait covers the callback and
            // all three Pane begins.
            var byObject = window.AddWidget<Pane>(Layout("pane", "Label"));
            var byType = (Pane)window.AddWidget(typeof(Pane), window.transform, Layout("pane", "Label"));
            Pane byPath = null;
            window.AddWidget<Pane>(window.transform, pane => byPath = pane, "pane");
            var sheet = window.AddWindow<Sheet>(window.transform, Layout("sheet", "Content"));
            Assert.True(FramesUntil(() => byPath != null && ViewEvents.Count(e => e == "ViewBeginFinish Pane") == 3));
            Assert.Same(window, byPath.RootView);
            Assert.Same(window, sheet.RootView);
            Assert.NotNull(byObject.UI_Label);
            // ChildWidgets holds the three Panes; the Sheet is not counted.
            Assert.Equal(3, window.ChildWidgets.Count);

            window.RemoveWidget(byType);
            // RemoveWidget destroys the Pane and drops it from ChildWidgets.
            Assert.True(FramesUntil(() => !byType));
            Assert.Equal(2, window.ChildWidgets.Count);

            ModuleMng.Get(EModule.First).ViewClose();
            Assert.True(FramesUntil(() => !window));
            Assert.False(byObject);
            Assert.False(sheet);
            // Closing the window ends its remaining widgets and its Sheet. The three Pane ends are
            // the removed Pane plus the two left.
            Assert.Equal(3, ViewEvents.Count(e => e == "ViewEndFinish Pane"));
            Assert.Contains("ViewEndFinish Sheet", ViewEvents);
        }

        EModule RegisterFirst()
        {
            ModuleMng.Register(EModule.First, null, typeof(FirstWindow), null);
            return EModule.First;
        }

        [Fact]
        public void HistoryReopensTheLastModuleAndRecoversOnce()
        {
            RegisterFirst();
            var recover = new Recover();
            ViewHistory.Push(EModule.Second, null);
            ViewHistory.Push(EModule.First, recover.Save(1));
            ViewHistory.Push(EModule.Second, null);
            // Remove drops both Second entries and leaves First with its handler. Save returns the
            // handler itself, as Peek later shows.
            ViewHistory.Remove(EModule.Second);
            Assert.Equal(1, ViewHistory.Count);
            var seen = new List<Enum>();
            ViewHistory.Foreach(info => seen.Add(info.ModuleName));
            Assert.Equal(new Enum[] { EModule.First }, seen);
            Assert.Same(recover, ViewHistory.Peek().Handler);

            // PopAndShow reopens First but runs OnRecover only after the window has begun, and the
            // window keeps no handler afterwards. Popping an empty history leaves the count at 0.
            ViewHistory.PopAndShow();
            Assert.Equal(0, recover.Count);
            Assert.True(Begun("FirstWindow"));
            Assert.Equal(1, recover.Count);
            Assert.Null(ModuleMng.GetModuleShowingView<FirstWindow>(EModule.First).HistoryRecoverHandler);
            ViewHistory.PopAndShow();
            Assert.Equal(0, ViewHistory.Count);
        }

        [Fact]
        public void LockerBlocksRaycastsUntilEveryFlagIsFree()
        {
            var events = new List<string>();
            GlobalEvent.Add(ViewLocker.EEvent.Lock, e => events.Add("lock " + e.Args[0]));
            GlobalEvent.Add(ViewLocker.EEvent.Unlock, e => events.Add("unlock " + e.Args[0]));
            // While any flag is held, the root blocks no raycasts. "a" is unlocked by hand, while
            // "b", given 0.1, is freed by the ten 0.02 s frames that follow.
            ViewLocker.Lock("a", 0);
            ViewLocker.Lock("b", 0.1f);
            Assert.False(RootGroup.blocksRaycasts);
            Assert.True(ViewLocker.IsLocked);
            ViewLocker.Unlock("a");
            Assert.False(RootGroup.blocksRaycasts);
            Frames(10);
            Assert.True(RootGroup.blocksRaycasts);
            Assert.False(ViewLocker.IsLocked);
            // Only one Unlock event is expected, naming b, the last flag freed; an empty flag
            // throws.
            Assert.Equal(new[] { "lock a", "lock b", "unlock b" }, events);
            Assert.Throws<Exception>(() => ViewLocker.Lock(""));
        }

        [Fact]
        public void LoadingMaskCoversTheLoadingWindowUntilItBegins()
        {
            var home = new GameObject("home").transform;
            var maskObj = new GameObject("mask");
            maskObj.transform.SetParent(home, false);
            var mask = maskObj.AddComponent<ViewAssetLoadingMask>();
            // The mask waits under home with no animations, and setting LoadingMask lets main
            // windows use it while they load.
            mask.Anims = new ViewAssetLoadingMaskAnim[0];
            BaseMainWindow.LoadingMask = mask;

            var window = ModuleMng.Get(RegisterFirst()).ViewShow();
            // While FirstWindow loads, the mask sits under it and the root blocks no raycasts.
            // Once the window has begun, the mask goes back home inactive and raycasts return.
            Assert.Same(window.transform, mask.transform.parent);
            Assert.False(RootGroup.blocksRaycasts);
            Assert.True(Begun("FirstWindow"));
            Assert.Same(home, mask.transform.parent);
            Assert.False(maskObj.activeSelf);
            Assert.True(RootGroup.blocksRaycasts);

            var other = new GameObject("other").transform;
            mask.Show(other);
            // TryClose refuses a transform other than the one the mask covers. Two frames of
            // ShowTimeout / 2 + 0.1 s pass ShowTimeout by 0.2 s and send the mask home anyway.
            Assert.False(mask.TryClose(window.transform));
            Frames(2, mask.ShowTimeout / 2 + 0.1f);
            Assert.Same(home, mask.transform.parent);
            Assert.True(RootGroup.blocksRaycasts);
        }
    }

    public class BundleViewTests : UnityTestBase
    {
        /// <summary>
        /// With IsDev false and no Resources entry registered, BagWindow's layout is found through
        /// Asset.RawMap and the bundle file written below.
        /// </summary>
        public BundleViewTests() : base(false) { }

        [Fact]
        public void MainWindowAndItsChildWindowComeFromABundle()
        {
            Host.AddBundleAsset("bagwindow.fassets", Layout("BagWindow"));
            Host.AddBundleAsset("InfoSheet", Layout("InfoSheet", "Caption"));
            // The bundle holding both layouts is LZMA-compressed into INTERNAL_DIR at the
            // lower-case path that RawMap maps to it.
            string path = "moduleviews/bagwindow/bagwindow.fassets", file = Path.Combine(Asset.INTERNAL_DIR, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, FCompress.CompressLZMA(AssetBundle.ToBytes("bagwindow.fassets", "bagwindow.fassets", "InfoSheet")));
            Asset.RawMap[path] = new Asset.BundleData { Path = path, Hash = "h" };

            ModuleMng.RegisterAndShow(EModule.First, null, typeof(BagWindow), null);
            Assert.True(FramesUntil(() => ViewEvents.Contains("ViewBeginFinish BagWindow")));
            var window = ModuleMng.GetModuleShowingView<BagWindow>(EModule.First);

            // An empty object added inactive wakes, and takes its prefab, once it is activated.
            var empty = new GameObject("empty");
            empty.SetActive(false);
            // Binding on the inactive object is expected to wait for SetActive(true). Then
            // InfoSheet's layout from the same bundle fills it and Caption binds.
            var sheet = window.AddWindow<InfoSheet>(window.Loaded.transform, empty);
            sheet.gameObject.SetActive(true);
            Assert.Same(window, sheet.RootView);
            Assert.Equal("Caption", sheet.UI_Caption.text);
        }
    }
}
