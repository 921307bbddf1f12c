/*
 * Counter seeded with the current Unix time in milliseconds; each read increments it atomically,
 * so concurrent reads get distinct values.
 */
using System;
using System.Threading;

namespace FPDKLib.Utils
{
    /// <summary>
    /// 请求计数器：每次读取加一，作为请求的 "_" 参数。
    /// </summary>
    public static class CountNumber
    {
        private static long number = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public static long Number
        {
            get { return Interlocked.Increment(ref number); }
        }
    }
}
