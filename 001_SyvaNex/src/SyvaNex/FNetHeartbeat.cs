/*
 * Keeps a client connection alive by sending an empty packet with HeartCmd and measuring the round
 * trip when the server answers. StartSend stamps the send time and zeroes mReceivedTime, which
 * stops Update from sending again until OnReceiveServerHeart records the reply. Update then sends
 * once more after Interval milliseconds have passed since that reply. Both timestamps come from
 * Conn.mNowMillisecond, so the caller must call Update regularly while that clock advances.
 */
using System.Diagnostics;

namespace SyvaNex
{
    //客户端心跳
    public class FNetHeartbeat
    {
        /// <summary>
        /// 绑定的客户端连接
        /// </summary>
        public FNetConnect Conn;
        /// <summary>
        ///  与服务器连接延迟， 如果心跳发送超时 延迟直接可以判断是否与服务器保持连接
        /// </summary>
        public ulong DelayMillisecond { get; private set; }
        /// <summary>
        /// 已发送数
        /// </summary>
        public uint SendedCount { get; private set; }
        /// <summary>
        /// 发送心跳使用的 指令
        /// </summary>
        public ushort HeartCmd = 1;
        /// <summary>
        /// 发送心跳的 时间间隔(ms)
        /// </summary>
        public uint Interval = 3000;
        /// <summary>
        /// 发送心跳的超时时间(ms)
        /// </summary>
        public uint Timeout = 5000;

        private ulong mSendTime = 0;
        //心跳包 发送时间
        private ulong mReceivedTime = 1;//上次收到心跳包的时间
        public FNetHeartbeat( FNetConnect conn )
        {
            this.Conn = conn;
        }

        /// <summary>
        /// 发送
        /// </summary>
        public void StartSend()
        {
            if( Conn == null || !Conn.IsConnected ) return;
            mReceivedTime = 0;
            mSendTime = Conn.mNowMillisecond;
            SendedCount++;
            // The body is null, so only a header goes out, and Timeout is passed through as Send's
            // third argument.
            Conn.Send( HeartCmd, null, Timeout );
            Debug.WriteLine( FUtils.StrFormat("Heartbeat Send > SendTime :" , mSendTime , "\tSendCount :" , SendedCount , "\tPackIndex :" , Conn.mPackIndex ) );
        }
        /// <summary>
        /// 当接收到 服务器的 心跳包时 发生
        /// </summary>
        public void OnReceiveServerHeart()
        {
            // The round trip in ms: a heartbeat sent at 10000 and answered at 10045 gives 45.
            DelayMillisecond = Conn.mNowMillisecond - mSendTime;
            mReceivedTime = Conn.mNowMillisecond;
            
            Debug.WriteLine( FUtils.StrFormat("Heartbeat Receive : " , DelayMillisecond , "\tNow :" , Conn.mNowMillisecond ,"\tSendTime :", mSendTime , "\tSendCount :" , SendedCount, "\tPackIndex :" , Conn.mPackIndex ) );
        }
        public void Update()
        {
            // The ulong gap is cut to uint before the comparison. After Reset, mReceivedTime is 1,
            // so with Interval 3000 the first heartbeat goes out once the clock passes 3001.
            if( Conn != null && mReceivedTime > 0 && (uint)(Conn.mNowMillisecond - mReceivedTime) > Interval )
            {
                StartSend();
            }
        }
        public void Reset()
        {
            mSendTime = 0;
            DelayMillisecond = 0;
            mReceivedTime = 1;
        }
        public void Dispose()
        {
            this.Conn = null;
        }
    }
}
