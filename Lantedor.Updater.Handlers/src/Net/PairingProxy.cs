/*
 * Pairs this updater with a Patroller. A WCF discovery server listens on the host's pairing port,
 * or on the configured broadcast port if none is set. When the Patroller calls OnPairingInitiated,
 * the endpoint and token are stored on the MobileSharpHost, and the BufferedClientTransceiver
 * connects to that endpoint asynchronously. When the connection comes up, a
 * HostNotificationMessage is sent and Connected is raised; every outgoing message goes through the
 * transceiver. If the discovery server fails to open or faults, it is torn down and a one-shot
 * timer restarts it five seconds later, repeatedly until it opens, and the error is logged once
 * per run of failures.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Lantedor.Updater.Shared;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Communication.Services;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Messaging.Service;
using Lantedor.Updater.Shared.Services;

namespace Lantedor.Updater.Handlers.Net
{
    /// <summary>
    ///     Handle pairing with Lantedor Patroller service.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Single,
        UseSynchronizationContext = false)]
    internal sealed class PairingProxy : IPairingClient, IDisposable, IProxy
    {
        /// <summary>
        /// Delay before a failed or faulted discovery server is started again.
        /// </summary>
        private static readonly TimeSpan DiscoveryRestartedInterval = TimeSpan.FromSeconds(5);
        private readonly MobileSharpHost m_mobileSharpHost;
        /// <summary>
        /// Created disabled, with due time and period both -1. It is armed as a one-shot only by
        /// PostponeStartDiscoveryServerAsync.
        /// </summary>
        private readonly Timer m_postponeStartDiscoveryTimer;
        /// <summary>
        /// Only decides whether "Disconnected" is logged; IsConnected reads the transceiver itself
        /// instead.
        /// </summary>
        private bool m_connected;
        private bool m_disposed;
        /// <summary>
        /// Suppresses repeated error logs while the discovery server keeps failing to restart; it
        /// is cleared once the server opens successfully.
        /// </summary>
        private bool m_errorOnFaultedServiceLogged;
        private ServiceHost m_serviceHost;

        /// <summary>
        ///     Initializes a new instance of the <see cref="PairingProxy" /> class.
        /// </summary>
        /// <param name="mobileSharpHost">The mobile sharp host.</param>
        public PairingProxy(MobileSharpHost mobileSharpHost)
        {
            // The host is shared. ConnectPatroller writes the endpoint, token and latest installed
            // package onto it.
            m_mobileSharpHost = mobileSharpHost;
            Transceiver = new BufferedClientTransceiver();
            Transceiver.Connected += OnTransceiverConnected;
            Transceiver.Disconnected += OnTransceiverDisconnected;
            // The callback restarts the discovery server on a thread-pool thread.
            m_postponeStartDiscoveryTimer = new Timer(OnPostponeStartDiscoveryTimerElapsed, null, -1, -1);
        }

        /// <summary>
        /// Gets a value indicating whether this Patroller instance is connected.
        /// </summary>
        /// <value>
        /// <c>true</c> if connected; otherwise, <c>false</c>.
        /// </value>
        public bool IsConnected
        {
            // Reflects the transceiver's live state, not m_connected.
            get { return Transceiver != null && Transceiver.IsConnected; }
        }

        /// <summary>
        /// Gets a value indicating whether UpdaterService supports timeout deactivation.
        /// </summary>
        /// <value>
        ///   <c>true</c> if timeout deactivation is supported; otherwise, <c>false</c>.
        /// </value>
        public bool SupportTimeoutDeactivation
        {
            get { return true; }
        }

        /// <summary>
        /// Raised after each successful transceiver connection, once the host notification has been
        /// attempted.
        /// </summary>
        public event EventHandler<EventArgs> Connected;

        public BufferedClientTransceiver Transceiver { get; private set; }

        /// <summary>
        /// Gets the port on which SharpUpdaterService will broadcast to Patroller.
        /// </summary>
        /// <value>
        /// The broadcast port.
        /// </value>
        private int BroadcastPort
        {
            // A value of zero or less makes StartDiscoveryServer fall back to the configured
            // broadcast port.
            get { return m_mobileSharpHost.PairingPort; }
        }

        public void Dispose()
        {
            if (m_disposed)
                return;

            m_disposed = true;

            // The timer is disposed first, and m_disposed is already set, so no new restart of the
            // discovery server can be scheduled during teardown.
            m_postponeStartDiscoveryTimer.Dispose();

            DisconnectFromPatroller();
            StopDiscoveryServer();

            // Handlers are detached before the transceiver is disposed, so this instance no longer
            // reacts to its events.
            Transceiver.Connected -= OnTransceiverConnected;
            Transceiver.Disconnected -= OnTransceiverDisconnected;
            Transceiver.Dispose();
        }

        /// <summary>
        /// Triggers a call to the server that sets environment SharpUpdaterApplication timeout to -1 (disabled) to prevent process termination at launch.
        /// This property is temporarily used to make sure Sharp 1.4 applications called "LantedorSharpStuff.exe" do not crash after 3 sec. because environment timeout is enabled
        /// and the sharp communication is done through SharpPayloadProvider in the updater.
        /// </summary>
        public void DeactivateTimeout()
        {
            // Only sends the message; nothing here waits for or checks a reply.
            Transceiver.Send(new DeactivateTimeoutMessage());
        }

        /// <summary>
        /// Reconnects to Patroller using the last know IP end point.
        /// </summary>
        public void ReconnectToPatroller(MobileSharpHost host)
        {
            // With no host or no stored endpoint, this returns silently; a caller waiting on
            // Connected, such as WaitForReconnectedPatroller, then runs into its 10-second
            // timeout.
            if (host == null || host.LastKnownPatrollerEndPoint == null)
                return;

            Logger.Instance.WriteInfo(TraceSourceType.KeyHandler,
                                      string.Format("Reconnecting Patroller at {0}.", host.LastKnownPatrollerEndPoint));
            // Goes through ConnectPatroller, which writes the same endpoint and token back onto
            // the host and refreshes its latest installed package before connecting.
            ConnectPatroller(host.LastKnownPatrollerEndPoint, host.PairingToken);
        }

        public void Send(IUpdaterMessage updaterMessage)
        {
            Transceiver.Send(updaterMessage);
        }

        public void SendNotification(ProviderStatusNotification providerStatusNotification)
        {
            // Copies the provider's status fields into the message format sent to the Patroller;
            // ManifestMetadata becomes Manifest.
            var sharpStatusNotification = new SharpStatusNotification
                                              {
                                                  Status = providerStatusNotification.Status,
                                                  Failure = providerStatusNotification.Failure,
                                                  Manifest = providerStatusNotification.ManifestMetadata,
                                                  Host = providerStatusNotification.Host
                                              };
            Transceiver.Send(sharpStatusNotification);
        }

        /// <summary>
        ///     Starts the discovery server used to received pairing notification.
        /// </summary>
        public void StartDiscoveryServer()
        {
            try
            {
                // For example, a PairingPort of 0 falls back to the port read from configuration,
                // while 9000 is used as is.
                uint broadcastingPort = BroadcastPort > 0 ? (uint)BroadcastPort : UpdaterServiceConfiguration.ReadBroadcastPortConfiguration();
                // Takes the first IPv4 address of this machine that is not loopback. If there is
                // none, null is passed on to the endpoint builder.
                IPAddress hostIpv4 = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.IsIPv6LinkLocal && !IPAddress.IsLoopback(a));
                string endPoint = DiscoveryBindingSelector.GetEndPointAddress(hostIpv4, broadcastingPort);

                Logger.Instance.WriteInfo(TraceSourceType.KeyHandler, string.Format("Initializing the discovery server used for pairing with the Patroller. Url: {0}", endPoint));

                // Hosts this very instance, as InstanceContextMode.Single allows, so incoming
                // pairing calls arrive at OnPairingInitiated on this object, one at a time.
                m_serviceHost = new ServiceHost(this, new Uri(endPoint));
                // An empty relative address puts the endpoint at the base URI built above.
                m_serviceHost.AddServiceEndpoint(typeof(IPairingClient), DiscoveryBindingSelector.GetBinding(), string.Empty);

                // Subscribed before Open, so a fault after opening also leads to a delayed
                // restart.
                m_serviceHost.Faulted += OnServiceHostFaulted;
                m_serviceHost.Open();

                Logger.Instance.WriteInfo(TraceSourceType.KeyHandler, "Discovery server ready. Waiting for Patroller notification...");
                // Reset so that the next run of failures is logged once again.
                m_errorOnFaultedServiceLogged = false;
            }
            catch (Exception e)
            {
                if (!m_errorOnFaultedServiceLogged)
                {
                    m_errorOnFaultedServiceLogged = true;
                    Logger.Instance.WriteError(TraceSourceType.KeyHandler, string.Format("An error occurred while starting the discovery server. It will be started again in {0} sec. Error will be displayed only once. {1}", DiscoveryRestartedInterval.TotalSeconds, e.Message));
                }

                // Clears any half-built host, then arms the timer; this cycle repeats every 5
                // seconds until Open succeeds or the object is disposed.
                StopDiscoveryServer();
                PostponeStartDiscoveryServerAsync();
            }
        }

        /// <summary>
        ///     Stops the discovery server and disconnect from Patroller.
        /// </summary>
        public void Stop()
        {
            StopDiscoveryServer();
            DisconnectFromPatroller();
        }

        /// <summary>
        /// The endpoint and token are stored on the host first, so ReconnectToPatroller can reuse
        /// them later.
        /// </summary>
        private void ConnectPatroller(IPEndPoint patrollerEndPoint, Guid pairingToken)
        {
            m_mobileSharpHost.LastKnownPatrollerEndPoint = patrollerEndPoint;
            m_mobileSharpHost.PairingToken = pairingToken;
            m_mobileSharpHost.UpdateLatestPackageInstalled();
            ConnectToPatroller();
        }

        private void ConnectToPatroller()
        {
            if (m_mobileSharpHost.LastKnownPatrollerEndPoint == null)
                return;

            // The connection is attempted asynchronously; success shows up as the transceiver's
            // Connected event.
            Transceiver.IpEndPoint = m_mobileSharpHost.LastKnownPatrollerEndPoint;
            Transceiver.ConnectAsync();
        }

        private void DisconnectFromPatroller()
        {
            // Lets Dispose and the disconnected handler call this after the transceiver is already
            // disposed.
            if (Transceiver == null || Transceiver.Disposed)
                return;

            Transceiver.Disconnect();
        }

        /// <summary>
        /// Called when a Patroller has initiated a connection request.
        /// </summary>
        /// <param name="patrollerEndPoint">The IP end point on which Patroller can be found.</param>
        /// <param name="pairingToken">The pairing token used to authentify another Patroller.</param>
        public void OnPairingInitiated(IPEndPoint patrollerEndPoint, Guid pairingToken)
        {
            // The remote endpoint property gives the address the call actually came from; if the
            // property is missing, an empty string is used.
            var remotePointMessage = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            string patrollerAddress = remotePointMessage == null ? string.Empty : remotePointMessage.Address;

            try
            {
                // Mono's net.tcp gives no remote address: the address the Patroller sent is used then.
                var ipEndPoint = new IPEndPoint(string.IsNullOrEmpty(patrollerAddress) ? patrollerEndPoint.Address : IPAddress.Parse(patrollerAddress), patrollerEndPoint.Port);

                Logger.Instance.WriteInfo(TraceSourceType.KeyHandler, string.Format("Patroller has initiated pairing. Address received: {0}", ipEndPoint));

                ConnectPatroller(ipEndPoint, pairingToken);
            }
            catch (Exception e)
            {
                // A parse or connection setup failure is logged here and not passed back to the
                // WCF caller.
                Logger.Instance.WriteError(TraceSourceType.KeyHandler, string.Format("Pairing has been initiated by the Patroller however the Updater Service is unable to trigger the connection: {0}", e.Message));
            }
        }

        private void OnPostponeStartDiscoveryTimerElapsed(object state)
        {
            // If the start fails again, StartDiscoveryServer re-arms this timer itself.
            StartDiscoveryServer();
        }

        /// <summary>
        /// Follows the same recovery as a failed start: the error is logged once, the host is
        /// closed, and a restart comes after the delay.
        /// </summary>
        private void OnServiceHostFaulted(object sender, EventArgs e)
        {
            if (!m_errorOnFaultedServiceLogged)
            {
                m_errorOnFaultedServiceLogged = true;
                Logger.Instance.WriteError(TraceSourceType.KeyHandler, string.Format("The discovery server faulted. It will be started again in {0} sec. Error will be displayed only once.", DiscoveryRestartedInterval.TotalSeconds));
            }

            StopDiscoveryServer();
            PostponeStartDiscoveryServerAsync();
        }

        private void OnTransceiverConnected(object sender, EventArgs e)
        {
            Logger.Instance.WriteInfo(TraceSourceType.KeyHandler, "Connected to the Patroller.");
            // Set before the notification is sent, so a later disconnect is logged even if the
            // send fails.
            m_connected = true;

            try
            {
                // Each new connection announces the host first. A failed send is only logged, and
                // Connected is still raised.
                var message = new HostNotificationMessage(m_mobileSharpHost);
                Send(message);
            }
            catch (Exception exception)
            {
                Logger.Instance.WriteError(exception);
            }

            // Releases waiters such as WaitForReconnectedPatroller.
            RaiseConnected();
        }

        private void OnTransceiverDisconnected(object sender, EventArgs e)
        {
            // Logs only on the change from connected to disconnected; repeated disconnect events
            // stay quiet.
            if (m_connected)
            {
                Logger.Instance.WriteInfo(TraceSourceType.KeyHandler, "Disconnected from the Patroller.");
                m_connected = false;
            }

            // Also tells the transceiver to disconnect; this is skipped once the transceiver is
            // disposed.
            DisconnectFromPatroller();
        }

        private void PostponeStartDiscoveryServerAsync()
        {
            // No restart is armed after Dispose. The ObjectDisposedException catch covers the
            // timer being disposed in between.
            if (m_disposed)
                return;

            try
            {
                // A period of -1 makes this fire only once; each new failure arms it again.
                m_postponeStartDiscoveryTimer.Change(DiscoveryRestartedInterval, TimeSpan.FromMilliseconds(-1));
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void RaiseConnected()
        {
            if (Connected != null)
                Connected(this, new EventArgs());
        }

        private void StopDiscoveryServer()
        {
            // Nothing to stop if the server was never started or has already been stopped.
            if (m_serviceHost == null)
                return;

            // Close gently, and abort if not possible
            try
            {
                // Faulted is detached first, so closing, or a fault while closing, does not
                // schedule another restart.
                m_serviceHost.Faulted -= OnServiceHostFaulted;
                // Close waits up to 1 second. If it throws, for example on timeout or in the
                // faulted state, Abort tears the host down at once, and errors from Abort are
                // ignored.
                m_serviceHost.Close(TimeSpan.FromSeconds(1));
            }
            catch (Exception)
            {
                try
                {
                    m_serviceHost.Abort();
                }
                catch (Exception)
                {
                }
            }
            // Cleared on every path, so the next StartDiscoveryServer builds a fresh host.
            m_serviceHost = null;
        }
    }
}
