using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SyvaNex;

namespace SyvaNex
{
    public static class CfgFParse
    {
        public struct FieldInfo
        {
            public byte Index;
            public string TypeName;
        }
        ///需要写入的对象，字段枚举，解析自定义类型给的回调
        public static void Parse(ushort cfgIndex, Type fieldsEnumType, string txt, CallbackObj<object, FieldInfo> parseCustomData)
        {
            // Throws when cfgIndex is already registered in Cfg.
            if (Cfg.Contains(cfgIndex)) throw new Exception($"config {cfgIndex}|{fieldsEnumType.Name} already exists");

            // Tab-separated: line 1 the field names, line 2 each column's type name, then one row a
            // line. A column's field index is its enum value; the member with value 0 is the sid.
            string[] lines = txt.Replace("\r", "").Split('\n');
            string[] names = lines[0].Split('\t');
            string[] typeNames = lines[1].Split('\t');
            byte[] fields = names.Select(name => Convert.ToByte(Enum.Parse(fieldsEnumType, name))).ToArray();
            int sidColumn = Array.IndexOf(fields, (byte)0);
            // Each column's type, resolved once: C# keywords and scalar types found by
            // Runtime.GetType are converted here; any other type name (null) goes to parseCustomData.
            Type[] types = typeNames
                .Select(name => KeywordTypes.TryGetValue(name, out var type) ? type : Runtime.GetType(name))
                .Select(type => type != null && typeof(IConvertible).IsAssignableFrom(type) ? type : null)
                .ToArray();

            Cfg.WriteCfgFieldCount(cfgIndex, (byte)Enum.GetValues(fieldsEnumType).Length);
            for (int i = 2; i < lines.Length; i++)
            {
                if (lines[i].IsNullOrEmpty()) continue;
                string[] cells = lines[i].Split('\t');
                uint sid = cells[sidColumn].ToUInt();
                for (int j = 0; j < cells.Length; j++)
                {
                    // An empty cell is not written, so reads treat the field as missing.
                    if (cells[j].IsNullOrEmpty()) continue;
                    try
                    {
                        object value = sid;
                        if (j != sidColumn)
                        {
                            if (types[j] != null)
                                value = CfgParseTool.Parse(cells[j], types[j]);
                            else
                                value = parseCustomData(cells[j], new FieldInfo { Index = fields[j], TypeName = typeNames[j] });
                        }
                        if (value != null) Cfg.Write(cfgIndex, sid, fields[j], value);
                    }
                    catch (Exception e)
                    {
                        throw new Exception($"txt config parse error " +
                            $"\ncfg:{fieldsEnumType}[{cfgIndex}]" +
                            $"  sid:{sid}" +
                            $"  field:{names[j]}[{fields[j]}],[{typeNames[j]}]" +
                            $"  \nvalue:{cells[j]}\n\n{e}");
                    }
                }
            }
            Cfg.WriteFlush();
        }

        static readonly Dictionary<string, Type> KeywordTypes = new Dictionary<string, Type>
        {
            { "int", typeof(int) }, { "uint", typeof(uint) }, { "short", typeof(short) }, { "ushort", typeof(ushort) },
            { "byte", typeof(byte) }, { "long", typeof(long) }, { "float", typeof(float) }, { "double", typeof(double) },
            { "bool", typeof(bool) }, { "string", typeof(string) },
        };
    }

}
