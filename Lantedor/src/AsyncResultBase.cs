/*
 * The IAsyncResult of the library's Begin/End operations. The first Complete wins: it stores the
 * exception (null on success), sets the wait handle and calls the callback. With a timeout, the
 * operation completes itself with a TimeoutException when the time runs out, after telling the
 * timeout listeners. EndInvoke waits and rethrows the stored exception.
 */
using System;
using System.Threading;

namespace Lantedor
{
    public class AsyncResult : IAsyncResult
    {
        protected readonly object m_lock = new object();

        private readonly AsyncCallback m_callback;
        private readonly int m_millisecondsTimeout;
        private ManualResetEvent m_waitHandle;
        private Timer m_timer;
        private EventHandler m_timeoutListeners;

        public AsyncResult(AsyncCallback callback, object state)
            : this(callback, state, Timeout.Infinite)
        {
        }

        public AsyncResult(AsyncCallback callback, object state, int millisecondsTimeout)
        {
            m_callback = callback;
            AsyncState = state;
            m_millisecondsTimeout = millisecondsTimeout;
            if (CanTimeout)
            {
                m_timer = new Timer(OnTimeout, null, millisecondsTimeout, Timeout.Infinite);
            }
        }

        public object AsyncState { get; private set; }

        public bool CompletedSynchronously { get; private set; }

        public bool IsCompleted { get; private set; }

        public bool IsTimedOut { get; private set; }

        /// <summary>
        /// The exception the operation completed with; null on success or while running.
        /// </summary>
        public Exception Exception { get; private set; }

        public bool CanTimeout
        {
            get { return m_millisecondsTimeout != Timeout.Infinite && m_millisecondsTimeout >= 0; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                lock (m_lock)
                {
                    return m_waitHandle ?? (m_waitHandle = new ManualResetEvent(IsCompleted));
                }
            }
        }

        public static AsyncResult<T> CreateCompleted<T>(T value, AsyncCallback callback, object state)
        {
            var asyncResult = new AsyncResult<T>(callback, state);
            asyncResult.CompleteSynchronously(value);
            return asyncResult;
        }

        /// <summary>
        /// Adds a listener called when the operation times out; false when it is already over.
        /// </summary>
        public bool AddTimeoutListener(EventHandler listener)
        {
            lock (m_lock)
            {
                if (IsCompleted || IsTimedOut)
                {
                    return false;
                }

                m_timeoutListeners += listener;
                return true;
            }
        }

        public bool Complete(Exception exception)
        {
            return Complete(exception, false);
        }

        public bool CompleteSynchronously(Exception exception)
        {
            return Complete(exception, true);
        }

        private bool Complete(Exception exception, bool synchronously)
        {
            lock (m_lock)
            {
                if (IsCompleted)
                {
                    return false;
                }

                Exception = exception;
                CompletedSynchronously = synchronously;
                IsCompleted = true;
                m_timeoutListeners = null;
                m_timer?.Dispose();
                m_timer = null;
                m_waitHandle?.Set();
            }

            if (m_callback != null)
            {
                try
                {
                    m_callback(this);
                }
                catch (Exception ex) when (!Guard.IsFatalException(ex))
                {
                    UnhandledException.OnUnhandledException(ex);
                }
            }

            return true;
        }

        private void OnTimeout(object state)
        {
            EventHandler listeners;
            lock (m_lock)
            {
                if (IsCompleted)
                {
                    return;
                }

                IsTimedOut = true;
                listeners = m_timeoutListeners;
                m_timeoutListeners = null;
            }

            listeners.RaiseWithExceptionHandling(this, EventArgs.Empty, UnhandledException.OnUnhandledException);
            Complete(new TimeoutException());
        }

        /// <summary>
        /// Waits for the operation and rethrows the exception it completed with.
        /// </summary>
        [System.Diagnostics.DebuggerHidden, System.Diagnostics.DebuggerStepThrough]
        public void EndInvoke()
        {
            EndInvokeSilent();
            if (Exception != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(Exception).Throw();
            }
        }

        /// <summary>
        /// Waits for the operation without throwing its exception.
        /// </summary>
        public void EndInvokeSilent()
        {
            if (!IsCompleted)
            {
                AsyncWaitHandle.WaitOne();
            }
        }
    }
}
