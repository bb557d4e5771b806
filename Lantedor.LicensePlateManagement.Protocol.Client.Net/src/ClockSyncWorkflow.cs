using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Microsoft.Rest;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    /// <summary>
    /// Clock sync workflow to update clocks of LpmClient.
    /// </summary>
    internal class ClockSyncWorkflow : IDisposable
    {
        /// <summary>
        /// The scheduler used for clocksyncs.
        /// </summary>
        private readonly ClockSyncScheduler m_clockSyncScheduler;

        /// <summary>
        /// The protocol clients.
        /// </summary>
        private readonly ILpmProtocolClients m_protocolClients;

        /// <summary>
        /// The client configuration.
        /// </summary>
        private readonly LpmClientConfiguration m_configuration;

        /// <summary>
        /// The logger dedicated to this class.
        /// </summary>
        private readonly ILogger m_logger;

        /// <summary>
        /// Gets or sets the interval at which this instance synchronize the object.
        /// </summary>
        public TimeSpan ClockSyncInterval
        {
            get => m_clockSyncScheduler.ClockSyncInterval;

            set => m_clockSyncScheduler.ClockSyncInterval = value;
        }

        /// <summary>
        /// Clock has been updated.
        /// </summary>
        public event EventHandler<ClockSyncEventArgs> ClockUpdateScheduled;

        #region public methods

        /// <summary>
        /// Creates a workflow for clock synchronization.
        /// </summary>
        /// <param name="protocolClients">The protocol clients.</param>
        /// <param name="configuration">The configuration of client.</param>
        public ClockSyncWorkflow(ILpmProtocolClients protocolClients, LpmClientConfiguration configuration)
        {
            Guard.CheckForNullArgument(protocolClients, nameof(protocolClients));
            Guard.CheckForNullArgument(configuration, nameof(configuration));

            m_logger = LoggerFactory.CreateLogger(this, configuration.UnitId);

            m_protocolClients = protocolClients;
            m_configuration = configuration;

            m_clockSyncScheduler = new ClockSyncScheduler();
            m_clockSyncScheduler.ClockUpdateScheduled += OnClockUpdateScheduled;
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            m_clockSyncScheduler.ClockUpdateScheduled -= OnClockUpdateScheduled;
        }

        /// <summary>
        /// Called whenever clock update is scheduled.
        /// </summary>
        private async void OnClockUpdateScheduled(object sender, EventArgs eventArgs)
        {
            try
            {
                await UpdateClockAsync();
            }
            catch (Exception)
            {
                // The error has already been logged by UpdateClockAsync; the next scheduled update will retry.
            }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            m_clockSyncScheduler.Start();
        }

        /// <summary>
        /// Updates the clock of this instance.
        /// </summary>
        /// <returns>
        /// The task completes once the clock of this instance is updated.
        /// </returns>
        public async Task UpdateClockAsync()
        {
            try
            {
                var clockSyncTranslators = m_protocolClients.ConnectedClient.ClockSyncTranslators;

                var sw = new Stopwatch();

                sw.Start();

                var apiResponse = await clockSyncTranslators.GetClockSyncAsync(m_configuration.UnitId);

                sw.Stop();

                m_logger.TraceEvent(LoggerEvent.Performance, string.Format($"Clock sync took {sw.Elapsed.TotalMilliseconds} milliseconds"));

                if (!apiResponse.CurrentServerTimeUtc.HasValue)
                {
                    // This shouldn't happen since we are only checking for a non-exceptional response above.
                    throw new HttpRequestException("Unexpected Null DateTime value when synchronizing the clock!");
                }

                var secondsForOneWay = TimeSpan.FromTicks(sw.Elapsed.Ticks / 2);

                var currentTime = apiResponse.CurrentServerTimeUtc.Value + secondsForOneWay;

                // update clock of clients.
                ClockUpdateScheduled?.Invoke(this, new ClockSyncEventArgs(currentTime));
            }
            catch (HttpOperationException httpOperationException)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"{nameof(HttpOperationException)}: Unable to synchronize clock due to the following error:\n {httpOperationException}");
            }
            catch (HttpRequestException httpRequestException)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"{nameof(HttpRequestException)}: Unable to synchronize clock due to the following error:\n {httpRequestException}");
            }
            catch (ObjectDisposedException)
            {
                m_logger.TraceEvent(LoggerEvent.Warning, "An object was disposed trying to sync the clock");
            }
            catch (Exception exception)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"Unable to synchronize clock due to the following error:\n {exception}");

                // Unable to synchronize with the server, we propagate the exception for the integrator to initiate registering.
                throw;
            }
        }
        #endregion
    }
}
