/*
 * Reports the progress and outcome of an asynchronous select. Waiters block on a manual-reset
 * event that is set once IsCompleted becomes true. The Logs or Exception carry the outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lantedor.LicensePlateManagement.Logger
{
    public class SelectAsyncResult : IAsyncResult, IDisposable
    {
        /// <summary>
        /// Manual reset keeps the handle signaled after completion, so every waiter is released,
        /// including those that start waiting later.
        /// </summary>
        private readonly ManualResetEvent m_waitEvent = new ManualResetEvent(false);
        private bool m_isCompleted;

        #region Properties

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            get { return m_waitEvent; }
        }

        public AsyncCallback Callback { get; private set; }

        /// <summary>
        /// Always false, so callers cannot take the result as ready right after the call begins.
        /// </summary>
        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public Exception Exception { get; set; }

        public bool IsCompleted
        {
            get { return m_isCompleted; }
            // Only the first true sets the event; a later true or any false is ignored, so
            // completion cannot be undone.
            set
            {
                if (m_isCompleted || !value)
                    return;

                m_isCompleted = true;
                Unlock();
            }
        }

        public IEnumerable<LogEntry> Logs { get; set; }
        #endregion

        #region ctor

        public SelectAsyncResult(AsyncCallback callback, object state)
        {
            Callback = callback;
            AsyncState = state;
        }
        #endregion

        #region Members

        /// <summary>
        /// After this, the handle returned by AsyncWaitHandle is closed, and waiting on it throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            m_waitEvent.Close();
        }

        private void Unlock()
        {
            m_waitEvent.Set();
        }
        #endregion
    }
}
