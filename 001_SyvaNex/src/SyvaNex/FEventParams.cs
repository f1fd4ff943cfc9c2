/*
 * Pooled argument object for FEvent dispatches. The static Create methods take an instance of the
 * requested subtype from a shared pool, build that pool on first use, and attach positional Args;
 * Dispose hands the instance back.
 */
using System;

namespace SyvaNex {
    public class FEventParams : IFEventParams, IObjPoolInst
    {
        static public int MAX_POOL = 10;
        static public ObjPools<FEventParams> pools;
        virtual public bool IsBlockEvent { get; set; }
        virtual public bool IsAutoDispose { get; set; }
        
        public object[] Args;

        public IFEvent Target;

        public virtual void OnAwake() {
            IsAutoDispose = true;
            IsBlockEvent = false;
        }

        public virtual void Dispose() {
            // Releases first and clears references after; subclasses clear their own fields and
            // then call this.
            pools.Release(this);
            Args = null;
            Target = null;
        }

        public virtual t T<t>() where t : FEventParams {
            return (t)this;
        }

        public static FEventParams Create(params object[] args) => Create<FEventParams>(args);
        public static T Create<T>(params object[] args) where T : FEventParams => (T)Create(typeof(T), args);

        public static FEventParams Create(Type t, params object[] args) {
            // MAX_POOL only has an effect if it is changed before the first Create builds the
            // pool.
            if(pools == null) {
                pools = new ObjPools<FEventParams>(MAX_POOL);
            }

            var res = pools.Create(t);
            res.Args = args;
            return res;
        }
    }
}
