using System.Net.Sockets;

namespace SyvaNex
{
    /// <summary>
    /// 网络工具
    /// </summary>
    public static class FNetUtils
    {
        /// <summary>
        /// 判断Socket是否还连接着
        /// </summary>
        /// <param name="socket"></param>
        /// <returns></returns>
        public static bool SocketIsConnected(Socket socket)
        {
            if (socket == null) return false;
            bool part1 = socket.Poll(1000, SelectMode.SelectRead);
            bool part2 = (socket.Available == 0);
            if (part1 && part2)
                return false;
            else
                return true;
        }
    }
}
