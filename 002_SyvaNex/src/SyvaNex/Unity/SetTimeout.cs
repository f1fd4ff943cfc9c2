/*
 * A frame-driven timer list: Add and AddOrModify queue entries in the static DelayRuns, and each
 * SetTimeout component's Update fires every entry whose trigger time has passed. A fired entry is
 * rescheduled Delay seconds later until it has run MaxCount times. Entries are matched by callback
 * delegate for lookup and removal, or by Flag for removal. Time comes from Time.time, or from
 * Time.realtimeSinceStartup when IgnoreTimescale is set, so scaled entries stop advancing while
 * the time scale is zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SyvaNex.Unity
{
    public class SetTimeout : MonoBehaviour
    {
        /// <summary>
        /// One scheduled call; CurCount counts the runs so far, and TriggerTime is the next firing
        /// time on the clock that IgnoreTimescale selects.
        /// </summary>
        public class Data
        {
            public Callback<Data> CallbackArgs;
            public Callback Callback;

            public string Flag;
            public float Delay;
            public object Args;
            public bool IgnoreTimescale;
            public ushort MaxCount;
            public ushort CurCount { get; internal set; }
            internal float TriggerTime;
        }

        /// <summary>
        /// The list is static and shared, so every SetTimeout component that exists runs the same
        /// entries.
        /// </summary>
        public static List<Data> DelayRuns = new List<Data>();

        private void Update()
        {
            // Walks backwards so RemoveAt(i) does not shift entries not yet visited; callbacks
            // that add entries append past i and are first checked next frame. A callback that
            // removes or clears entries can leave i past the end, which is skipped.
            for (int i = DelayRuns.Count - 1; i >= 0; --i)
            {
                if (i >= DelayRuns.Count) continue;
                Data itor = DelayRuns[i];

                float curTime = itor.IgnoreTimescale ? Time.realtimeSinceStartup : Time.time;
                if (curTime < itor.TriggerTime) continue;

                // CurCount is raised and the entry retired or rescheduled before the callback
                // runs, so a callback sees its own run counted and can re-add or modify itself;
                // MaxCount 3 fires three times, and 0 behaves like 1.
                ++itor.CurCount;
                // The next time counts from now, not from TriggerTime, so a frame's lateness
                // carries into later runs: with delay 1, an entry fired at 1.02 next fires at
                // 2.02.
                if (itor.CurCount >= itor.MaxCount)
                    DelayRuns.RemoveAt(i);
                else
                    itor.TriggerTime = curTime + itor.Delay;

                // The catch keeps one failing callback from stopping the rest of this frame's
                // entries.
                try
                {
                    // Both callback fields are invoked if set, but each Add sets only one of them.
                    itor.Callback?.Invoke();
                    itor.CallbackArgs?.Invoke(itor);
                }
                catch (Exception err)
                {
                    Debug.LogError("SetTimeout Callback Invoke Error : \n" + err);
                }

            }
        }

        public static void Add(Callback callback,
                               float delay,
                               string flag = null,
                               ushort MaxCount = 1,
                               bool ignoreTimescale = false)
        {
            Data data = new Data()
            {
                Callback = callback,
                Flag = flag,
                Delay = delay,
                IgnoreTimescale = ignoreTimescale,
                MaxCount = MaxCount,
                TriggerTime = (ignoreTimescale ? Time.realtimeSinceStartup : Time.time) + delay
            };

            DelayRuns.Add(data);
        }

        public static void Add(Callback<Data> callback,
                               float delay,
                               string flag = null,
                               ushort MaxCount = 1,
                               bool ignoreTimescale = false,
                               object args = null)
        {
            Data data = new Data()
            {
                CallbackArgs = callback,
                Flag = flag,
                Delay = delay,
                Args = args,
                IgnoreTimescale = ignoreTimescale,
                MaxCount = MaxCount,
                TriggerTime = (ignoreTimescale ? Time.realtimeSinceStartup : Time.time) + delay
            };

            DelayRuns.Add(data);
        }

        public static void AddOrModify(Callback callback,
                               float delay,
                               string flag = null,
                               ushort MaxCount = 1,
                               bool ignoreTimescale = false)
        {
            // The match is by delegate equality, so the same method on the same target finds the
            // earlier entry; that entry is retimed from now but keeps its CurCount, so one already
            // at or past the new MaxCount ends at its next run.
            int index = FindIndex(callback);
            if (index < 0) Add(callback, delay, flag, MaxCount, ignoreTimescale);
            else
            {
                DelayRuns[index].TriggerTime = (ignoreTimescale ? Time.realtimeSinceStartup : Time.time) + delay;
                DelayRuns[index].Delay = delay;
                DelayRuns[index].Flag = flag;
                DelayRuns[index].MaxCount = MaxCount;
                DelayRuns[index].IgnoreTimescale = ignoreTimescale;
            }
        }

        public static void AddOrModify(Callback<Data> callback,
                               float delay,
                               string flag = null,
                               ushort MaxCount = 1,
                               bool ignoreTimescale = false,
                               object args = null)
        {
            int index = FindIndex(callback);
            if (index < 0) Add(callback, delay, flag, MaxCount, ignoreTimescale, args);
            else
            {
                DelayRuns[index].TriggerTime = (ignoreTimescale ? Time.realtimeSinceStartup : Time.time) + delay;
                DelayRuns[index].Delay = delay;
                DelayRuns[index].Flag = flag;
                DelayRuns[index].MaxCount = MaxCount;
                DelayRuns[index].IgnoreTimescale = ignoreTimescale;
                DelayRuns[index].Args = args;
            }
        }

        public static void Remove(Callback<Data> callback)
        {
            DelayRuns.RemoveAll(v => v.CallbackArgs == callback);
        }

        public static void Remove(Callback callback)
        {
            DelayRuns.RemoveAll(v => v.Callback == callback);
        }

        public static void Remove(string flag)
        {
            // A null flag removes every entry that was added without a flag.
            DelayRuns.RemoveAll(v => v.Flag == flag);
        }

        public static void Clear()
        {
            DelayRuns.Clear();
        }

        public static bool Contains(Callback<Data> callback) =>
            DelayRuns.Find(v => v.CallbackArgs == callback) != null;

        public static bool Contains(Callback callback) =>
            DelayRuns.Find(v => v.Callback == callback) != null;

        /// <summary>
        /// Returns the first match, or null if there is none.
        /// </summary>
        public static Data Find(Callback<Data> callback) =>
            DelayRuns.Find(v => v.CallbackArgs == callback);

        public static Data Find(Callback callback) =>
            DelayRuns.Find(v => v.Callback == callback);

        public static int FindIndex(Callback<Data> callback) =>
            DelayRuns.FindIndex(v => v.CallbackArgs == callback);

        public static int FindIndex(Callback callback) =>
            DelayRuns.FindIndex(v => v.Callback == callback);
    }
}
