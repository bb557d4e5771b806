/*
 * Extension methods the library calls on framework types: locks, events, strings, builders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Lantedor
{
    public static class LockExtensions
    {
        public static IDisposable ReadLock(this ReaderWriterLockSlim rwLock)
        {
            rwLock.EnterReadLock();
            return new LockReleaser(rwLock.ExitReadLock);
        }

        public static IDisposable UpgradeableReadLock(this ReaderWriterLockSlim rwLock)
        {
            rwLock.EnterUpgradeableReadLock();
            return new LockReleaser(rwLock.ExitUpgradeableReadLock);
        }

        public static IDisposable WriteLock(this ReaderWriterLockSlim rwLock)
        {
            rwLock.EnterWriteLock();
            return new LockReleaser(rwLock.ExitWriteLock);
        }

        private sealed class LockReleaser : IDisposable
        {
            private Action m_release;

            public LockReleaser(Action release)
            {
                m_release = release;
            }

            public void Dispose()
            {
                var release = Interlocked.Exchange(ref m_release, null);
                release?.Invoke();
            }
        }
    }

    public static class EventHandlerExtensions
    {
        public static void Raise(this EventHandler handler, object sender, EventArgs e)
        {
            handler?.Invoke(sender, e);
        }

        public static void Raise<T>(this EventHandler<T> handler, object sender, T e)
            where T : EventArgs
        {
            handler?.Invoke(sender, e);
        }

        /// <summary>
        /// Calls every subscriber even when one throws; the exceptions go to onException, or are
        /// ignored without one. Fatal exceptions are not caught.
        /// </summary>
        public static void RaiseWithExceptionHandling<T>(this EventHandler<T> handler, object sender, T e, Action<Exception> onException = null)
            where T : EventArgs
        {
            if (handler == null)
            {
                return;
            }

            foreach (EventHandler<T> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(sender, e);
                }
                catch (Exception ex) when (!Guard.IsFatalException(ex))
                {
                    onException?.Invoke(ex);
                }
            }
        }

        public static void RaiseWithExceptionHandling(this EventHandler handler, object sender, EventArgs e, Action<Exception> onException = null)
        {
            if (handler == null)
            {
                return;
            }

            foreach (EventHandler subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(sender, e);
                }
                catch (Exception ex) when (!Guard.IsFatalException(ex))
                {
                    onException?.Invoke(ex);
                }
            }
        }
    }

    public static class TextExtensions
    {
        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static StringBuilder AppendLine(this StringBuilder builder, string format, params object[] args)
        {
            return builder.AppendFormat(format, args).AppendLine();
        }
    }

    public static class DisposableExtensions
    {
        public static bool TryDispose(this object instance)
        {
            return Disposable.TryDispose(instance);
        }
    }

    public static class EnumerableCountExtensions
    {
        /// <summary>
        /// Gets the count of a sequence without enumerating it; -1 when it is no collection.
        /// </summary>
        public static int TryGetCount<T>(this IEnumerable<T> source)
        {
            var genericCollection = source as ICollection<T>;
            if (genericCollection != null)
            {
                return genericCollection.Count;
            }

            var readOnlyCollection = source as IReadOnlyCollection<T>;
            if (readOnlyCollection != null)
            {
                return readOnlyCollection.Count;
            }

            return TryGetCount<T>((IEnumerable)source);
        }

        public static int TryGetCount<T>(this IEnumerable source)
        {
            var collection = source as ICollection;
            return collection != null ? collection.Count : -1;
        }
    }
}
