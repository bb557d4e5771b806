/*
 * Implements an awaitable counting semaphore: each request for a number of units becomes a
 * SemaphoreSession whose task completes with the session itself once the units are granted. Counts
 * and the waiter queue change only under the queue's SyncRoot lock. A request is granted at once
 * only when nothing is queued and enough units are free; otherwise it is queued at the front or
 * back, and Release grants queued sessions strictly from the front. Disposing a granted session
 * returns its units through Release, and disposing the semaphore cancels every queued session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Lantedor.Concurrency.Tasks
{
    /// <summary>
    /// A async-compatible semaphore that allows up to a certain amount of concurrent takes.
    /// </summary>
    public sealed class AsyncSemaphore : IDisposable
    {
        /// <summary>
        /// One request for Count units. It is both the queued operation and the handle given to the
        /// caller, who returns the units by disposing the task's result.
        /// </summary>
        class SemaphoreSession : AsyncOperation<IDisposable>, IDisposable
        {
            AsyncSemaphore m_context;

            public int Count
            {
                get; private set;
            }

            public SemaphoreSession(AsyncSemaphore context, int count)
            {
                m_context = context;
                Count = count;
            }

            /// <summary>
            /// Returns the result of TrySetResult; Release treats false as a grant that could not
            /// be delivered.
            /// </summary>
            public Boolean Unblock()
            {
                return TrySetResult(this);
            }

            public void Cancel()
            {
                TrySetCanceled();
            }

            public void Dispose()
            {
                // Swapping the context out atomically makes the release happen at most once, even
                // if Dispose is called again or from two threads.
                var context = Interlocked.Exchange(ref m_context, null);
                context?.Release(Count);
            }
        }

        /// <summary>
        /// The maximum value allowed for MaximumCount.
        /// </summary>
        public const int MaximumCountLimit = int.MaxValue;

        /// <summary>
        /// List of waiters.
        /// </summary>
        readonly AsyncOperationQueue<SemaphoreSession> m_waiters;

        /// <summary>
        /// Check if the object has been disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// The current count available.
        /// </summary>
        public int CurrentCount { get; private set; }

        /// <summary>
        /// The maximum count that could be granted.
        /// </summary>
        public int MaximumCount { get; private set; }



        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="initialCount">The initial count available.</param>
        /// <exception cref="ArgumentException">Thrown when value is less than zero</exception>
        public AsyncSemaphore(int initialCount)
            : this(initialCount, MaximumCountLimit)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="initialCount">The initial count available.</param>
        /// <param name="maximumCount">The maximum count that could be granted.</param>
        /// <exception cref="ArgumentException">Thrown when value is less than zero or greater than maximumCount</exception>
        public AsyncSemaphore(int initialCount, int maximumCount)
        {
            if (initialCount > maximumCount)
            {
                throw new ArgumentException("Value cannot be greater than " +
                    nameof(maximumCount), nameof(initialCount));
            }
            if (initialCount < 0)
            {
                throw new ArgumentException("Value cannot be lesser than zero.", nameof(initialCount));
            }
            m_waiters = new LinkedListOperationQueue<SemaphoreSession>();
            // The queue calls this back when a queued session is cancelled through its token, so
            // the grant loop in Release runs again.
            m_waiters.OperationCanceledCallback = OnOperationCanceled;
            MaximumCount = maximumCount;
            CurrentCount = initialCount;
        }

        /// <summary>
        /// Take one entry if available in first take first serve order.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>A task containing the lock or null if the object has been disposed.</returns>
        public Task<IDisposable> TakeOneAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return TakeAsync(1, false, cancellationToken);
        }

        /// <summary>
        /// Take count entry if available in first take first serve order.
        /// </summary>
        /// <param name="count">The amount of entry to take.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task containing the lock or null if the object has been disposed.</returns>
        public Task<IDisposable> TakeAsync(int count, CancellationToken cancellationToken = default(CancellationToken))
        {
            return TakeAsync(count, false, cancellationToken);
        }

        /// <summary>
        /// Take count entry if available at the top of the waiting line.
        /// </summary>
        /// <param name="count">The amount of entry to take.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task containing the lock or null if the object has been disposed.</returns>
        public Task<IDisposable> TakeWithPriorityAsync(int count, CancellationToken cancellationToken = default(CancellationToken))
        {
            return TakeAsync(count, true, cancellationToken);
        }

        /// <summary>
        /// Take count entry if available, in first take first serve order or at the top of the waiting line.
        /// </summary>
        /// <param name="count">Amount to take.</param>
        /// <param name="prioritize">Place the request at the top of the waiting line.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task containing the lock or null if the object has been disposed.</returns>
        public Task<IDisposable> TakeAsync(int count, bool prioritize, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Both checks run before locking. A request above MaximumCount could never fit, so at
            // the head of the queue it would stop Release's loop for good.
            if (count <= 0)
            {
                throw new ArgumentException("Value must be greater than zero.", nameof(count));
            }
            if (count > MaximumCount)
            {
                throw new ArgumentException("Value cannot be greater than " +
                    nameof(MaximumCount), nameof(count));
            }

            SemaphoreSession session;

            lock (m_waiters.SyncRoot)
            {
                session = new SemaphoreSession(this, count);
                //If already cancelled, then just cancel the session.
                if (IsDisposed || cancellationToken.IsCancellationRequested)
                {
                    session.Cancel();
                }
                else if (m_waiters.IsEmpty && (CurrentCount - count) >= 0)
                {
                    session.Unblock();
                    CurrentCount -= count;
                }
                else
                {
                    // A prioritized request goes to the front, so Release examines it next, ahead
                    // of requests queued earlier.
                    if (prioritize)
                    {
                        m_waiters.AddFirst(session, cancellationToken);
                    }
                    else
                    {
                        m_waiters.AddLast(session, cancellationToken);
                    }
                }
            }

            return session.Task;
        }

        /// <summary>
        /// Try to take one entry if available immediately.
        /// </summary>
        /// <returns></returns>
        public async Task<IDisposable> TryTakeOneAsync()
        {
            // Grants one unit only under the same conditions as the fast path of TakeAsync, and
            // never queues. Null means nothing was free or others were waiting. The session is
            // unblocked before the await, so awaiting it only unwraps the result.
            SemaphoreSession session = null;
            lock (m_waiters.SyncRoot)
            {
                if (m_waiters.IsEmpty && CurrentCount > 0)
                {
                    session = new SemaphoreSession(this, 1);
                    session.Unblock();
                    --CurrentCount;
                }
            }
            if (session != null)
            {
                return await session.Task;
            }
            return null;
        }

        /// <summary>
        /// Try to take remaining quota.
        /// </summary>
        /// <param name="maximumCount">Limit the amount of quota that can be taken.</param>
        /// <returns>The remaining quota [0,maximumCount]</returns>
        public int TakeAllAvailable(Int32 maximumCount = Int32.MaxValue)
        {
            lock (m_waiters.SyncRoot)
            {
                if (IsDisposed)
                {
                    return 0;
                }
                // Takes up to maximumCount free units without creating a session and without
                // regard to queued waiters. For example, with 5 free and maximumCount 3, it
                // returns 3 and leaves 2. The caller must return the taken amount through Release
                // itself.
                var toTake = Math.Min(maximumCount, CurrentCount);
                CurrentCount -= toTake;
                return toTake;
            }
        }

        /// <summary>
        /// Try to take count entry immediately if available. The operation cannot be cancelled.
        /// </summary>
        /// <param name="count">The amount of entry to take.</param>
        /// <returns>True if success, false otherwise.</returns>
        public bool TryTake(int count)
        {
            if (count <= 0)
            {
                throw new ArgumentException("Value must be greater than zero.", nameof(count));
            }
            if (count > MaximumCount)
            {
                throw new ArgumentException("Value cannot be greater than " +
                    nameof(MaximumCount), nameof(count));
            }

            lock (m_waiters.SyncRoot)
            {
                // Like TakeAllAvailable, this bypasses the queue and returns no handle, so after a
                // true result the caller must call Release(count) later.
                if (!IsDisposed && (CurrentCount - count) >= 0)
                {
                    CurrentCount -= count;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Release a single count.
        /// </summary>
        public void ReleaseOne()
        {
            Release(1);
        }

        /// <summary>
        /// Releases the semaphore the specified number of times.
        /// </summary>
        /// <param name="count">the number of times to release the semaphore.</param>
        /// <exception cref="InvalidOperationException">Thrown when releasing 'count' would bring the semaphore beyond the maximum</exception>
        public void Release(Int32 count)
        {
            // Zero is accepted; OnOperationCanceled relies on Release(0) to rerun the grant loop
            // without adding units.
            if (count < 0)
            {
                throw new ArgumentException("Value cannot be smaller than zero.", nameof(count));
            }
            if (count > MaximumCount)
            {
                throw new ArgumentException("Value cannot be greater than " +
                    nameof(MaximumCount), nameof(count));
            }

            List<SemaphoreSession> sessionsToUnblock = null;
            lock (m_waiters.SyncRoot)
            {
                // Releases after disposal are ignored, including those from disposing granted
                // sessions.
                if (IsDisposed)
                {
                    return;
                }
                // Written as a subtraction so the check cannot overflow, since CurrentCount +
                // count could exceed int.MaxValue when MaximumCount is int.MaxValue.
                if (count > MaximumCount - CurrentCount)
                {
                    throw new InvalidOperationException(
                        $"Releasing '{nameof(count)}' would exceed {nameof(MaximumCount)}.");
                }

                CurrentCount += count;
                // Grants queued sessions strictly from the front and stops at the first one that
                // does not fit, even if later ones would. For example, with CurrentCount 3 after
                // the addition and waiters needing 3 then 1, the first is granted and leaves 0;
                // the second gives leftOver -1, which ends the loop.
                while (m_waiters.TryPeekFirst(out SemaphoreSession sem))
                {
                    long leftOver = CurrentCount - sem.Count;
                    if (leftOver < 0)
                    {
                        break;
                    }
                    if (sessionsToUnblock == null)
                    {
                        sessionsToUnblock = new List<SemaphoreSession>();
                    }
                    sessionsToUnblock.Add(m_waiters.TakeFirst());
                    CurrentCount = (int)leftOver;
                }
            }
            if (sessionsToUnblock != null)
            {
                foreach (var session in sessionsToUnblock)
                {
                    // Each grant completes on a thread-pool thread, so code awaiting the session
                    // does not run inline on the thread calling Release.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        var s = (SemaphoreSession)state;
                        // A false result means the session was cancelled after it left the queue.
                        // Its units were already deducted, so disposing it returns them through
                        // Release.
                        bool success = s.Unblock();
                        if (!success)
                        {
                            //It's too late to do anything
                            s.Dispose();
                        }
                    }, session);
                }
            }
        }

        /// <summary>
        /// Release(0) adds no units; it only reruns the grant loop against the current front of the
        /// queue.
        /// </summary>
        void OnOperationCanceled(SemaphoreSession session)
        {
            //Attempt to award the request's signals to other clients
            //with a dummy release.
            Release(0);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            SemaphoreSession[] waiters;
            lock (m_waiters.SyncRoot)
            {
                if (IsDisposed)
                {
                    return;
                }
                IsDisposed = true;

                // Waiters are copied and cleared under the lock, then cancelled outside it through
                // Lantedor.Threading.ActionInvoker.ThreadPool. Sessions already granted are not
                // affected, and their later disposal reaches Release, which returns early.
                waiters = m_waiters.ToArray();
                m_waiters.Clear();
            }
            Lantedor.Threading.ActionInvoker.ThreadPool.Invoke(() =>
            {
                foreach (var session in waiters)
                {
                    session.Cancel();
                }
            });
        }
    }
}
