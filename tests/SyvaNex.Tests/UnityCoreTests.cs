/*
 * Tests the Unity-side runtime through UnityTestBase, whose Main is the FUniMain entry and whose
 * Frames steps frames. Queued GlobalEvent and FNetMng dispatches, SetTimeout timers and
 * FEventUnity events are checked to run when frames advance, not when they are queued. Where
 * Frames gets a second argument, the timer tests read it as the frame step: four frames of 0.02
 * total 0.08. Later tests cover destroy timing, FUniUtils helpers, Paths and view depth groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyvaNex.Unity;
using UnityEngine;
using Xunit;

namespace SyvaNex.Tests
{
    public class UnityCoreTests : UnityTestBase
    {
        enum EEv { Ping }

        [Fact]
        public void EntryAddsItsPartsAndUpdatesEventsAndNetwork()
        {
            Assert.Same(Main, FUniMain.Inst);
            // The entry carries Asset and SetTimeout components.
            Assert.NotNull(Main.GetComponent<Asset>());
            Assert.NotNull(Main.GetComponent<SetTimeout>());

            int global = 0, net = 0;
            GlobalEvent.Add(EEv.Ping, e => global++);
            GlobalEvent.DispatchAsync(EEv.Ping);
            var conn = FNetMng.Create();
            conn.AddEvent(EEv.Ping, e => net++);
            conn.DispatchAsyncEvent(EEv.Ping, null);
            Assert.Equal(0, global + net);
            // One frame runs both queued dispatches, so the entry updates GlobalEvent and FNetMng
            // each frame.
            Frames(1);
            Assert.Equal(1, global);
            Assert.Equal(1, net);
            FNetMng.Clear();
        }

        [Fact]
        public void TimersFireAfterTheirDelayAndRepeat()
        {
            var log = new List<string>();
            Callback once = () => log.Add("once");
            SetTimeout.Add(once, 0.1f);
            // The arguments after the delay are a name, a run count of 3, the real-time flag and
            // an argument, "x". Each run sees CurCount 1, 2, 3 with Args "x".
            SetTimeout.Add(data => log.Add($"repeat {data.CurCount} {data.Args}"), 0.1f, "rep", 3, false, "x");
            SetTimeout.Add(() => log.Add("removed"), 0.1f, "gone");
            // Removal by name drops the "gone" timer before it fires.
            SetTimeout.Remove("gone");
            Assert.True(SetTimeout.Contains(once));
            Assert.Equal(0.1f, SetTimeout.Find(once).Delay);
            Assert.Equal(0, SetTimeout.FindIndex(once));

            // 0.08 is below the 0.1 delay, so nothing has fired yet.
            Frames(4, 0.02f);
            Assert.Empty(log);
            Frames(20, 0.02f);
            // Sorted, because the firing order among timers due in the same frame is not what is
            // checked. The one-shot timer is gone after its run.
            Assert.Equal(new[] { "once", "repeat 1 x", "repeat 2 x", "repeat 3 x" }, log.OrderBy(s => s));
            Assert.False(SetTimeout.Contains(once));

            log.Clear();
            SetTimeout.AddOrModify(once, 10f);
            // A second AddOrModify on the same callback changes the existing entry to a 0.05 delay
            // and two runs rather than adding one. Ten frames of 0.02 give 0.2, enough for both
            // runs.
            SetTimeout.AddOrModify(once, 0.05f, null, 2);
            Assert.Single(SetTimeout.DelayRuns);
            Frames(10, 0.02f);
            Assert.Equal(new[] { "once", "once" }, log);

            Callback<SetTimeout.Data> byData = data => log.Add("data");
            // Removal works by a Callback<Data> handler as well as by a plain Callback, so neither
            // adds to the log.
            SetTimeout.Add(byData, 0.01f);
            SetTimeout.Remove(byData);
            SetTimeout.Add(once, 0.01f);
            SetTimeout.Remove(once);
            Frames(3);
            Assert.Equal(2, log.Count);
        }

        [Fact]
        public void PausedGameTimeHoldsScaledTimersAndErrorsAreLogged()
        {
            var log = new List<string>();
            var errors = new List<string>();
            Application.LogCallback onLog = (text, stack, type) => { if (type == LogType.Error) errors.Add(text); };
            Application.logMessageReceivedThreaded += onLog;
            // With timeScale 0, the scaled timer stays put while the real-time timers, flagged
            // true, fire.
            Time.timeScale = 0;
            SetTimeout.Add(() => log.Add("scaled"), 0.05f);
            SetTimeout.Add(() => log.Add("real"), 0.05f, null, 1, true);
            // A throwing timer is reported as a logged error rather than escaping from Frames.
            SetTimeout.Add(() => throw new InvalidOperationException("boom"), 0.05f, null, 1, true);
            Frames(5);
            Application.logMessageReceivedThreaded -= onLog;
            Assert.Equal(new[] { "real" }, log);
            Assert.Contains(errors, e => e.Contains("boom"));
        }

        [Fact]
        public void ComponentEventsRunInUpdateAndEndOnDestroy()
        {
            var comp = new GameObject("events").AddComponent<FEventUnity>();
            int got = 0;
            comp.AddEvent(EEv.Ping, e => got++);
            // A queued component event is dispatched in the component's Update.
            comp.DispatchAsyncEvent(EEv.Ping, null);
            Assert.Equal(0, got);
            Frames(1);
            Assert.Equal(1, got);
            Assert.True(comp.ContainEvent(EEv.Ping));
            UnityEngine.Object.Destroy(comp.gameObject);
            // Destroy takes effect at the end of the frame, so IsDisposed turns true only after
            // the next frame.
            Assert.False(comp.IsDisposed);
            Frames(1);
            Assert.True(comp.IsDisposed);
        }

        [Fact]
        public void DelayRunsChildrenAndTransformHelpers()
        {
            var calls = new List<string>();
            // A delay of 0 runs on the next frame; 0.1 needs several more.
            FUniUtils.DelayRun(Main, 0, () => calls.Add("next frame"));
            FUniUtils.DelayRun(Main, 0.1f, () => calls.Add("later"));
            Assert.Empty(calls);
            Frames(1);
            Assert.Equal(new[] { "next frame" }, calls);
            Frames(5);
            Assert.Equal(new[] { "next frame", "later" }, calls);

            var parent = new GameObject("parent");
            var prefab = Layout("item", "label");
            var child = FUniUtils.AddChild(prefab, parent.transform);
            Assert.NotSame(prefab, child);
            Assert.Same(parent.transform, child.transform.parent);
            Assert.NotNull(child.transform.Find("label"));
            // Names are joined with '-' from the node up through its parents: label, item(Clone),
            // parent.
            Assert.Equal("label-item(Clone)-parent", FUniUtils.GetParentsPathStr(child.transform.Find("label")));

            // Children are detached at once, so childCount is 0, but each is destroyed only after
            // the frame.
            FUniUtils.ClearChild(parent.transform);
            Assert.Equal(0, parent.transform.childCount);
            Assert.True(child);
            Frames(1);
            Assert.False(child);

            child.transform.eulerAngles = new Vector3(45, 90, 0);
            // With the X angle of 45 left out, a Y angle of 90 turns forward (0,0,1) into (1,0,0).
            Assert.Equal(new Vector3(1, 0, 0), child.transform.ForwardWithoutRotX());
        }

        [Fact]
        public void PathsAndDepthLayers()
        {
            Assert.Equal("Images/icon", Paths.Get(Paths.EType.ImgRoot, "icon"));
            Assert.Equal("ModuleViews/A/A", Paths.Get(Paths.EType.ModuleViewRoot, "A", "A"));
            // Outside dev mode, Paths appends EXTENSION to the dev-mode path.
            Main.IsDev = false;
            Assert.Equal("Images/icon" + Paths.EXTENSION, Paths.Get(Paths.EType.ImgRoot, "icon"));

            // One parent per depth group below Max, named after its group and placed under UIRoot.
            Assert.Equal((int)EDepthGroup.Max, ViewDepthGroup.Parents.Length);
            Assert.Equal("Popup DepthGroup", ViewDepthGroup.Parents[(int)EDepthGroup.Popup].name);
            Assert.Same(Main.UIRoot.transform, ViewDepthGroup.Parents[0].parent);
            Assert.Equal(5, ViewDepthGroup.Parents[0].gameObject.layer);
            // The parents are RectTransforms whose anchorMax is (1,1).
            Assert.Equal(new Vector2(1, 1), ((RectTransform)ViewDepthGroup.Parents[0]).anchorMax);
        }
    }
}
