/*
 * Fills Cfg from parsed rows: each row is a dictionary from field name to a loose value. cfgType
 * supplies the field names through a nested enum and the column types through a public static
 * Type[] field. Parse(object, Type) converts the loose values recursively into arrays, lists,
 * dictionaries, enums, objects and IConvertible scalars. Every converted value is written with
 * Cfg.Write, and the index is saved at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SyvaNex;

namespace SyvaNex
{
    public static class CfgParseTool
    {
        
        public static void Parse(ushort cfgIndex, Type cfgType, Dictionary<string, object>[] cfgContent, Dictionary<Type, CallbackObj<object>> customParse)
        {
            if (Cfg.Contains(cfgIndex)) throw new Exception($"config {cfgIndex}|{cfgType.Name} already exists");
            string[] fieldNames = null;
            Type[] fieldTypes = null;
            // Takes the first public Type[] field; GetValue(null) means it must be static.
            foreach (var field in cfgType.GetFields())
            {
                if (field.FieldType == typeof(Type[]))
                {
                    fieldTypes = (Type[]) field.GetValue(null);
                    break;
                }
            }
            // Enum.GetNames lists names in value order, and a name's position becomes its field
            // index.
            foreach (var nestedType in cfgType.GetNestedTypes())
            {
                if (nestedType.IsEnum)
                {
                    fieldNames = Enum.GetNames(nestedType);
                    break;
                }
            }
            if (fieldNames == null || fieldTypes == null) throw new Exception($"{cfgType} not found field type or field enum name info");
            // The first name is the sid column, which has no type entry; an enum with 4 names
            // needs 3 types.
            if (fieldNames.Length - 1 != fieldTypes.Length) throw new Exception($"{cfgType} field type and field enum name length discrepancy");
            
            Cfg.WriteCfgFieldCount(cfgIndex,(byte)fieldNames.Length);
            foreach (var newLine in cfgContent)
            {
                uint sid = 0;
                // A key missing from a row is skipped, leaving that field unwritten.
                for (byte j = 0; j < fieldNames.Length; j++)
                {
                    if (newLine.TryGetValue(fieldNames[j], out var v))
                    {
                        
                        object value = v;
                        // Column 0 is the sid, read from a string; a row without one stays at sid 0,
                        // which Write refuses. Later columns use fieldTypes[j - 1].
                        if (j == 0)
                        {
                            // The sid must be given as a string; another type throws
                            // InvalidCastException. It is read first because it is column 0.
                            sid = ((string) v).ToUInt();
                            value = sid;
                        }
                        else
                        {
                            var fieldType = fieldTypes[j - 1];
                            try
                            {
                                // A custom parser for the exact field type takes precedence over
                                // the built-in conversion.
                                if (customParse != null && customParse.TryGetValue(fieldType, out var parse))
                                {
                                    value = parse(value);
                                }
                                else
                                {
                                    value = Parse(value, fieldType);
                                }
                            }
                            catch (Exception e)
                            {
                                throw new Exception($"yaml config parse error " +
                                    $"\ncfg:{cfgType}[{cfgIndex}]" +
                                    $"  sid:{sid}" +
                                    $"  field:{fieldNames[j]}[{j}],[{fieldType}]" +
                                    $"  \nvalue:{v}\n\n{e}");
                            }
                        }
                        // Null results are not written, so they read back as missing.
                        if (value!=null) Cfg.Write(cfgIndex, sid, j, value);

                    }
                }
            }
            Cfg.WriteFlush();
        }


        internal static object Parse(object obj, Type fieldType)
        {
            // Null passes through unchanged.
            if (obj == null) return null;
            // An object target takes the value's own runtime type, so the value comes back as it
            // is.
            if (fieldType == typeof(object)) fieldType = obj.GetType();
            if (fieldType.IsArray)
            {
                // Array and list targets expect a List<object>; each element is converted to the
                // element type.
                List<object> list = (List<object>) obj;

                Type elementType = fieldType.GetElementType();

                Array array = Array.CreateInstance(elementType, list.Count);


                for (int i = 0; i < array.Length; i++)
                {
                    array.SetValue(Parse(list[i], elementType), i);
                }
                obj = array;
            }
            else if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>)))
            {
                List<object> list = (List<object>) obj;

                Type[] genericTypes = fieldType.GetGenericArguments();

                // Runtime.Instance needs a parameterless constructor.
                IList newList = (IList) Runtime.Instance(fieldType);

                foreach (var item in list)
                {
                    newList.Add(Parse(item, genericTypes[0]));
                }
                obj = newList;
            }
            else if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition().IsAssignableFrom(typeof(Dictionary<,>)))
            {

                Dictionary<object, object> map = (Dictionary<object, object>) obj;

                Type[] genericTypes = fieldType.GetGenericArguments();

                IDictionary newDictionary = (IDictionary) Runtime.Instance(fieldType);

                foreach (var item in map)
                {
                    // Keys are converted with Convert.ChangeType, and values are converted
                    // recursively.
                    newDictionary.Add(Convert.ChangeType(item.Key, genericTypes[0]), Parse(item.Value, genericTypes[1]));
                }
                obj = newDictionary;
            }
            else if (fieldType.IsEnum)
            {
                obj = Enum.ToObject(fieldType,FUtils.EnumsParse(fieldType, obj != null ? obj.ToString() : null));
            }
            else
            {
                Type objType = obj.GetType();
                // A map given for a plain type fills a new instance field by field, public or not.
                // Keys with no matching field are ignored.
                if (objType.IsGenericType && objType.GetGenericTypeDefinition().IsAssignableFrom(typeof(Dictionary<,>)))
                {
                    Dictionary<object, object> map = (Dictionary<object, object>) obj;
                    obj = Runtime.Instance(fieldType);

                    objType = obj.GetType();

                    foreach (var item in map)
                    {

                        FieldInfo field = objType.GetField((string) item.Key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (field != null)
                        {
                            field.SetValue(obj, Parse(item.Value, field.FieldType));
                        }
                    }
                }
                // Any remaining type mismatch goes through Convert.ChangeType, for example the
                // string "12" becomes the int 12. Non-convertible pairs throw.
                if (obj.GetType() != fieldType)
                    obj = Convert.ChangeType(obj, fieldType);
            }
            return obj;
        }
    }
}
