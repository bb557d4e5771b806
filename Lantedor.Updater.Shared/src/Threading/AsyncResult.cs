/*
 * The status of an asynchronous operation of the updater (Begin/End pattern): Complete marks it
 * done, sets its wait handle and calls the callback once. Disposing closes the wait handle.
 */
using System;
using System.Threading;

namespace Lantedor.Updater.Shared.Threading
{
    public class AsyncResult : IAsyncResult, IDisposable
    {
        private readonly AsyncCallback m_callback;
        private readonly ManualResetEvent m_waitHandle = new ManualResetEvent(false);
        private int m_completed;

        public AsyncResult(AsyncCallback callback, object state)
        {
            m_callback = callback;
            AsyncState = state;
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            get { return m_waitHandle; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return m_completed != 0; }
        }

        public void Complete()
        {
            if (Interlocked.Exchange(ref m_completed, 1) != 0)
            {
                return;
            }

            m_waitHandle.Set();
            if (m_callback != null)
            {
                m_callback(this);
            }
        }

        public void Dispose()
        {
            m_waitHandle.Close();
        }
    }
}
