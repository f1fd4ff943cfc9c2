/*
 * Tests FEvent dispatch order, one-shot and blocking handlers, queued dispatch, error routing and
 * pooled FEventParams, plus FEventSmartListener, ObjPools and FSyncCombiner. Each test builds its
 * own FEvent. The GlobalEvent and GlobalObjPools checks use static state, so they undo the
 * handlers they add where later tests could see them. Dispatch returns FEventParams to their pool
 * unless IsAutoDispose is turned off.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace SyvaNex.Tests
{
    public class EventTests
    {
        enum EEv { A, B }

        [Fact]
        public void LevelsOnceAndBlocking()
        {
            var ev = new FEvent();
            var calls = new List<string>();
            ev.AddEvent(EEv.A, e => calls.Add("low"));
            // Arguments after the handler are a once flag and a level; higher levels run first.
            ev.AddEvent(EEv.A, e => calls.Add("high"), false, 5);
            ev.AddEvent(EEv.A, e => calls.Add("once"), true, 3);
            ev.DispatchEvent(EEv.A);
            ev.DispatchEvent(EEv.A);
            // First dispatch: high (5), once (3), low (default level). The once handler is dropped
            // after its call, so the second dispatch gives high, low.
            Assert.Equal(new[] { "high", "once", "low", "high", "low" }, calls);

            calls.Clear();
            // A level-4 handler runs after high. Setting IsBlockEvent stops the lower handler, so
            // low never runs.
            ev.AddEvent(EEv.A, e => { calls.Add("blocker"); e.IsBlockEvent = true; }, false, 4);
            ev.DispatchEvent(EEv.A);
            Assert.Equal(new[] { "high", "blocker" }, calls);

            Callback<FEventParams> handler = e => calls.Add("b");
            ev.AddEvent(EEv.B, handler);
            Assert.True(ev.ContainEvent(EEv.B, handler));
            // RemoveEvent returns how many handlers it removed.
            Assert.Equal(1, ev.RemoveEvent(EEv.B, handler));
            Assert.False(ev.ContainEvent(EEv.B, handler));
            // Without a handler, RemoveEvent drops every handler under the key.
            ev.RemoveEvent(EEv.A);
            Assert.False(ev.ContainEvent(EEv.A));
        }

        [Fact]
        public void AsyncEventsWaitForUpdate()
        {
            var ev = new FEvent();
            object got = null;
            ev.AddEvent<FEventParams>(EEv.A, e => got = e.Args[0]);
            // A queued event runs only when UpdateEvent drains the queue.
            ev.DispatchAsyncEvent(EEv.A, FEventParams.Create("later"));
            Assert.Null(got);
            ev.UpdateEvent();
            Assert.Equal("later", got);
        }

        [Fact]
        public void HandlerErrorsGoToTheCallbackOrThrow()
        {
            var ev = new FEvent();
            ev.AddEvent(EEv.A, e => throw new InvalidOperationException("bad"));
            // Without an error callback, the handler's exception comes out wrapped in a plain
            // Exception whose message carries the original text.
            Assert.Contains("bad", Assert.Throws<Exception>(() => ev.DispatchEvent(EEv.A)).Message);
            Exception caught = null;
            // Once a callback is set, it receives the original exception and dispatch no longer
            // throws.
            ev.EventHandlerErrorCallback = e => caught = e;
            ev.DispatchEvent(EEv.A);
            Assert.IsType<InvalidOperationException>(caught);

            object globalError = null;
            // GlobalEvent reports a handler failure as an EventHandlerError event with the
            // exception in Args[1]; it is removed below because the state is global.
            GlobalEvent.Add(GlobalEvent.eEventName.EventHandlerError, e => globalError = e.Args[1]);
            GlobalEvent.Add(EEv.B, e => throw new InvalidOperationException("global"), true);
            GlobalEvent.Dispatch(EEv.B);
            GlobalEvent.Remove(GlobalEvent.eEventName.EventHandlerError);
            Assert.IsType<InvalidOperationException>(globalError);
        }

        [Fact]
        public void PooledParamsAreReusedAfterDispatch()
        {
            var ev = new FEvent();
            var first = FEventParams.Create(1);
            ev.DispatchEvent(EEv.A, first);
            // After dispatch the params are disposed and Args is cleared.
            Assert.Null(first.Args);
            var second = FEventParams.Create(2);
            // Create hands back the instance released by that dispatch.
            Assert.Same(first, second);
            // With IsAutoDispose off, dispatch leaves Args as they were.
            second.IsAutoDispose = false;
            ev.DispatchEvent(EEv.A, second);
            Assert.Equal(new object[] { 2 }, second.Args);
        }

        [Fact]
        public void SmartListenerRemovesWhatItAdded()
        {
            var ev = new FEvent();
            var listener = new FEventSmartListener();
            int count = 0;
            listener.AddTargetEvent(ev, EEv.A, e => count++);
            ev.DispatchEvent(EEv.A);
            // The listener remembers each target, key and handler it added and removes them here,
            // so the second dispatch counts nothing.
            listener.RemoveTargetEvent();
            ev.DispatchEvent(EEv.A);
            Assert.Equal(1, count);

            Callback<FEventParams> handler = e => count++;
            listener.AddTargetEvent(ev, EEv.B, handler);
            ev.RemoveEvent(EEv.B, handler);
            // The handler was already removed directly on ev, and trimming drops the listener's
            // stale record of it.
            listener.TrimTargetSmartList();
            Assert.Empty(listener.mListenerEventList);
            listener.AddTargetEvent(ev, EEv.B, handler);
            // Dispose also removes what the listener still holds on its targets.
            listener.Dispose();
            Assert.False(ev.ContainEvent(EEv.B, handler));
        }
    }

    public class PoolTests
    {
        class Pooled : IObjPoolInst
        {
            public int Awakes;
            /// <summary>
            /// Counts awakenings, to show OnAwake runs again when a pooled instance is reused.
            /// </summary>
            public void OnAwake() => Awakes++;
            public void Dispose() { }
        }

        class OtherPooled : Pooled { }

        [Fact]
        public void ReleasedInstancesOfTheExactTypeComeBack()
        {
            var pools = new ObjPools<Pooled>(1);
            var a = pools.Create<Pooled>();
            var b = pools.Create(typeof(Pooled));
            Assert.NotSame(a, b);
            pools.Release(a);
            pools.Release(b);
            // A released Pooled is not handed out for OtherPooled, since reuse is matched by exact
            // type.
            Assert.IsType<OtherPooled>(pools.Create<OtherPooled>());
            var again = pools.Create<Pooled>();
            // After releasing a then b, a comes back and b does not; Awakes is 2 from the first
            // creation plus the reuse.
            Assert.Same(a, again);
            Assert.Equal(2, again.Awakes);
            Assert.NotSame(b, pools.Create<Pooled>());

            pools.Release(a);
            // ClearUp discards pooled instances, so the released a is not returned again.
            pools.ClearUp();
            Assert.NotSame(a, pools.Create<Pooled>());

            var global = GlobalObjPools.Create<Pooled>();
            GlobalObjPools.Release(global);
            // GlobalObjPools is one static pool; an instance released there comes back from
            // Create(Type).
            Assert.Same(global, GlobalObjPools.Create(typeof(Pooled)));
        }
    }

    public class CombinerTests
    {
        [Fact]
        public void FinishesOnceEveryKeyIsDoneAndParentsFirst()
        {
            var parent = new FSyncCombiner();
            var parentKey = parent.AddAsyncHandler("child");
            var sync = new FSyncCombiner();
            // Listing the parent's key in Parents makes this combiner finish that key in the
            // parent when it completes.
            sync.Parents.Add(parentKey);
            var order = new List<string>();
            parent.AddEvent(FSyncCombiner.EEvent.Finish, e => order.Add("parent"));
            sync.AddEvent(FSyncCombiner.EEvent.Finish, e => order.Add("child"));

            FSyncCombiner.Key first = sync.AddAsyncHandler();
            sync.AddAsyncHandler("name");
            // Keys are numbered in order of addition, named ones included: 0, then "name" as 1,
            // then 2.
            Assert.Equal(0, (int)first);
            Assert.Equal(2, (int)sync.AddAsyncHandler());
            Assert.False(sync.Finish(first));
            // Finish returns true only for the call that completes the last key; an unknown name
            // is false.
            Assert.False(sync.Finish("name"));
            Assert.False(sync.Finish("unknown"));
            // FinishAnyOne finishes the one key still open, key 2. The parent's Finish event fires
            // before the child's.
            Assert.True(sync.FinishAnyOne());
            Assert.Equal(new[] { "parent", "child" }, order);

            sync.Clear();
            // With no keys left after Clear, the combiner counts as all finished.
            Assert.True(sync.CheckIsAllFinish());
        }
    }
}
