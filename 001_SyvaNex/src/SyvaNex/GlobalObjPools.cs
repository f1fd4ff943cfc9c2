/*
 * Static facade over one shared ObjPools of IObjPoolInst, built with 100 as its constructor
 * argument; each method forwards to that pool.
 */
using System;

namespace SyvaNex {
    public static class GlobalObjPools {
        static ObjPools<IObjPoolInst> mPools = new ObjPools<IObjPoolInst>(100);

        public static IObjPoolInst Create(Type t) => mPools.Create(t);
        public static T Create<T>() where T : IObjPoolInst => mPools.Create<T>();

        public static void Release<T>(T obj) where T : IObjPoolInst => mPools.Release(obj);

        public static void ClearUp() => mPools.ClearUp();
    }
}
