using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Common.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs <paramref name="action"/> on each item of <paramref name="source"/>, in order.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
