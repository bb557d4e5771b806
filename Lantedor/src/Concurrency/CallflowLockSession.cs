/*
 * Represents one claim of Count units on a CallflowSemaphore2. The claim resolves through a single
 * continuation. The semaphore completes it, with null when it grants the claim or with an
 * exception when it is disposed. Lock(timeout) can also complete it with a TimeoutException from a
 * shared scheduler. OnCallback records the outcome and cancels any pending timer, and disposing
 * the session returns Count units to the semaphore.
 */
using System;

using Lantedor.Diagnostics;
using Lantedor.Threading;

namespace Lantedor.Concurrency
{
    public class CallflowLockSession : Disposable
    {
        #region Private Members

        private readonly CallflowSemaphore2 m_context;
        private Continuation<Exception> m_continuation;
        private ScheduledWorkHandle m_timeoutHandle;
        /// <summary>
        /// Timeouts for all sessions run on this one static scheduler.
        /// </summary>
        private static WorkScheduler s_scheduler = new WorkScheduler();

        #endregion

        #region Public Properties

        public int Count { get; private set; }

        public Exception Exception { get; private set; }

        public bool TimedOut
        {
            get { return Exception is TimeoutException; }
        }

        /// <summary>
        /// Stays true until the continuation's callback has run, whether the claim was granted,
        /// timed out or cancelled.
        /// </summary>
        public bool IsBlocked
        {
            get { return !m_continuation.CallbackCalled; }
        }

        public bool IsCancelled
        {
            get { return Exception is ObjectDisposedException; }
        }

        #endregion

        #region Constructor

        public CallflowLockSession(CallflowSemaphore2 context, int count, bool forceContextSwitch)
        {
            m_context = context;
            Count = count;
            m_continuation = new Continuation<Exception>(OnCallback);
            // Set from the semaphore's ForceContextSwitch setting.
            m_continuation.PreventReentrancy = forceContextSwitch;
            m_timeoutHandle = ScheduledWorkHandle.NullHandle;
        }

        #endregion

        #region Public Functions

        public IContinuation Lock()
        {
            return m_continuation;
        }

        /// <summary>
        /// A negative timeout or TimeSpan.MaxValue means no timer is scheduled. For example, 250 ms
        /// schedules Complete(TimeoutException) to run after 250 ms, with the value converted to
        /// whole milliseconds.
        /// </summary>
        public IContinuation Lock(TimeSpan timeout)
        {
            if (timeout >= TimeSpan.Zero && timeout < TimeSpan.MaxValue)
            {
                m_timeoutHandle = s_scheduler.QueueWorkItem<TimeoutException>(Complete, new TimeoutException(), (int)timeout.TotalMilliseconds);
            }
            return m_continuation;
        }

        /// <summary>
        /// Runs when the continuation completes. It stores the exception (null on success) and
        /// cancels the timeout timer, which is harmless when no timer was set because of
        /// NullHandle.
        /// </summary>
        private void OnCallback(Exception ex)
        {
            Exception = ex;
            m_timeoutHandle.Cancel();
        }

        internal void Complete()
        {
            m_continuation.Callback(null);
        }

        internal void Complete(Exception ex)
        {
            m_continuation.Callback(ex);
        }

        /// <summary>
        /// Rethrows the stored TimeoutException or the semaphore's disposed exception. After a
        /// successful grant it does nothing.
        /// </summary>
        public void ThrowIfError()
        {
            if (Exception != null)
            {
                throw Exception;
            }
        }

        #endregion

        #region Disposable Implementation

        /// <summary>
        /// Returns this session's Count units to the semaphore through Release.
        /// </summary>
        protected override void OnDispose()
        {
            m_context.Release(Count);
        }

        #endregion
    }
}
