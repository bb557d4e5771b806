/*
 * Wraps the connectivity, keep-alive, read, configuration and clock-sync workflows behind one
 * client, re-raising their events as its own and logging along the way. Connect validates and
 * stores the unit information, then starts a background connection task. Later, a keep-alive
 * timeout, a re-register request or a new server list from the configuration workflow marks the
 * client disconnected and starts a fresh task with that stored information. Each new task cancels
 * the previous one's token under a lock, and a one-slot semaphore lets only one attempt run
 * ConnectAsync at a time. Apart from Dispose, IsConnected changes only through UpdateIsConnected,
 * which raises ConnectionChanged just when the value flips.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Client.Entities;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.EventArguments;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning;
using Lantedor.LicensePlateManagement.Protocol.Common.Models;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    internal sealed class SecurityCenterClient : ISecurityCenterClient, IDisposable
    {
        /// <summary>
        /// Serialises the cancel-and-replace of m_cancellationTokenSource in StartConnectionTask.
        /// Without it, two concurrent restarts could both cancel the same old source, and one of
        /// the two new sources would never be cancelled.
        /// </summary>
        private readonly object m_connectionTaskSyncRoot = new object();
        /// <summary>
        /// One slot, so only one connection attempt runs ConnectAsync at a time. A waiting attempt
        /// gives up after five seconds or when its own token is cancelled.
        /// </summary>
        private readonly SemaphoreSlim m_connectionSemaphore = new SemaphoreSlim(1,1);
        private readonly LpmClientConfiguration m_clientConfiguration;
        private readonly ClockSyncWorkflow m_clockSyncWorkflow;
        private readonly ConfigurationWorkflow m_configurationWorkflow;
        private readonly ConnectivityMonitor m_connectivityMonitor;
        private readonly ConnectivityWorkflow m_connectivityWorkflow;
        private readonly ILogger m_logger;
        private readonly ReadWorkflow m_readWorkflow;
        /// <summary>
        /// Token source of the most recently started connection task. It is replaced on every
        /// restart and cancelled by Dispose.
        /// </summary>
        private CancellationTokenSource m_cancellationTokenSource;
        /// <summary>
        /// Set only after Validate succeeds in Connect, and read by every connection task,
        /// including the restarts triggered by events; it stays null until Connect has run.
        /// </summary>
        private UnitInformation m_currentUnitInformation;
        /// <summary>
        /// Lets Dispose run its teardown once; later calls return at once.
        /// </summary>
        private bool m_disposed;
        public TimeSpan ClockSyncInterval
        {
            get => m_clockSyncWorkflow.ClockSyncInterval;
            set => m_clockSyncWorkflow.ClockSyncInterval = value;
        }

        /// <summary>
        /// Becomes true only when a connection attempt succeeds; it is set back to false by failed
        /// results and by Dispose.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Write-only; the value goes straight to the keep-alive monitor.
        /// </summary>
        public TimeSpan KeepAliveInterval
        {
            set => m_connectivityMonitor.KeepAliveInterval = value;
        }

        /// <summary>
        /// Builds every workflow from the same protocol clients and configuration and subscribes to
        /// their events. No connection is attempted until Connect is called.
        /// </summary>
        public SecurityCenterClient(ILpmProtocolClients protocolClients, LpmClientConfiguration configuration)
        {
            Guard.CheckForNullArgument(protocolClients, nameof(protocolClients));
            Guard.CheckForNullArgument(configuration, nameof(configuration));

            m_clientConfiguration = configuration;
            m_logger = LoggerFactory.CreateLogger(this, configuration.UnitId);

            //Initialize connectivity workflow
            m_connectivityWorkflow = new ConnectivityWorkflow(protocolClients, configuration);
            // Connectivity workflow events are only logged or re-raised; none of these handlers
            // restarts the connection.
            m_connectivityWorkflow.ServerCapabilitiesAvailable += OnServerCapabilitiesAvailable;
            m_connectivityWorkflow.ServersInformationUpdated += OnServersInformationUpdatedProcessed;
            m_connectivityWorkflow.UnitIdUpdated += OnUnitIdUpdated;
            m_connectivityWorkflow.WatchItemsUpdated += OnWatchItemsChanged;

            //Initialize keep alive (disconnection management)
            m_connectivityMonitor = new ConnectivityMonitor(protocolClients, configuration);
            // A keep-alive timeout drops the connection state to disconnected and starts a new
            // connection task.
            m_connectivityMonitor.Disconnected += OnConnectionDisconnected;

            //Initialize read workflow
            m_readWorkflow = new ReadWorkflow(protocolClients, configuration);

            //Initialize configuration workflow
            m_configurationWorkflow = new ConfigurationWorkflow(protocolClients, configuration);

            //Initialize clock sync workflow
            m_clockSyncWorkflow = new ClockSyncWorkflow(protocolClients, configuration);

            //Set synchronization events
            m_configurationWorkflow.GpsCoordinatesUpdated += OnGpsCoordinatesUpdated;
            // Server lists from the configuration workflow go to OnServersInformationUpdated,
            // which forces a reconnect. The connectivity workflow's server event goes to
            // OnServersInformationUpdatedProcessed, which only reports outward.
            m_configurationWorkflow.ServersInformationUpdated += OnServersInformationUpdated;
            m_configurationWorkflow.ReregisterRequired += OnReregisterRequired;
            m_configurationWorkflow.TriggerRead += OnTriggerRead;
            // The same handler serves the watch-item events of both the connectivity and the
            // configuration workflow.
            m_configurationWorkflow.WatchItemsChanged += OnWatchItemsChanged;
            m_clockSyncWorkflow.ClockUpdateScheduled += OnClockUpdateScheduled;
        }

        public event EventHandler<ClockSyncEventArgs> ClockUpdateScheduled;

        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        public event EventHandler<GpsCoordinatesEventArgs> GpsCoordinatesChanged;

        public event EventHandler<TriggerReadEventArgs> TriggerRead;
        public event EventHandler<LpmClientConfigurationChangedEventArgs> LpmClientConfigurationChanged;

        public event EventHandler<CapabilitiesEventArgs> ServerCapabilitiesAvailable;

        public event EventHandler<ServersInformationEventArgs> ServersInformationUpdated;

        /// <summary>
        /// Watch items information is changed by the server.
        /// </summary>
        public event EventHandler<WatchItemsEventArgs> WatchItemsChanged;

        /// <summary>
        /// Dispose of the client instance.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed)
                return;

            //Remove event handlers
            m_connectivityMonitor.Disconnected -= OnConnectionDisconnected;

            m_connectivityWorkflow.ServerCapabilitiesAvailable -= OnServerCapabilitiesAvailable;
            m_connectivityWorkflow.ServersInformationUpdated -= OnServersInformationUpdatedProcessed;
            m_connectivityWorkflow.UnitIdUpdated -= OnUnitIdUpdated;
            m_connectivityWorkflow.WatchItemsUpdated -= OnWatchItemsChanged;
            m_configurationWorkflow.GpsCoordinatesUpdated -= OnGpsCoordinatesUpdated;
            m_configurationWorkflow.ReregisterRequired -= OnReregisterRequired;
            m_configurationWorkflow.ServersInformationUpdated -= OnServersInformationUpdated;
            m_configurationWorkflow.TriggerRead -= OnTriggerRead;
            m_configurationWorkflow.WatchItemsChanged -= OnWatchItemsChanged;
            m_clockSyncWorkflow.ClockUpdateScheduled -= OnClockUpdateScheduled;

            // Cancels the running connection task's token before the components it uses are
            // disposed.
            m_cancellationTokenSource?.Cancel();

            //Dispose everything
            m_connectivityMonitor.Dispose();
            m_connectivityWorkflow.Dispose();
            // A connection task still running after this finds the semaphore disposed when it
            // releases it, and ConnectionTask swallows that ObjectDisposedException.
            m_connectionSemaphore.Dispose();
            m_configurationWorkflow.Dispose();
            m_clockSyncWorkflow.Dispose();

            // Assigned directly rather than through UpdateIsConnected, so disposing raises no
            // ConnectionChanged event.
            IsConnected = false;
            m_disposed = true;
        }

        private void OnTriggerRead(object sender, TriggerReadEventArgs triggerReadEventArgs)
        {
            TriggerRead?.Invoke(sender, triggerReadEventArgs);
        }

        private void OnClockUpdateScheduled(object sender, ClockSyncEventArgs clockSyncEventArgs)
        {
            ClockUpdateScheduled?.Invoke(sender, clockSyncEventArgs);
        }

        private void OnConnectionDisconnected(object sender, EventArgs e)
        {
            m_logger.TraceEvent(LoggerEvent.Debug, "Disconnecting due to keep alive timeout.");
            // UpdateIsConnected flips IsConnected to false and raises ConnectionChanged only if
            // the client was connected; otherwise nothing is raised.
            UpdateIsConnected(ConnectionResultFactory.CreateFailedConnectionResult());
            // The returned task is ignored, so reconnection proceeds in the background and its
            // outcome arrives through ConnectionChanged.
            StartConnectionTask();
        }

        private void OnGpsCoordinatesUpdated(object sender, GpsCoordinatesEventArgs gpsCoordinatesEventArgs)
        {
            var latitude = gpsCoordinatesEventArgs.GpsInfo.Coordinates.Latitude;
            var longitude = gpsCoordinatesEventArgs.GpsInfo.Coordinates.Longitude;
            m_logger.TraceEvent(LoggerEvent.Debug, $"Gps Coordinates updated: [longitude:{longitude}, latitude:{latitude}]");
            GpsCoordinatesChanged?.Invoke(sender, gpsCoordinatesEventArgs);
        }

        /// <summary>
        /// Takes the same path as a keep-alive timeout: mark disconnected, then start a new
        /// connection task.
        /// </summary>
        private void OnReregisterRequired(object sender, EventArgs e)
        {
            m_logger.TraceEvent(LoggerEvent.Debug, "Disconnecting due to re-register request.");
            UpdateIsConnected(ConnectionResultFactory.CreateFailedConnectionResult());
            StartConnectionTask();
        }

        private void OnServerCapabilitiesAvailable(object sender, CapabilitiesEventArgs capabilitiesEventArgs)
        {
            ServerCapabilitiesAvailable?.Invoke(sender, capabilitiesEventArgs);
        }

        /// <summary>
        /// Logs the new server list, hands it to the connectivity workflow, marks the client
        /// disconnected and starts a connection task, so the next attempt uses the new servers.
        /// </summary>
        private void OnServersInformationUpdated(object sender, ServersInformationEventArgs serversInformationEventArgs)
        {
            // Materialised once so that the log line and UpdateServers see the same list.
            var servers = serversInformationEventArgs.ServersInfo.Servers.ToList();
            var serversString = string.Join(", ", servers.Select(i => $"Uri: {i.Uri}, Thumbprint: {i.CertificateThumbprint}"));
            m_logger.TraceEvent(LoggerEvent.Debug, $"Servers Information updated: [{serversString}]");
            // The out result is discarded; the disconnect and reconnect below happen whatever it
            // reports.
            m_connectivityWorkflow.UpdateServers(serversInformationEventArgs.SourceLpmServer, servers, out _);
            UpdateIsConnected(ConnectionResultFactory.CreateFailedConnectionResult());

            StartConnectionTask();
        }

        private void OnServersInformationUpdatedProcessed(object sender, ServersInformationEventArgs serversInformationEventArgs)
        {
            // Passes the configuration instance held since construction. The configuration event
            // is raised before the server list event.
            LpmClientConfigurationChanged?.Invoke(this, new LpmClientConfigurationChangedEventArgs(m_clientConfiguration));
            ServersInformationUpdated?.Invoke(sender, serversInformationEventArgs);
        }

        private void OnUnitIdUpdated(object sender, UnitIdUpdatedEventArgs e)
        {
            LpmClientConfigurationChanged?.Invoke(this, new LpmClientConfigurationChangedEventArgs(m_clientConfiguration));
        }

        private void OnWatchItemsChanged(object sender, WatchItemsEventArgs watchItemsEventArgs)
        {
            var transmitLprImages = watchItemsEventArgs.WatchItemsInfo.TransmitLprImages;
            var transmitContextImages = watchItemsEventArgs.WatchItemsInfo.TransmitContextImages;
            m_logger.TraceEvent(LoggerEvent.Debug, $"WatchItems updated: [transmitLprImages:{transmitLprImages}, transmitContextImages:{transmitContextImages}]");
            WatchItemsChanged?.Invoke(sender, watchItemsEventArgs);
        }

        /// <summary>
        /// Start connection task to the server.
        /// Event ConnectionChanged is then raised to inform the client instance when complete.
        /// If connect is called again before the start connection task is finished, the start connection task will re-start a new start connection task.
        /// </summary>
        /// <param name="unitInformation">An instance of <see cref="UnitInformation"/> representing the client instance informations.</param>
        /// <returns>Task.</returns>
        public Task Connect(UnitInformation unitInformation)
        {
            // Only failures after this check, such as a failing Validate, are caught below.
            Guard.CheckForNullArgument(unitInformation, nameof(unitInformation));

            try
            {
                m_logger.TraceEvent(LoggerEvent.Debug, "Validating unit information.");
                // If Validate throws, the stored unit information is not replaced and no
                // connection task starts.
                unitInformation.Validate();
                m_currentUnitInformation = unitInformation;

                // The task ends when the background attempt ends, whether or not it connected; the
                // result itself is reported through ConnectionChanged.
                return StartConnectionTask();
            }
            catch (Exception e)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"The following error occur during the connection task: {e}.");
                // Returns an already completed task, so callers awaiting Connect never see the
                // validation exception.
                return Task.FromResult<object>(null);
            }
        }

        /// <summary>
        /// Sends a read to the server.
        /// </summary>
        /// <param name="readInfo">Information about the read.</param>
        /// <returns><c>true</c> if read was sent successfully.</returns>
        public Task<bool> SendReadAsync(ReadInfo readInfo)
        {
            Guard.CheckForNullArgument(readInfo, nameof(readInfo));

            // Checked only at call time; the read workflow is not consulted when the client is
            // disconnected.
            if (!IsConnected)
            {
                m_logger.TraceEvent(LoggerEvent.Error,
                    $"Cannot send read because the client instance is not connected to the server {m_clientConfiguration.SecurityCenterUri} for unit: {m_clientConfiguration.UnitId} .");
                return Task.FromResult(false);
            }
            return m_readWorkflow.SendAsync(readInfo);
        }

        /// <summary>
        /// Unlike the send and update methods, this does not check IsConnected.
        /// </summary>
        public Task SynchronizeDateTimeAsync()
        {
            return m_clockSyncWorkflow.UpdateClockAsync();
        }

        /// <summary>
        /// Updates client's certificate thumbprint.
        /// </summary>
        /// <param name="certificateThumbprintInfo">Information containing client's certificate thumbprint.</param>
        /// <returns><c>true</c> if thumbprint was updated successfully.</returns>
        public Task<bool> UpdateClientCertificateThumbprintAsync(CertificateThumbprintInfo certificateThumbprintInfo)
        {
            Guard.CheckForNullArgument(certificateThumbprintInfo, nameof(certificateThumbprintInfo));

            // Same rule as SendReadAsync: while disconnected, the result is false and the workflow
            // is not called.
            if (!IsConnected)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"Cannot update client certificate thumbprint because the client instance is not connected to the server for unit: {m_clientConfiguration.UnitId}.");
                return Task.FromResult(false);
            }
            return m_configurationWorkflow.UpdateClientCertificateThumbprintAsync(certificateThumbprintInfo);
        }

        private void RaiseConnectionChanged(IConnectionResult connectionResult)
        {
            ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(connectionResult));
        }

        /// <summary>
        /// Start connection task, the task is a thread that manages connection for this client instance.
        /// </summary>
        /// <returns>Task.</returns>
        private Task StartConnectionTask()
        {
            m_logger.TraceEvent(LoggerEvent.Debug, "Starting connection task.");

            CancellationTokenSource tokenSource;
            lock (m_connectionTaskSyncRoot)
            {
                // Cancelling the previous source makes its task drop its result once ConnectAsync
                // returns, or stop waiting on the semaphore.
                m_cancellationTokenSource?.Cancel();
                m_cancellationTokenSource = new CancellationTokenSource();
                // Local copy, so the lambda keeps this source even if a later restart replaces the
                // field.
                tokenSource = m_cancellationTokenSource;
            }
            // The token is also passed to Task.Run, so if a newer restart cancels it before the
            // task starts, the lambda never runs.
            return Task.Run(async () => { await ConnectionTask(tokenSource); }, tokenSource.Token);
        }

        /// <summary>
        /// Start connection task, the task is a thread that manages connection for this client instance.
        /// </summary>
        /// <returns>Task.</returns>
        private async Task ConnectionTask(CancellationTokenSource cancellationTokenSource)
        {
            m_logger.TraceEvent(LoggerEvent.Debug, "In connection Task.");

            // If an earlier attempt holds the semaphore longer than five seconds, this attempt
            // logs an error and returns without connecting or changing IsConnected.
            var timeout = TimeSpan.FromSeconds(5);
            var connectionSemaphoreReceived = await m_connectionSemaphore.WaitAsync(timeout, cancellationTokenSource.Token);
            if (!connectionSemaphoreReceived)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"Unable to start connection task for unit: {m_clientConfiguration.UnitId}. Timed out waiting on {nameof(m_connectionSemaphore)} for {timeout.TotalSeconds} seconds.");
                return;
            }
            // Snapshot taken after the semaphore is acquired, so this attempt keeps one consistent
            // unit information even if Connect stores a new one meanwhile.
            var currentUnitInformation = m_currentUnitInformation;
            try
            {
                var connectionResult = await m_connectivityWorkflow.ConnectAsync(currentUnitInformation, cancellationTokenSource.Token);
                // A newer task has started: this result is discarded even if it connected,
                // keep-alive and clock sync are not started, and the newer task decides the state.
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    m_logger.TraceEvent(LoggerEvent.Information, $"Unit: {m_clientConfiguration.UnitId} stopped trying to connect. Cancellation was requested because another connection task has started.");
                    return;
                }

                // On failure, IsConnected goes to false; this method does not retry, and
                // keep-alive, the usual trigger for reconnection, is not started.
                if (!connectionResult.Connected)
                {
                    m_logger.TraceEvent(LoggerEvent.Error, $"Unit: {m_clientConfiguration.UnitId} failed to connect.");

                    UpdateIsConnected(connectionResult);

                    return;
                }

                m_logger.TraceEvent(LoggerEvent.Information, $"Unit: {m_clientConfiguration.UnitId} successfully connected.");

                // Connection has been made, start keep alive mechanism
                m_connectivityMonitor.Start();

                UpdateIsConnected(connectionResult);

                // Start clock sync mechanism
                m_clockSyncWorkflow.Start();
            }
            catch (Exception e)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"Unit: {m_clientConfiguration.UnitId} encountered the following error while connecting: {e}.");
                // Any exception thrown after the semaphore is acquired, whether from ConnectAsync
                // or the starts, ends as a failed result.
                UpdateIsConnected(ConnectionResultFactory.CreateFailedConnectionResult());
            }
            finally
            {
                // Reached only once the semaphore has been acquired, so each successful wait is
                // matched by one release.
                try
                {
                    m_connectionSemaphore.Release();
                }
                catch (ObjectDisposedException)
                {
                    // The client was disposed while this task was running.
                }
            }
        }

        /// <summary>
        /// Raises ConnectionChanged only on a real change. For example, a failed result while
        /// already disconnected does nothing, while a success when disconnected sets true and
        /// raises once; a second success raises nothing.
        /// </summary>
        private void UpdateIsConnected(IConnectionResult connectionResult)
        {
            if (connectionResult.Connected == IsConnected)
                return;

            IsConnected = connectionResult.Connected;
            RaiseConnectionChanged(connectionResult);
        }
    }
}
