/*
 * Keeps, per enum key, a list of handlers sorted by priority, and calls them either at once or
 * from a queue that UpdateEvent flushes. AddEvent keeps each list in ascending Level order, and
 * InternalDispatchEvent walks the list from its end, so higher levels run first. A handler can be
 * removed after one call, or can stop the walk through IsBlockEvent. DispatchEvent adds pooled
 * FEventParams creation and release around the walk; DispatchAsyncEvent only queues. Handler
 * exceptions go to EventHandlerError, which subclasses may override.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SyvaNex {
    public class FEvent : IFEvent, IDisposableEx
    {
        public static ushort SameSyncEventMax = 50;
        /// <summary>
        /// Receives exceptions thrown by handlers; when it is null, EventHandlerError throws
        /// instead and the dispatch loop ends at that handler.
        /// </summary>
        public Callback<Exception> EventHandlerErrorCallback;

        List<FAsyncEventInfo> mAsyncEventList;
        protected Dictionary<Enum, List<EventHandlerInfo>> mEventDic;
        public virtual bool IsDisposed { get; protected set; }

        public FEvent() {
            IsDisposed = false;
            mAsyncEventList = new List<FAsyncEventInfo>();
            mEventDic = new Dictionary<Enum, List<EventHandlerInfo>>();
        }

        protected virtual void DisposeArgs(FEventParams args) {
            if(args != null && args.IsAutoDispose) args.Dispose();
        }

        protected virtual void EventHandlerError(Exception error) {
            if(EventHandlerErrorCallback != null) {
                EventHandlerErrorCallback(error);
            } else { 
                throw new Exception($"\nEvent Handler Error : {error}\n");
            }
        }

        public virtual FEventParams InternalDispatchEvent(Enum type, FEventParams args = null) {
            if(mEventDic.TryGetValue(type, out var itList)) {
                // Walks from the end because each list is sorted by ascending Level: handlers with
                // levels [0,2,5] run in the order 5, 2, 0.
                for (var it = itList.Count - 1; it >= 0; it--) {
                    var evt = itList[it];
                    if(evt.IsUseOnce) {
                        // A one-shot entry is removed before its call, together with every other
                        // entry holding the same delegate; the cursor then moves back by the extra
                        // count removed.
                        var i = RemoveEvent(type, evt.Call);
                        if(i > 1) it -= i - 1;
                    }
                    try {
                        evt.Call(args);
                    } catch(Exception e) {
                        Debug.WriteLine(FUtils.StrFormat("Event Handler Error : \n",e));
                        EventHandlerError(e);
                    }

                    // Stops the walk, so every remaining handler (same or lower level) is skipped.
                    if(args != null && args.IsBlockEvent) {
                        break;
                    }
                }
            }
            return args;
        }
        /// <summary>添加一个事件监听</summary>
        /// <param name="type">事件key</param>
        /// <param name="handler">监听回调</param>
        /// <param name="isUseOnce">是否一次性监听</param>
        /// <param name="level">调用顺序，数字越大越先被调用</param>
        public virtual void AddEvent(Enum type, Callback<FEventParams> handler, bool isUseOnce = false, byte level = 0) {
            if(!mEventDic.TryGetValue(type, out var _)) {
                mEventDic[type] = new List<EventHandlerInfo>();
            }

            var con = new EventHandlerInfo {
                Call = handler,
                Level = level,
                IsUseOnce = isUseOnce
            };

            // Inserts after the last entry with Level <= level: adding level 2 to [0,2,5] gives
            // [0,2,new,5], so among equal levels the newest handler runs first.
            for (var i = mEventDic[type].Count - 1; i >= 0; i--) {
                if(mEventDic[type][i].Level <= level) {
                    mEventDic[type].Insert(i + 1, con);
                    return;
                }
            }
            mEventDic[type].Insert(0, con);
        }

        public virtual Callback<FEventParams> AddEvent<T>(Enum type, Callback<T> handler, bool isUseOnce = false, byte level = 0) where T : FEventParams {
            // RemoveEvent compares delegates, so the caller must keep this returned wrapper to
            // remove the handler; args of another type make the cast throw inside dispatch.
            void call(FEventParams a) => handler((T)a);
            AddEvent(type, call, isUseOnce, level);

            return call;
        }
        public virtual int RemoveEvent(Enum type, Callback<FEventParams> handler) {
            if(mEventDic.TryGetValue(type, out var list)) {
                return list.RemoveAll(a => a.Call == handler);
            }

            return 0;
        }

        public virtual int RemoveEvent(Enum type) {
            if(mEventDic.ContainsKey(type)) {
                mEventDic.Remove(type);
            }

            // Returns -1 whether or not the key existed.
            return -1;
        }

        public virtual int RemoveEvent() {
            mEventDic.Clear();

            return -1;
        }

        public virtual FEventParams DispatchEvent(Enum type, FEventParams args = null) {
            if (args == null) args = FEventParams.Create();
            args.Target = this;
            var res= InternalDispatchEvent(type, args);
            // When IsAutoDispose is set, args goes back to the pool here, before the caller
            // receives it as the result.
            DisposeArgs(args);
            return res;
        }

        public virtual FEventParams DispatchAsyncEvent(Enum type, FEventParams args = null) {
            // Null args stays null in the queue; DispatchEvent creates one when UpdateEvent
            // flushes it.
            if (args != null) args.Target = this;
            mAsyncEventList.Add(new FAsyncEventInfo() {
                Args = args,
                Type = type
            });
            return args;
        }

        public virtual bool ContainEvent(Enum type) {
            return mEventDic.ContainsKey(type);
        }
        public virtual bool ContainEvent(Enum type,Callback<FEventParams> handler) {
            var event_ = mEventDic.ContainsKey(type)? mEventDic[type] : null;
            if(event_ != null) {
                for (var it = event_.Count - 1; it >= 0; it--) {
                    if(event_[it].Call == handler) return true;
                }
            }
            return false;
        }

        public virtual void UpdateEvent() {
            // Count is read on each pass, so events queued by handlers during the flush also run
            // in this flush, before Clear.
            for (int i = 0; i < mAsyncEventList.Count; i++) {
                DispatchEvent(mAsyncEventList[i].Type, mAsyncEventList[i].Args);
            }
            mAsyncEventList.Clear();
        }
        
        protected struct EventHandlerInfo {
            public Callback<FEventParams> Call;
            public byte Level;
            public bool IsUseOnce;
        }

        protected struct FAsyncEventInfo {
            // 事件类型
            public Enum Type;
            // 参数
            public FEventParams Args;
        }


        public virtual void Dispose() {  
            // After disposal mEventDic is null, so adding, removing or dispatching through the
            // handler map throws.
            if(IsDisposed) throw new Exception($"{this} Has been destroyed");
         
            IsDisposed = true;
                      
            mEventDic.Clear();
            mAsyncEventList.Clear();

            mEventDic = null;
        }
    }
}
