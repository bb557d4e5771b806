/*
 * Pushes the plate reader's input and output pin states to every client of IoHub once a second.
 * StartTimer and StopTimer switch a one-second System.Timers timer on and off. On each tick,
 * GetStates reads both pin dictionaries from the manager's PlateReader, and the result is
 * broadcast through the hub context taken from ConnectionManager. GetStates is public, so the same
 * snapshot can also be read on demand.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Models
{
    using System;
    using QualaZo.Common.Objects.PlateReader;
    using QualaZo.Common.Objects.PlateReader.Interface;
    using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs;
    using Lantedor.LicensePlateManagement.Sharp.Common.Models;
    using Microsoft.AspNet.SignalR;
    using Microsoft.AspNet.SignalR.Infrastructure;

    public class IoWatcher : IIoWatcher
    {
        private readonly IPlateReaderManager m_plateReaderManager;
        private readonly System.Timers.Timer m_timer;
        /// <summary>
        /// Set while a tick is pushing states, so that an overlapping Elapsed event on another pool
        /// thread returns at once instead of sending a second push.
        /// </summary>
        private bool m_busy;
        private bool m_disposed;

        /// <summary>
        /// Must be assigned before StartTimer, because every tick dereferences it to reach the hub
        /// context.
        /// </summary>
        public IConnectionManager ConnectionManager { get; set; }

        public IoWatcher(IPlateReaderManager plateReaderManager)
        {
            m_plateReaderManager = plateReaderManager;
            // AutoReset stays at its default of true, so the tick repeats every 1000 ms until
            // StopTimer.
            m_timer = new System.Timers.Timer(1000.0);
            m_timer.Elapsed += TimerOnElapsed;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls, and the finalizer running after an explicit Dispose,
            // do nothing.
            if (m_disposed)
            {
                return;
            }

            if (m_timer != null)
            {
                if (m_timer.Enabled)
                {
                    m_timer.Stop();
                    m_timer.Dispose();
                }
            }

            m_disposed = true;
        }

        ~IoWatcher()
        {
            Dispose(false);
        }

        private void TimerOnElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            if (m_busy)
            {
                return;
            }

            m_busy = true;

            try
            {
                var ioStates = GetStates();

                var context = ConnectionManager.GetHubContext<IoHub>();
                // The client method is bound at runtime by name, so IoStates must match the
                // handler name the browser side registers.
                dynamic all = context.Clients.All;
                all.IoStates(ioStates);
            }
            finally
            {
                // Cleared even when GetStates or the send throws, so later ticks are not skipped
                // forever.
                m_busy = false;
            }
        }

        public Sharp.Common.Entities.IoStates GetStates()
        {
            // Nothing is cached, so each call reflects the pins at that moment.
            var ioStates = new Sharp.Common.Entities.IoStates
            {
                Inputs = m_plateReaderManager.PlateReader.GetInputPinDictionary(),
                Outputs = m_plateReaderManager.PlateReader.GetOutputPinDictionary()
            };

            return ioStates;
        }

        public void StartTimer()
        {
            if (!m_timer.Enabled)
            {
                m_timer.Start();
            }
        }

        public void StopTimer()
        {
            if (m_timer.Enabled)
            {
                m_timer.Stop();
            }
        }
    }
}
