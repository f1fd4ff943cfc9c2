/*
 * Gathers static helpers: bit-flag tests, in-place shuffles, enum parsing that also ORs '|'-joined
 * names, text-file encoding detection and rewriting to UTF-8, reflection-based field copying and
 * {$field} templating, timing and memory measurement of a callback, recursive log formatting of
 * collections, call-stack text and shortened MD5 hex digests. ConverEncoding relies on
 * getEncoding, which checks for a byte-order mark and otherwise falls back on the isUtf8
 * heuristic. StrFormat recurses into elements, and the string and number MD5 helpers build on the
 * byte-array overload. No field holds state between calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Reflection.Emit;
using System.Linq;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace SyvaNex
{
    /// <summary>
    /// 工具方法类
    /// </summary>
    public static class FUtils
    {
        #region Hex

        /// <summary>
        /// Converts the enum to its unsigned value and applies the uint rule; Convert.ToUInt32
        /// throws OverflowException for an enum whose value is negative.
        /// </summary>
        public static bool HexIf(Enum a, uint b, bool isCheckAllState = true)
        {
            return HexIf(Convert.ToUInt32(a), b, isCheckAllState);
        }
        /// <summary>
        /// Both enums are converted to numbers, so flags from different enum types are compared by
        /// value alone.
        /// </summary>
        public static bool HexIf(Enum a, Enum b, bool isCheckAllState = true)
        {
            return HexIf(Convert.ToUInt32(a), Convert.ToUInt32(b), isCheckAllState);
        }

        /// <summary>
        /// Returns false when a and b share no bit, which includes either being 0. Otherwise, with
        /// isCheckAllState false any overlap counts; with it true the overlap must equal all of b
        /// or all of a. Example: a=0110, b=0010 gives c=0010, equal to b, so true; a=0110, b=0011
        /// gives c=0010, equal to neither, so false unless isCheckAllState is false.
        /// </summary>
        public static bool HexIf(uint a, uint b, bool isCheckAllState = true)
        {
            uint c= a & b;
            if (c==0) return false;
            return !isCheckAllState || c==b || c == a;
        }

        /// <summary>
        /// True when every bit of current is also set in checkState, so current=0 is always true.
        /// Example: current=0101 with checkState=0111 gives 0101, true; current=1001 gives 0001,
        /// false.
        /// </summary>
        public static bool CheckHaxState(uint current,uint checkState)
        {
            return (checkState & current) == current;
        }

        #endregion
        #region Array
        /// <summary>
        /// Shuffles the list in place. Each position is swapped with a random index from itself to
        /// the end, so every order is equally likely. An empty list is left unchanged.
        /// </summary>
        public static void listRamdom<T>(List<T> arr)
        {
            System.Random rd = new Random();
            int w = 0;
            T t;
            for (int i = 0; i < arr.Count; i++)
            {
                w = rd.Next(i, arr.Count);
                if (w != i)
                {
                    t = arr[i];
                    arr[i] = arr[w];
                    arr[w] = t;
                }
            }
        }

        /// <summary>
        /// Same in-place Fisher-Yates pass as listRamdom, applied to an array; a zero-length array
        /// is left unchanged.
        /// </summary>
        public static void arrayRamdom<T>(T[] arr)
        {
            System.Random rd = new Random();
            int w = 0;
            T t;
            for (int i = 0; i < arr.Length; i++)
            {
                w = rd.Next(i, arr.Length);
                if (w != i)
                {
                    t = arr[i];
                    arr[i] = arr[w];
                    arr[w] = t;
                }
            }
        }
        #endregion
        #region Enum

        /// <summary>
        /// The boxed result is cast to T, so a T other than the parsed enum type can make the cast
        /// throw InvalidCastException.
        /// </summary>
        public static T EnumParse<T>(string name)
        {
            return (T) EnumParse(typeof(T), name);
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive, also accepts a numeric string or comma-separated
        /// names, and throws ArgumentException for a name the enum lacks.
        /// </summary>
        public static object EnumParse(Type type, string name)
        {
            return Enum.Parse(type, name);
        }


        /// <summary>
        /// Returns 0 for null or empty text, otherwise ORs the value of each '|'-separated name.
        /// Example: with A=1 and C=4, "A|C" gives 1|4=5. An empty segment, as in "A||C", makes
        /// Enum.Parse throw.
        /// </summary>
        public static uint EnumsParse(Type t, string name)
        {
            if (name.IsNullOrEmpty()) return 0;
            string[] array = name.Split('|');
            uint val = 0;
            for (int i = 0; i < array.Length; i++)
                val = val | Convert.ToUInt32(Enum.Parse(t, array[i]));
            return val;
        }
        #endregion

        /// <summary>
        /// Visits every file under paths and its subdirectories, keeps only .txt, .csv, .fcfg and
        /// .bytes by exact, case-sensitive comparison, and rewrites each kept file in UTF-8.
        /// Returns how many files were rewritten.
        /// </summary>
        public static int ConverEncoding(string paths)
        {
            int count = 0;
            string[] files = Directory.GetFiles(paths, "*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                if ((Path.GetExtension(file) != ".txt") && (Path.GetExtension(file) != ".csv") && (Path.GetExtension(file) != ".fcfg") && (Path.GetExtension(file) != ".bytes"))
                {
                    continue;
                }
                // The stream is opened only for detection and closed before File.ReadAllText
                // reopens the file by path.
                FileStream fs = new FileStream(file, FileMode.Open);
                System.Text.Encoding ec = getEncoding(fs, System.Text.Encoding.Default);
                fs.Close();
                string str = File.ReadAllText(file, ec);
                File.Delete(file);
                // UTF8Encoding built with no arguments writes no byte-order mark, so a rewritten
                // file with non-ASCII text is later recognized by isUtf8 rather than by its first
                // bytes.
                File.WriteAllText(file, str, new UTF8Encoding());
                count++;
            }
            return count;
        }


        /// <summary>
        /// Looks for a byte-order mark in the first two to four bytes and, if none matched, scans
        /// the whole stream with isUtf8. Streams shorter than two bytes skip the mark check.
        /// Returns defaultEncoding when neither test succeeds.
        /// </summary>
        public static System.Text.Encoding getEncoding(FileStream stream, System.Text.Encoding defaultEncoding = null)
        {
            System.Text.Encoding result = defaultEncoding;
            if (stream != null && stream.Length >= 2L)
            {

                //保存文件流的前4个字节
                byte byte1 = 0;
                byte byte2 = 0;
                byte byte3 = 0;
                byte byte4 = 0;

                //保存当前Seek位置
                long origPos = stream.Seek(0, SeekOrigin.Begin);

                stream.Seek(0, SeekOrigin.Begin);

                // Length was checked first, so ReadByte cannot return -1 here and Convert.ToByte
                // does not throw.
                byte1 = Convert.ToByte(stream.ReadByte());
                byte2 = Convert.ToByte(stream.ReadByte());
                if (stream.Length >= 3L)
                {
                    byte3 = Convert.ToByte(stream.ReadByte());
                }

                if (stream.Length >= 4L)
                {
                    byte4 = Convert.ToByte(stream.ReadByte());
                }

                // The three mark tests cannot overlap: FE FF gives big-endian UTF-16, FF FE not
                // followed by FF gives little-endian UTF-16, and EF BB BF gives UTF-8.
                if (byte1 == 0xFE && byte2 == 0xFF)
                {
                    result = System.Text.Encoding.BigEndianUnicode;
                }
                if (byte1 == 0xFF && byte2 == 0xFE && byte3 != 0xFF)
                {
                    result = System.Text.Encoding.Unicode;
                }
                if (byte1 == 0xEF && byte2 == 0xBB && byte3 == 0xBF)
                {
                    result = System.Text.Encoding.UTF8;
                }
                //恢复Seek位置
                stream.Seek(origPos, SeekOrigin.Begin);
            }
            // Reached when no mark matched; Seek(0, Begin) made origPos 0, so after the seek back
            // the buffer read starts at the first byte.
            if (result == defaultEncoding)
            {
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                if (isUtf8(buffer))
                {
                    return System.Text.Encoding.UTF8;
                }
            }
            return result;

        }


        /// <summary>
        /// Counts ASCII bytes and bytes inside well-formed two-byte (lead C0–DF) and three-byte
        /// (lead E0–EF) sequences whose continuation bytes lie in 80–BF; any other high byte counts
        /// toward neither. The score is the truncated percentage of non-ASCII bytes that were good.
        /// </summary>
        private static bool isUtf8(byte[] rawtext)
        {
            int score = 0;
            int i;
            int rawtextlen = 0;
            int goodbytes = 0;
            int asciibytes = 0;
            rawtextlen = rawtext.Length;
            for (i = 0; i < rawtextlen; i++)
            {
                // A byte with its high bit clear counts as ASCII.
                if ((rawtext[i] & 0x7F) == rawtext[i])
                {
                    asciibytes++;
                }
                else
                {
                    int to1 = Convert.ToInt16(rawtext[i]);
                    int to2 = i + 1 < rawtextlen ? Convert.ToInt16(rawtext[i + 1]) : 0;
                    int to3 = i + 2 < rawtextlen ? Convert.ToInt16(rawtext[i + 2]) : 0;
                    if (0xC0 <= to1 && to1 <= 0xDF)
                    {

                        if (i + 1 < rawtextlen)
                        {
                            if (0x80 <= to2 && to2 <= 0xBF)
                            {

                                goodbytes += 2;
                                // Stepping past the continuation byte keeps it from being examined
                                // again as a lead; the three-byte branch steps past two the same
                                // way.
                                i++;
                            }
                        }
                    }
                    else if (0xE0 <= to1 && to1 <= 0xEF)
                    {
                        if (i + 2 < rawtextlen)
                        {
                            if (0x80 <= to2 && to2 <= 0xBF)
                            {
                                if (0x80 <= to3 && to3 <= 0xBF)
                                {
                                    goodbytes += 3;
                                    i += 2;
                                }
                            }
                        }
                    }


                }
            }
            // All-ASCII input, including an empty array, returns false here, so the non-ASCII
            // count is never zero in the division below.
            if (asciibytes == rawtextlen)
            {
                return false;
            }
            score = (int)(100 * ((float)goodbytes / (rawtextlen - asciibytes)));
            // Accepted when score exceeds 98, or exceeds 95 with more than 30 good bytes. Example:
            // 30 three-byte characters (90 good) plus 2 stray bytes give 92 non-ASCII bytes and
            // score (int)(100*90/92)=97, accepted since 90>30; a lone two-byte character scores
            // 100 and is accepted.
            if (score > 98)
            {
                return score > 80;
            }
            else if (score > 95 && goodbytes > 30)
            {
                return score > 80;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// src对象字段复制到dest对象字段，浅复制, 只复制同名同类型字段.
        /// </summary>
        /// <param name="src">复制字段来源对象</param>
        /// <param name="dest">复制字段目标对象</param>
        /// <param name="bindingFlags"></param>
        public static void CopyObjFields(object src, object dest, BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public)
        {
            // Only the source lookup uses bindingFlags; the destination lookup uses
            // GetField(name), which finds public fields only, and a value is copied only when both
            // field types match exactly.
            var srcFields = src.GetType().GetFields(bindingFlags);
            var destType = dest.GetType();
            foreach (var srcField in srcFields)
            {
                var destField = destType.GetField(srcField.Name);
                if (destField != null && destField.FieldType == srcField.FieldType)
                {
                    var v = srcField.GetValue(src);
                    if (destField.FieldType.IsArray && v != null)
                    {
                        // Array values are cloned one level, so dest gets its own array whose
                        // elements are still shared with src; other reference values are shared as
                        // they are.
                        v = v.T<Array>().Clone();
                    }
                    destField.SetValue(dest, v);
                }
            }
        }

        /// <summary>
        /// Dictionary复制到Obj字段（需要同名字段才可复制）
        /// int64>int32，int32>int64可能会发生数字溢出！
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        /// <param name="bindingFlags"></param>
        /// <returns></returns>
        public static object DicToObjFields(System.Collections.IDictionary src, object dest, BindingFlags bindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public)
        {
            Type destType = dest.GetType();
            foreach (System.Collections.DictionaryEntry v in src)
            {
                // The key's ToString is the field name; the default flags ignore case, so key "hp"
                // fills a field named Hp.
                var destField = destType.GetField(v.Key.ToString(), bindingFlags);
                if (destField != null)
                {
                    // A null value, or a value of the field's exact type, is assigned directly.
                    if (v.Value == null || destField.FieldType == v.Value.GetType())
                    {
                        destField.SetValue(dest, v.Value);
                    }
                    else if (typeof (IConvertible).IsAssignableFrom(destField.FieldType))
                    {
                        destField.SetValue(dest, Convert.ChangeType(v.Value, destField.FieldType));
                    }
                }
            }
            // Returns the same dest instance that was filled, so the call can be chained.
            return dest;
        }

        /// <summary>
        /// True for any namespace beginning with "System", or for a type in the module whose
        /// ScopeName is CommonLanguageRuntimeLibrary; a type with no namespace returns false before
        /// the module is checked.
        /// </summary>
        public static bool TypeIsBuiltIn(Type t) { return t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System") || t.Module.ScopeName == "CommonLanguageRuntimeLibrary"); }
        /// <summary>
        /// Replaces each match of pattern with the ToString of the public field named by capture
        /// group 1, so a custom pattern must capture the name in group 1. Example: "{$hp}/{$max}"
        /// on fields hp=3 and max=10 gives "3/10"; the lazy .+? keeps "{$a}{$b}" as two matches. An
        /// unknown name throws.
        /// </summary>
        public static string ReplaceStrWithBindObj(object referenceTarget, string srcString, string pattern = @"\{\$(.+?)\}"/*如：{$value1}*/)
        {
            Type type = referenceTarget.GetType();
            string str = Regex.Replace(srcString, pattern, match =>
            {
                FieldInfo fieldInfo = type.GetField(match.Groups[1].Value);
                if (fieldInfo == null)
                {
                    throw new Exception("BuildString not found source reference object a field : [" + match.Groups[1] + "], in " + srcString);
                }
                return fieldInfo.GetValue(referenceTarget).ToString();
            });
            return str;
        }

        #region efficiency test functions.

        /// <summary>
        /// Runs call count times and returns the elapsed whole milliseconds; ElapsedMilliseconds is
        /// integral, so sub-millisecond parts are dropped.
        /// </summary>
        public static float TestCodeRunMilliseconds(int count, Callback call)
        {
            System.Diagnostics.Stopwatch st = new Stopwatch();
            st.Start();
            for (int i=0; i<count; i++)
                call();
            return st.ElapsedMilliseconds;
        }

        /// <summary>
        /// GetTotalMemory(true) collects garbage before each reading, so the result is the bytes
        /// still held after the calls; it can be negative when earlier garbage is freed.
        /// </summary>
        public static long TestCodeRunMemory(int count, Callback call)
        {
            long memoryBegin = GC.GetTotalMemory(true);
            for (int i = 0; i < count; i++)
                call();
            return GC.GetTotalMemory(true) - memoryBegin;
        }

        #endregion

        public static string StrFormatWithDate(params object[] args)
        {
            // Prefixes local time to the millisecond, e.g. "[14:03:07.125] ".
            return "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + StrFormat(args);
        }

        /// <summary>
        ///  construct params NOT support value type.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string StrFormat(params object[] args)
        {
            var result = "";
            foreach (var arg in args)
            {
                if (arg == null)
                {
                    result += "null";
                }
                else
                {
                    var argType = arg.GetType();

                    Array argArray;
                    if (arg.TOut(out argArray))
                    {
                        var str = new System.Text.StringBuilder();
                        foreach (var o in argArray)
                        {
                            str.Append(StrFormat(o) + ", ");
                        }
                        if (str.Length > 0) str.Remove(str.Length - 3, 3);//移除最后一个多余的
                        result += "[" + str + "]";
                    }
                    else if (argType.IsGenericType && argType.GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>)))
                    {
                        var str = new System.Text.StringBuilder();
                        foreach (var o in arg.T<System.Collections.IList>())
                        {
                            str.Append(StrFormat(o) + ", ");
                        }
                        if (str.Length > 0) str.Remove(str.Length - 3, 3);//移除最后一个多余的
                        result += "[" + str + "]";
                    }
                    else if (argType.IsGenericType && argType.GetGenericTypeDefinition().IsAssignableFrom(typeof(Dictionary<,>)))
                    {
                        var str = new System.Text.StringBuilder();
                        foreach (System.Collections.DictionaryEntry v in arg.T<System.Collections.IDictionary>())
                        {
                            str.Append(v.Key + ":" + StrFormat(v.Value) + ",");
                        }
                        if (str.Length > 0) str.Remove(str.Length - 1, 1);//移除最后一个多余的
                        result += "{" + str + "}";
                    }
                    else if (arg is System.Collections.IEnumerable && !(arg is string))
                    {
                        var str = new System.Text.StringBuilder();
                        foreach (var o in (System.Collections.IEnumerable)arg)
                        {
                            str.Append(StrFormat(o) + ",");
                        }
                        if (str.Length > 0) str.Remove(str.Length - 1, 1);//移除最后一个多余的
                        result += "{" + str + "}";
                    }
                    else result += arg;
                    result += " ";
                }
            }
            return result;
        }

        public static string GetDebugCallStack(int maxFrameCount = int.MaxValue)
        {
            StackTrace st = new StackTrace(true);
            var callStack = " Debug CallStack : \n";
            // maxFrameCount bounds the frame index, not the number of lines: 5 yields frames 2 to
            // 4, three lines. GetFileLineNumber gives 0 when no symbol information is available.
            for (var i = 2; i < FMath.Min(maxFrameCount, st.FrameCount); i++)
            {
                //忽略前2位frame,因为[0]是本方法,[1]是本方法的调用方;
                var frame = st.GetFrame(i);//调用栈的frame
                var methodInfo = frame.GetMethod();
                callStack += methodInfo.ReflectedType.FullName + "." + methodInfo.Name + "() - Line : " + frame.GetFileLineNumber() + "\n";
            }
            return callStack;
        }

        public static string Md5(System.IO.Stream v)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider hashObj = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // Hashes from the stream's current position to its end and keeps digest bytes 4 to 11
            // as 16 uppercase hex characters with the dashes removed.
            return BitConverter.ToString(hashObj.ComputeHash(v), 4, 8).Replace("-", "");
        }

        public static string Md5(byte[] bytes)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider hashObj = new System.Security.Cryptography.MD5CryptoServiceProvider();
            return BitConverter.ToString(hashObj.ComputeHash(bytes), 4, 8).Replace("-", "");
        }

        public static string Md5(string strToEncrypt)
        {
            // Hashes the string's UTF-8 bytes through the byte-array overload.
            return Md5(System.Text.Encoding.UTF8.GetBytes(strToEncrypt));
        }

        /// <summary>
        /// Weights the code of each of the 16 hex characters by 2^i and sums them. Digits are 48–57
        /// and A–F are 65–70, so the total lies between 48*65535=3145680 and 70*65535=4587450 and
        /// cannot overflow uint.
        /// </summary>
        public static uint Md5Number(string str)
        {
            uint rst = 0;
            string md5Str = Md5(str);
            for (int i = 0; i < md5Str.Length; i++)
                rst += (byte)md5Str[i] * (uint)(1 << i);
            return rst;
        }

    }
}
