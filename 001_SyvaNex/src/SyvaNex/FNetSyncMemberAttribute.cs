/*
 * Marks a field or property for FNetSyncHandle, setting how often it is sent and whether its
 * children are synced whole.
 */
using System;

namespace SyvaNex
{
    public class FNetSyncMemberAttribute : Attribute
    {
        public FNetSyncHandle.FieldSyncFreq SyncFreq = FNetSyncHandle.FieldSyncFreq.General;
        /// <summary> 同步所有子对象的成员 </summary>
        public bool SyncAllChilds = false;
        /// <summary> 自定义同步句柄 </summary>
        public bool IsCustomHandle = false;
    }
}
