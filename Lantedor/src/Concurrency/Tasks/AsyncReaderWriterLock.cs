/*
 * Provides a reader/writer lock by putting both lock kinds on one AsyncSemaphore whose current and
 * maximum count both equal the read limit. A read lock takes one unit and a write lock takes every
 * unit. A writer is therefore granted only once no reader holds the lock, and while it holds all
 * units no reader can be granted. Both calls return the semaphore's session task, and the caller
 * disposes its result to give the units back. Disposing the lock disposes the semaphore, which
 * cancels queued requests.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lantedor.Concurrency.Tasks
{
    /// <summary>
    /// An async-compatible reader/writer lock, supporting up to a specified number of simultaneous readers.
    /// </summary>
    public sealed class AsyncReaderWriterLock : IDisposable
    {
        private AsyncSemaphore m_semaphore;

        /// <summary>
        /// Check if the object has been disposed.
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                return m_semaphore.IsDisposed;
            }
        }

        /// <summary>
        /// The maximum read count this lock can grant.
        /// </summary>
        public int MaximumConcurrentRead
        {
            get
            {
                return m_semaphore.MaximumCount;
            }
        }

        /// <summary>
        /// With the default limit of int.MaxValue, a write lock takes int.MaxValue units.
        /// </summary>
        public AsyncReaderWriterLock()
            : this(int.MaxValue)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="maxConcurrentRead">The maximum concurrent read allowed.</param>
        /// <exception cref="ArgumentException">Thrown when value is less than zero</exception>
        public AsyncReaderWriterLock(int maxConcurrentRead)
        {
            // Starting full, with count equal to maximum, means the lock is free. A negative value
            // makes the semaphore throw. With zero, every later take throws, because a take must
            // be positive and not above the maximum.
            m_semaphore = new AsyncSemaphore(maxConcurrentRead, maxConcurrentRead);
        }

        /// <summary>
        /// Take a read lock.
        /// </summary>
        /// <param name="prioritize">Place the lock at the top of the queue.</param>
        /// <returns>A task containing the lock or null if the object has been disposed.</returns>
        public Task<IDisposable> TakeReadLock(bool prioritize = false)
        {
            return m_semaphore.TakeAsync(1, prioritize, CancellationToken.None);
        }

        /// <summary>
        /// Take a write lock.
        /// </summary>
        /// <param name="prioritize">Place the lock at the top of the queue.</param>
        /// <returns>A task containing the lock or null if the object has been disposed.</returns>
        public Task<IDisposable> TakeWriteLock(bool prioritize = false)
        {
            // A writer queued behind readers also holds back new non-prioritized readers, since
            // the semaphore's fast path needs an empty queue.
            return m_semaphore.TakeAsync(m_semaphore.MaximumCount, prioritize, CancellationToken.None);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            m_semaphore.Dispose();
        }
    }
}
