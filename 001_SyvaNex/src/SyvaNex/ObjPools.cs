using System;
using System.Collections.Generic;

namespace SyvaNex
{
    /// <summary>
    /// Pool of released instances, kept per exact type, at most Max of each type.
    /// </summary>
    public class ObjPools<T> where T : IObjPoolInst
    {
        public int Max;
        private Dictionary<Type, Stack<T>> mPools = new Dictionary<Type, Stack<T>>();

        public ObjPools(int max)
        {
            Max = max;
        }

        /// <summary>
        /// A released instance of type t when one is pooled, else a new one; OnAwake runs on it
        /// every time.
        /// </summary>
        public T Create(Type t)
        {
            T obj;
            lock (mPools)
            {
                if (mPools.TryGetValue(t, out var stack) && stack.Count > 0) obj = stack.Pop();
                else obj = (T)Runtime.Instance(t);
            }
            obj.OnAwake();
            return obj;
        }

        public TSub Create<TSub>() where TSub : T => (TSub)Create(typeof(TSub));

        public void Release(T obj)
        {
            lock (mPools)
            {
                if (!mPools.TryGetValue(obj.GetType(), out var stack))
                {
                    stack = new Stack<T>();
                    mPools.Add(obj.GetType(), stack);
                }
                if (stack.Count < Max) stack.Push(obj);
            }
        }

        public void ClearUp()
        {
            lock (mPools)
            {
                mPools.Clear();
            }
        }
    }
}
