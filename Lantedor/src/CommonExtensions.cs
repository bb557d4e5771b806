/*
 * Extension methods the library calls on sequences, streams, reflection objects and functions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Lantedor
{
    public static class SequenceExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Disposes every disposable item of the sequence.
        /// </summary>
        public static void TryDisposeMultiple<T>(this IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Disposable.TryDispose(item);
            }
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception with its inner exceptions and stacks, then its Data entries.
        /// </summary>
        public static string ToVerboseString(this Exception exception)
        {
            var text = new System.Text.StringBuilder(exception.ToString());
            foreach (System.Collections.DictionaryEntry entry in exception.Data)
            {
                text.AppendLine().Append(entry.Key).Append(" = ").Append(entry.Value);
            }

            return text.ToString();
        }
    }

    public static class StreamExtensions
    {
        /// <summary>
        /// Reads exactly count bytes, or throws EndOfStreamException.
        /// </summary>
        public static void ReadBlock(this Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = stream.Read(buffer, offset, count);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                offset += read;
                count -= read;
            }
        }
    }

    public static class ReflectionExtensions
    {
        /// <summary>
        /// Gets the types of the assembly that could be loaded, leaving out those that could not.
        /// </summary>
        public static Type[] SafeGetTypes(this Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(type => type != null).ToArray();
            }
        }

        /// <summary>
        /// Tells whether the type implements the interface, or a constructed form of the generic
        /// interface definition.
        /// </summary>
        public static bool IsImplementationOf(this Type type, Type interfaceType)
        {
            if (interfaceType.IsAssignableFrom(type))
            {
                return true;
            }

            return interfaceType.IsGenericTypeDefinition
                && type.GetInterfaces().Any(item => item.IsGenericType && item.GetGenericTypeDefinition() == interfaceType);
        }
    }

    public static class FunctionExtensions
    {
        /// <summary>
        /// Wraps the function so that each argument is computed once, from any thread.
        /// </summary>
        public static Func<TArg, TResult> ConcurrentMemoize<TArg, TResult>(this Func<TArg, TResult> function)
        {
            var results = new ConcurrentDictionary<TArg, TResult>();
            return arg => results.GetOrAdd(arg, function);
        }
    }

    public static class TimeEx
    {
        /// <summary>
        /// Creates a cancellation source that cancels itself after the timeout.
        /// </summary>
        public static CancellationTokenSource CreateTimedCancellationToken(TimeSpan timeout)
        {
            return new CancellationTokenSource(timeout);
        }
    }
}
