/*
 * Builds a reader-writer lock on a CallflowSemaphore2 that starts with no units held. A reader
 * takes one unit. A writer takes MaximumCount units, so a writer is granted only when no reader
 * holds the lock, and it blocks every reader until it releases. Because queued sessions are
 * granted strictly in order, a waiting writer also holds back readers that arrive after it.
 */
using System;
using Lantedor.Threading;

namespace Lantedor.Concurrency
{
    public class CallflowReaderWriterLock : IDisposable
    {
        #region Private Members

        private CallflowSemaphore2 m_semaphore;

        #endregion

        #region Public Properties

        public Func<Exception> DisposedException
        {
            get { return m_semaphore.DisposedException; }
            set { m_semaphore.DisposedException = value; }
        }

        public ActionInvoker Invoker
        {
            get { return m_semaphore.Invoker; }
            set { m_semaphore.Invoker = value; }
        }

        public bool IsDisposed
        {
            get { return m_semaphore.IsDisposed; }
        }

        public bool ForceContextSwitch
        {
            get { return m_semaphore.ForceContextSwitch; }
            set { m_semaphore.ForceContextSwitch = value; }
        }

        public int MaximumConcurrentRead
        {
            get{ return m_semaphore.MaximumCount; }
        }

        #endregion

        /// <summary>
        /// By default up to MaximumCountLimit readers can hold the lock at the same time.
        /// </summary>
        public CallflowReaderWriterLock() : this(CallflowSemaphore2.MaximumCountLimit)
        {
        }

        public CallflowReaderWriterLock(int maxConcurrentRead)
        {
            m_semaphore = new CallflowSemaphore2(maxConcurrentRead, 0);
            m_semaphore.DisposedException = () => new ObjectDisposedException("CallflowReaderWriterLock");
        }

        /// <summary>
        /// The session must be awaited through Lock before the read is held. Disposing the session
        /// also returns its unit, just as ReleaseReadLock does.
        /// </summary>
        public CallflowLockSession CreateReadSession()
        {
            return m_semaphore.TakeOne();
        }

        public void ReleaseReadLock()
        {
            m_semaphore.ReleaseOne();
        }

        /// <summary>
        /// Asks for every unit at once, so the write is granted only when the held count is zero.
        /// </summary>
        public CallflowLockSession CreateWriteSession()
        {
            return m_semaphore.TakeAll();
        }

        public void ReleaseWriteLock()
        {
            m_semaphore.ReleaseAll();
        }

        public void Dispose()
        {
            m_semaphore.Dispose();
        }
    }
}
