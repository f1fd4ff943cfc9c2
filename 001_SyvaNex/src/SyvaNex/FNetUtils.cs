/*
 * Provides two socket helpers: one finds the host's first IPv4 address through DNS, and the other
 * checks whether a socket is still usable by attempting a zero-byte send.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace SyvaNex
{
    public static class FNetUtils
    {
        static readonly byte[] SOCKET_IS_CONNECTED_CACHE_BUFFER = new byte[0];
        /// <summary>
        /// 获取本机局域网Ip
        /// </summary>
        /// <returns></returns>
        public static string LocalIp
        {
            get
            {
                // 获取本地的IP地址  
                IPAddress[] addressList = Dns.GetHostAddresses( Dns.GetHostName() );
                string localIp = null;
                // Takes the first IPv4 entry in the order DNS returns. A host without one gives
                // null, which makes FNetServer.Startup(port, maxListen) return false.
                for( int i = 0 ; i < addressList.Length ; i ++ )
                {
                    if( addressList[i].AddressFamily == AddressFamily.InterNetwork )
                    {
                        localIp = addressList[i].ToString();
                        break;
                    }
                }
                return localIp;
            }
        }

        /// <summary>
        /// 检测net在连接状态
        /// </summary>
        /// <param name="net"></param>
        /// <returns></returns>
        public static bool SocketIsConnected( System.Net.Sockets.Socket net )
        {
            if( net == null )
                return false;
            if( !net.Connected ) //原生②
                return false;

            try
            {
                // A zero-byte send moves no data but lets the socket report an error if the
                // connection has failed.
                net.Send( SOCKET_IS_CONNECTED_CACHE_BUFFER , 0 , SocketFlags.None );
            }
            catch( System.Net.Sockets.SocketException e ) // 10035 == WSAEWOULDBLOCK 无法立即完成非阻止性套接字上的操作
            {
                // A would-block error still counts as connected; any other socket error, or any
                // other exception, counts as disconnected.
                if( e.NativeErrorCode != 10035 )
                    return false;
            }
            catch( Exception )
            {
                return false;
            }
            return true;
        }
    }
}
