using System.Collections.Generic;

namespace SyvaNex
{
    /// <summary>
    /// Extension methods used across both parts.
    /// </summary>
    public static class FExtension
    {
        public static bool IsNullOrEmpty(this string str) => string.IsNullOrEmpty(str);

        public static uint ToUInt(this string str) => uint.Parse(str);

        /// <summary>
        /// Plain cast; throws InvalidCastException when obj is not a TValue.
        /// </summary>
        public static TValue T<TValue>(this object obj) => (TValue)obj;

        /// <summary>
        /// True, with the value, when obj is a TValue.
        /// </summary>
        public static bool TOut<TValue>(this object obj, out TValue value)
        {
            if (obj is TValue v)
            {
                value = v;
                return true;
            }
            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Returns a new array with value inserted at index.
        /// </summary>
        public static TValue[] AddAt<TValue>(this TValue[] array, int index, TValue value)
        {
            var list = new List<TValue>(array);
            list.Insert(index, value);
            return list.ToArray();
        }
    }

    public static class FMath
    {
        public static int Min(int a, int b) => a < b ? a : b;

        public static long Min(long a, long b) => a < b ? a : b;
    }
}
