/*
 * Runs delegates one at a time on a background message thread owned by a TQueueMsgThread, which
 * hands queued items to OnThreadMsgReady. Queue posts work without waiting, while QueueAndWait
 * blocks the caller until its delegate finishes or the queue is disposed. Dispose sets a shared
 * flag and event, so later posts are ignored and waiting callers are released.
 */
using Lantedor.Diagnostics.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Lantedor.Threading
{
    public class ThreadedFuncQueue : IDisposable
    {
        private TQueueMsgThread m_queueMsgThread;
        private bool m_isDisposed;
        /// <summary>
        /// Signalled once on dispose, so QueueAndWait callers stop waiting even if their delegate
        /// never runs.
        /// </summary>
        private readonly ManualResetEvent m_disposedEvent = new ManualResetEvent(false);
        private ILogger m_logger;

        public ThreadedFuncQueue(string name)
        {
            m_logger = GlobalLogManager.CreateInstanceLogger(this);
            m_queueMsgThread = new TQueueMsgThread(name, OnThreadMsgReady, this);
        }

        public static void Queue(ThreadedFuncQueue home, VoidDelegate func)
        {
            if (home == null || home.m_queueMsgThread == null || home.m_isDisposed) return;

            home.m_queueMsgThread.QueueMessage(func);
        }

        public static void QueueAndWait(ThreadedFuncQueue home, VoidDelegate func)
        {
            if (home == null || home.m_queueMsgThread == null || home.m_isDisposed) return;

            //Check to make sure we're not executing on the threaded queue itself
            if (Thread.CurrentThread.ManagedThreadId == home.m_queueMsgThread.ManagedThreadId)
            {
                // Running inline is needed here: waiting would block the very thread that must
                // execute func, so the call would never return.
                func();
            }
            else
            {
                using (var completedEvent = new ManualResetEvent(false))
                {
                    VoidDelegate eventManagedAction = () =>
                    {
                        try
                        {
                            func();

                        }
                        finally
                        {
                            // Set in finally so the caller is released even when func throws;
                            // OnThreadMsgReady then logs the exception.
                            completedEvent.Set();
                        }
                    };

                    home.m_queueMsgThread.QueueMessage(eventManagedAction);

                    WaitHandle.WaitAny(new WaitHandle[] { completedEvent, home.m_disposedEvent });
                }
            }
        }

        private void OnThreadMsgReady(Queue queue, Object state)
        {
            foreach (var item in queue)
            {
                try
                {
                    // Checked before each item, so disposing partway through a batch leaves the
                    // remaining items unrun.
                    if (m_isDisposed) return;

                    VoidDelegate eventManagedAction = item as VoidDelegate;

                    if (eventManagedAction != null)
                    {
                        eventManagedAction();
                    }
                }
                catch (Exception ex)
                {
                    // A failing item is logged and the loop moves on to the next one.
                    m_logger.TraceError(ex);
                }
            }
        }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool dispose)
        {
            if (dispose && !m_isDisposed)
            {
                m_isDisposed = true;
                // Set before the thread is disposed, which wakes any caller blocked in
                // QueueAndWait.
                m_disposedEvent.Set();

                if (m_queueMsgThread != null)
                {
                    m_queueMsgThread.Dispose();
                    m_queueMsgThread = null;
                }

                if (m_logger != null)
                {
                    m_logger.Dispose();
                    // Replaced with NullLogger rather than null, so a later logging call still has
                    // a logger.
                    m_logger = GlobalLogManager.NullLogger;
                }
            }
        }
    }
}
