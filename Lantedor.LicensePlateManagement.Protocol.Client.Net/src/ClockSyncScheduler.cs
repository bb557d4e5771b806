using System;
using System.Threading;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    /// <summary>
    /// Scheduler for clock sync workflow.
    /// </summary>
    internal class ClockSyncScheduler
    {
        /// <summary>
        /// The default clock sync interval.
        /// </summary>
        private static readonly TimeSpan DefaultClockSyncInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// The timer used to sync the clock.
        /// </summary>
        private readonly Timer m_clockSyncTimer;

        /// <summary>
        /// Value indicating whether this instance is
        /// disposing the instance.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// The interval at which the clock should be synced (must be higher than zero).
        /// </summary>
        private TimeSpan m_clockSyncInterval;

        /// <summary>
        /// The logger dedicated to this class.
        /// </summary>
        private readonly ILogger m_logger;

        /// <summary>
        /// Gets or sets the interval at which this instance synchronize the object.
        /// </summary>
        public TimeSpan ClockSyncInterval
        {
            get { return m_clockSyncInterval; }
            set
            {
                if (value <= TimeSpan.Zero)
                {
                    throw new ArgumentOutOfRangeException(nameof(m_clockSyncInterval), "The minimum value must be higher than 0.");
                }

                m_clockSyncInterval = value;

                ScheduleNextClockSync();
            }
        }

        /// <summary>
        /// An update clock event is scheduled.
        /// One must call UpdateClock.
        /// </summary>
        public event EventHandler ClockUpdateScheduled;

        #region public methods

        /// <summary>
        /// Creates a new instance of a <see cref="ClockSyncScheduler"/>.
        /// </summary>
        public ClockSyncScheduler()
        {
            m_logger = LoggerFactory.CreateLogger(this);
            m_clockSyncInterval = DefaultClockSyncInterval;
            m_clockSyncTimer = new Timer(OnClockSyncTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Disposes the current instance.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            m_clockSyncTimer.Dispose();

            m_disposed = true;
        }

        /// <summary>
        /// Starts the scheduling.
        /// </summary>
        public void Start()
        {
            InvokeTimeUpdate();

            ScheduleNextClockSync();
        }
        #endregion

        #region private methods

        /// <summary>
        /// Called whenever clock sync timer is elapsed.
        /// </summary>
        private void OnClockSyncTimerElapsed(Object state)
        {
            try
            {
                InvokeTimeUpdate();
            }
            catch (Exception e)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"The following exception occurred when the clockSyncTimer Elapsed: {e}.");
            }
            finally
            {
                ScheduleNextClockSync();
            }
        }

        /// <summary>
        /// Invokes ClockUpdated event.
        /// </summary>
        private void InvokeTimeUpdate()
        {
            ClockUpdateScheduled?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Schedules a new clock sync based on ClockSyncInterval.
        /// </summary>
        private void ScheduleNextClockSync()
        {
            try
            {
                var interval = m_clockSyncInterval;
                var infinite = System.Threading.Timeout.InfiniteTimeSpan;

                m_clockSyncTimer.Change(interval, infinite);
            }
            catch (ObjectDisposedException)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"An object was already disposed when scheduling the next clocksync.");
            }
        }
        #endregion
    }
}
