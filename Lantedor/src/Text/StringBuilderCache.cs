/*
 * One StringBuilder per thread, reused by the formatting code so that each message does not
 * allocate a new builder. Large builders are not kept.
 */
using System;
using System.Text;

namespace Lantedor.Text
{
    public static class StringBuilderCache
    {
        private const int MaxBuilderSize = 4096;

        [ThreadStatic]
        private static StringBuilder s_cachedInstance;

        public static StringBuilder Acquire(int capacity = 16)
        {
            if (capacity <= MaxBuilderSize)
            {
                var builder = s_cachedInstance;
                if (builder != null && capacity <= builder.Capacity)
                {
                    s_cachedInstance = null;
                    builder.Clear();
                    return builder;
                }
            }

            return new StringBuilder(capacity);
        }

        /// <summary>
        /// Acquires a builder sized for a format string and its arguments.
        /// </summary>
        public static StringBuilder AcquireForFormat(int formatLength, int argumentCount)
        {
            return Acquire(formatLength + argumentCount * 8);
        }

        public static void Release(StringBuilder builder)
        {
            if (builder.Capacity <= MaxBuilderSize)
            {
                s_cachedInstance = builder;
            }
        }

        public static string GetStringAndRelease(StringBuilder builder)
        {
            var result = builder.ToString();
            Release(builder);
            return result;
        }
    }
}
