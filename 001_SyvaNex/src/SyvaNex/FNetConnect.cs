/*
 * Manages one TCP client connection that sends framed packets, tracks sends awaiting a reply and
 * reports its state through events. Connect starts an asynchronous connect and an optional timeout
 * thread; OnConnectCallback then either creates an FNetConnectReceive wired to OnReceive and
 * OnDisconnect or reports failure. Each packet carries an 8-byte header of command, body length
 * and a ushort packet index. The owner must call Update regularly: it stores the clock used to
 * timestamp sends, runs events and the heartbeat, and closes the connection when a waiting send
 * outlives its timeout.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Diagnostics;
using SyvaNex;

namespace SyvaNex
{
    /// <summary>
    /// 服务器连接对象 
    /// </summary>
    public class FNetConnect : FEvent
    {
        public enum EEvent
        {
            ConnectStart,           //开始连接
            ConnectSuccess,         //连接成功
            ConnectFailure,         //连接失败 EConnectFailType
            Disconnect,             //取消连接
            ReceiveData,            //接收到数据
            SendData,               //发送数据
            SendDataTimeout,        //发送等待列表中有超时未返回的
            NetError,               //网络错误
        }

        public enum EConnectFailType
        {
            ConnectTimeout, //连接超时
            ConnectFail,    //连接失败
            Other,          //其他问题
        }

        /// <summary>
        /// Static, so every connection and every receiver shares one lock; C# locks are reentrant,
        /// so Close can run while Update or the receive callback already holds it.
        /// </summary>
        public static object Locker = new object();

        public const byte PACKAGE_HEAD_LENGTH = 8;//包头长度 2字节cmd 4字节size 2字节requestCount便于前后端数据错乱时速速找出哪个数据没同步 一个uint16的数字就64k的请求数够了
        /// <summary>
        /// Record of a sent packet awaiting a reply; SendTimestamp and Timeout are both in the
        /// millisecond clock passed to Update.
        /// </summary>
        public struct SendNetData
        {
            public ushort Cmd;
            public int Id;
            public ulong SendTimestamp;
            public uint Timeout;

            public override string ToString()
            {
                return $"Send Net Timeout Data[Cmd : {Cmd}\tId : {Id}\tSendTimestamp : {SendTimestamp}\tTimeout : {Timeout}]";
            }
        }

        public string Ip;
        public int Port;
        public Socket Sock;
        public FNetConnectReceive Receive;
        public FNetHeartbeat Heartbeat;

        private Thread mThreadTimeout;
        private Dictionary<int, SendNetData> mSendWaitingDic;
        public int SendWaitTimeout = 10000; // 发送超时时间
        /// <summary>
        /// Set only by Update, so send timestamps and timeout checks use whatever clock the caller
        /// supplies.
        /// </summary>
        internal ulong mNowMillisecond; //当前的毫秒数
        /// <summary>
        /// Wraps from 65535 back to 0 as a ushort, and Close resets it to 0.
        /// </summary>
        internal ushort mPackIndex = 0; //当前的请求请求索引
        
        public bool IsConnected
        {
            get { return FNetUtils.SocketIsConnected(Sock);}
        }

        public FNetConnect() : base()
        {
            Heartbeat = new FNetHeartbeat(this);
        }
        protected override void EventHandlerError(Exception error)
        {
            //不要再继续派发消息，因为派发消息函数再有问题可能会带来野指针异常，导致程序崩溃
            throw new Exception("\n\nNo Handler Event Function Exception : " + error);
        }

        /// <summary>
        /// 一定要循环更新
        /// </summary>
        public void Update(ulong nowMillisecond)
        {
            mNowMillisecond = nowMillisecond;
            UpdateEvent(); //更新并调用事件

            Heartbeat?.Update();

            if (mSendWaitingDic != null)
            {
                lock (Locker)
                {
                    foreach (SendNetData sendData in mSendWaitingDic.Values)
                    {
                        var timeout = sendData.Timeout <= 0 ? 2u : sendData.Timeout;
                        // Elapsed time is now minus SendTimestamp; e.g. a send at 1000 with
                        // Timeout 3000 triggers at now 4001, since 3001 > 3000.
                        if ((uint)(nowMillisecond - sendData.SendTimestamp) > timeout)
                        {
                            DispatchEvent(EEvent.SendDataTimeout, FNetEventParams.CreateArgs(this, sendData));
                            // Close clears the dictionary being enumerated, so the loop must break
                            // at once; only the first expired send is reported.
                            Close();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="wait">连接等待最长时间 秒数</param>
        /// <returns></returns>
        public FNetConnect Connect(string ip, int port, float wait = 5f)
        {
            // A new waiting table is created on every call, even when the socket already exists
            // and the call returns early.
            mSendWaitingDic = new Dictionary<int, SendNetData>();

            Ip = ip;
            Port = port;
            // With a socket already present nothing more happens, so Close must run before
            // connecting again.
            if (Sock != null) return this;

            DispatchAsyncEvent(EEvent.ConnectStart, FNetEventParams.Create(this));

            Heartbeat.Reset();

            Sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // The timeout thread sleeps wait seconds turned into milliseconds, e.g. 5f gives 5000;
            // a wait of zero or less starts no timeout thread.
            if (wait > 0)
            {
                mThreadTimeout = new Thread(new ParameterizedThreadStart(OnConnectTimeout));
                mThreadTimeout.IsBackground = true;
                mThreadTimeout.Start((int)(wait * 1000));
            }

            try
            {
                Sock.BeginConnect(Ip, Port, new AsyncCallback(OnConnectCallback), null);
            }
            catch (System.Exception error)
            {
                Close();
                DispatchAsyncEvent(EEvent.ConnectFailure, FNetEventParams.CreateArgs(this, EConnectFailType.Other, error));
            }

            return this;
        }
        
        public void Send(ushort cmd, FBytes bytes, uint waitingMillisecond = 3000u)
        {
            // Close (from the receive thread too) and the reply's removal from mSendWaitingDic
            // take the same lock, so a send never meets a socket closed halfway.
            lock (Locker)
            {
                if (Sock == null || !Sock.Connected) return;

                //添加数据包头
                if (bytes == null) bytes = new FBytes(PACKAGE_HEAD_LENGTH);
                // The body length is read before the header is written, and that value goes into
                // the 4-byte size field.
                var length = bytes.Length;
                bytes.SetPosAndOffsetBuffer(0, PACKAGE_HEAD_LENGTH); //方式写入1.数据太长目前2个字节不合适 2.多线程操作时pos会被修改并不是发送时的数据的位置 会被移动，导致发送的数据有错误
                // FNetConnectReceive reads the header as a ushort command at 0, an int length at 2
                // and a ushort index at 6, so these writes must keep that order and size.
                bytes.Write(cmd);
                bytes.Write(length);
                bytes.Write(mPackIndex++);//写入请求索引, 便于前后端数据错乱时快速找出哪个数据没同步
                Sock.Send(bytes.Buffer, bytes.Length, SocketFlags.None);
                // A wait of 0 sends without tracking, so no reply is expected and Update never
                // times it out.
                if (waitingMillisecond != 0)
                {
                    mSendWaitingDic.Add(mPackIndex, new SendNetData { Cmd = cmd, Id = mPackIndex - 1, SendTimestamp = mNowMillisecond, Timeout = waitingMillisecond });
                }
                DispatchAsyncEvent(EEvent.SendData, FNetEventParams.Create(this, 0, bytes)); //派发发送事件
            }
        }
        
        public void Close()
        {
            // The receive thread closes on a disconnect too, so both callers take turns.
            lock (Locker)
            {
                if (Sock == null) return;
                Debug.WriteLine(FUtils.StrFormat(new object[] { "FNetConnect Close > ", FUtils.GetDebugCallStack(int.MaxValue) }));
                if (mThreadTimeout != null)
                {
                    // The timeout thread may itself be running Close through OnConnectTimeout, and
                    // it is not aborted from within itself.
                    if (Thread.CurrentThread != mThreadTimeout) mThreadTimeout.Abort();
                    mThreadTimeout = null;
                }

                mSendWaitingDic?.Clear();
                if (Sock.Connected)
                {
                    Sock.Shutdown(SocketShutdown.Both);
                }
                // Disconnect is dispatched before the receiver and the socket are torn down.
                DispatchAsyncEvent(EEvent.Disconnect, FNetEventParams.Create(this));
                mPackIndex = 0; //重置序列号

                if (Receive != null)
                {
                    Receive.Dispose();
                    Receive = null;
                }
                Heartbeat.Reset();
                Sock.Close();
                Sock = null;
            }
        }
        
        #region private
        /// <summary>
        /// After the sleep, a socket still present but not connected counts as a timeout:
        /// OnConnectCallback runs on this thread and takes its failure branch, which closes and
        /// reports ConnectTimeout.
        /// </summary>
        protected virtual void OnConnectTimeout(object state)
        {
            Thread.Sleep((int)state);
            if (Sock == null || IsConnected) return;
            OnConnectCallback(null);
            Close();
        }
        
        protected virtual void OnConnectCallback(IAsyncResult state)
        {
            if (Sock == null) return;
            if (Sock.Connected)
            {
                if (mThreadTimeout != null)
                {
                    mThreadTimeout.Abort();//停止超时线程
                    mThreadTimeout = null;
                }
                this.Sock.EndConnect(state);
                DispatchAsyncEvent(EEvent.ConnectSuccess, FNetEventParams.Create(this));

                // Reception starts only after ConnectSuccess has been dispatched.
                Receive = new FNetConnectReceive();
                Receive.AddEvent(FNetConnectReceive.EEvent.ReceiveData, OnReceive);
                Receive.AddEvent(FNetConnectReceive.EEvent.Disconnect, OnDisconnect);
                Receive.Init(Sock);
            }
            else
            {
                // This is checked before Close because Close sets mThreadTimeout to null; it is
                // how a timeout is told apart from a failed connect.
                var isTimeout = Thread.CurrentThread == mThreadTimeout;
                Close();
                if (isTimeout)
                {
                    DispatchAsyncEvent(EEvent.ConnectFailure, FNetEventParams.CreateArgs(this, EConnectFailType.ConnectTimeout, ""));
                }
                else
                {
                    DispatchAsyncEvent(EEvent.ConnectFailure, FNetEventParams.CreateArgs(this, EConnectFailType.ConnectFail, ""));
                }
            }
        }
        
        protected virtual void OnReceive(FEventParams args)
        {
            var argsNet = args.T<FNetReceiveEventParams>();
            // Heartbeat replies go to the heartbeat only; every other command is dispatched as
            // ReceiveData with its body wrapped in FBytes, or with an empty FBytes of 32 when the
            // packet had no body.
            if (argsNet.Cmd != Heartbeat.HeartCmd)
                DispatchEvent(EEvent.ReceiveData, FNetEventParams.Create(this, argsNet.Cmd, argsNet.Bytes == null ? new FBytes(32) : new FBytes(argsNet.Bytes)));
            else Heartbeat?.OnReceiveServerHeart();//心跳响应内部处理
            
            lock (Locker)
            {
                // Whatever the command, the server's packet index clears the matching waiting
                // send, so Update no longer times it out.
                mSendWaitingDic.Remove(argsNet.ServerPackIndex);
            }
        }
        protected virtual void OnDisconnect(FEventParams args)
        {
            Close();
        }
        #endregion
        
        public override void Dispose()
        {
            // Close runs while Heartbeat is still set, since Close calls Heartbeat.Reset.
            Close();
            Heartbeat.Dispose();
            Heartbeat = null;
            
            base.Dispose();
        }

        public override string ToString()
        {
            return ("FNetConnect:[" + "Ip:" + Ip + ", " + "Port:" + Port + ", " + "Connected:" + IsConnected + "]");
        }
    }
}
