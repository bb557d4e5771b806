/*
 * Extension methods that copy sequences into arrays and convert them into lists, each trying the
 * fastest path the runtime type allows before falling back to plain enumeration. The generic and
 * non-generic CopyTo overloads route into one another, so the typed path is preferred whenever
 * both source and target are strongly typed. Cast exposes a non-generic collection as
 * IEnumerable<T>. It returns the collection itself, a shared empty array or a converting read-only
 * view.
 */
using System.Collections.Generic;
using System.Collections;
using Lantedor.Collections.Generic;
using System;
using Lantedor.Utils;

namespace Lantedor
{
    public static class EnumerableExtras
    {
        public static void CopyTo<T>(this IEnumerable<T> enumerable, T[] output, int outputIndex)
        {
            Guard.ArgumentNotNull(enumerable, nameof(enumerable));
            Guard.ArgumentNotNull(output, nameof(output));

            // An empty output array ends the call at once, even when the source has elements, so
            // nothing is written and nothing throws.
            if (output.Length == 0)
                return;

            if (enumerable is ICollection<T> enumerableCollection)
            {
                // The collection's own CopyTo does the bounds checks and throws before writing if
                // the elements do not fit.
                enumerableCollection.CopyTo(output, outputIndex);
                return;
            }
            else if (enumerable is Array array)
            {
                // The whole array is copied from its index 0, so an array of 3 copied at
                // outputIndex 2 needs an output of at least length 5.
                Array.Copy(array, 0, output, outputIndex, array.LongLength);
                return;
            }

            foreach (var element in enumerable)
            {
                // When the output overflows, an IndexOutOfRangeException is thrown after the
                // earlier elements have already been written.
                output[outputIndex++] = element;
            }
        }

        public static void CopyTo<T>(this System.Collections.IEnumerable enumerable, T[] output, int outputIndex)
        {
            // The cast to Array selects the Array overload; without it this call would bind to
            // this same method and recurse forever.
            CopyTo<T>(enumerable, (Array)output, outputIndex);
        }

        public static void CopyTo(this System.Collections.IEnumerable enumerable, Array output, int outputIndex)
        {
            // With object as T, the typed fast path below applies only when the source is an
            // IEnumerable<object> and the output is an object[].
            CopyTo<object>(enumerable, output, outputIndex);
        }

        public static void CopyTo<T>(this System.Collections.IEnumerable enumerable, Array output, int outputIndex)
        {
            Guard.ArgumentNotNull(enumerable, nameof(enumerable));
            Guard.ArgumentNotNull(output, nameof(output));

            // Use slightly faster casting
            if ((enumerable is IEnumerable<T> genEnumerable) &&
                (output is T[] genOutput))
            {
                // When both sides are strongly typed, the call goes to the generic overload, which
                // avoids per-element boxing through SetValue.
                genEnumerable.CopyTo(genOutput, outputIndex);
                return;
            }

            if (enumerable is ICollection enumerableCollection)
            {
                enumerableCollection.CopyTo(output, outputIndex);
                return;
            }

            foreach (var element in enumerable)
            {
                // SetValue throws InvalidCastException for an element the output's element type
                // cannot hold.
                output.SetValue(element, outputIndex++);
            }
        }

        public static List<TOut> ConvertAll<TIn, TOut>(this IEnumerable<TIn> enumerable, Converter<TIn, TOut> convert)
        {
            Guard.ArgumentNotNull(enumerable, nameof(enumerable));
            Guard.ArgumentNotNull(convert, nameof(convert));

            if (enumerable is List<TIn> list)
                return list.ConvertAll(convert);

            int count = enumerable.TryGetCount();
            // Math.Max clamps a negative count to zero capacity. A count of -1 gives an empty list
            // that grows as elements are added.
            var output = new List<TOut>(Math.Max(count, 0));
            foreach (var elem in enumerable)
            {
                output.Add(convert(elem));
            }
            return output;
        }

        public static List<TOut> ConvertAll<TOut>(this IEnumerable enumerable, Converter<object, TOut> convert)
        {
            Guard.ArgumentNotNull(enumerable, nameof(enumerable));
            Guard.ArgumentNotNull(convert, nameof(convert));

            int count = enumerable.TryGetCount<TOut>();
            var output = new List<TOut>(Math.Max(count, 0));
            foreach (var elem in enumerable)
            {
                output.Add(convert(elem));
            }
            return output;
        }

        public static IEnumerable<T> Cast<T>(this ICollection col)
        {
            Guard.ArgumentNotNull(col, nameof(col));

            if (col is IReadOnlyCollection<T> readOnlyCol)
                return readOnlyCol;

            if (col.Count == 0)
                return EmptyArray.Empty<T>();

            // Each element is cast with (T), so an element of another type fails that cast.
            return col.ReadOnlyConvertAll(input => (T)input);
        }
    }
}
