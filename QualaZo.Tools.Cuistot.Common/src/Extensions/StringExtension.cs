/*
 * Adds an IndexOf extension that finds the first element matching a predicate.
 */
namespace QualaZo.Tools.Cuistot.Common.Extensions
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public static class StringExtension
    {
        public static int IndexOf<TSource>(
            this IEnumerable<TSource> source, System.Func<TSource, bool> predicate, int start = 0)
        {
            // Positions count from the whole sequence: for [a, b, c, b], matching b from start 2
            // returns 3.
            var index = start;

            foreach (var element in source.Skip(start))
            {
                if (predicate(element))
                    return index;

                index++;
            }

            return -1;
        }
    }
}
