/*
 * Relays sync messages between the clients of an FNetServer while keeping its own copy of every
 * synced object. Each CreateSyncObj, RemoveSyncObj or MemberValue updates NetSyncHandles and the
 * per-client list in ClientIdToNetId. Every sync message is then forwarded unchanged to all other
 * clients that have created at least one object. A client registering its first object is first
 * sent a CreateSyncObj for each object already held, since until then it gets no forwards. When a
 * client closes, its objects are dropped and the other clients are told to remove them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SyvaNex
{
    public class FNetSyncerServer : FEvent
    {
        public FNetServer Net { get; protected set; }
        public Dictionary<uint , FNetSyncHandle> NetSyncHandles = new Dictionary<uint , FNetSyncHandle>();
        /// <summary>
        /// Maps a client id to the Uids that client created; a client appears here only after its
        /// first CreateSyncObj.
        /// </summary>
        public Dictionary<int , List<uint>> ClientIdToNetId = new Dictionary<int , List<uint>>();
        public FNetSyncerServer( FNetServer net )
        {
            this.Net = net;
            Net.AddEvent( FNetServer.EEvent.ReceiveData , OnReceiveData );
            Net.AddEvent( FNetServer.EEvent.ClientClose , OnClientClose );
            Net.AddEvent( FNetServer.EEvent.ServerDisconnect , OnServerDisconnect );
        }
        private void OnServerDisconnect( FEventParams arg0 )
        {
            // Locks the same object that OnReceiveData and OnClientClose lock.
            lock( NetSyncHandles ) {
                NetSyncHandles.Clear();
                ClientIdToNetId.Clear();
            }
        }
        private void OnClientClose( FEventParams arg0 ) //客户端掉线
        {
            FNetServerEventParams e = (FNetServerEventParams)arg0;
            lock( NetSyncHandles ) {
                List<uint> clientNetSyncHandleIds;
                if( ClientIdToNetId.TryGetValue( e.Client.Id , out clientNetSyncHandleIds ) ) {
                    ClientIdToNetId.Remove( e.Client.Id );
                    // Each removal goes out as its own RemoveSyncObj message to the remaining
                    // clients.
                    foreach( uint id in clientNetSyncHandleIds ) {
                        NetSyncHandles.Remove( id );
                        FBytes bytes = new FBytes( 32 );
                        bytes.Write( (byte)FNetSyncer.ENetSyncType.RemoveSyncObj );
                        bytes.WriteInteger( id );
                        SendSyncData( e.Client.Id , bytes );
                    }
                }
            }
        }
        private void OnReceiveData( FEventParams arg0 )
        {
            FNetServerEventParams e = (FNetServerEventParams)arg0;
            // The layout is the one FNetSyncer writes: a type byte, then the Uid.
            if( e.Cmd != FNetSyncer.NetSyncCmd ) return;
            FNetSyncer.ENetSyncType netSyncType = (FNetSyncer.ENetSyncType)e.Bytes.ReadByte();
            uint uid = (uint)e.Bytes.ReadInteger();
            FNetSyncHandle handle;
            // Each client's socket thread runs this: the changes and the forward that follows them
            // take turns with the other clients'.
            lock( NetSyncHandles ) {
                switch( netSyncType )
                {
                    case FNetSyncer.ENetSyncType.CreateSyncObj: //创建同步对象并记录到该客户端
                        string instType = e.Bytes.ReadStr();
                        // Only names that resolve to an IFNetSyncObj type are instantiated.
                        // Otherwise nothing is recorded, but the message is still forwarded below.
                        IFNetSyncObj bindObj = IsNetSyncType( instType ) ? Runtime.Instance( instType ) as IFNetSyncObj : null;
                        if( bindObj != null ) {
                            //新对象
                            bindObj.Uid = uid;
                            handle = new FNetSyncHandle( bindObj );
                            // A Uid the server already holds makes Add throw inside the lock.
                            NetSyncHandles.Add( uid , handle );
                            List<uint> clientHandles;
                            bool isFirstObj = !ClientIdToNetId.TryGetValue( e.Client.Id , out clientHandles );
                            if( isFirstObj ) {
                                clientHandles = new List<uint>();
                                ClientIdToNetId.Add( e.Client.Id , clientHandles );
                            }
                            clientHandles.Add( uid );

                            //下发: the objects held go to a client once, with its first object; later
                            // ones reach it by the forward below
                            if( isFirstObj ) {
                                FBytes bytes = new FBytes( 32 );
                                foreach( KeyValuePair<uint , FNetSyncHandle> kvp in NetSyncHandles ) {
                                    // The object just created is skipped because its own client
                                    // already has it.
                                    if( kvp.Key == uid ) continue;
                                    bytes.Write( (byte)FNetSyncer.ENetSyncType.CreateSyncObj );
                                    bytes.WriteInteger( kvp.Key );
                                    bytes.Write( kvp.Value.BindObj.GetType().FullName );
                                    Net.Send( e.Client.Id , FNetSyncer.NetSyncCmd , bytes );
                                    // One buffer is reused and reset after each send, so every
                                    // held object goes out as a separate packet.
                                    bytes.Reset( 0 );
                                }
                            }
                        }
                        break;
                    case FNetSyncer.ENetSyncType.RemoveSyncObj:
                        NetSyncHandles.Remove( uid );
                        ClientIdToNetId[e.Client.Id].Remove( uid );
                        break;
                    case FNetSyncer.ENetSyncType.MemberValue:
                        if( NetSyncHandles.TryGetValue( uid , out handle ) ) {
                            // The server applies member values to its own copy before forwarding
                            // them.
                            handle.OnReceiveSync( e.Bytes );
                        }
                        break;
                    case FNetSyncer.ENetSyncType.Invoke:
                        // Invoke is not run on the server; it is only forwarded below.
                        break;
                }
                // The received FBytes itself is forwarded, so the other clients get the same
                // message this client sent.
                SendSyncData( e.Client.Id , e.Bytes );
            }
        }

        private static bool IsNetSyncType( string typeName )
        {
            if( string.IsNullOrEmpty( typeName ) ) return false;
            foreach( Assembly asm in AppDomain.CurrentDomain.GetAssemblies() ) {
                Type type = asm.GetType( typeName , false );
                if( type != null ) return typeof( IFNetSyncObj ).IsAssignableFrom( type );
            }
            return false;
        }

        /// <summary>
        /// 发送同步数据给除了自己的所有在线客户端
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="bytes"></param>
        public void SendSyncData( int clientId , FBytes bytes )
        {
            // Taken while callers hold the NetSyncHandles lock, so ClientConnDic stays stable
            // during the loop and sends do not overlap with the server's own sends.
            lock( FNetServer.Locker ) {
                foreach( int id in Net.ClientConnDic.Keys ) {
                    // Skips the sender and any client with no objects yet; such a client catches
                    // up through the list it is sent with its first object.
                    if( id == clientId || !ClientIdToNetId.ContainsKey( id ) ) continue;
                    Net.Send( id , FNetSyncer.NetSyncCmd , bytes );
                }
            }
        }
    }
}
