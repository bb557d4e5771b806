using System;
using System.Timers;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Triggers action if it wasn't cancelled in time.
    /// </summary>
    public class TimeoutHelper : IDisposable
    {
        #region Private members
        private readonly Action m_timeoutAction;
        private readonly Timer m_timer;
        private bool m_isInfiniteTimeout;
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            m_timer?.Dispose();
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Restart timer with the last used timeout.
        /// </summary>
        public void Restart()
        {
            if(m_isInfiniteTimeout)
            {
                return;
            }

            m_timer.Stop();
            m_timer.Start();
        }


        /// <summary>
        /// Start the timer with the provided timeout.
        /// </summary>
        public void Start(TimeSpan timeout)
        {
            // Stop the timer
            m_timer.Stop();

            // If the requested timeout is negative, make the timeout infinite.
            m_isInfiniteTimeout = timeout < TimeSpan.Zero;
            if(m_isInfiniteTimeout)
            {
                return;
            }

            // Set the new timeout and start the timer.
            m_timer.Interval = Math.Max(timeout.TotalMilliseconds, 1);
            m_timer.Start();
        }


        /// <summary>
        /// Stop the timer.
        /// </summary>
        public void Stop()
        {
            m_timer.Stop();
        }
        #endregion

        #region Constructors
        public TimeoutHelper(Action timeoutAction)
        {
            m_timeoutAction = timeoutAction;

            m_timer = new Timer
            {
                AutoReset = false
            };

            m_timer.Elapsed += (source, e) => m_timeoutAction();
        }
        #endregion
    }
}
