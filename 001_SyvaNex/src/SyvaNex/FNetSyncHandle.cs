/*
 * Finds the members of a sync object that carry FNetSyncMemberAttribute, gives each one a numeric
 * id, and encodes or applies their values in MemberValue messages. Built-in, non-class or
 * SyncAllChilds members become entries. Other class-typed members are walked recursively, so their
 * own marked members get entries under a dotted path. Ids are hashed from the object's Uid, that
 * path, the declaring type name and the member name, so two ends building a handle for the same
 * type and Uid get the same ids. SendSync throttles each entry by its frequency's delay, and
 * OnReceiveSync writes decoded values back through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace SyvaNex
{
    public class FNetSyncHandle
    {
        public enum FieldSyncFreq : byte
        {
            JustOnce = 1 ,
            MostLow = 2 ,
            Low = 3 ,
            General = 4 ,
            High = 5 ,
            MostHigh = 6 ,
        }
        /// <summary>
        /// MemberBindObj is the object the member is read from; for nested members that is the
        /// child object, not BindObj.
        /// </summary>
        public struct FieldSyncInfo
        {
            public FieldInfo Field;
            public PropertyInfo Prop;
            public object MemberBindObj;
            public Type MemberType;
            public ushort SyncDelay;
            public ulong LastSendTime;
            public override string ToString() => "SyncField[" + MemberType.Name + "." + ( Field != null ? Field.Name : Prop.Name ) + "]";
        }
        //初始化反射申明
        public static BindingFlags BindingAttr = BindingFlags.Public | BindingFlags.Instance;
        public IFNetSyncObj BindObj { get; private set; }
        public Dictionary<uint , FieldSyncInfo> SyncFieldDic { get; private set; }
        private List<uint> SyncFieldList;
        /// <summary>
        /// BindObj is assigned before the scan because every id is hashed from BindObj.Uid, so Uid
        /// must already be set when a handle is made.
        /// </summary>
        public FNetSyncHandle( IFNetSyncObj bindObj )
        {
            BindObj = bindObj;
            SyncFieldDic = new Dictionary<uint , FieldSyncInfo>();
            SyncFieldList = new List<uint>();
            Type bindObjType = bindObj.GetType();

            // Fields are registered before properties, and this order fixes the send order in
            // SyncFieldList.
            AddSyncFields( bindObj , bindObjType , bindObjType.GetFields( BindingAttr ) );
            AddSyncFields( bindObj , bindObjType , bindObjType.GetProperties( BindingAttr ) );
        }
        /// <param name="memberPath">自定义类型成员的路径, 使同类型的两个成员的子成员Id不同</param>
        public void AddSyncFields( object bindObj , Type objType , MemberInfo[] members , string memberPath = "" )
        {
            var attrType = typeof( FNetSyncMemberAttribute );
            foreach( var fieldInfo in members )
            {
                if( !fieldInfo.IsDefined( attrType ) )
                    continue;
                FNetSyncMemberAttribute attr = fieldInfo.GetCustomAttribute<FNetSyncMemberAttribute>();
                FieldInfo field = fieldInfo as FieldInfo;
                PropertyInfo prop = fieldInfo as PropertyInfo;
                Type fieldType = ( field != null ? field.FieldType : prop.PropertyType );
                // A member stored here is encoded as one value; a SyncAllChilds member of a custom
                // class is therefore sent whole rather than walked.
                if( FUtils.TypeIsBuiltIn( fieldType ) || attr.SyncAllChilds || !fieldType.IsClass ) {
                    //内置类型 或 配置为可同步所有子对象或 不是类
                    FieldSyncInfo syncInfo = new FieldSyncInfo() {
                        Prop = prop ,
                        Field = field ,
                        MemberBindObj = bindObj ,
                        MemberType = fieldType ,
                    };
                    //设置初始同步频率
                    switch( attr.SyncFreq )
                    {
                        // Delays are milliseconds between sends. JustOnce maps to 65535 ms, so
                        // such a member is resent only about every 65 seconds unless SendSync is
                        // called with checkDelayTime false. A value outside the enum leaves the
                        // delay at 0.
                        case FieldSyncFreq.JustOnce:
                            syncInfo.SyncDelay = ushort.MaxValue;
                            break;
                        case FieldSyncFreq.MostLow:
                            syncInfo.SyncDelay = 5000;
                            break;
                        case FieldSyncFreq.Low:
                            syncInfo.SyncDelay = 2000;
                            break;
                        case FieldSyncFreq.General:
                            syncInfo.SyncDelay = 700;
                            break;
                        case FieldSyncFreq.High:
                            syncInfo.SyncDelay = 300;
                            break;
                        case FieldSyncFreq.MostHigh:
                            syncInfo.SyncDelay = 40;    //25FPS
                            break;
                    }
                    // The path keeps same-named members of different parents apart, for example
                    // "Pos." plus "X" versus "Rot." plus "X". Two members that still produce the
                    // same string get the same id, and Add then throws.
                    uint uid = FUtils.Md5Number( BindObj.Uid.ToString() + memberPath + objType.Name + fieldInfo.Name );
                    SyncFieldDic.Add( uid , syncInfo );
                    SyncFieldList.Add( uid );
                }
                else {
                    //自定义类型
                    object member = ( field != null ? field.GetValue( bindObj ) : prop.GetValue( bindObj ) );
                    // A null class-typed member is filled with a new instance, which is written
                    // back into the parent so its children have an object to bind to.
                    if( member == null ) {
                        member = Runtime.Instance( fieldType );
                        if( field != null ) field.SetValue( bindObj , member );
                        else prop.SetValue( bindObj , member );
                    }

                    Type memberType = member.GetType();
                    //递归引用类型的子对象
                    AddSyncFields( member , memberType , memberType.GetFields( BindingAttr ) , memberPath + fieldInfo.Name + "." );   //这里不支持内部引用自己的类型了= =
                    AddSyncFields( member , memberType , memberType.GetProperties( BindingAttr ) , memberPath + fieldInfo.Name + "." );
                }
            }
        }
        /// <param name="bytes">接收到同步数据 [ [id : intVar] [value : byte[]] , ...] </param>
        public void OnReceiveSync( FBytes bytes )
        {
            try
            {
                // Id and value pairs are read until the buffer position reaches its length.
                for( int i = 0; i < int.MaxValue && bytes.Pos < bytes.Length; i ++ )
                {
                    uint id = (uint)bytes.ReadInteger();
                    FieldSyncInfo syncInfo;
                    // An unknown id ends the loop because the value after it cannot be skipped
                    // without knowing its type; any entries after it are dropped.
                    if( !SyncFieldDic.TryGetValue( id , out syncInfo ) ) {
                        //接收到了一个未初始化的ObjAttrField Id: 其值的类型和长度未知, 余下的数据不再读取
                        break;
                    }
                    // Decoding by the registered type moves the read position to the start of the
                    // next id.
                    object value = FBytes.Decode( bytes , syncInfo.MemberType );
                    if( syncInfo.Field != null ) syncInfo.Field.SetValue( syncInfo.MemberBindObj , value );
                    else syncInfo.Prop.SetValue( syncInfo.MemberBindObj , value );
                }
            }
            catch( Exception e )
            {
                // Errors are logged and asserted in debug builds; values already applied before
                // the failure stay applied.
                Debug.WriteLine( e );
                Debug.Assert( false , e.ToString() );
            }
        }
        //检测发送 发送成功则重置
        /// <param name="members">仅同步执行的字段/属性名称</param>
        /// <returns>打包需要同步数据 [ [Id : intVar] [value : byte[]] , ...] </returns>
        public void SendSync( FNetConnect net , ulong nowTime , bool checkDelayTime , HashSet<string> members )
        {
            FBytes bytes = null;
            foreach( var id in SyncFieldList )
            {
                FieldSyncInfo syncInfo = SyncFieldDic[id];
                //从取反射属性 , 判断属性名称是否匹配,不匹配则跳过
                if( members != null && !members.Contains( syncInfo.Field != null ? syncInfo.Field.Name : syncInfo.Prop.Name ) ) continue;
                //调用频率排除,跳过
                if( checkDelayTime && nowTime - syncInfo.LastSendTime < syncInfo.SyncDelay ) continue;
                // The time is stamped even when the value turns out null and nothing is written.
                syncInfo.LastSendTime = nowTime;
                //结构体为值类型 , 写回字典保存发送时间
                SyncFieldDic[id] = syncInfo;
                // For a property entry Field is null, so this yields null and the property is read
                // instead; a field whose value is null also falls through.
                object memberValue = syncInfo.Field?.GetValue( syncInfo.MemberBindObj );
                if( memberValue == null ) {
                    memberValue = syncInfo.Prop?.GetValue( syncInfo.MemberBindObj );
                }
                if( memberValue != null ) {
                    // The message header, a type byte followed by the object's Uid, is written
                    // only when a first value exists. A pass with nothing to send allocates
                    // nothing and sends no packet.
                    if( bytes == null ) {
                        bytes = new FBytes( 32 );
                        bytes.Write( (byte)FNetSyncer.ENetSyncType.MemberValue );
                        bytes.WriteInteger( BindObj.Uid );
                    }
                    bytes.WriteInteger( id );
                    FBytes.Encode( memberValue , bytes );
                }
            }
            // All chosen members go out together as one NetSyncCmd packet.
            if( bytes != null ) net.Send( FNetSyncer.NetSyncCmd , bytes , 0 );
        }
    }
}
