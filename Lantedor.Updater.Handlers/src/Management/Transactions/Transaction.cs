/*
 * Tracks one request/response exchange with a one-shot timeout. Initiate arms a timer for the
 * static Timeout, 30 seconds unless changed. Storing a Response, Complete, DeactivateTimeout and
 * disposal disarm it. If the timer fires first, IsTimeout is set and the AsyncResult is completed.
 * Waiters therefore wake in both cases and must check IsTimeout or Response.
 */
using System;
using System.Threading;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Service;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Management.Transactions
{
    [Serializable]
    public abstract class Transaction : IDisposable
    {
        /// <summary>
        /// Static, so it is shared by every transaction; a change applies to later Initiate calls.
        /// </summary>
        public static TimeSpan Timeout { get; set; }
        public AsyncResult AsyncResult { get; set; }
        public bool IsTimeout { get; private set; }
        public MobileSharpRequest Request { get; set; }

        public MobileSharpResponse Response
        {
            get { return m_response; }
            // Any assignment, null included, disarms the timer.
            set
            {
                m_response = value;
                StopTimer();
            }
        }

        static Transaction()
        {
            Timeout = TimeSpan.FromSeconds(30);
        }

        #region Private Fields
        private readonly object m_timeoutSyncRoot = new object();
        private readonly Timer m_requestTimer;
        private bool m_deactivated;
        private bool m_disposed;
        private MobileSharpResponse m_response;
        #endregion Private Fields

        protected Transaction()
        {
            // Created disarmed: a due time of -1 ms means infinite, and there is no period.
            m_requestTimer = new Timer(OnTimerElapsed, null, TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Runs only once; disposes the timer and the AsyncResult it holds.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            m_disposed = true;

            if (!disposing)
                return;

            DisposeTimer();

            // ReSharper disable CompareNonConstrainedGenericWithNull
            if (AsyncResult != null)
                AsyncResult.Dispose();
            // ReSharper restore CompareNonConstrainedGenericWithNull
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs on a timer thread and expects AsyncResult to be set.
        /// </summary>
        private void OnTimerElapsed(object state)
        {
            lock (m_timeoutSyncRoot)
            {
                IsTimeout = true;
                AsyncResult.Complete();
            }
        }
        #endregion

        #region Public Methods

        public void Complete()
        {
            StopTimer();
            // ReSharper disable CompareNonConstrainedGenericWithNull
            if (AsyncResult != null)
                AsyncResult.Complete();
            // ReSharper restore CompareNonConstrainedGenericWithNull
        }

        /// <summary>
        /// Once deactivated, later Initiate calls do nothing, so pings can no longer re-arm the
        /// timeout.
        /// </summary>
        public void DeactivateTimeout()
        {
            lock (m_timeoutSyncRoot)
            {
                m_deactivated = true;
                m_requestTimer.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
            }
        }

        public void Initiate()
        {
            lock (m_timeoutSyncRoot)
            {
                if (m_deactivated)
                    return;

                // Each call restarts the full countdown; a ping at 25 s with the default gives 30
                // s more from that point.
                m_requestTimer.Change(Timeout, TimeSpan.FromMilliseconds(-1));
            }
        }
        private void DisposeTimer()
        {
            lock (m_timeoutSyncRoot)
            {
                StopTimer();
                m_requestTimer.Dispose();
            }
        }

        private void StopTimer()
        {
            lock (m_timeoutSyncRoot)
            {
                m_requestTimer.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
            }
        }
        #endregion 
    }
}
