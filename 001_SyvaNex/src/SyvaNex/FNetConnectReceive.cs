/*
 * Reads packets from a connected socket in two phases: first the 8-byte header, then a body of the
 * length the header gives. Each asynchronous read fills mData from mReadedLength until
 * mReadMaxLength bytes have arrived, so a partial read just starts another read for the rest. A
 * full packet is dispatched as ReceiveData with its command and the server's packet index, then
 * the state resets for the next header. Zero bytes read, a socket error or a negative length
 * dispatch Disconnect and stop reading.
 */
using System;
using System.Net.Sockets;

namespace SyvaNex
{
    /// <summary>
    /// 服务端读取包
    /// </summary>
    public class FNetConnectReceive : FEvent
    {
        public enum EEvent
        {
            Disconnect,
            ReceiveData,
            ReceiveParseDataError, // 解析数据出错
        }

        public Socket Sckt;

        private ushort mServerPackIndex; // 请求索引
        private byte[] mData = null;
        private int mReadedLength = 0;
        /// <summary>
        /// Starts at the header size; after a header it holds the body length, and ResetData sets
        /// it back.
        /// </summary>
        private int mReadMaxLength = FNetConnect.PACKAGE_HEAD_LENGTH;
        private ushort mCmd = 0;
        private bool mIsReadedHead = false;

        public FNetConnectReceive() : base()
        {
        }

        protected override void EventHandlerError(Exception error)
        {
            //不要再继续派发消息，因为派发消息函数再有问题可能会带来野指针异常，导致程序崩溃
            throw new Exception("\n\nNo Handler Event Function Exception : " + error);
        }
        
        public FNetConnectReceive Init(Socket sckt)
        {
            Sckt = sckt;
            BeginReceiveData();
            return this;
        }

        protected virtual void BeginReceiveData()
        {
            if (Sckt == null || !Sckt.Connected) return;
            if (mData == null) mData = new byte[mReadMaxLength];
            // Reads only the bytes still missing, into the part of mData not yet filled.
            Sckt.BeginReceive(mData, mReadedLength, mReadMaxLength - mReadedLength, SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
        }

        private void ReceiveCallback(IAsyncResult state)
        {
            // Close disposes this receiver under the same lock, so a callback never dispatches on
            // a disposed receiver.
            lock (FNetConnect.Locker)
            {
                // Once Dispose has cleared Sckt, a late callback returns here without dispatching.
                if (Sckt == null || !Sckt.Connected) return;
                int len = 0;
                try
                {
                    len = Sckt.EndReceive(state);
                }
                catch (SocketException)
                {
                    DispatchEvent(EEvent.Disconnect, FNetReceiveEventParams.Create(this));
                    return;
                }

                mReadedLength += len;
                // Zero bytes means the peer closed the connection, and no further read is started.
                if (len == 0)
                {
                    DispatchEvent(EEvent.Disconnect, FNetReceiveEventParams.Create(this));
                }
                else if (mReadedLength < mReadMaxLength)
                {
                    BeginReceiveData();
                }
                else if (!mIsReadedHead)
                {
                    // For example, header bytes 05 00, 0C 00 00 00, 03 00 read on a little-endian
                    // machine give command 5, body length 12 and index 3, so the next phase reads
                    // 12 bytes.
                    mCmd = BitConverter.ToUInt16(mData, 0);
                    mReadMaxLength = BitConverter.ToInt32(mData, 2);
                    mServerPackIndex = BitConverter.ToUInt16(mData, 6);
                    mIsReadedHead = true;
                    mData = null;
                    mReadedLength = 0;

                    // An empty body is dispatched with null data at once, and the reset makes the
                    // read below fetch the next header.
                    if (mReadMaxLength == 0)
                    {
                        DispatchEvent(EEvent.ReceiveData, FNetReceiveEventParams.Create(this, mServerPackIndex, mCmd, null));
                        ResetData();
                    }
                    else if (mReadMaxLength < 0 || mReadMaxLength > int.MaxValue)
                    {
                        DispatchEvent(EEvent.Disconnect, FNetReceiveEventParams.Create(this));
                        return;
                    }
                    BeginReceiveData();
                }
                else
                {
                    DispatchEvent(EEvent.ReceiveData, FNetReceiveEventParams.Create(this, mServerPackIndex, mCmd, mData));
                    ResetData();
                    BeginReceiveData();
                }
            }
        }

        private void ResetData()
        {
            mIsReadedHead = false;
            mReadMaxLength = FNetConnect.PACKAGE_HEAD_LENGTH;//包头长度
            mData = null;
            mReadedLength = 0;
            mCmd = 0;
            mServerPackIndex = 0;
        }


        public override void Dispose()
        {
            base.Dispose();
            ResetData();
            Sckt = null;
        }
    }
}
