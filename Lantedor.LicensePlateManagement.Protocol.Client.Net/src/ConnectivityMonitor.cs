/*
 * Sends a status message carrying the current UTC time to the server for this unit on a one-shot
 * timer, rearming the timer only after a send succeeds. Start arms the first message one interval
 * later, not immediately. Each timer tick sends once, then either schedules the next tick or, on
 * an unauthorized response or an unexpected error, raises Disconnected and stops. Once a tick has
 * failed, no further messages are sent until Start is called again. Dispose stops the timer, and
 * ticks that run afterwards return without sending.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Microsoft.Rest;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    internal sealed class ConnectivityMonitor : IDisposable
    {
        private static readonly TimeSpan DefaultKeepAliveInterval = TimeSpan.FromSeconds(30);
        private readonly LpmClientConfiguration m_configuration;
        /// <summary>
        /// Created disarmed with an infinite period, so each arming fires exactly once.
        /// </summary>
        private readonly Timer m_keepAliveTimer;
        private readonly ILpmProtocolClients m_protocolClients;
        private readonly ILogger m_logger;
        /// <summary>
        /// Read by the timer callback and its exception filter so that work racing with Dispose
        /// ends quietly.
        /// </summary>
        private bool m_disposed;
        private TimeSpan m_keepAliveInterval;

        public TimeSpan KeepAliveInterval
        {
            get
            {
                return m_keepAliveInterval;
            }
            set
            {
                // Zero and negative intervals throw; a new value takes effect only at the next
                // scheduling, not on an already armed tick.
                if (value <= TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException(nameof(KeepAliveInterval), $"The minimum value must be higher than {0}.");

                m_keepAliveInterval = value;
            }
        }

        public event EventHandler Disconnected;

        public ConnectivityMonitor(ILpmProtocolClients protocolClients, LpmClientConfiguration configuration)
        {
            Guard.CheckForNullArgument(protocolClients, nameof(protocolClients));
            Guard.CheckForNullArgument(configuration, nameof(configuration));

            m_logger = LoggerFactory.CreateLogger(this, configuration.UnitId);
            m_protocolClients = protocolClients;
            m_configuration = configuration;
            // Assigned through the property so the default of 30 seconds passes the same
            // validation as caller values.
            KeepAliveInterval = DefaultKeepAliveInterval;
            // Infinite due time keeps the timer idle until Start arms it.
            m_keepAliveTimer = new Timer(OnKeepAliveTimerElapsed, null, TimeSpan.FromMilliseconds(Timeout.Infinite), TimeSpan.FromMilliseconds(Timeout.Infinite));
        }

        public void Dispose()
        {
            if (m_disposed)
                return;

            m_keepAliveTimer.Dispose();
            m_disposed = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread as async void, so no caller can observe its exceptions;
        /// every failure must be handled in the catch blocks below.
        /// </summary>
        private async void OnKeepAliveTimerElapsed(object state)
        {
            if (m_disposed)
                return;

            bool succeeded = false;
            try
            {
                var client = m_protocolClients.ConnectedClient;
                var connectionClient = client.ConnectionTranslators;
                var customHeaders = new Dictionary<string, List<string>> { { "Priority", new List<string> { 1.ToString() } } };
                await connectionClient.SendStatusAsync(m_configuration.UnitId, new KeepAliveInfo { DateTime = DateTime.UtcNow }, customHeaders, default(CancellationToken));
                succeeded = true;
                m_logger.TraceEvent(LoggerEvent.Debug, $"KeepAlive sent from unit: {m_configuration.UnitId}.");
            }
            catch (ObjectDisposedException)
            {
                m_logger.TraceEvent(LoggerEvent.Warning, "An object was disposed that was required to send the KeepAlive for the unit.");
            }
            catch (HttpOperationException httpException) when (httpException.Response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"Unauthorized response from server {httpException.Request.RequestUri.Host}:{httpException.Request.RequestUri.Port}"
                                                       + " occurred on keepalive request."
                                                       + " This might happen if the unit was deleted from the role.");
                RaiseDisconnected();
            }
            catch (Exception) when (m_disposed)
            {
                //Probably this method was called during shutdown...
                m_logger.TraceEvent(LoggerEvent.Warning, "An object was disposed that was required to send the KeepAlive for the unit.");
            }
            catch (Exception ex)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"The following error occurred when sending a keepalive for the unit: {ex}.");
                RaiseDisconnected();
            }
            finally
            {
                // Only a successful send rearms the timer, so after a failure no further messages
                // are sent.
                if (succeeded)
                {
                    ScheduleNextKeepAlive();
                }
            }
        }

        public void Start()
        {
            // Calling this again while a tick is pending resets its due time to a full interval.
            ScheduleNextKeepAlive();
        }

        private void RaiseDisconnected()
        {
            // With no subscribers nothing happens; handlers run on the timer's thread-pool thread.
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        private void ScheduleNextKeepAlive()
        {
            try
            {
                // Due time is the interval and the period is infinite, e.g. 30 seconds then stop,
                // so the callback decides whether to continue.
                m_keepAliveTimer.Change(KeepAliveInterval, TimeSpan.FromMilliseconds(Timeout.Infinite));
            }
            catch (ObjectDisposedException)
            {
                // Disposal can race with rescheduling; the lost tick is logged rather than thrown.
                m_logger.TraceEvent(LoggerEvent.Warning, "The KeepAliveTimer was disposed for unit.");
            }
        }
    }
}
