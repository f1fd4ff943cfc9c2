/*
 * Tracks a set of keys, each pending or finished. When the last one finishes, it finishes each
 * parent key and dispatches EEvent.Finish. Keys are ints or strings, and each is bound to this
 * combiner so Key.Finish reports back here. Finish, FinishAnyOne and TryAllFinish all end in the
 * same completion check.
 */
using System.Collections.Generic;

namespace SyvaNex
{
    /// <summary>
    /// 同步管理器,用于管理所有异步任务是否同时完成
    /// </summary>
    public class FSyncCombiner : FEvent
    {
        public List<Key> Parents = new List<Key>();

        private Dictionary<Key, bool> FinishDic =
            new Dictionary<Key, bool>();

        public Key AddAsyncHandler(Key key)
        {
            key.Sync = this;
            FinishDic[key] = false;
            return key;
        }

        public Key AddAsyncHandler()
        {
            // Starts at the count and skips taken numbers; with keys {1, 2} it tries 2, which is
            // taken, and returns 3.
            int num = FinishDic.Count;
            while (FinishDic.ContainsKey(num)) num++;
            Key key = num;
            key.Sync = this;
            FinishDic.Add(num, false);
            return key;
        }

        public bool Finish(Key key)
        {
            if (FinishDic.ContainsKey(key))
            {
                FinishDic[key] = true;
                // Unknown keys are ignored and return false.
                return TryAllFinish();
            }
            return false;
        }

        public bool FinishAnyOne()
        {
            foreach (var pair in FinishDic)
            {
                if (pair.Value == false)
                {
                    // Returns right after the change, so enumeration does not continue. With
                    // nothing pending it returns true without dispatching.
                    FinishDic[pair.Key] = true;
                    return TryAllFinish();
                }
            }
            return true;
        }

        public void Clear()
        {
            RemoveEvent();
            FinishDic.Clear();
        }


        public bool TryAllFinish()
        {
            if (CheckIsAllFinish())
            {
                // Each parent key finishes on its own combiner, which lets completion travel up
                // nested combiners.
                Parents?.ForEach(value => value.Finish());
                DispatchEvent(EEvent.Finish, null);
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty set counts as finished, so TryAllFinish on an empty combiner still dispatches.
        /// </summary>
        public bool CheckIsAllFinish() =>
            FinishDic.Count == 0 ||
            !FinishDic.ContainsValue(false);

        public struct Key
        {
            public int Num;
            public string Str;
            public FSyncCombiner Sync;

            public override bool Equals(object obj)
            {
                // A numeric key (Str null) compares only Num, and a string key (Num -1) compares
                // only Str. The dictionary uses this together with GetHashCode.
                if (Str == null) return ((Key) obj).Num == Num;
                else if (Num == -1) return ((Key) obj).Str == Str;
                return false;
            }

            public void Finish() => Sync.Finish(this);

            public override int GetHashCode()
            {
                if (Str == null) return Num;
                else return Num + Str.GetHashCode();
            }

            /// <summary>
            /// Unlike Equals, == compares both Num and Str.
            /// </summary>
            public static bool operator ==(Key a, Key b) => a.Num == b.Num && a.Str == b.Str;

            public static bool operator !=(Key a, Key b) => a.Num != b.Num || a.Str != b.Str;

            public static implicit operator string(Key v) => v.Str;

            /// <summary>
            /// String keys use Num -1 and int keys use a null Str; Equals and GetHashCode depend on
            /// these markers.
            /// </summary>
            public static implicit operator Key(string v) => new Key() {Str = v, Num = -1};

            public static implicit operator int(Key v) => v.Num;

            public static implicit operator Key(int v) => new Key() {Str = null, Num = v};
        }

        public enum EEvent
        {
            Finish
        }
    }
}
