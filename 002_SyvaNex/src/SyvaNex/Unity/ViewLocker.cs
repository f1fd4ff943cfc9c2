/*
 * Global UI input lock keyed by flags. Lock turns off raycasts on the UI root's CanvasGroup and
 * registers the flag as an async handler on a sync combiner. Unlock finishes that flag, and input
 * returns only when Finish reports true. A positive autoUnlock schedules an Unlock through a
 * timeout named after the flag.
 */
using UnityEngine;

namespace SyvaNex.Unity
{
    public static class ViewLocker
    {
        public enum EEvent
        {
            Lock,Unlock
        }
        
        public static bool IsLocked => !mLockSync.CheckIsAllFinish();
        internal static FSyncCombiner mLockSync = new FSyncCombiner();

        public static void Lock(string flag, float autoUnlock = 10)
        {
            if (flag.IsNullOrEmpty())
                throw new System.Exception("flag cannot is NullOrEmpty");
            FUniMain.Inst.UIRoot.GetComponent<CanvasGroup>().blocksRaycasts = false;
            mLockSync.AddAsyncHandler(flag);
            GlobalEvent.Dispatch(EEvent.Lock, FEventParams.Create(flag));
            if(autoUnlock>0)
                SetTimeout.Add(Lock_AutoUnlock,autoUnlock,"ViewLocker_"+flag,1,false,flag);
        }

        static void Lock_AutoUnlock(SetTimeout.Data data)
        {
            Unlock((string)data.Args);
        }

        public static void Unlock(string flag)
        {
            // The pending auto-unlock is removed first, so an explicit unlock cancels it. This
            // happens even before an empty flag throws.
            SetTimeout.Remove("ViewLocker_"+flag);
            if (flag.IsNullOrEmpty())
                throw new System.Exception("flag cannot is NullOrEmpty");
            // Raycasts come back and Unlock is dispatched only when Finish returns true.
            if (mLockSync.Finish(flag))
            {
                FUniMain.Inst.UIRoot.GetComponent<CanvasGroup>().blocksRaycasts = true;
                GlobalEvent.Dispatch(EEvent.Unlock, FEventParams.Create(flag));
            }
        }
    }
}
