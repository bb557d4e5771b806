using System;
using System.Collections.Generic;
using System.Threading;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// Limits the number of threads that can synchronoulsy access to a particular resource.
    /// </summary>
    public class CallflowSemaphore
    {
        #region Members

        #region Private

        private readonly Queue<Continuation> m_continuations;

        #endregion

        /// <summary>
        /// Gets the current count for the semaphore.
        /// </summary>
        /// <value>The current count.</value>
        public int CurrentCount { get; private set; }

        /// <summary>
        /// Gets the maximum count the semaphore can withstand.
        /// </summary>
        /// <value>The maximum count.</value>
        public int MaximumCount { get; private set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="CallflowSemaphore"/> class.
        /// </summary>
        /// <param name="maximumCount">The maximum count.</param>
        public CallflowSemaphore(int maximumCount)
        {
            this.m_continuations = new Queue<Continuation>();
            MaximumCount = maximumCount;
        }

        /// <summary>
        /// Attempts to lock the resource.
        /// </summary>
        /// <returns></returns>
        public IContinuation Wait()
        {
            lock (this)
            {
                var continuation = new Continuation();

                if (CurrentCount < MaximumCount)
                {
                    continuation.Callback();
                    CurrentCount++;
                }
                else
                {
                    m_continuations.Enqueue(continuation);
                }

                return continuation;
            }
        }

        /// <summary>
        /// Unlocks the resource.
        /// </summary>
        public void Release()
        {
            lock (this)
            {
                if (m_continuations.Count > 0)
                {
                    var continuation = m_continuations.Dequeue();
                    ThreadPool.QueueUserWorkItem(LockCallback, continuation);
                }
                else
                {
                    CurrentCount--;
                }
            }
        }

        private static void LockCallback(object state)
        {
            try
            {
                var continuation = (Continuation)state;
                continuation.Callback();
            }
            catch (Exception ex)
            {
                UnhandledException.OnUnhandledException(ex);
            }
        }
    }
}
