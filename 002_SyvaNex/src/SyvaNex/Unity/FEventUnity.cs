/*
 * Gives a MonoBehaviour the IFEvent interface by forwarding every call to an FEvent that is built
 * in Awake, advanced by UpdateEvent each Update and disposed in OnDestroy. The FEvent gets
 * OnEventHandlerError as its error callback, which logs the exception.
 */
using System;
using UnityEngine;

namespace SyvaNex.Unity
{
    public class FEventUnity : MonoBehaviour, IFEvent
    {
        /// <summary>
        /// The forwarding methods dereference mInternalEvent, so they work only between Awake and
        /// Dispose.
        /// </summary>
        public virtual bool IsDisposed => mInternalEvent == null || mInternalEvent.IsDisposed;

        protected FEvent mInternalEvent;

        /// <summary>
        /// Subclasses that override Awake or Update must call the base method, or the event object
        /// is never created or never updated.
        /// </summary>
        protected virtual void Awake()
        {
            mInternalEvent = new FEvent()
            {
                EventHandlerErrorCallback = OnEventHandlerError
            };
        }

        protected virtual void Start() { }

        protected virtual void Update() 
        {
            mInternalEvent.UpdateEvent();
        }

        protected virtual void OnDestroy()
        {
            Dispose();
        }

        protected virtual void OnEventHandlerError(Exception err)
        {
            Debug.LogError("Event Handler Error : " + err + "\n");
        }

        public void AddEvent(Enum type, Callback<FEventParams> handler, bool isUseOnce = false, byte level = 0) =>
            mInternalEvent.AddEvent(type, handler, isUseOnce, level);

        public bool ContainEvent(Enum type) =>
            mInternalEvent.ContainEvent(type);

        public bool ContainEvent(Enum type, Callback<FEventParams> handler) =>
            mInternalEvent.ContainEvent(type, handler);

        public FEventParams DispatchAsyncEvent(Enum type, FEventParams args) =>
            mInternalEvent.DispatchAsyncEvent(type, args);

        public FEventParams DispatchEvent(Enum type, FEventParams args) =>
            mInternalEvent.DispatchEvent(type, args);

        public int RemoveEvent() =>
            mInternalEvent.RemoveEvent();

        public int RemoveEvent(Enum type) =>
            mInternalEvent.RemoveEvent(type);

        public int RemoveEvent(Enum type, Callback<FEventParams> handler) =>
            mInternalEvent.RemoveEvent(type, handler);

        public virtual void Dispose()
        {
            mInternalEvent?.Dispose();
            // Nulling the field makes a second Dispose do nothing, such as the one OnDestroy makes
            // after a manual call.
            mInternalEvent = null;
        }
    }
}
