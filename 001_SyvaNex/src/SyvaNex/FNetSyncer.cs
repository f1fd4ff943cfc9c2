/*
 * Client side of object syncing over an FNetConnect. Objects added locally are announced to the
 * server and their marked members are sent by a background thread, while objects announced by
 * others are created here and updated from incoming messages. Every message uses NetSyncCmd and
 * starts with an ENetSyncType byte and the object's Uid, followed by a type name, member values or
 * a method call. mNetSyncHandles holds local and remote objects; only local ones go in
 * mSendSyncHandles, which the sender thread shares and which is locked when changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace SyvaNex
{
    public class FNetSyncer : FEvent
    {
        public enum EEvent : byte
        {
            InitSyncComplete ,
            CreateNetSyncObj ,
            RemoveSyncObj ,
            Error ,
        }
        public enum ENetSyncType : byte
        {
            CreateSyncObj = 1 ,
            RemoveSyncObj = 2 ,
            MemberValue = 3 ,
            Invoke = 4 ,
        }
        ///<summary>网络同步指令(FNetSyncer = 2)  </summary>
        public const ushort NetSyncCmd = 2;
        /// <summary>
        /// Started in the constructor and looping while Net is not null; as a background thread it
        /// does not keep the process alive.
        /// </summary>
        protected Thread mThreadSendSyncHandle;
        public FNetConnect Net { get; protected set; }
        protected Dictionary<uint , FNetSyncHandle> mNetSyncHandles = new Dictionary<uint , FNetSyncHandle>();
        protected List<FNetSyncHandle> mSendSyncHandles = new List<FNetSyncHandle>();
        
        public static List<FNetSyncer> Insts = new List<FNetSyncer>( 1 );
        public FNetSyncer( FNetConnect net )
        {
            this.Net = net;
            mThreadSendSyncHandle = new Thread( ThreadSendSyncHandle ) { IsBackground = true , Name = "ThreadSendSyncHandle" };
            mThreadSendSyncHandle.Start();

            Net.AddEvent( FNetConnect.EEvent.ReceiveData , OnReceiveData );
            Net.AddEvent( FNetConnect.EEvent.ConnectSuccess , OnConnected );
            Net.AddEvent( FNetConnect.EEvent.Disconnect , OnDisconnected );
        }
        /// <summary>
        /// Round-robin sender: each pass takes one handle under the lock, sends its due members
        /// outside the lock, then sleeps 30 ms. With three local objects each one is visited about
        /// every 90 ms, so delays shorter than that are limited by the loop rather than by
        /// SyncDelay.
        /// </summary>
        private void ThreadSendSyncHandle() 
        {
            ushort handleIndex = 0;
            while( this.Net != null ) {
                while( !this.Net.IsDisposed && this.Net.IsConnected && mSendSyncHandles != null ) {
                    // 列表由主线程增删, 取出句柄时加锁, 发送在锁外
                    FNetSyncHandle handle = null;
                    lock( mSendSyncHandles ) {
                        int count = mSendSyncHandles.Count;
                        if( count > 0 ) {
                            // Resets the index after the end is passed or handles have been
                            // removed, so it never points outside the list.
                            if( handleIndex >= count ) handleIndex = 0;
                            handle = mSendSyncHandles[handleIndex];
                            handleIndex++;
                        }
                    }
                    handle?.SendSync( Net , FDateTimeUtils.LocalTimestampMilliseconds , true , null );
                    Thread.Sleep( 30 );
                }
                // Polling interval while the connection is down or disposed, or the list is null.
                Thread.Sleep( 50 );
            }
            Debug.WriteLine( FUtils.StrFormat( "FNetSycner ThreadSendSyncHandle Exit !!!"  , FUtils.GetDebugCallStack() ) );
        }

        /// <summary>
        /// 主动请求需要立即同步某个对象的某个成员(默认同步所有同步成员)
        /// </summary>
        /// <param name="bindObj"></param>
        /// <param name="members">需要立即同步的成员</param>
        public void ImmediatelySyncObjMembers( IFNetSyncObj bindObj , params MemberInfo[] members )
        {
            HashSet<string> memberNameList = null;
            // An empty members array leaves the set null, which SendSync treats as all members.
            if( members.Length > 0 ) {
                memberNameList = new HashSet<string>();
                foreach( var member in members ) {
                    memberNameList.Add( member.Name );
                }
            }
            // Only the newest matching handle is sent, found by searching from the end. Because
            // checkDelayTime is false the delay is bypassed, but LastSendTime still advances, so
            // the background thread waits a full delay before sending those members again.
            for( int i = mSendSyncHandles.Count - 1; i >= 0; i -- ) {
                if( mSendSyncHandles[i].BindObj == bindObj ) {
                    mSendSyncHandles[i].SendSync( Net , FDateTimeUtils.LocalTimestampMilliseconds , false , memberNameList );
                    break;
                }
            }
        }

        //客户端
        private void OnDisconnected( FEventParams arg0 )
        {
            // Remote and local objects are dropped together on disconnect; the send list is
            // cleared under the sender thread's lock.
            if( mNetSyncHandles != null ) {
                mNetSyncHandles.Clear();
                lock( mSendSyncHandles ) mSendSyncHandles.Clear();
            }
        }
        private void OnConnected( FEventParams arg0 )
        {
        }

        private void OnReceiveData( FEventParams arg0 )
        {
            FNetEventParams e = (FNetEventParams)arg0;
            if( e.Cmd != NetSyncCmd ) return;
            // The type byte comes first, then the Uid written by WriteInteger, in the same order
            // that AddSyncObj and FNetSyncHandle.SendSync write them.
            ENetSyncType netSyncType = (ENetSyncType)e.Bytes.ReadByte();
            uint uid = (uint)e.Bytes.ReadInteger();
            FNetSyncHandle handle;
            switch( netSyncType )
            {
                // A remote object's handle is stored so incoming values can be applied, but it is
                // kept out of mSendSyncHandles, so this client never sends that object's members.
                // A Uid already present makes Add throw.
                case ENetSyncType.CreateSyncObj: //创建InbjectObj对象 但是不添加进列表
                    string instType = e.Bytes.ReadStr();
                    // The name is checked against the loaded assemblies before instantiation, so
                    // only types implementing IFNetSyncObj are created.
                    IFNetSyncObj bindObj = IsNetSyncType( instType ) ? Runtime.Instance( instType ) as IFNetSyncObj : null;
                    if( bindObj != null ) {
                        // Uid is set before the handle is built because member ids are hashed from
                        // it.
                        bindObj.Uid = uid;
                        mNetSyncHandles.Add( uid , new FNetSyncHandle( bindObj ) );
                        DispatchEvent( EEvent.CreateNetSyncObj , FEventParams.Create( bindObj ) );
                    }
                    else {
                        DispatchEvent( EEvent.Error , FEventParams.Create( "NetSyncType : " + netSyncType + "    Uid : " + uid + "    Message : Instance Type[" + instType + "] Not Is IFNetSyncObj" ) );
                    }
                    break;
                case ENetSyncType.RemoveSyncObj:
                    if( mNetSyncHandles.TryGetValue( uid , out handle ) ) {
                        mNetSyncHandles.Remove( handle.BindObj.Uid );
                        DispatchEvent( EEvent.RemoveSyncObj , FEventParams.Create( handle.BindObj ) );
                    }
                    else {
                        DispatchEvent( EEvent.Error , FEventParams.Create( "NetSyncType : " + netSyncType + "    Uid : " + uid + "    Message : Not Found Uid" ) );
                    }
                    break;
                case ENetSyncType.MemberValue:
                    if( mNetSyncHandles.TryGetValue( uid , out handle ) ) {
                        // The rest of the buffer is the list of member id and value pairs.
                        handle.OnReceiveSync( e.Bytes );
                    }
                    else {
                        DispatchEvent( EEvent.Error , FEventParams.Create( "NetSyncType : " + netSyncType + "    Uid : " + uid + "    Message : Not Found Uid" ) );
                    }
                    break;
                case ENetSyncType.Invoke:
                    if( mNetSyncHandles.TryGetValue( uid , out handle ) ) {
                        string methodName = e.Bytes.ReadStr();
                        // The method is looked up by name among public instance methods and
                        // invoked with the decoded argument array.
                        object[] argsObj = FBytes.Decode<object[]>( e.Bytes );
                        var method = handle.BindObj.GetType().GetMethod( methodName , BindingFlags.Public | BindingFlags.Instance );
                        method.Invoke( handle.BindObj , argsObj );
                    }
                    else {
                        DispatchEvent( EEvent.Error , FEventParams.Create( "NetSyncType : " + netSyncType + "    Uid : " + uid + "    Message : Not Found Uid" ) );
                    }
                    break;
            }
        }
        /// <summary>
        /// The first assembly that defines the full type name decides the result, and later
        /// assemblies are not checked. Null, empty and unknown names give false.
        /// </summary>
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
        /// 将一个Inject对象加入同步组 , 并通知服务器创建该对象
        /// </summary>
        /// <param name="bindObj"></param>
        public void AddSyncObj( IFNetSyncObj bindObj )
        {
            // Throws before any state changes while not connected. The caller must set bindObj.Uid
            // first, since it keys the handle and every member id.
            if( Net == null || !Net.IsConnected || Net.IsDisposed ) throw new Exception( "Not Connected" );
            FNetSyncHandle syncHandle = new FNetSyncHandle( bindObj );
            mNetSyncHandles.Add( syncHandle.BindObj.Uid , syncHandle );
            // Added under the same lock the sender thread takes, so its members are sent from that
            // thread's next visit on.
            lock( mSendSyncHandles ) mSendSyncHandles.Add( syncHandle );
            FBytes bytes = new FBytes( 32 );
            //InbjectSyncNetCmd
            bytes.Write( (byte)ENetSyncType.CreateSyncObj );
            bytes.WriteInteger( bindObj.Uid );
            // The full type name is what IsNetSyncType and Runtime.Instance resolve on the
            // receiving side.
            bytes.Write( bindObj.GetType().FullName );
            Net.Send( NetSyncCmd , bytes , 0 );
        }
        public void RemoveSyncObj( IFNetSyncObj bindObj )
        {
            if( Net == null || !Net.IsConnected || Net.IsDisposed ) throw new Exception( "Not Connected" );
            // Searches from the end and stops at the first match; an object that is not in the
            // send list sends nothing.
            for( int i = mSendSyncHandles.Count - 1; i >= 0; i -- ) {
                if( mSendSyncHandles[i].BindObj == bindObj ) {
                    FBytes bytes = new FBytes( 32 );
                    bytes.Write( (byte)ENetSyncType.RemoveSyncObj );
                    bytes.WriteInteger( bindObj.Uid );
                    Net.Send( NetSyncCmd , bytes , 0 );
                    // The handle leaves the send list only after the remove message has been sent,
                    // and under the sender thread's lock.
                    lock( mSendSyncHandles ) mSendSyncHandles.RemoveAt( i );
                    break;
                }
            }
        }
        /// <summary>
        /// 调用某个已经实例化的对象方法 , 并远程调用以使其他用户同步该方法
        /// </summary>
        /// <param name="method"></param>
        /// <param name="args"></param>
        public void Invoke( Delegate method , bool callSelf , params object[] args )
        {
            // The local call runs before the type check, so with callSelf true it has already
            // happened even when the check below throws.
            if( callSelf ) {
                method.Method.Invoke( method.Target , args );
            }
            //是IInjectSyncObj的派生类 , 远程调用以使其他用户同步该方法
            if( !typeof( IFNetSyncObj ).IsAssignableFrom( method.Target.GetType() ) ) throw new Exception( method.Target.GetType().FullName + "Not Is IFNetSyncObj" );
            FBytes bytes = new FBytes( 32 );
            bytes.Write( (byte)ENetSyncType.Invoke );
            bytes.WriteInteger( ( (IFNetSyncObj)method.Target ).Uid );
            bytes.Write( method.Method.Name );
            // Arguments are encoded as one object array, which the receiver decodes as object[]
            // and passes to MethodInfo.Invoke.
            FBytes.Encode( args , bytes );
            Net.Send( NetSyncCmd , bytes , 0 );
        }
    }
}
