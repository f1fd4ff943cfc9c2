/*
 * Process-wide FEvent singleton with static shortcuts. Handlers added through Add always get level
 * 0, and Update must be called to flush the async queue.
 */
using System;

namespace SyvaNex {
    public class GlobalEvent : FEvent {
        /// <summary>
        /// Built in the static initializer, so every static shortcut uses this one shared instance.
        /// </summary>
        private static GlobalEvent _inst = new GlobalEvent();

        public static GlobalEvent inst { get { return _inst; } }

        public enum eEventName {
            EventHandlerError,
        }

        override protected void EventHandlerError(Exception error) {
            // Instead of throwing, a handler error becomes an EventHandlerError event whose Args
            // are the formatted message followed by the exception.
            Dispatch(eEventName.EventHandlerError, FEventParams.Create($"EventHandlerError GlobalEvent\n{error}",error));
        }

        public static void Add(Enum type, Callback<FEventParams> handler, bool isUseOnce = false) {
            inst.AddEvent(type, handler, isUseOnce, 0);
        }

        public static void Remove(Enum type, Callback<FEventParams> handler) {
            inst.RemoveEvent(type, handler);
        }

        public static void Remove(Enum type) {
            inst.RemoveEvent(type);
        }

        public static void Remove() {
            inst.RemoveEvent();
        }

        public static FEventParams Dispatch(Enum type, FEventParams args = null) {
            return inst.DispatchEvent(type, args);
        }

        public static FEventParams DispatchAsync(Enum type, FEventParams args = null) {
            return inst.DispatchAsyncEvent(type, args);
        }

        public static bool Contain(Enum type) {
            return inst.ContainEvent(type);
        }

        public static void Update() {
            inst.UpdateEvent();
        }
    }
}
