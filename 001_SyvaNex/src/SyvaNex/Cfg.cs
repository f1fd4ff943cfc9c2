/*
 * Stores config tables as an index plus a data file. The head file (.fdbh) holds the encoded
 * index: cfg, then sid, then one content-file offset per field. The content file (.fdbc) holds
 * length-prefixed encoded values. Init loads or creates both files. Writers call
 * WriteCfgFieldCount, then Write for each cell, then WriteFlush to save the index. Every read and
 * write goes through one open FileStream and one shared read buffer, so they share a single stream
 * position and buffer contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SyvaNex;
using System.IO;








namespace SyvaNex
{
    /// <summary>
    /// 配置数据读取,结构是 cfg和sid相当于行和列的方式，可读取出行列的数据
    /// cfg:[sid][aa,bb,cc](field内容)
    /// cfg就是配表 sid是导出时默认作为主键的数据，field是字段枚举，写配置的是readData
    /// 是对应着to(writer是from)
    /// Cfg不负责数据检查，只是读取而已
    /// </summary>
    /// 
    public static class Cfg
    {
        /// <summary>
        /// Bundles the arguments of CopyTo so one value can carry a whole copy request.
        /// CopyTo(CopyToData) does not pass an ignore set.
        /// </summary>
        public struct CopyToData
        {
            public object ToObj;
            public ushort Cfg;
            public uint Sid;
            public Type EnumFields;
        }
        public const string EXTENSION_HEAD = ".fdbh";
        public const string EXTENSION_CONTENT = ".fdbc";
        /// <summary>
        /// For each cfg, row 0 is an int array whose length is the field count. Every other sid
        /// maps to an array of that length holding each field's content-file offset, where 0 means
        /// the field was never written.
        /// </summary>
        internal static Dictionary<ushort, Dictionary<uint, int[]>> mCfgIndexer;
        public static string CfgDBPath { get; private set; }
        /// <summary>
        /// Opened by Init and kept open; all reads and writes seek within this one stream.
        /// </summary>
        static FileStream mCfgFs;
        /// <summary>
        /// Refilled by every read, so a value must be decoded before the next read starts.
        /// </summary>
        static FBytes mReadBytesCache;









        /// <summary>
        /// 重新创建配置
        /// </summary>
        /// <param name="cfgDBPath"></param>
        public static void Reinit(string cfgDBPath)
        {
            // Both files are deleted first, so Init takes the empty branch and starts a fresh
            // index. A content file this process holds open is closed before its delete.
            mCfgFs?.Close();
            File.Delete(cfgDBPath + EXTENSION_CONTENT);
            File.Delete(cfgDBPath + EXTENSION_HEAD);
            Init(cfgDBPath);
        }






        /// <summary>
        /// 打开配置，没有配置会创建一个空的
        /// </summary>
        /// <param name="cfgDBPath"></param>
        /// <returns></returns>
        public static bool Init(string cfgDBPath)
        {
            // A fresh read buffer each time, starting at 32 bytes.
            mReadBytesCache = new FBytes(32);
            CfgDBPath = cfgDBPath;

            // The content file stays open until Dispose or the next Init. FileShare.Read lets other
            // handles read but not write it.
            mCfgFs?.Close();
            mCfgFs = File.Open(CfgDBPath + EXTENSION_CONTENT, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);

            // Whether the head file has content decides between loading the saved index and
            // starting an empty one. The content file is opened either way and kept as it is.
            FileInfo headFileInfo = new FileInfo(cfgDBPath + EXTENSION_HEAD);
            ///有配置
            if (headFileInfo.Exists && headFileInfo.Length > 0)
            {
                FBytes fBytes = new FBytes(32);

                using (FileStream headfs = headFileInfo.OpenRead())
                {
                    // The whole head file is one encoded index.
                    fBytes.FromStreamRead(headfs, 0, (int) headFileInfo.Length);
                }
                // Replaces any index held from an earlier Init. Returns true to report that
                // existing config was loaded.
                mCfgIndexer = FBytes.Decode<Dictionary<ushort,Dictionary<uint,int[]>>>(fBytes);
                return true;
            }
            ///没有配置
            else
            {
                mCfgIndexer = new Dictionary<ushort, Dictionary<uint, int[]>>();
                // Creates an empty head file so the files exist in pairs. The index stays in
                // memory until WriteFlush saves it.
                FIO.Write(cfgDBPath + EXTENSION_HEAD, new byte[] { });
            }
            return false;
        }








        /// <summary>
        /// 写入配置用
        /// </summary>
        /// <param name="cfg"></param>
        /// <param name="fieldCount"></param>
        public static void WriteCfgFieldCount(ushort cfg, byte fieldCount)
        {
            // Dictionary.Add throws if cfg is already registered. Row 0 is an all-zero array whose
            // length records the field count; for example, fieldCount 5 allows fields 0 to 4.
            mCfgIndexer.Add(cfg, new Dictionary<uint, int[]>
            {
                ///索引0存储的值为字段的个数
                { 0, new int[fieldCount] }
            });
        }







        /// <summary>
        /// 写入配置用
        /// </summary>
        /// <param name="cfg"></param>
        /// <param name="sid"></param>
        /// <param name="field"></param>
        /// <param name="data"></param>
        public static void Write(ushort cfg, uint sid, byte field, object data)
        {
            // Sid 0 is reserved for the field-count row, so it can never hold data.
            if (sid == 0) throw new Exception("config line key cannot be zero");


            // Needs WriteCfgFieldCount for this cfg first, otherwise the indexer throws
            // KeyNotFoundException.
            if (!mCfgIndexer[cfg].ContainsKey(sid))
            {
                // A new row gets one zero slot per field, so each field reads as unwritten until
                // written.
                mCfgIndexer[cfg].Add(sid, new int[mCfgIndexer[cfg][0].Length]
                );
            }




            // Reads move the position, so a record is always appended at the end. A leading padding
            // byte keeps every real record at offset 1 or later, so offset 0 can stand for "not
            // written".
            mCfgFs.Seek(0, SeekOrigin.End);
            if (mCfgFs.Position == 0)
            {
                mCfgFs.WriteByte(0);
            }

            // The offset is the end of the file, and field must be below the field
            // count. Writing the same field again appends a new record, and the index then points
            // at the newer one.
            mCfgIndexer[cfg][sid][field] = (int) mCfgFs.Position;
            try
            {
                // Each record is a 4-byte length followed by the encoded value, the layout the
                // readers expect: they read the int at the offset, then that many bytes after it.
                FBytes encode = FBytes.Encode(data);
                encode.SetPosAndOffsetBuffer(0, sizeof(int));
                encode.Write(encode.Length);
                mCfgFs.Write(encode.Buffer, 0, encode.Length);
            }
            catch (Exception e)
            {
                // Wraps any encode or write failure with the cfg, sid, field and value that caused
                // it.
                throw new Exception($"cfg write error:" +
                    $" Cfg:{cfg}" +
                    $" Sid:{sid}" +
                    $" Field:{field}" +
                    $" Data:{data}" + $"\n{e.ToString()}");
            }
        }







        /// <summary>
        /// 写入配置用
        /// </summary>
        public static void WriteFlush()
        {
            // Rewrites the whole head file from the in-memory index. Writes made before this call
            // are in the content file but not yet indexed on disk. Flush(true) also flushes the
            // content file to disk.
            FIO.Write(CfgDBPath + EXTENSION_HEAD, FBytes.Encode(mCfgIndexer).GetRealSizeBytes());
            mCfgFs.Flush(true);
        }







        /// <summary>
        /// 是否包含某个配置
        /// </summary>
        /// <param name="cfg"></param>
        /// <returns></returns>
        public static bool Contains(ushort cfg)
        {
            // Registered either by WriteCfgFieldCount or by loading the head file in Init.
            return mCfgIndexer.ContainsKey(cfg);
        }







        /// <summary>
        /// 配置中是否包含配置数据
        /// </summary>
        /// <param name="cfg"></param>
        /// <returns></returns>
        public static bool Contains(ushort cfg, uint sid)
        {
            if (!Contains(cfg)) return false;
            // Also true for sid 0 on any registered cfg, because row 0 holds the field count.
            return mCfgIndexer[cfg].ContainsKey(sid);
        }







        /// <summary>
        /// 尝试获取
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cfg"></param>
        /// <param name="field"></param>
        /// <param name="sid"></param>
        public static T TryGet<T>(ushort cfg, byte field, uint sid)
        {
            // Only a missing sid is tolerated. An unknown cfg throws KeyNotFoundException from the
            // indexer, and a field at or above the field count throws IndexOutOfRangeException.
            Dictionary<uint, int[]> cfgDatas = mCfgIndexer[cfg];

            if (cfgDatas.TryGetValue(sid, out var fieldIndices))
            {
                int p = fieldIndices[field];
                // Offset 0 is never a real record because of the padding byte, so it marks an
                // unwritten field.
                if (p == 0)
                {
                    return default(T);
                }
                // Two reads from the shared stream. For a record at offset 1 holding 8 bytes,
                // bytes 1 to 4 give the size 8, then bytes 5 to 12 are read and decoded.
                mReadBytesCache.FromStreamRead(mCfgFs, p, sizeof(int));
                int dataSize = mReadBytesCache.ReadInt();
                mReadBytesCache.FromStreamRead(mCfgFs, p + sizeof(int), dataSize);

                return FBytes.Decode<T>(mReadBytesCache);
            }
            else
            {
                return default(T);
            }
        }







        /// <summary>
        /// 尝试获取
        /// </summary>
        /// <param name="t"></param>
        /// <param name="cfg"></param>
        /// <param name="field"></param>
        /// <param name="sid"></param>
        public static object TryGet(Type t, ushort cfg, byte field, uint sid)
        {
            Dictionary<uint, int[]> cfgDatas = mCfgIndexer[cfg];

            if (cfgDatas.TryGetValue(sid, out var fieldIndices))
            {
                int p = fieldIndices[field];
                if (p == 0)
                {
                    // An unwritten field gives null even for value types, while a missing sid
                    // gives a new default instance for value types.
                    return null;
                }
                mReadBytesCache.FromStreamRead(mCfgFs, p, sizeof(int));
                int dataSize = mReadBytesCache.ReadInt();
                mReadBytesCache.FromStreamRead(mCfgFs, p + sizeof(int), dataSize);

                return FBytes.Decode(mReadBytesCache,t);
            }
            else
            {
                return t.IsValueType?Runtime.Instance(t):null;
            }
        }







        /// <summary>
        /// 从配置读取数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cfg"></param>
        /// <param name="field"></param>
        /// <param name="sid"></param>
        /// <returns></returns>
        public static T Get<T>(ushort cfg, byte field, uint sid)
        {
            // Strict version of TryGet: a missing sid or an unwritten field throws
            // KeyNotFoundException naming the cfg, field, sid and type.
            Dictionary<uint, int[]> cfgDatas = mCfgIndexer[cfg];
            //获取索引

            if (cfgDatas.TryGetValue(sid, out var fieldIndices))
            {
                int p = fieldIndices[field];
                if (p == 0)
                {
                    throw new KeyNotFoundException($"not found field" +
                        $" cfg:{cfg}" +
                        $" field:{field}" +
                        $" sid:{sid}" +
                        $" type{typeof(T).FullName}");
                }



                mReadBytesCache.FromStreamRead(mCfgFs, p, sizeof(int));
                int dataSize = mReadBytesCache.ReadInt();
                mReadBytesCache.FromStreamRead(mCfgFs, p + sizeof(int), dataSize);

                return FBytes.Decode<T>(mReadBytesCache);
            }
            else
            {
                throw new KeyNotFoundException($"not found sid" +
                    $" cfg:{cfg}" +
                    $" field:{field}" +
                    $" sid:{sid}" +
                    $" type{typeof(T).FullName}");
            }
        }







        /// <summary>
        /// Same as Get&lt;T&gt;, with the target type given at runtime and decoding done by
        /// FBytes.Decode(buffer, type).
        /// </summary>
        public static object Get(Type t, ushort cfg, byte field, uint sid)
        {
            Dictionary<uint, int[]> cfgDatas = mCfgIndexer[cfg];
            //获取索引

            if (cfgDatas.TryGetValue(sid, out var fieldIndices))
            {
                int p = fieldIndices[field];
                if (p == 0)
                {
                    throw new KeyNotFoundException($"not found field" +
                        $" cfg:{cfg}" +
                        $" field:{field}" +
                        $" sid:{sid}" +
                        $" type{t.FullName}");
                }



                mReadBytesCache.FromStreamRead(mCfgFs, p, sizeof(int));
                int dataSize = mReadBytesCache.ReadInt();
                mReadBytesCache.FromStreamRead(mCfgFs, p + sizeof(int), dataSize);

                return FBytes.Decode(mReadBytesCache,t);
            }
            else
            {
                throw new KeyNotFoundException($"not found sid" +
                    $" cfg:{cfg}" +
                    $" field:{field}" +
                    $" sid:{sid}" +
                    $" type{t.FullName}");
            }
        }







        /// <summary>
        /// For each member of the field enum, finds a public instance field with the member's name
        /// (case ignored) and assigns the value read by TryGet. Members with no matching field are
        /// skipped.
        /// </summary>
        public static void CopyTo(object obj, ushort cfg, uint sid, System.Type enumFields, HashSet<byte> ignoreFields = null)
        {
            Array array = Enum.GetValues(enumFields);
            Type t = obj.GetType();
            for (var i = 0; i < array.Length; i++)
            {
                var enumItem = array.GetValue(i);
                // Unboxing the enum value as byte requires the enum's underlying type to be byte;
                // any other underlying type throws InvalidCastException.
                if (ignoreFields != null && ignoreFields.Contains((byte) enumItem)) continue;
                FieldInfo field = t.GetField(enumItem.ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (field == null) continue;
                var enumNum = (byte) enumItem;
                // Read with the field's own type, so a missing sid yields a default value for
                // value-type fields and null for others.
                object data = Cfg.TryGet(field.FieldType, cfg, enumNum, sid);
                field.SetValue(obj, data);
            }
        }







        public static void CopyTo(CopyToData data)
        {
            // No ignore set is passed, so every enum member with a matching field is copied.
            CopyTo(data.ToObj, data.Cfg, data.Sid, data.EnumFields);
        }







        /// <summary>
        /// 查找某个cfg中满足条件的field
        /// </summary>
        public static uint FindSid<FieldT>(ushort cfg,
            byte field,
            CallbackBool<FieldT> checkHandler)
        {
            // Returns the first row in dictionary order whose field passes checkHandler, or 0 when
            // none does. Row 0, the field-count row, is skipped. Get throws for any visited row
            // where that field was never written.
            foreach (var value in mCfgIndexer[cfg])
            {
                // Skips the field-count row, which holds no data.
                if (value.Key == 0) continue;
                var checkData = Get<FieldT>(cfg, field, value.Key);
                if (checkHandler(checkData)) return value.Key;
            }
            return 0;
        }








        /// <summary>
        /// Two-field version of FindSid: both fields are read with Get for each data row, so a row
        /// missing either field throws.
        /// </summary>
        public static uint FindSid<FieldT1, FieldT2>(ushort cfg,
            byte field1, byte field2,
            CallbackBool<FieldT1, FieldT2> checkHandler)
        {
            // Rows are visited in dictionary order, and the first match is returned.
            foreach (var value in mCfgIndexer[cfg])
            {
                if (value.Key == 0) continue;
                var checkData1 = Get<FieldT1>(cfg, field1, value.Key);
                var checkData2 = Get<FieldT2>(cfg, field2, value.Key);
                if (checkHandler(checkData1, checkData2)) return value.Key;
            }
            return 0;
        }








        /// <summary>
        /// Three-field version of the same search. Returns 0 when no row passes.
        /// </summary>
        public static uint FindSid<FieldT1, FieldT2, FieldT3>(ushort cfg,
            byte field1, byte field2, byte field3,
            CallbackBool<FieldT1, FieldT2, FieldT3> checkHandler)
        {
            foreach (var value in mCfgIndexer[cfg])
            {
                if (value.Key == 0) continue;
                var checkData1 = Get<FieldT1>(cfg, field1, value.Key);
                var checkData2 = Get<FieldT2>(cfg, field2, value.Key);
                var checkData3 = Get<FieldT3>(cfg, field3, value.Key);
                if (checkHandler(checkData1, checkData2, checkData3)) return value.Key;
            }
            return 0;
        }







        /// <summary>
        /// Untyped search: fieldTypes[i] and fields[i] are paired by index, and fieldTypes decides
        /// how many values are read.
        /// </summary>
        public static uint FindSid(ushort cfg,
            Type[] fieldTypes, byte[] fields,
            CallbackBool<object[]> checkHandler)
        {
            // One array is refilled for every row, so a handler that keeps it will later see
            // another row's values.
            object[] datas = new object[fieldTypes.Length];
            foreach (var value in mCfgIndexer[cfg])
            {
                if (value.Key == 0) continue;
                for (int i = 0; i < datas.Length; i++)
                {
                    datas[i] = Get(fieldTypes[i], cfg, fields[i], value.Key);
                }
                if (checkHandler(datas)) return value.Key;
            }
            return 0;
        }







        public static void ClearAllCfg()
        {
            // Does nothing before Init. Otherwise it empties the whole in-memory index, including
            // every row 0, and truncates the content file. The head file on disk changes only at
            // the next WriteFlush.
            if (mCfgIndexer != null && mCfgFs != null)
            {
                mCfgIndexer.Clear();
                mCfgFs.SetLength(0);
            }
        }






        public static void Dispose()
        {
            // Deletes both files at the end, so the stored config is gone. Requires a prior Init,
            // since the stream is closed without a null check.
            ClearAllCfg();
            mCfgFs.Close();
            mReadBytesCache = null;
            mCfgFs = null;
            mCfgIndexer = null;
            File.Delete(CfgDBPath + EXTENSION_CONTENT);
            File.Delete(CfgDBPath + EXTENSION_HEAD);
        }
    }
}
