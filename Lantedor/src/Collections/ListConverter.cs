/*
 * Copies a non-generic sequence into a new List<T>, casting each element; an element that cannot
 * be cast to T throws.
 */
using System.Collections;
using System.Collections.Generic;

namespace Lantedor.Collections
{
    public static class ListConverter
    {
        public static List<T> ConvertTo<T>(IEnumerable input)
        {
            var ret = new List<T>();
            foreach (T item in input)
            {
                ret.Add(item);
            }
            return ret;
        }
    }
}
