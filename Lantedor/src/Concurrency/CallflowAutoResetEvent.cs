/*
 * Works as an auto-reset event for callflows. Each Set releases exactly one queued waiter, or, if
 * nobody is waiting, leaves a single latched signal for the next Wait. Sets do not accumulate, so
 * one latched signal is the most that can be stored. All state is guarded by the waiter queue's
 * lock. Released waiters are resumed outside that lock through Invoker, and Dispose cancels
 * whoever is still queued.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lantedor.Collections;
using Lantedor.Threading;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// CallflowAutoResetEvent is an <see cref="AutoResetEvent"/> that can be waited asynchronously.
    /// </summary>
    public sealed class CallflowAutoResetEvent : IDisposable
    {
        #region Private Members

        /// <summary>
        /// Waiters are kept in first-in, first-out order. The queue also serves as the lock object
        /// for m_isSet and m_isDisposed.
        /// </summary>
        private Queue<WaitEventContinuation> m_waiters = new Queue<WaitEventContinuation>();
        private bool m_isSet;
        private bool m_isDisposed;

        #endregion

        #region Public Properties

        public ActionInvoker Invoker { get; set; }

        #endregion

        #region Constructor

        public CallflowAutoResetEvent()
        {
            Invoker = ActionInvoker.ThreadPool;
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Example: two Sets with no waiters latch only once. The first Wait after them passes
        /// immediately, and the second Wait is queued.
        /// </summary>
        public void Set()
        {
            WaitEventContinuation nextWaiter = null;
            lock (m_waiters)
            {
                if (m_isDisposed)
                    return;

                if (m_isSet) // WinAPI ARE doesn't accumulate set events
                    return;

                if (m_waiters.Count > 0)
                {
                    nextWaiter = m_waiters.Dequeue();
                }
                else
                {
                    m_isSet = true;
                }
            }

            if (nextWaiter != null)
            {
                // The released waiter is resumed outside the lock, so its continuation can call
                // Set or Wait again without deadlocking.
                Invoker.Invoke(nextWaiter.Callback);
            }
        }

        /// <summary>
        /// If a signal is latched, Wait consumes it and completes the awaiter synchronously under
        /// the lock. After Dispose, the returned awaiter is already cancelled.
        /// </summary>
        public WaitEventContinuation Wait()
        {
            WaitEventContinuation awaiter = new WaitEventContinuation();
            lock (m_waiters)
            {
                if (m_isDisposed)
                {
                    awaiter.Cancel();
                }
                else if (m_isSet)
                {
                    m_isSet = false;

                    awaiter.Callback();
                }
                else
                {
                    m_waiters.Enqueue(awaiter);
                }
            }
            return awaiter;
        }

        #endregion

        #region IDisposable Implementation.

        /// <summary>
        /// Calling Dispose a second time does nothing. After Dispose, Set is ignored and Wait
        /// returns an awaiter that is already cancelled.
        /// </summary>
        public void Dispose()
        {
            WaitEventContinuation[] toCancel;

            lock (m_waiters)
            {
                if (m_isDisposed)
                    return;

                m_isDisposed = true;

                toCancel = m_waiters.ToArray();
                m_waiters.Clear();
            }

            foreach (var wait in toCancel)
            {
                ActionInvoker.ThreadPool.Invoke(wait.Cancel);
            }
        }

        #endregion
    }

    /// <summary>
    /// Cancel sets Cancelled before calling Callback, so a resumed waiter can tell a cancellation
    /// apart from a real signal.
    /// </summary>
    public class WaitEventContinuation : Continuation
    {
        #region Properties

        public bool Cancelled { get; private set; }

        #endregion

        public void Cancel()
        {
            Cancelled = true;
            Callback();
        }
    }
}
