/*
 * Subscribes handlers on IFEvent targets and remembers each target, type and handler, so the
 * subscriptions can later be removed all at once, per target, or on Dispose.
 */
using System;
using System.Collections.Generic;

namespace SyvaNex
{
    public class FEventSmartListener : IDisposable
    {
        public List<ListenerEventInfo> mListenerEventList = new List<ListenerEventInfo>();

        public virtual void AddTargetEvent(IFEvent target, Enum type, Callback<FEventParams> handler, bool isUseOnce = false, byte level = 0)
        {
            // Prunes stale entries before each add, so the list does not grow with handlers
            // already gone from their targets.
            TrimTargetSmartList();
            target.AddEvent(type, handler, isUseOnce, level);
            mListenerEventList.Add(new ListenerEventInfo { target = target, type = type, handler = handler });
        }
        public virtual void TrimTargetSmartList()
        {
            for (int i = mListenerEventList.Count - 1; i >= 0; i--)
            {
                // Drops entries whose live target no longer holds the handler. Entries with a
                // disposed target stay in the list.
                if (mListenerEventList[i].Trim()) mListenerEventList.RemoveAt(i);
            }
        }
        public virtual void RemoveTargetEvent()
        {
            for (int i = mListenerEventList.Count - 1; i >= 0; i--)
            {
                // Targets that are null or disposed are not touched, but every entry is still
                // cleared from the list.
                mListenerEventList[i].Release();
            }
            mListenerEventList.Clear();
        }

        public virtual void RemoveTargetEvent(IFEvent target)
        {
            for (int i = mListenerEventList.Count - 1; i >= 0; i--)
            {
                // Matches by reference on the interface; only that target's entries are released.
                if (mListenerEventList[i].target == target)
                {
                    mListenerEventList[i].Release();
                    mListenerEventList.RemoveAt(i);
                }
            }
        }

        public void Dispose()
        {
            RemoveTargetEvent();
        }

        public struct ListenerEventInfo
        {
            public IFEvent target;
            public Enum type;
            public Callback<FEventParams> handler;

            public void Release()
            {
                if (target != null && !target.IsDisposed)
                    target.RemoveEvent(type, handler);
            }
            public bool Trim()
            {
                if (target != null && !target.IsDisposed && !target.ContainEvent(type, handler))
                {
                    target.RemoveEvent(type, handler);
                    return true;
                }
                return false;
            }
        }
    }
}
