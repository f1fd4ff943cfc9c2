/*
 * Keeps a static list of FNetConnect objects and drives them all from one Update call. Disposed
 * connections stay in the list until the next Update removes them, because Remove and Clear only
 * dispose them. Changes to the list and the Update pass take Locker, while Get and GetFirst read
 * the list without it.
 */
using System.Collections.Generic;

namespace SyvaNex
{

    public static class FNetMng
    {
        public static List<FNetConnect> NetList = new List<FNetConnect>();
        public static object Locker = new object();

        public static void Update(ulong nowMillisecond)
        {
            lock (Locker)
            {
                int i = 0;
                // The index advances only when nothing is removed, so the entry shifted into slot
                // i is checked next.
                while (i < NetList.Count)
                {
                    if (NetList[i].IsDisposed)
                    {
                        NetList.RemoveAt(i);
                    }
                    else
                    {
                        NetList[i].Update(nowMillisecond);
                        i++;
                    }
                }
            }
        }


        public static void Remove(string ip, int port)
        {
            lock (Locker)
            {
                for (int i = 0; i < NetList.Count; i++)
                {
                    if (NetList[i].Ip == ip && NetList[i].Port == port && !NetList[i].IsDisposed) NetList[i].Dispose();
                }
            }
        }

        public static void Clear()
        {
            lock (Locker)
            {
                for (int i = 0; i < NetList.Count; i++)
                {
                    if (!NetList[i].IsDisposed) NetList[i].Dispose();
                }

                // With every entry disposed, this pass only prunes the list.
                Update(0);
                NetList.Clear();
            }
        }


        public static FNetConnect GetFirst()
        {
            // Throws when the list is empty.
            return NetList[0];
        }

        public static FNetConnect Get(string ip, int port)
        {
            for (int i = 0; i < NetList.Count; i++)
            {
                if (NetList[i].Ip == ip && NetList[i].Port == port) return NetList[i];
            }
            return null;
        }

        public static FNetConnect Create()
        {
            FNetConnect netConnect = new FNetConnect();
            lock (Locker)
            {
                NetList.Add(netConnect);
            }
            return netConnect;
        }

        public static FNetConnect Create(string ip, int port, int wait = 5)
        {
            FNetConnect netConnect = new FNetConnect();
            lock (Locker)
            {
                NetList.Add(netConnect);
            }
            // The connection is listed before Connect starts, so Update reaches it while it is
            // still connecting; wait is in seconds.
            netConnect.Connect(ip, port, wait);
            return netConnect;
        }
    }
}
