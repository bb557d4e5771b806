/*
 * An instance handed out by TObjectPool. Pool gives it back to its pool and starts the idle timer:
 * when the timeout passes before the pool hands it out again, it counts as timed out. Dispose
 * disposes the instance when it is disposable.
 */
using System;
using System.Threading;

namespace Lantedor.Threading
{
    public sealed class TObjectContext : IDisposable
    {
        private readonly TObjectPool m_pool;
        private readonly int m_timeout;
        private readonly Timer m_idleTimer;
        private volatile bool m_timedOut;

        public TObjectContext(object instance, TObjectPool pool, int timeout)
        {
            Object = instance;
            m_pool = pool;
            m_timeout = timeout;
            m_idleTimer = new Timer(state => m_timedOut = true);
        }

        /// <summary>
        /// The pooled instance.
        /// </summary>
        public object Object { get; private set; }

        public bool TimedOut
        {
            get { return m_timedOut; }
        }

        /// <summary>
        /// Gives the context back to its pool and starts the idle timer.
        /// </summary>
        public void Pool()
        {
            m_timedOut = false;
            m_idleTimer.Change(m_timeout, Timeout.Infinite);
            m_pool.Pool(this);
        }

        public void StopIdleTimer()
        {
            m_idleTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            m_idleTimer.Dispose();
            Disposable.TryDispose(Object);
        }
    }
}
