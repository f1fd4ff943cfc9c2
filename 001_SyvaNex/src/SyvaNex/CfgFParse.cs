using System;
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
        }
    }

}
