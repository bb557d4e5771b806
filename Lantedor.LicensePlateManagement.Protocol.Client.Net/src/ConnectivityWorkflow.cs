/*
 * Drives a unit's connection to one of several LPM servers. ConnectAsync repeats TryRegisterAsync
 * until registration succeeds, the caller's token is cancelled, or the workflow is disposed. Each
 * pass walks the server list in order: it reconnects SignalR, then fetches capabilities, the
 * server list and watch items, then registers the unit, and the first server that gets through
 * ends the pass. A changed server list or a unit id reassigned by a server is written into the
 * shared configuration and client set, raises an event, and can force a restart. Between passes it
 * waits WaitForReconnectInterval, a wait that Dispose ends early through the shared cancellation
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Client.Entities;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.SignalR;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.EventArguments;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Configuration;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Connection;
using Lantedor.LicensePlateManagement.Protocol.Common.Models;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Mapster;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    internal sealed class ConnectivityWorkflow : IDisposable
    {
        /// <summary>
        /// Initial delay between registration passes, applied in the constructor.
        /// </summary>
        private static readonly TimeSpan DefaultWaitForReconnectTimeSpan = TimeSpan.FromSeconds(5);
        private readonly LpmClientConfiguration m_configuration;
        /// <summary>
        /// Cancelled by Dispose so that a pending or later WaitForRetry reports no retry and
        /// ConnectAsync leaves its loop.
        /// </summary>
        private readonly CancellationTokenSource m_disposedCancellationTokenSource;
        private readonly ILogger m_logger;
        private readonly ILpmProtocolClients m_protocolClients;
        /// <summary>
        /// Makes a second Dispose call a no-op.
        /// </summary>
        private bool m_disposed;
        private TimeSpan m_waitForReconnectInterval;

        public ConnectivityWorkflow(ILpmProtocolClients protocolClients, LpmClientConfiguration configuration)
        {
            Guard.CheckForNullArgument(protocolClients, nameof(protocolClients));
            Guard.CheckForNullArgument(configuration, nameof(configuration));

            m_logger = LoggerFactory.CreateLogger(this, configuration.UnitId);

            m_protocolClients = protocolClients;
            m_configuration = configuration;
            m_disposedCancellationTokenSource = new CancellationTokenSource();
            // Assigned through the property so the positivity check applies here too.
            WaitForReconnectInterval = DefaultWaitForReconnectTimeSpan;
        }

        /// <summary>
        /// Delay between full passes over all servers; zero or negative values throw
        /// ArgumentOutOfRangeException, so the retry loop always waits a positive interval.
        /// </summary>
        public TimeSpan WaitForReconnectInterval
        {
            get => m_waitForReconnectInterval;
            set
            {
                if (value <= TimeSpan.Zero)
                {
                    throw new ArgumentOutOfRangeException(nameof(WaitForReconnectInterval), @"The minimum value must be higher than 0.");
                }

                m_waitForReconnectInterval = value;
            }
        }


        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            // Detaches the relay handler that TryRegisterAsync attaches, for every server whose
            // clients report capabilities.
            List<LpmServer> serverUris = m_protocolClients.GetAllServerUris();
            foreach (LpmServer serverUri in serverUris)
            {
                ILpmProtocolVersionedClients clients = m_protocolClients.GetAllClientsForServer(serverUri);
                if (clients.ServerCapabilities != null)
                {
                    clients.ServerCapabilitiesAvailable -= OnServerCapabilitiesAvailable;
                }
            }

            // Cancel comes before Dispose so a Task.Delay already running in WaitForRetry ends
            // with TaskCanceledException; a later WaitForRetry fails reading Token with
            // ObjectDisposedException, and both outcomes mean no retry.
            m_disposedCancellationTokenSource.Cancel();
            m_disposedCancellationTokenSource.Dispose();
            m_disposed = true;
        }

        public event EventHandler<CapabilitiesEventArgs> ServerCapabilitiesAvailable;

        /// <summary>
        /// Forwards a versioned client's capabilities event to this workflow's subscribers, keeping
        /// the original sender.
        /// </summary>
        private void OnServerCapabilitiesAvailable(object sender, CapabilitiesEventArgs capabilitiesEventArgs)
        {
            ServerCapabilitiesAvailable?.Invoke(sender, capabilitiesEventArgs);
        }

        /// <summary>
        /// The token is checked only between passes and is not passed into TryRegisterAsync, so a
        /// pass already running completes before cancellation is seen. If cancelled, the result is
        /// a plain failed connection result; if disposed during the wait, the loop breaks and the
        /// result is built from the last unsuccessful RegisterResult.
        /// </summary>
        public async Task<IConnectionResult> ConnectAsync(UnitInformation unitInformation, CancellationToken cancellationToken)
        {
            Guard.CheckForNullArgument(unitInformation, nameof(unitInformation));
            unitInformation.Validate();

            // Starts as Failed so the loop runs at least one pass.
            var registerState = RegisterState.Failed;
            var registerResult = new RegisterResult(RegisterState.Failed);
            m_logger.TraceEvent(LoggerEvent.Debug, "Starting connectivity loop.");

            while (registerState != RegisterState.Succeeded)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return ConnectionResultFactory.CreateFailedConnectionResult();
                }

                registerResult = await TryRegisterAsync(unitInformation);

                registerState = registerResult.RegisterState;

                if (registerState != RegisterState.Succeeded)
                {
                    // RestartConnection is only logged differently; it then waits the interval
                    // exactly like a failed pass.
                    if (registerState == RegisterState.RestartConnection)
                    {
                        m_logger.TraceEvent(LoggerEvent.Debug, $"Unit is in state: {RegisterState.RestartConnection}.");
                    }

                    // False only once the workflow is disposed; otherwise the next pass starts
                    // after the full interval.
                    var canRetry = await WaitForRetry();
                    if (!canRetry)
                    {
                        break;
                    }
                }
            }

            return ConnectionResultFactory.CreateConnectionResult(registerResult);
        }

        /// <summary>
        /// Only a server list that the configuration reports as changed raises
        /// ServersInformationUpdated and rebuilds the clients, which is what can set unitMoved; an
        /// unchanged list returns with unitMoved false.
        /// </summary>
        public void UpdateServers(LpmServer lpmServer, List<ServerInformation> serversInformation, out bool unitMoved)
        {
            Guard.CheckForNullArgument(lpmServer, nameof(lpmServer));
            Guard.CheckForNullOrEmptyEnumerable(serversInformation, nameof(serversInformation));

            bool serversInformationHasChanged = m_configuration.ApplyUpdatedServersInformation(serversInformation);
            if (!serversInformationHasChanged)
            {
                unitMoved = false;
                return;
            }

            // Subscribers see the new list before the protocol clients are rebuilt from the
            // configuration.
            RaiseServersInformationUpdated(serversInformation, lpmServer);

            m_protocolClients.UpdateClients(m_configuration, lpmServer, out unitMoved);
        }


        public event EventHandler<ServersInformationEventArgs> ServersInformationUpdated;

        private void RaiseServersInformationUpdated(List<ServerInformation> serversInformation, LpmServer lpmServer)
        {
            var args = new ServersInformationEventArgs(lpmServer, new ServersInfo(serversInformation));

            ServersInformationUpdated?.Invoke(this, args);
        }


        public event EventHandler<UnitIdUpdatedEventArgs> UnitIdUpdated;

        public event EventHandler<WatchItemsEventArgs> WatchItemsUpdated;

        private void RaiseUnitIdUpdated(Guid unitId)
        {
            UnitIdUpdated?.Invoke(this, new UnitIdUpdatedEventArgs(unitId));
        }


        /// <summary>
        /// One pass over the servers in the order GetAllServerUris returns them. Any exception at a
        /// step is logged, SignalR for that server is disconnected, and the pass moves on to the
        /// next server. Returns Succeeded with the connected Uri, RestartConnection after a unit
        /// move or a reassigned unit id, or Failed with a null Uri when no server completed.
        /// </summary>
        private async Task<RegisterResult> TryRegisterAsync(UnitInformation unitInformation)
        {
            var registerState = RegisterState.Failed;
            // Mapped once and reused for every server tried in this pass.
            UnitConnectionInfo unitConnectionInfo = unitInformation.Adapt<UnitConnectionInfo>();

            List<LpmServer> serverUris = m_protocolClients.GetAllServerUris();
            Uri connectedUri = null;
            string traceServerList = string.Join("\n\t", serverUris.Select(i => i.Uri));
            m_logger.TraceEvent(LoggerEvent.Information, $"TryRegisterAsync: About to start connecting to the following endpoints:\n\t{traceServerList}.");

            foreach (LpmServer lpmServer in serverUris)
            {
                m_logger.TraceEvent(LoggerEvent.Information, $"Trying to connect to: {lpmServer.Uri}.");

                // A lookup failure ends the whole pass rather than skipping the server, so the
                // pass returns Failed.
                bool retrievedProtocolClients = TryGetLpmProtocolVersionedClientsForServer(lpmServer, out ILpmProtocolVersionedClients versionedClients);
                if (!retrievedProtocolClients)
                {
                    // Not supposed to happen. Unexpected error, aborting.
                    break;
                }

                ISignalRClient signalRClient = versionedClients.SignalRClient;
                try
                {
                    // A failed SignalR connect skips straight to the next server without trying
                    // any protocol calls.
                    bool isSignalrConnected = await TryConnectSignalRAsync(signalRClient);

                    if (!isSignalrConnected)
                    {
                        continue;
                    }
                    m_logger.TraceEvent(LoggerEvent.Debug, $"Connected to SignalR for: {lpmServer.Uri}, continuing with connection.");

                    IConnectionVersionTranslators connectivityTranslators = versionedClients.ConnectionTranslators;
                    Guid unitId = m_configuration.UnitId;

                    CapabilityResponse serverCapabilities = await connectivityTranslators.GetCapabilitiesAsync(unitId);
                    // Removing before adding keeps one subscription per client even though every
                    // pass reaches this point again.
                    versionedClients.ServerCapabilitiesAvailable -= OnServerCapabilitiesAvailable;
                    versionedClients.ServerCapabilitiesAvailable += OnServerCapabilitiesAvailable;
                    versionedClients.UpdateServerCapabilities(serverCapabilities);
                    m_logger.TraceEvent(LoggerEvent.Debug, $"Capabilities received for: {lpmServer.Uri}, continuing with connection.");
                    IConfigurationVersionTranslators configurationTranslators = versionedClients.ConfigurationTranslators;
                    ServersInfo serversInfo = await configurationTranslators.GetLpmServersInfoAsync(unitId);
                    m_logger.TraceEvent(LoggerEvent.Debug, $"Servers received for: {lpmServer.Uri}, continuing with connection.");
                    // Reported servers are applied before registering; if this moves the unit, the
                    // pass returns RestartConnection at once so the next pass uses the rebuilt
                    // client set.
                    UpdateServers(lpmServer, serversInfo.Servers.ToList(), out bool unitMoved);
                    if (unitMoved)
                    {
                        m_logger.TraceEvent(LoggerEvent.Debug, $"Unit move detected for: {lpmServer.Uri}, restarting connection.");
                        return new RegisterResult(RegisterState.RestartConnection);
                    }

                    // Watch items are published to subscribers before registration, so they arrive
                    // even if registration then fails.
                    WatchItemsInfo watchItemsInfo = await configurationTranslators.GetWatchItemsAsync(unitId);
                    WatchItemsUpdated?.Invoke(this, new WatchItemsEventArgs(lpmServer, watchItemsInfo));

                    RegistrationResponse registrationResponse = await connectivityTranslators.RegisterUnitAsync(unitId, unitConnectionInfo);
                    if (registrationResponse.Failed)
                    {
                        m_logger.TraceEvent(LoggerEvent.Error, $"Unable to connect to: {lpmServer.Uri} for the following reason: {registrationResponse.ErrorMessage}");
                        // Thrown so the shared catch below disconnects SignalR and the pass
                        // continues with the next server.
                        throw new Exception(registrationResponse.ErrorMessage);
                    }

                    // Set before the unit id check, so it stays set even when the pass returns
                    // RestartConnection below.
                    m_protocolClients.ConnectedClient = versionedClients;
                    connectedUri = lpmServer.Uri;
                    Guid registrationReturnedUnitId = registrationResponse.UnitId;
                    Guid unitIdSent = unitId;
                    // If the server assigns a new id, for example sending A and receiving B, the
                    // configuration is updated to B, this server's clients are rebuilt,
                    // UnitIdUpdated is raised with B, and the next pass registers as B.
                    if (registrationReturnedUnitId != unitIdSent)
                    {
                        m_configuration.UpdateUnitId(registrationReturnedUnitId, unitIdSent);
                        m_protocolClients.UpdateClients(m_configuration, lpmServer);
                        RaiseUnitIdUpdated(registrationReturnedUnitId);

                        // Connection needs to be restarted with new unit id
                        return new RegisterResult(RegisterState.RestartConnection);
                    }

                    registerState = RegisterState.Succeeded;

                    m_logger.TraceEvent(LoggerEvent.Information, $"Connection succeeded for: {lpmServer.Uri}");
                }
                catch (ObjectDisposedException)
                {
                    // Handled apart only for its own log text; the cleanup matches the general
                    // catch.
                    m_logger.TraceEvent(LoggerEvent.Error, $"An object was disposed during the connection to '{lpmServer.Uri}'.");
                    await signalRClient.DisconnectAsync();
                }
                catch (Exception ex)
                {
                    m_logger.TraceEvent(LoggerEvent.Error, $"An error occurred during registration for '{lpmServer.Uri}'. The following exception occurred: {ex}.");
                    await signalRClient.DisconnectAsync();
                }

                if (registerState == RegisterState.Succeeded)
                {
                    // Registration was successful, no need to try any other server
                    break;
                }

                versionedClients = null;
            }

            // Reached with Failed when every server failed or the client lookup broke the pass, in
            // which case connectedUri is still null.
            return new RegisterResult(registerState, connectedUri);
        }

        /// <summary>
        /// Only KeyNotFoundException is turned into false; any other exception from the lookup
        /// propagates out of TryRegisterAsync.
        /// </summary>
        private bool TryGetLpmProtocolVersionedClientsForServer(LpmServer lpmServer, out ILpmProtocolVersionedClients versionedClients)
        {
            versionedClients = null;
            try
            {
                versionedClients = m_protocolClients.GetAllClientsForServer(lpmServer);
            }
            catch (KeyNotFoundException)
            {
                // Not supposed to happen. Unexpected error, aborting.
                m_logger.TraceEvent(LoggerEvent.Error, $"Unable to get the versioned clients for : {lpmServer.Uri}");
                return false;
            }
            return true;
        }

        private static async Task<bool> TryConnectSignalRAsync(ISignalRClient signalRClient)
        {
            // Disconnecting first makes each attempt start from a fresh connection, even if an
            // earlier pass left this client connected.
            await signalRClient.DisconnectAsync();

            bool isSignalrConnected = await signalRClient.TryConnectAsync();

            return isSignalrConnected;
        }



        /// <summary>
        /// Returns true only after the full interval has elapsed; cancellation through Dispose, or
        /// a source that is already disposed, yields false.
        /// </summary>
        private async Task<bool> WaitForRetry()
        {
            bool canRetry = false;

            try
            {
                await Task.Delay(WaitForReconnectInterval, m_disposedCancellationTokenSource.Token);
                canRetry = true;
            }
            catch (ObjectDisposedException) { }
            catch (TaskCanceledException) { }

            return canRetry;
        }


    }
}
