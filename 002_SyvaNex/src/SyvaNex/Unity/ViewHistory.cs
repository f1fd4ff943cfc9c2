/*
 * Global stack of earlier main views, each stored with its module key and a handler that can
 * restore saved data. PopAndShow takes the top entry, shows that module's view and hands the
 * handler to it. Remove drops every entry for one module and keeps the rest in order.
 */
using System.Collections.Generic;

namespace SyvaNex.Unity
{
    public static class ViewHistory
    {
        public struct HistoryInfo
        {
            public System.Enum               ModuleName;
            public HistoryRecoverHandler Handler;
        }

        public abstract class HistoryRecoverHandler
        {
            public    object[] Datas;

            /// <summary>
            /// Returns the handler itself, so a caller can create it, save data and pass it to Push
            /// in one expression.
            /// </summary>
            public virtual HistoryRecoverHandler Save(params object[] argsData)
            {
                Datas = argsData;
                return this;
            }
            public abstract void OnRecover();
        }
        
        private static Stack<HistoryInfo> mMainViewList = new Stack<HistoryInfo>();

        public static int Count => mMainViewList.Count;

        public static void Push(System.Enum            module, HistoryRecoverHandler  recoverHandler)
        {
            mMainViewList.Push(new HistoryInfo() { Handler = recoverHandler, ModuleName = module });
        }
        public static HistoryInfo Pop() => mMainViewList.Pop();
        public static HistoryInfo Peek() => mMainViewList.Peek();
        public static void Clear() => mMainViewList.Clear();

        public static void Remove(System.Enum moduleName)
        {
            // ToArray lists entries from top to bottom, so pushing from the end back rebuilds the
            // original order. Example: top A, B, A, C with Remove(A) leaves top B, C.
            var ary = mMainViewList.ToArray();
            mMainViewList.Clear();
            for (int i = ary.Length-1; i >=0; i--)
            {
                // object.Equals compares the boxed enum values, so the same member of the same
                // enum type matches.
                if(!object.Equals(ary[i].ModuleName, moduleName))
                    mMainViewList.Push(ary[i]);
            }
        }

        public static void PopAndShow()
        {
            // An empty history does nothing instead of letting Pop throw.
            if (Count > 0)
            {
                var info = Pop();
                var v = ModuleMng.Get(info.ModuleName).ViewShow();
                v.HistoryRecoverHandler = info.Handler;
            }
        }

        public static void Foreach(Callback<HistoryInfo> call)
        {
            // Enumeration runs from the most recent entry to the oldest.
            if(mMainViewList.Count>0)
                foreach (var c in mMainViewList)
                {
                    call(c);
                }
        }
    }
}
