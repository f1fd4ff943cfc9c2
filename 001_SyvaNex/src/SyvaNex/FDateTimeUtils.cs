/*
 * Converts between DateTime values and timestamps counted from the CacheTimestampStart epoch, in
 * seconds or milliseconds.
 */
using System;

namespace SyvaNex
{
    /// <summary>
    /// 日期时间工具
    /// </summary>
    public static class FDateTimeUtils
    {
        public static readonly DateTime CacheTimestampStart = new DateTime(1970, 1, 1, 0, 0, 0);

        /// //时间戳转换为时间 timestamp秒
        public static DateTime GetDate(uint timestamp) => CacheTimestampStart.AddSeconds(timestamp);

        /// //与时间戳起点的时间差
        public static TimeSpan GetTimestampSpan(DateTime date) => date - CacheTimestampStart;

        /// //当前时间 转时间戳
        public static ulong GetTimestamp(DateTime date) => (ulong)(date - CacheTimestampStart).TotalSeconds;

        /// //当前时间 转时间戳 毫秒
        public static ulong GetTimestampMilliseconds(DateTime date) => (ulong)(date - CacheTimestampStart).TotalMilliseconds;


        /// <summary>
        /// Both properties read DateTime.UtcNow, so they give UTC-based timestamps.
        /// </summary>
        public static ulong LocalTimestamp { get => GetTimestamp(DateTime.UtcNow); }
        public static ulong LocalTimestampMilliseconds { get => GetTimestampMilliseconds(DateTime.UtcNow); }
    }
}
