/*
 * Pushes the plate reader's recent activity to every LastActivitiesHub client each second, and its
 * internet connectivity roughly once a minute. A one-second timer drives TimerOnElapsed, which
 * takes the hub context from ConnectionManager. Each tick, the handler sends the latest activities
 * and advances m_counter. It sends the connectivity result only on ticks where the counter is
 * zero. StartTimer resets the counter, so a fresh start reports connectivity on its first tick.
 */
using System;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Infrastructure;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Models
{
    public class LastActivitiesWatcher : ILastActivitiesWatcher
    {
        private readonly System.Timers.Timer m_timer;
        private bool m_disposed;
        /// <summary>
        /// Counts ticks since the last connectivity report; between ticks it holds a value from 0
        /// to 59.
        /// </summary>
        private int m_counter;
        private IPlateReaderManager m_plateReaderManager;
        /// <summary>
        /// Must be assigned before StartTimer, since every tick dereferences it.
        /// </summary>
        public IConnectionManager ConnectionManager { get; set; }

        public LastActivitiesWatcher(IPlateReaderManager plateReaderManager)
        {
            m_plateReaderManager = plateReaderManager;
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

        ~LastActivitiesWatcher()
        {
            Dispose(false);
        }

        public bool GetInterConnectivityStatus()
        {
            // Runs synchronously inside the tick, so a slow check delays that tick's activity
            // push.
            return Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network.CheckForInternetConnection();
        }

        public Sharp.Common.Entities.LastActivities GetLastActivities()
        {
            // Fetched fresh from the manager on every call.
            return m_plateReaderManager.GetLastActivities();
        }

        public void StartTimer()
        {
            m_counter = 0;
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

        private void TimerOnElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            var context = ConnectionManager.GetHubContext<LastActivitiesHub>();
            dynamic all = context.Clients.All;

            // Trace: tick 1 sees 0, reports and moves to 1; ticks 2 to 60 climb to 60, which
            // resets to 0; tick 61 reports again, giving one report every 60 seconds.
            if(m_counter == 0)
            {
                m_counter++;
                var internetStatus = GetInterConnectivityStatus();
                all.UpdateInternetConnectivityStatus(internetStatus);
            }
            else
            {
                m_counter++;
            }
            
            // Resetting at 60 rather than 59 makes the cycle exactly 60 ticks long.
            if(m_counter == 60)
            {//refresh every 1min
                m_counter = 0;
            }

            // Sent on every tick, whether or not connectivity was reported.
            var lastActivities = GetLastActivities();
            all.LastActivities(lastActivities);
        }
    }
}
