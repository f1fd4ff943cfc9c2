/*
 * Runs a TCP server that accepts clients asynchronously and frames each message with a header
 * holding a command, a body length and a per-client sequence number. It reports connects, closes,
 * received data and errors as events. ClientListen registers each accepted socket in ClientConnDic
 * and starts a receive chain in which ReceiveCallback alternates between reading a header and
 * reading its body, checking the sequence number before any body is read. Heartbeat packets are
 * answered directly and every other packet is raised as ReceiveData. The static Locker, shared by
 * all server instances and by FNetSyncerServer, guards ClientConnDic and the Send overloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SyvaNex
{
    public class FNetServer : FEvent
    {
        public enum EEvent : int
        {
            ///<summary> 玩家连接服务器 | Param : FNetServerEventParams</summary>
            ClientConnect ,
            ///<summary> 玩家断开服务器 | Param : FNetServerEventParams.Client</summary>
            ClientClose ,
            ///<summary> 接收到玩家网络数据 | Param : FNetServerEventParams</summary>
            ReceiveData ,
            ///<summary> 发送网络数据 | Param : FNetEventParams</summary>
            SendData ,
            ///<summary> 发送网络数据字节数组 | Param : FNetServerEventParams</summary>
            SendDataBytes ,
            ///<summary> 主动断开服务器 </summary>
            ServerDisconnect ,
            ///<summary> 服务器发生错误 | Param : FEventParams(ErrorMessage)> </summary>
            ServerNetError ,
        }
        ///<summary> 网络处理程序 </summary>
        public delegate void cmdHandler( object args );
        /// <summary> 玩家连接信息类 </summary>
        public class ClientConnected
        {
            /// <summary> 连接Id</summary>
            public int Id;
            //收包序号
            public ushort PackIndex;
            /// <summary> 玩家连接的Socket对象 </summary>
            public Socket Sock;
            /// <summary> 玩家连接的Ip </summary>
            public string Ip;
            /// <summary> 玩家连接的端口 </summary>
            public int Port;
            /// <summary>
            /// Probes the socket with a zero-byte send through FNetUtils.SocketIsConnected, so each
            /// read of this property touches the socket.
            /// </summary>
            public bool IsConnected => FNetUtils.SocketIsConnected( Sock );
            public override string ToString()
            {
                return "Cmd : "+ Cmd + "    Id : " + Id + "    Ip:" + Ip + " : " + Port + "    PackIndex : " + PackIndex;
            }

            #region package Recive/Send Status and Bytes

            /// <summary> 数据 </summary>
            public byte[] DataBytes = null;
            /// <summary> 是否已收数据头 </summary>
            public bool IsReadedHead = false;
            /// <summary> 收数据长度 </summary>
            public int ReadedLength = 0;
            /// <summary> 读取总长度 </summary>
            public int ReadMaxLength = FNetConnect.PACKAGE_HEAD_LENGTH;
            /// <summary> 数据包指令 </summary>
            public ushort Cmd = 0;
            #endregion
        }

        /// <summary> 接收客户端连接数据Socket对象 </summary>
        public Socket ServerSocket;

        /// <summary> 玩家连接信息字典集合 </summary>
        public Dictionary<int , ClientConnected> ClientConnDic;

        /// <summary> 是否已运行服务器 </summary>
        public bool IsStartup => ServerSocket != null;

        // 心跳包指令
        public ushort HeartCmd = 1;
        ///<summary> 数据包体最大长度 | 超出或为负的包头关闭该客户端 </summary>
        public int MaxDataLength = 16 * 1024 * 1024;
        ///<summary> 静态线程锁对象 | 多线程访问客户端连接时需要锁 | (lock Locker) { 操作共享资源 }</summary>
        static internal object Locker = new object();
        public int Port = 0;
        /// <summary>
        /// Routes exceptions the FEvent base reports through this hook into ServerNetError events
        /// carrying the exception text; Startup, RawSend and ReceiveCallback also call it directly.
        /// </summary>
        protected override void EventHandlerError( Exception error )
        {
            DispatchEvent( EEvent.ServerNetError , FEventParams.Create( error.ToString() ) );
        }
        /// <summary>
        /// Binds to the first IPv4 address that FNetUtils.LocalIp finds for the host name, and
        /// returns false without creating any socket when there is none.
        /// </summary>
        public bool Startup( int port , int maxListen )
        {
            string ip = FNetUtils.LocalIp;
            if( ip == null ) return false;
            return Startup( ip , port , maxListen );
        }
        public bool Startup( string ip , int port , int maxListen )
        {
            try
            {
                // Every Startup makes a new dictionary, so clients from an earlier run are not
                // carried over.
                ClientConnDic = new Dictionary<int , ClientConnected>();
                ServerSocket = new Socket( AddressFamily.InterNetwork , SocketType.Stream , ProtocolType.Tcp );
                ServerSocket.Bind( new IPEndPoint( IPAddress.Parse( ip ) , port ) );
                ServerSocket.Listen( maxListen );
                Port = port;
                // Only one accept is pending at a time and ClientListen re-arms it after each
                // client; without this first call no client would be accepted.
                ServerSocket.BeginAccept( ClientListen , ServerSocket );
                return true;
            }
            catch( Exception e )
            {
                // A failure to parse the address, bind or listen is raised as ServerNetError and
                // yields false.
                EventHandlerError( e );
                return false;
            }
        }
        public virtual void Update()
        {
            UpdateEvent();
        }

        /// <summary>
        /// Closes every client and the listening socket under Locker, then raises ServerDisconnect
        /// outside the lock; this method itself raises no ClientClose events.
        /// </summary>
        public virtual void Disconnect()
        {
            lock( Locker )
            {
                foreach( ClientConnected connClient in ClientConnDic.Values )
                {
                    if( connClient.Sock.Connected ) connClient.Sock.Shutdown( SocketShutdown.Both );
                    connClient.Sock.Close();
                }
                ClientConnDic.Clear();
                // Setting ServerSocket to null makes IsStartup false and stops the catch in
                // ClientListen from re-arming accept.
                ServerSocket.Close();
                ServerSocket = null;
            }
            DispatchEvent( EEvent.ServerDisconnect , null );
        }

        /// <summary>
        /// 向所有连接的客户端发送数据, 参考frame.Send | 方法内有线程锁
        /// </summary>
        /// <param name="Cmd"></param>
        /// <param name="bytes"></param>
        public virtual void Send( ushort cmd , FBytes bytes )
        {
            // The per-client overload takes the same Locker again, which Monitor allows on the
            // owning thread. Holding it across the loop keeps ClientConnDic from changing while
            // its keys are enumerated.
            lock( Locker )
            {
                foreach( int id in ClientConnDic.Keys ) Send( id , cmd , bytes );
            }
        }

        /// <summary>
        /// Sends a header-only packet to one client; heartbeat replies go out through this
        /// overload.
        /// </summary>
        public virtual void Send( ushort cmd , int clientId )
        {
            Send( clientId , cmd , null );
        }

        /// <summary>
        /// 发送自定义数据包给指定的客户端
        /// </summary>
        /// <param name="clientId">客户端Id</param>
        /// <param name="cmd">指令</param>
        /// <param name="bytes">发送的数据</param>
        public virtual void Send( int clientId , ushort cmd , FBytes bytes )
        {
            lock( Locker )
            {
                ClientConnected client;
                if( !ClientConnDic.TryGetValue( clientId , out client ) ) return;
                // The header carries the client's current PackIndex, the same counter that
                // CheckPackIndex advances for incoming packets.
                bytes = PackagingSendBytes( client , bytes , cmd );
                RawSend( client , bytes.Buffer , bytes.Length );
            }
        }
        /// <summary>
        /// A null body becomes a header-sized buffer; otherwise the body buffer is wrapped with the
        /// header length as the offset argument. The header is then written in order: command as
        /// ushort, length as int, PackIndex as ushort. This matches the offsets 0, 2 and 6 that
        /// ReceiveCallback reads.
        /// </summary>
        public virtual FBytes PackagingSendBytes( ClientConnected client , FBytes bytes , ushort cmd )
        {
            if( bytes == null ) bytes = new FBytes( FNetConnect.PACKAGE_HEAD_LENGTH );
            else bytes = new FBytes( bytes.Buffer , 0 , FNetConnect.PACKAGE_HEAD_LENGTH , bytes.Length );
            // Length is taken before any header field is written, so it reflects the buffer
            // exactly as it was built in the line above.
            int dataLen = bytes.Length;
            bytes.Write( cmd ); //写入指令
            bytes.Write( dataLen ); //写入指令体长度
            bytes.Write( client.PackIndex );
            return bytes;
        }

        /// <summary> 最原始的发送方法 </summary>
        public virtual void RawSend( ClientConnected client , byte[] bytes , int len )
        {
            try
            {
                // Nothing is sent and no event is raised when the socket is missing or already
                // reports disconnected.
                if( client.Sock != null && client.Sock.Connected )
                {
                    client.Sock.Send( bytes , len , SocketFlags.None );
                    // SendDataBytes fires only after Socket.Send has returned without throwing.
                    DispatchEvent( EEvent.SendDataBytes , FNetServerEventParams.CreateArgs( client , bytes ) );
                }
            }
            catch( Exception e )
            {
                EventHandlerError( e );
            }
        }

        /// <summary> 监听客户端连接的回调函数 </summary>
        protected virtual void ClientListen( IAsyncResult ar )
        {
            try
            {
                lock( Locker )
                {
                    // Accepting and registering happen under Locker, so ClientConnDic does not
                    // change while a send loop or ClientClose is using it.
                    Socket connSocket = ServerSocket.EndAccept( ar );
                    // The client's id is the accepted socket's hash code. Its sequence counter
                    // starts at 0, so the first packet the client sends must carry index 0.
                    ClientConnected client = new ClientConnected()
                    {
                        Sock = connSocket ,
                        Id = connSocket.GetHashCode() ,
                        Ip = ((IPEndPoint)connSocket.RemoteEndPoint).Address.ToString() ,
                        Port = ((IPEndPoint)connSocket.RemoteEndPoint).Port ,
                        PackIndex = 0
                    };
                    // Add throws on a repeated id. That case reaches the catch, which re-arms
                    // accept, but this socket is then neither registered nor read.
                    ClientConnDic.Add( client.Id , client );
                    ClientConnect( client );
                    BeginReceive( client );
                    // Re-arming is the last step in the try, so an exception earlier in the block
                    // skips it and the catch re-arms accept instead.
                    ServerSocket.BeginAccept( ClientListen , ServerSocket );
                }
            }
            catch( Exception e )
            {
                // Only the message is logged; accept failures raise no ServerNetError.
                Debug.WriteLine( e.Message );
                // 继续监听下一个客户端 (Disconnect 后 ServerSocket 为 null)
                lock( Locker ) ServerSocket?.BeginAccept( ClientListen , ServerSocket );
            }
        }
        /// <summary> 客户端连接时执行 </summary>
        protected virtual void ClientConnect( ClientConnected client )
        {
            DispatchEvent( EEvent.ClientConnect , FNetServerEventParams.Create( client ) );
        }
        /// <summary> 客户端断开时执行 </summary>
        protected virtual void ClientClose( ClientConnected client )
        {
            // Called from the receive callback and from CheckPackIndex. Removing an id that is
            // already gone does nothing, so the removal tolerates a repeat.
            lock( Locker )
            {
                Debug.WriteLine( FUtils.StrFormat( client.Sock.Connected + " | FNetServer ClientClose > " , FUtils.GetDebugCallStack() ) );
                ClientConnDic.Remove( client.Id );
                if( client.Sock.Connected )
                {
                    client.Sock.Shutdown( SocketShutdown.Both );
                }
                client.Sock.Close();
            }
            DispatchEvent( EEvent.ClientClose , FNetServerEventParams.Create( client ) );
        }
        //开始接收客户端数据
        protected virtual void BeginReceive( ClientConnected client )
        {
            // A null buffer marks the start of a new phase. It is sized to the full length wanted,
            // whether header or body, and kept until that many bytes have arrived, over as many
            // receives as needed.
            if( client.DataBytes == null ) client.DataBytes = new byte[client.ReadMaxLength];
            // Reads at offset ReadedLength and asks only for the missing bytes, so data from the
            // next packet never lands in this buffer. For example, wanting 8 bytes with 5 already
            // read asks for 3 at offset 5.
            client.Sock.BeginReceive(
                    client.DataBytes , client.ReadedLength ,
                    client.ReadMaxLength - client.ReadedLength ,
                    SocketFlags.None , ReceiveCallback , client);
        }
        private void ReceiveCallback( IAsyncResult ar )
        {
            ClientConnected client = (ClientConnected)ar.AsyncState;
            try
            {
                // A closed or reset socket throws SocketException here, and that exception is
                // handled below as a disconnect.
                int datalen = client.Sock.EndReceive( ar );
                client.ReadedLength += datalen;

                // An orderly shutdown by the peer shows up as a zero-byte read.
                if( datalen == 0 ) // 客户端连接关闭
                {
                    Debug.WriteLine( "Client Close" );
                    ClientClose( client );
                    return;
                }
                else if( client.ReadedLength < client.ReadMaxLength ) // 长度不完整 , 再次等待数据
                {
                    // On a partial read the current buffer is kept and the rest is requested.
                    BeginReceive( client );
                    return;
                }
                // 长度完整
                if( !client.IsReadedHead ) // > 已完成读取长度且未读取包头
                {
                    // 获取数据包指令
                    client.Cmd = BitConverter.ToUInt16( client.DataBytes , 0 );
                    // 获取数据包长度
                    client.ReadMaxLength = BitConverter.ToInt32( client.DataBytes , 2 );
                    // The thrown exception reaches the generic catch, which closes the client and
                    // raises ServerNetError. With the default 16 MiB limit, a header claiming
                    // 20000000 bytes closes the client.
                    if( client.ReadMaxLength < 0 || client.ReadMaxLength > MaxDataLength ) throw new Exception( "Pack Length Error    " + client );
                    //反序列化包头中包序号
                    ushort packIndex = BitConverter.ToUInt16( client.DataBytes , 6 );
                    // On a mismatch CheckPackIndex has already closed the client, and returning
                    // without BeginReceive ends this client's receive chain.
                    if( !CheckPackIndex( client , packIndex ) )
                    {                        //检查包序
                        return ;
                    }
                    // A header-only packet is dispatched at once with an empty array, and the
                    // state is reset for the next header because there is no body to wait for.
                    if( client.ReadMaxLength == 0 ) // > 无包内容
                    {
                        DataHandler( client , new byte[0] , client.Cmd );
                        // 读取下一个数据包头
                        client.IsReadedHead = false;
                        client.ReadMaxLength = FNetConnect.PACKAGE_HEAD_LENGTH;
                        client.DataBytes = null;
                        client.ReadedLength = 0;
                        client.Cmd = 0;
                        BeginReceive( client );
                        return;
                    }
                    else // > 有包内容
                    {
                        // Clearing DataBytes makes BeginReceive allocate a new buffer of
                        // ReadMaxLength, which now holds the body length. For a length of 10, the
                        // next receives fill a new 10-byte array.
                        client.IsReadedHead = true;
                        client.DataBytes = null;
                        client.ReadedLength = 0;
                        // 读取数据包内容
                        BeginReceive( client );
                    }
                }
                else // > 已完成读取长度且已读取包头
                {
                    // 读取完数据包 => 对数据包进行处理
                    DataHandler( client , client.DataBytes , client.Cmd );
                    // 读取下一个数据包头
                    client.IsReadedHead = false;
                    // Nulling DataBytes rather than reusing it means the array passed to
                    // DataHandler is not overwritten by the next packet.
                    client.ReadMaxLength = FNetConnect.PACKAGE_HEAD_LENGTH;
                    client.DataBytes = null;
                    client.ReadedLength = 0;
                    client.Cmd = 0;
                    BeginReceive( client );
                }
            }
            catch( SocketException )
            {
                // Socket errors are treated as a plain disconnect and raise no error event.
                Debug.WriteLine( "Client Close" );
                ClientClose( client );
            }
            catch( Exception e )
            {
                // Any other failure, including the length check and exceptions from DataHandler,
                // closes the client and is also raised as ServerNetError.
                Debug.WriteLine( "Client Close" );
                ClientClose( client );
                EventHandlerError( e );
            }
        }        

        /// <summary>
        /// The post-increment compares the packet's index with the expected one and advances the
        /// counter in the same step, even on a mismatch. The counter is a ushort, so it wraps from
        /// 65535 to 0. Example: expected 4, packet carries 4, the result is true and the counter
        /// becomes 5.
        /// </summary>
        private bool CheckPackIndex( ClientConnected clientConn , ushort clientPackIndex )
        {
            bool result = ( clientPackIndex == clientConn.PackIndex++ );
            if( !result )
            {
                ClientClose( clientConn );
                DispatchEvent( EEvent.ServerNetError , FEventParams.Create( "Pack Index Error    " + clientConn + "    s:" + ( clientConn.PackIndex - 1 ) + ", c:" + clientPackIndex ) );
            }
            return result;
        }

        /// <summary> 数据包解析处理 </summary>
        protected virtual void DataHandler( ClientConnected client , byte[] data , ushort cmd )
        {
            // Heartbeats are answered with an empty heartbeat to the same client and are never
            // raised as ReceiveData.
            if( cmd == HeartCmd ) // > 心跳包
            {
                Debug.WriteLine( FUtils.StrFormat( "Receive And Send Heartbeat! PackIndex : " + client ) );
                Send( HeartCmd , client.Id );
            }
            else
            {
                // Every other packet is wrapped in FBytes and raised together with its client and
                // command.
                DispatchEvent( EEvent.ReceiveData , FNetServerEventParams.Create( client , cmd , new FBytes( data ) ) );
            }
        }
    }
}
