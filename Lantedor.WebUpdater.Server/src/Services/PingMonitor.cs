/*
 * Raises Elapsed when no client ping arrives within the inactivity timeout. A one-shot timer is
 * started in the constructor, and each Touch pushes its due time forward. When the timer fires,
 * the event is raised on a pool thread.
 */
using System;
using System.Configuration;
using System.Threading;

using Lantedor.Updater.Shared.Diagnostics;

namespace Lantedor.WebUpdater.Services
{
    internal sealed class PingMonitor : IDisposable
    {
        private readonly TimeSpan m_elapsedValue;
        private readonly Timer m_pingTimeoutTimer;
        private bool m_disposed;

        public event EventHandler<EventArgs> Elapsed;

        public PingMonitor()
        {
            try
            {
                // A missing key (null reference), a missing file or a bad TimeSpan format all fall
                // through to the catch, which uses Constants.DefaultInactivityTimeout.
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                string inactivityTimeout = configuration.AppSettings.Settings["InactivityTimeout"].Value;
                m_elapsedValue = TimeSpan.Parse(inactivityTimeout);
            }
            catch
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdater, string.Format("Unable to parse value for '{0}' in configuration file.", "InactivityTimeout"));
                m_elapsedValue = Constants.DefaultInactivityTimeout;
            }

            Logger.Instance.WriteInfo(TraceSourceType.WebUpdater, "Client must ping every " + m_elapsedValue + " otherwise the application will exit.");

            // The first deadline is at least 20 seconds. A setting of 00:00:05 still gives 20000
            // ms here, while later resets in ResetTimer use the setting without the minimum.
            var timeout = Math.Max(20000, m_elapsedValue.TotalMilliseconds);
            // A period of -1 ms turns off periodic signalling, so the timer fires once per arm and
            // Touch must re-arm it.
            m_pingTimeoutTimer = new Timer(OnPingTimeoutTimerElapsed, state: null, dueTime: TimeSpan.FromMilliseconds(timeout), period: TimeSpan.FromMilliseconds(-1));
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;
            if (!disposing)
            {
                return;
            }

            m_pingTimeoutTimer.Dispose();
        }

        private void OnPingTimeoutTimerElapsed(object state)
        {
            // The timer callback hands off to the thread pool, so event handlers do not run on the
            // timer's callback thread.
            ThreadPool.QueueUserWorkItem(_ => RaiseElapsed());
        }

        public void Touch()
        {
            ResetTimer();
        }

        private void RaiseElapsed()
        {
            if (Elapsed != null)
            {
                Elapsed(this, new EventArgs());
            }
        }

        private void ResetTimer()
        {
            try
            {
                // Change after Dispose throws ObjectDisposedException, which is ignored so a late
                // Touch during shutdown does not fail.
                m_pingTimeoutTimer.Change(m_elapsedValue, TimeSpan.FromMilliseconds(-1));   
            }
            catch (ObjectDisposedException)
            {
                // It is OK to ignore this exception here cause that
                // means that updater is already removing this object
            }
        }
    }
}
