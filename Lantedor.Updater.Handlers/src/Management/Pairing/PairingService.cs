/*
 * Keeps a queue of configured but unconnected MobileSharpHost entries, which a background thread
 * drains one at a time. For each host it makes a WCF call that hands over the listening port and a
 * fresh pairing token. Hosts that call back arrive through the server transceiver and are wrapped
 * in a RemoteUpdaterService. Each one is handed to the PairingExpiryMonitor and only moves into
 * the connected list once identified. From then on its status notifications go to the proxy, and a
 * later disconnection puts its host back in the queue. The queue object is the main lock, the
 * connected list's lock is always taken inside it, and nothing is queued until TriggerPairing has
 * enabled the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using Lantedor.Updater.Handlers.Helpers;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Communication.Services;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Net;
using Lantedor.Updater.Shared.Services;

namespace Lantedor.Updater.Handlers.Management.Pairing
{
    /// <summary>
    /// Represents a service to handle communication with Mobile Sharps.
    /// </summary>
    internal sealed class PairingService : IDisposable
    {
        /// <summary>
        /// Runs BroadcastIpAddressesThread for the whole life of the instance; Dispose wakes it and
        /// joins it.
        /// </summary>
        private readonly Thread m_broadcastThread;
        private readonly ICacheLocator m_cacheLocator;
        /// <summary>
        /// One factory serves every broadcast; BroadcastPatrollerPort creates a new channel from it
        /// for each call.
        /// </summary>
        private readonly ChannelFactory<IPairingClient> m_channelFactory;
        /// <summary>
        /// Holds only identified connections. The list is also its own lock object and is always
        /// locked after m_disconnectedSharps when both are needed.
        /// </summary>
        private readonly IList<RemoteUpdaterService> m_connectedUpdaterServices;
        /// <summary>
        /// Hosts waiting for a broadcast, in arrival order. Locking this queue also guards
        /// m_enabled and is what keeps the broadcast thread, TriggerPairing, Clear and the
        /// disconnection handlers from interleaving.
        /// </summary>
        private readonly Queue<MobileSharpHost> m_disconnectedSharps;
        /// <summary>
        /// Per-host topic log that suppresses repeats of the same message for a host across
        /// repeated broadcast attempts.
        /// </summary>
        private readonly LoggerBoard<MobileSharpHost> m_loggerBoard;
        private readonly PairingExpiryMonitor m_pairingMonitor;
        /// <summary>
        /// Receives every status notification built from a camera's update status.
        /// </summary>
        private readonly IProxy m_proxy;

        private readonly IServerTransceiver<IUpdaterMessage> m_serverTransceiver;
        private bool m_disposed;
        /// <summary>
        /// Stays false until TriggerPairing finds at least one configured address, and is set back
        /// to false by Clear. While false, hosts are not queued and notifications cause their
        /// connection to be disposed.
        /// </summary>
        private bool m_enabled;

        /// <summary>
        /// Sets how long the <see cref="PairingService"/> is to wait for a response when the UpdaterService makes a call to the <see cref="PairingClientService"/>.
        /// </summary>
        public static TimeSpan CallTimeout { get; set; }

        /// <summary>
        /// Gives CallTimeout its default of 10 seconds. The property is static, so a new value
        /// applies to every instance from its next broadcast on.
        /// </summary>
        static PairingService()
        {
            CallTimeout = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="PairingService" /> class. 
        /// </summary>
        /// <exception cref="ArgumentNullException">If <paramref name="proxy" /> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException">If <paramref name="cacheLocator" /> is <c>null</c>.</exception>
        public PairingService(IProxy proxy, ICacheLocator cacheLocator)
        {
            if (proxy == null)
            {
                throw new ArgumentNullException("proxy");
            }

            if (cacheLocator == null)
            {
                throw new ArgumentNullException("cacheLocator");
            }

            // Both event sources are wired before the transceiver connects, so a camera calling
            // back straight away is not missed.
            m_proxy = proxy;
            m_cacheLocator = cacheLocator;

            m_connectedUpdaterServices = new List<RemoteUpdaterService>();
            m_disconnectedSharps = new Queue<MobileSharpHost>();
            m_loggerBoard = new LoggerBoard<MobileSharpHost>();

            m_pairingMonitor = new PairingExpiryMonitor();
            m_pairingMonitor.BroadcastDiscarded += OnPairingMonitorBroadcastDiscarded;
            m_pairingMonitor.ConnectionDiscarded += OnPairingMonitorConnectionDiscarded;

            // The listening port comes from configuration; BroadcastPatrollerPort later sends this
            // same port to each camera.
            var serverPort = UpdaterServiceConfiguration.ReadServerPortConfiguration();
            Logger.Instance.WriteInfo(TraceSourceType.Management, String.Format("The Pairing service will be listening on port {0}", serverPort));
            m_serverTransceiver = new ServerTransceiver<IUpdaterMessage>(IPAddress.Any, serverPort);
            m_serverTransceiver.ClientConnected += OnServerTransceiverClientConnected;

            m_channelFactory = new ChannelFactory<IPairingClient>(DiscoveryBindingSelector.GetBinding());

            // Connect runs only after ClientConnected is subscribed and the channel factory
            // exists, because the first callback or broadcast may need either.
            m_serverTransceiver.Connect();

            // Marked as a background thread so it cannot keep the process alive; Dispose still
            // signals it and joins it.
            m_broadcastThread = new Thread(BroadcastIpAddressesThread)
            {
                IsBackground = true,
                Name = "Broadcasting"
            };

            m_broadcastThread.Start();
        }

        /// <summary>
        ///     Releases the resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            // Runs the managed cleanup once; later calls return early because m_disposed is
            // already set.
            Dispose(true);
        }

        /// <summary>
        /// Wakes the broadcast thread when a host is queued or when the instance is disposed.
        /// </summary>
        private readonly ManualResetEvent m_sharpDisconnectedEvent = new ManualResetEvent(false);
        private EventHandler<PairingChangedEventArgs> m_changed;

        /// <summary>
        /// Occurs when the pairing changed (disconnection, connection, etc.).
        /// </summary>
        public event EventHandler<PairingChangedEventArgs> Changed
        {
            // Subscribes without a lock by using a compare-and-swap loop. If another thread
            // changes m_changed between the read and CompareExchange, the returned delegate
            // differs from the one read, so the combine is retried on the newer list and no
            // subscriber is lost.
            add
            {
                EventHandler<PairingChangedEventArgs> changed;
                var newChanged = m_changed;
                do
                {
                    changed = newChanged;
                    var combined = (EventHandler<PairingChangedEventArgs>)Delegate.Combine(changed, value);
                    newChanged = Interlocked.CompareExchange(ref m_changed, combined, changed);
                }
                while (newChanged != changed);
            }
            // Removes a subscriber with the same compare-and-swap retry loop as add.
            remove
            {
                EventHandler<PairingChangedEventArgs> changed;
                var newChanged = m_changed;
                do
                {
                    changed = newChanged;
                    var remaining = (EventHandler<PairingChangedEventArgs>)Delegate.Remove(changed, value);
                    newChanged = Interlocked.CompareExchange(ref m_changed, remaining, changed);
                }
                while (newChanged != changed);
            }
        }

        /// <summary>
        /// Gets a value indicating whether there are remote disconnected updater service.
        /// </summary>
        /// <value><c>true</c> if there are remote disconnected updater service; otherwise, <c>false</c>.</value>
        public bool DisconnectedUpdaterServices
        {
            // True when a host is still waiting for a broadcast or the monitor still has a pairing
            // open. The queue count is read without taking its lock, so the value is only a
            // snapshot.
            get { return m_disconnectedSharps.Count != 0 || m_pairingMonitor.IsPairingInProgress; }
        }

        private void Dispose(bool disposing)
        {
            // Guards against running the cleanup twice; m_disposed is also what every handler and
            // the broadcast loop check before doing work.
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;

            if (!disposing)
            {
                return;
            }

            // Events are detached before each source is disposed, so nothing fired during disposal
            // re-enters this class.
            m_pairingMonitor.BroadcastDiscarded -= OnPairingMonitorBroadcastDiscarded;
            m_pairingMonitor.ConnectionDiscarded -= OnPairingMonitorConnectionDiscarded;
            m_pairingMonitor.Dispose();

            m_serverTransceiver.ClientConnected -= OnServerTransceiverClientConnected;
            m_serverTransceiver.Dispose();

            // Runs after the transceiver is gone, so no new connection can be added while the list
            // is emptied.
            ClearConnectedUpdaterServices();

            lock (m_disconnectedSharps)
            {
                m_disconnectedSharps.Clear();
            }

            // Set releases a broadcast thread blocked in WaitOne so it can see m_disposed and
            // leave its loop. If the thread reaches the event only after Close, its Reset or
            // WaitOne throws ObjectDisposedException, which the loop catches before exiting on
            // m_disposed.
            m_sharpDisconnectedEvent.Set();
            m_sharpDisconnectedEvent.Close();

            // Waits for any broadcast in progress to finish, which can take up to CallTimeout,
            // before the factory its channels come from is closed.
            m_broadcastThread.Join();

            try
            {
                // Gives the factory one second to close; any failure is swallowed so Dispose
                // itself never throws here.
                m_channelFactory.Close(TimeSpan.FromSeconds(1));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Raised by the monitor for a broadcast it has given up on. Clearing the token keeps the
        /// old one from matching a later callback. The host then goes back into the queue for a new
        /// attempt, unless the service is disabled, disposed or the host is already queued or
        /// pairing.
        /// </summary>
        private void OnPairingMonitorBroadcastDiscarded(object sender, BroadcastDiscardedEventArgs e)
        {
            if (m_disposed)
            {
                return;
            }

            try
            {
                e.MobileSharpHost.PairingToken = Guid.Empty;

                lock (m_disconnectedSharps)
                {
                    RegisterDisconnectedSharp(e.MobileSharpHost, false);
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Only disposes the abandoned connection. Nothing is queued here because the host was
        /// never identified.
        /// </summary>
        private void OnPairingMonitorConnectionDiscarded(object sender, ConnectionDiscardedEventArgs e)
        {
            if (m_disposed)
            {
                return;
            }

            e.RemoteUpdaterService.Dispose();
        }

        /// <summary>
        /// Runs under m_disconnectedSharps and then m_connectedUpdaterServices, the same lock order
        /// as TriggerPairing and Clear. Handlers are detached first so the Dispose below cannot
        /// re-enter this method.
        /// </summary>
        private void OnRemoteUpdaterServiceDisconnected(object sender, EventArgs e)
        {
            if (m_disposed)
            {
                return;
            }

            lock (m_disconnectedSharps)
            {
                try
                {
                    var remoteUpdaterService = sender as RemoteUpdaterService;
                    if (remoteUpdaterService == null)
                    {
                        return;
                    }

                    remoteUpdaterService.Identified -= OnRemoteUpdaterServiceIdentified;
                    remoteUpdaterService.NotificationReceived -= OnRemoteUpdaterServiceNotificationReceived;
                    remoteUpdaterService.Disconnected -= OnRemoteUpdaterServiceDisconnected;

                    lock (m_connectedUpdaterServices)
                    {
                        m_connectedUpdaterServices.Remove(remoteUpdaterService);
                    }

                    remoteUpdaterService.Dispose();

                    // An unidentified connection has no known host, so it is only logged. It
                    // raises no Changed event and is not queued for a new broadcast.
                    if (!remoteUpdaterService.IsIdentified)
                    {
                        Logger.Instance.WriteInfo(TraceSourceType.Management, String.Format("Unidentified Mobile Sharp {0} has been disconnected.", remoteUpdaterService.RemoteIpEndPoint.Address));
                        return;
                    }

                    Logger.Instance.WriteInfo(TraceSourceType.Management, String.Format("[{0} {1}] Updater Service has been disconnected.", remoteUpdaterService.Host.Type, remoteUpdaterService.Host.Name));
                    // Subscribers hear of the loss before the host is queued. Queuing wakes the
                    // broadcast thread, which starts pairing the same camera again.
                    RaiseChanged(remoteUpdaterService.Host, false);
                    RegisterDisconnectedSharp(remoteUpdaterService.Host as MobileSharpHost, false);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception exc)
                {
                    Logger.Instance.WriteWarning(TraceSourceType.Management, String.Format("Unexpected exception when handling a Mobile Sharp disconnection. {0}", exc.Message));
                }
            }
        }
        /// <summary>
        /// Called once a connection has told who it is. The monitor decides whether it matches an
        /// open pairing; if not, it may still be a reconnection that carries the token of a
        /// connection that is already in the list.
        /// </summary>
        private void OnRemoteUpdaterServiceIdentified(object sender, EventArgs e)
        {
            if (m_disposed)
            {
                return;
            }

            try
            {
                var remoteUpdaterService = sender as RemoteUpdaterService;
                if (remoteUpdaterService == null)
                {
                    return;
                }

                var successfullyIdentified = RegisterIdentifiedEndPoint(remoteUpdaterService);
                if (!successfullyIdentified)
                {
                    HandleUnidentifiedRemoteUpdaterService(remoteUpdaterService);
                }
                else
                {
                    HandleIdentifiedRemoteUpdaterService(remoteUpdaterService);
                }

                // Once the connection is identified or handled as a duplicate, the host's
                // management topic is erased. This pairs with the WriteTopicFor in
                // RegisterDisconnectedSharp, so the next cycle's once-only messages can be logged
                // again.
                m_loggerBoard.EraseTopicFor(LoggerTopic.Management, remoteUpdaterService.Host as MobileSharpHost);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception exc)
            {
                Logger.Instance.WriteWarning(TraceSourceType.Management, String.Format("Unexpected exception when handling a newly identified Mobile Sharp. {0}", exc));
            }
        }

        /// <summary>
        /// Runs on whatever thread the connection raises it on, and forwards one status report per
        /// notification.
        /// </summary>
        private void OnRemoteUpdaterServiceNotificationReceived(object sender, NotificationReceivedEventArgs e)
        {
            if (m_disposed)
            {
                return;
            }

            var remoteUpdaterService = sender as RemoteUpdaterService;
            if (remoteUpdaterService == null)
            {
                return;
            }

            // m_enabled is read under the same lock that Clear and TriggerPairing write it under.
            // After Clear, a connection that still sends notifications is disposed instead of
            // being forwarded.
            lock (m_disconnectedSharps)
            {
                if (!m_enabled)
                {
                    remoteUpdaterService.Dispose();
                    return;
                }
            }

            var camera = CameraOrientationExtension.ToString((MobileSharpHost)remoteUpdaterService.Host);
            try
            {
                // Copies host, manifest, failure, timestamp and status into the provider's message
                // shape; nothing else from the notification is passed on.
                var providerStatusNotification = new ProviderStatusNotification
                {
                    Host = e.SharpNotification.Host,
                    ManifestMetadata = e.SharpNotification.Manifest,
                    Failure = e.SharpNotification.Failure,
                    Timestamp = e.SharpNotification.Timestamp,
                    Status = e.SharpNotification.Status,
                };

                var message = String.Format("[{0} {1}] Forwarding {2} status (Error: {3}) to the Provider.", e.SharpNotification.Host.Type, camera, e.SharpNotification.Status, e.SharpNotification.Failure);
                Logger.Instance.WriteDebug(TraceSourceType.Management, message);

                m_proxy.Send(providerStatusNotification);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception exc)
            {
                Logger.Instance.WriteWarning(TraceSourceType.Management, String.Format("[{0} {1}] Unexpected exception when handling a notification. {2}", e.SharpNotification.Host.Type, camera, exc.Message));
            }
        }

        /// <summary>
        /// Each accepted socket becomes an unidentified RemoteUpdaterService. The three handlers
        /// are attached before the monitor gets it, so an identification that arrives at once is
        /// still handled. The connection joins m_connectedUpdaterServices only after it is
        /// identified.
        /// </summary>
        private void OnServerTransceiverClientConnected(object sender, ClientConnectedEventArgs e)
        {
            if (m_disposed)
            {
                return;
            }

            try
            {
                Logger.Instance.WriteInfo(TraceSourceType.Management, String.Format("Mobile Sharp at address {0} is connected. Waiting for identification.", e.Endpoint.RemoteIpEndPoint.Address));
                var remoteUpdaterService = new RemoteUpdaterService(e.Endpoint, m_cacheLocator);
                remoteUpdaterService.Identified += OnRemoteUpdaterServiceIdentified;
                remoteUpdaterService.NotificationReceived += OnRemoteUpdaterServiceNotificationReceived;
                remoteUpdaterService.Disconnected += OnRemoteUpdaterServiceDisconnected;
                m_pairingMonitor.RegisterUnidentifiedConnection(remoteUpdaterService);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        ///     Clears this instance.
        /// </summary>
        public void Clear()
        {
            // Everything is reset under the queue lock, so the broadcast thread cannot be in the
            // middle of a dequeue or broadcast, since it holds the same lock. Pairing stays off
            // until TriggerPairing runs again.
            lock (m_disconnectedSharps)
            {
                m_enabled = false;
                ClearConnectedUpdaterServices();

                m_pairingMonitor.ClearPendingBroadcasts(false);
                m_disconnectedSharps.Clear();
            }
        }

        /// <summary>
        ///     Gets the list of Mobile Sharps currently connected.
        /// </summary>
        /// <returns>A list of Mobile Sharps currently connected.</returns>
        public IList<RemoteUpdaterService> GetConnectedSharps()
        {
            // Returns a copy made under the lock, so callers can enumerate it freely. The
            // RemoteUpdaterService objects in it are still the live, shared instances.
            IList<RemoteUpdaterService> connectedUpdaterServices;
            lock (m_connectedUpdaterServices)
            {
                connectedUpdaterServices = m_connectedUpdaterServices.ToList();
            }

            return connectedUpdaterServices;
        }

        /// <summary>
        /// Triggers the automatic pairing by broadcasting the Patroller's IP to the Mobile Sharps configured in the settings.
        /// </summary>
        /// <param name="patrollerApplication">The patroller application.</param>
        public void TriggerPairing(PatrollerApplication patrollerApplication)
        {
            // A null application or a disposed instance makes the call a no-op.
            if (m_disposed || patrollerApplication == null)
            {
                return;
            }

            // With no addresses configured, m_enabled is left as it was, so an earlier Clear stays
            // in effect.
            if (patrollerApplication.SharpsAddresses.Count == 0)
            {
                Logger.Instance.WriteDebug(TraceSourceType.Management, "No Mobile Sharps have been configured in the Patroller.");
                return;
            }

            Logger.Instance.WriteDebug(TraceSourceType.Management, String.Format("Pairing triggered with {0} Mobile Sharps configured in the Patroller.", patrollerApplication.SharpsAddresses.Count));

            lock (m_disconnectedSharps)
            {
                m_enabled = true;
                lock (m_connectedUpdaterServices)
                {
                    // Example: with three configured hosts, one already connected and one already
                    // queued, only the third is returned and queued. Both locks are held so
                    // neither collection can change during the selection.
                    var newHosts = SelectNewHosts(patrollerApplication).ToList();
                    if (newHosts.Any())
                    {
                        Logger.Instance.WriteDebug(TraceSourceType.Management, String.Format("{0} new Mobile Sharp(s) registered as Disconnected.", newHosts.Count));
                    }

                    foreach (var mobileSharpHost in newHosts)
                    {
                        RegisterDisconnectedSharp(mobileSharpHost, true);
                    }
                }
            }
        }

        /// <summary>
        /// Loops until disposed, taking one host per pass. The whole broadcast runs under the queue
        /// lock, so other users of that lock can wait up to CallTimeout plus the channel close
        /// time.
        /// </summary>
        private void BroadcastIpAddressesThread()
        {
            while (!m_disposed)
            {
                try
                {
                    WaitForDisconnectedSharp();
                    if (m_disposed)
                    {
                        break;
                    }

                    lock (m_disconnectedSharps)
                    {
                        // Can return null when another thread emptied the queue, for example
                        // Clear, between the wait and this lock. The loop then simply waits again.
                        var mobileSharpHost = GetNextDisconnectedSharp();
                        if (mobileSharpHost == null)
                        {
                            continue;
                        }

                        // Skips a host that has come back into the queue while the monitor is
                        // still tracking an earlier attempt. This prevents two tokens for the same
                        // camera at once.
                        if (m_pairingMonitor.HasPairingStarted(mobileSharpHost))
                        {
                            Logger.Instance.WriteDebug(TraceSourceType.Management, String.Format("[{0} {1}] No broadcast will be performed since it is already being paired.", mobileSharpHost.Type, mobileSharpHost.Name));
                            continue;
                        }

                        BroadcastPatrollerPort(mobileSharpHost);
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Makes one WCF call, OnPairingInitiated, telling a camera where to connect back and which
        /// token to present. A failure is only logged: the host is not queued again here, and only
        /// the monitor's BroadcastDiscarded handler queues it again.
        /// </summary>
        private void BroadcastPatrollerPort(MobileSharpHost mobileSharpHost)
        {
            if (mobileSharpHost.IpAddress == null)
            {
                Logger.Instance.WriteWarning(TraceSourceType.Management, String.Format("[{0} {1}] Sharp does not have any ip address. The UpdaterService will NOT try to initiate the pairing.", mobileSharpHost.Type, mobileSharpHost.Name));
                return;
            }

            // A per-host port wins over the configured default; for example, PairingPort 5000
            // targets port 5000, while 0 falls back to the configured broadcast port.
            var port = mobileSharpHost.PairingPort != 0 ? (uint)mobileSharpHost.PairingPort : UpdaterServiceConfiguration.ReadBroadcastPortConfiguration();
            var serviceUrl = DiscoveryBindingSelector.GetEndPointAddress(mobileSharpHost.IpAddress, port);
            var sw = new Stopwatch();

            try
            {
                // A new token is made for every attempt and registered with the monitor before the
                // call. This way a callback cannot arrive before the monitor knows what it should
                // match.
                mobileSharpHost.PairingToken = Guid.NewGuid();

                m_pairingMonitor.RegisterBroadcast(mobileSharpHost);

                // The address sent is the loopback address, combined with the port the server
                // transceiver actually listens on. (A copy of IPAddress.Loopback: Mono's is of a subclass that WCF cannot serialize.)
                var patrollerEndPoint = new IPEndPoint(new IPAddress(IPAddress.Loopback.GetAddressBytes()), m_serverTransceiver.IpEndPoint.Port);
                m_loggerBoard.LogDebugOnce(TraceSourceType.Management, LoggerTopic.Management, mobileSharpHost, String.Format("[{0} {1}] Communicating port {2} to {3}", mobileSharpHost.Type, mobileSharpHost.Name, patrollerEndPoint.Port, serviceUrl));

                sw.Start();

                // Each attempt uses its own channel because a faulted or aborted channel cannot be
                // reused.
                var proxy = m_channelFactory.CreateChannel(new EndpointAddress(serviceUrl));
                var serviceChannel = (ICommunicationObject)proxy;
                WaitCallback serviceCall = null;
                using (var serviceContactedEvent = new AutoResetEvent(false))
                {
                    if (serviceCall == null)
                    {
                        // The blocking call runs on the thread pool so this thread can stop
                        // waiting after CallTimeout even if the call itself hangs.
                        serviceCall = _ =>
                        {
                            EventHandler handler = (s, e) =>
                            {
                                serviceChannel.Abort();
                            };
                            // An aborted channel cannot be closed gracefully, so a fault is
                            // answered by aborting the channel at once.
                            serviceChannel.Faulted += handler;

                            try
                            {
                                proxy.OnPairingInitiated(patrollerEndPoint, mobileSharpHost.PairingToken);
                                // Signals success only after the call returns. If the wait has
                                // already timed out and the event has been disposed, Set throws
                                // ObjectDisposedException, which the catch below ignores.
                                serviceContactedEvent.Set();
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                            catch (Exception exc)
                            {
                                m_loggerBoard.LogWarningOnce(TraceSourceType.Management, LoggerTopic.Management, mobileSharpHost, String.Format("Unable to contact the service: {0}. (Message is logged only once!).", exc.Message));
                            }
                            finally
                            {
                                try
                                {
                                    // The close gets a two-second limit and any error from it is
                                    // swallowed, so a broken channel never escapes the pool
                                    // thread.
                                    serviceChannel.Close(TimeSpan.FromSeconds(2));
                                    serviceChannel.Faulted -= handler;
                                }
                                catch
                                {
                                    //nothing to do
                                }
                            }
                        };
                    }

                    ThreadPool.QueueUserWorkItem(serviceCall);

                    // Example: with the default 10 seconds, a camera that has not answered by then
                    // is aborted. The throw below sends control to the outer catch, which logs the
                    // elapsed time and the failure.
                    var received = serviceContactedEvent.WaitOne(CallTimeout);
                    if (!received)
                    {
                        serviceChannel.Abort();
                        m_loggerBoard.LogWarningOnce(TraceSourceType.Management, LoggerTopic.Management, mobileSharpHost, String.Format("Unable to send the message after {0} sec. Call is aborted (Message is logged only once!).", CallTimeout.TotalSeconds));
                        throw new Exception("Call to the PatrollerDiscovery service timed out.");
                    }

                }

                m_loggerBoard.LogDebugOnce(TraceSourceType.Management, LoggerTopic.Management, mobileSharpHost, String.Format("[{0} {1}] OnPairingInitiated took {2} s.", mobileSharpHost.Type, mobileSharpHost.Name, sw.Elapsed.TotalSeconds));
            }
            catch (Exception exc)
            {
                m_loggerBoard.LogDebugOnce(TraceSourceType.Management, LoggerTopic.Management, mobileSharpHost, String.Format("[{0} {1}] OnPairingInitiated took {2} s but failed (Message is logged only once!).", mobileSharpHost.Type, mobileSharpHost.Name, sw.Elapsed.TotalSeconds));
                HandleBroadcastFailure(mobileSharpHost, exc);
            }
        }

        /// <summary>
        /// Handlers are detached before each Dispose so that, if Dispose raises Disconnected,
        /// nothing calls Remove on the list while it is being enumerated. The caller keeps
        /// ownership of nothing; every entry is disposed.
        /// </summary>
        private void ClearConnectedUpdaterServices()
        {
            lock (m_connectedUpdaterServices)
            {
                foreach (var remoteUpdaterService in m_connectedUpdaterServices)
                {
                    remoteUpdaterService.Identified -= OnRemoteUpdaterServiceIdentified;
                    remoteUpdaterService.NotificationReceived -= OnRemoteUpdaterServiceNotificationReceived;
                    remoteUpdaterService.Disconnected -= OnRemoteUpdaterServiceDisconnected;
                    remoteUpdaterService.Dispose();
                }

                m_connectedUpdaterServices.Clear();
            }
        }

        /// <summary>
        /// Retires a connection that a newer one has taken over. Handlers are removed first, so its
        /// disposal is not reported as a camera disconnection and does not requeue the host.
        /// </summary>
        private void DisposeObsoleteUpdaterService(RemoteUpdaterService existingRemoteUpdaterService)
        {
            existingRemoteUpdaterService.Identified -= OnRemoteUpdaterServiceIdentified;
            existingRemoteUpdaterService.NotificationReceived -= OnRemoteUpdaterServiceNotificationReceived;
            existingRemoteUpdaterService.Disconnected -= OnRemoteUpdaterServiceDisconnected;

            lock (m_connectedUpdaterServices)
            {
                m_connectedUpdaterServices.Remove(existingRemoteUpdaterService);
            }
            existingRemoteUpdaterService.Dispose();
        }

        /// <summary>
        /// Takes the lock again even though the broadcast thread already holds it; Monitor locks
        /// are re-entrant, so this is harmless and keeps the method safe to call on its own.
        /// </summary>
        private MobileSharpHost GetNextDisconnectedSharp()
        {
            MobileSharpHost mobileSharpHost = null;
            lock (m_disconnectedSharps)
            {
                if (m_disconnectedSharps.Count != 0)
                {
                    mobileSharpHost = m_disconnectedSharps.Dequeue();
                }
            }
            return mobileSharpHost;
        }

        private void HandleBroadcastFailure(MobileSharpHost host, Exception exc)
        {
            m_loggerBoard.LogDebugOnce(TraceSourceType.Management, LoggerTopic.Management, host, String.Format("[{0} {1}] Unable to broadcast Patroller's IP address: {2}.", host.Type, host.Name, exc.GetType().Name));
        }

        /// <summary>
        /// Adds the connection to the list and then raises Changed(true). Subscribers run on this
        /// thread, and from the duplicate path that happens while the list lock is held.
        /// </summary>
        private void HandleIdentifiedRemoteUpdaterService(RemoteUpdaterService remoteUpdaterService)
        {
            lock (m_connectedUpdaterServices)
            {
                Logger.Instance.WriteInfo(TraceSourceType.Management, String.Format("[{0} {1}] Updater Service at address {2} has been identified.", remoteUpdaterService.Host.Type, remoteUpdaterService.Host.Name, remoteUpdaterService.RemoteIpEndPoint));
                m_connectedUpdaterServices.Add(remoteUpdaterService);
            }

            RaiseChanged(remoteUpdaterService.Host, true);
        }

        /// <summary>
        /// Handles a connection the monitor did not accept by looking for an existing connection
        /// that presents the same pairing token. Example: a camera reconnects with token T while
        /// its old connection with T is still listed; the new one takes over and the old one is
        /// disposed and dropped.
        /// </summary>
        private void HandleUnidentifiedRemoteUpdaterService(RemoteUpdaterService newRemoteUpdaterService)
        {
            lock (m_connectedUpdaterServices)
            {
                var existingRemoteUpdaterService = m_connectedUpdaterServices.FirstOrDefault(ep => ep.PairingToken == newRemoteUpdaterService.PairingToken);
                if (existingRemoteUpdaterService == null)
                {
                    return;
                }

                Logger.Instance.WriteInfo(TraceSourceType.Management, String.Format("[{0} {1}] Two Remote Updater Services share the same identification: the oldest one will be discarded.", existingRemoteUpdaterService.Host.Type,
                    existingRemoteUpdaterService.Host.Name));
                // The monitor is told to stop tracking the newcomer as unidentified, so it does
                // not later discard a connection that is about to replace the old one.
                m_pairingMonitor.IgnoreUnidentifiedConnection(newRemoteUpdaterService);

                // If the matching entry is this very object, it is already in the list and nothing
                // more is done.
                if (newRemoteUpdaterService.Equals(existingRemoteUpdaterService))
                {
                    return;
                }
                newRemoteUpdaterService.TakeOver(existingRemoteUpdaterService);
                DisposeObsoleteUpdaterService(existingRemoteUpdaterService);
                HandleIdentifiedRemoteUpdaterService(newRemoteUpdaterService);
            }
        }

        /// <summary>
        /// Matches by remote IP address and pairing port, and only for Sharp hosts. It reads the
        /// list without locking, so callers must hold m_connectedUpdaterServices.
        /// </summary>
        private bool IsHostConnected(MobileSharpHost mobileSharpHost)
        {
            return m_connectedUpdaterServices.Any(r => r.Host.Type == HostType.MobileSharp && r.RemoteIpEndPoint.Address.Equals(mobileSharpHost.IpAddress) && ((MobileSharpHost)r.Host).PairingPort == mobileSharpHost.PairingPort);
        }

        /// <summary>
        ///     Dumps the status of the current connected hosts in the local Logger.
        /// </summary>
        private void DumpConnectedHosts()
        {
            // Lists entries by local port, printing each host's name and remote port. It
            // enumerates without locking, so the caller needs to hold m_connectedUpdaterServices.
            foreach (var remoteUpdaterService in m_connectedUpdaterServices.OrderBy(rus => rus.LocalIpEndPoint.Port))
            {
                var statusLine = String.Concat(remoteUpdaterService.Host.Name, " ", remoteUpdaterService.RemoteIpEndPoint.Port);
                Logger.Instance.WriteInfo(TraceSourceType.Management, "Connected: " + statusLine);
            }
        }

        /// <summary>
        ///     Dumps the status of the current disconnected hosts in the local Logger.
        /// </summary>
        private void DumpDisconnectedHosts()
        {
            // Each line is the host's camera orientations joined by spaces, then its pairing port;
            // for example, two orientations A and B with port 5000 give "Disconnected: A B 5000".
            // It enumerates the queue without locking.
            foreach (var mobileSharpHost in m_disconnectedSharps)
            {
                var statusLine = String.Concat(String.Join(" ", mobileSharpHost.CameraOrientations.CameraOrientations.Select(cao => cao.CameraOrientation.ToString()).ToArray()), " ", mobileSharpHost.PairingPort);
                Logger.Instance.WriteInfo(TraceSourceType.Management, "Disconnected: " + statusLine);
            }
        }

        /// <summary>
        ///     Dumps the status of the current hosts being paired in the local Logger.
        /// </summary>
        private void DumpInPairing()
        {
            m_pairingMonitor.Display();
        }

        /// <summary>
        /// Uses the same IP and port match as IsHostConnected, but against the queue, so callers
        /// must hold m_disconnectedSharps.
        /// </summary>
        private bool IsHostDisconnected(MobileSharpHost mobileSharpHost)
        {
            return m_disconnectedSharps.Any(h => h.IpAddress.Equals(mobileSharpHost.IpAddress) && h.PairingPort == mobileSharpHost.PairingPort);
        }

        /// <summary>
        /// Subscribers are called synchronously on the raising thread, at times while this class
        /// holds one or both of its locks.
        /// </summary>
        private void RaiseChanged(Host host, bool connected)
        {
            if (m_changed != null)
            {
                m_changed(this, new PairingChangedEventArgs(host, connected));
            }
        }

        /// <summary>
        /// Every caller holds m_disconnectedSharps, which guards both the queue and m_enabled.
        /// initialRegistration is true only from TriggerPairing; later registrations follow a
        /// disconnection or a discarded broadcast.
        /// </summary>
        private void RegisterDisconnectedSharp(MobileSharpHost mobileSharpHost, bool initialRegistration)
        {
            if (!initialRegistration)
            {
                // Allows the LoggerBoard to have logged at least one disconnection message before flushing it
                m_loggerBoard.WriteTopicFor(LoggerTopic.Management, mobileSharpHost);
            }

            // The logger topic above is written even when one of the guards below then rejects the
            // host.
            if (m_disposed)
            {
                return;
            }

            if (!m_enabled)
            {
                m_loggerBoard.LogWarningOnce(TraceSourceType.Management, LoggerTopic.Management, mobileSharpHost, String.Format("[{0} {1}] The remote Updater Service will not be registered as Disconnected since the PairingService is disabled.", mobileSharpHost.Type, mobileSharpHost.Name));
                return;
            }

            // Prevents queuing a host twice or while the monitor already tracks a broadcast or
            // connection for it, so each camera has at most one pairing attempt at a time.
            if (m_disconnectedSharps.Contains(mobileSharpHost) || m_pairingMonitor.HasPairingStarted(mobileSharpHost))
            {
                m_loggerBoard.LogWarningOnce(TraceSourceType.Management, LoggerTopic.Management, mobileSharpHost, String.Format("[{0} {1}] The remote Updater Service will not be registered as Disconnected since it is already registered or a pairing has already been started.", mobileSharpHost.Type, mobileSharpHost.Name));
                return;
            }

            m_loggerBoard.LogDebugOnce(TraceSourceType.Management, LoggerTopic.Management, mobileSharpHost, String.Format("[{0} {1}] The remote Updater Service will be registered as Disconnected.", mobileSharpHost.Type, mobileSharpHost.Name));
            m_disconnectedSharps.Enqueue(mobileSharpHost);
            // Setting the event after Enqueue, under the same lock, is what lets
            // WaitForDisconnectedSharp never miss a new entry.
            m_sharpDisconnectedEvent.Set();
        }

        /// <summary>
        /// Returns whether the monitor accepted the connection as the answer to an open pairing; a
        /// false result sends the caller to the duplicate-token check.
        /// </summary>
        private bool RegisterIdentifiedEndPoint(RemoteUpdaterService sharpEndPoint)
        {
            return m_pairingMonitor.RegisterIdentifiedConnection(sharpEndPoint);
        }

        private IEnumerable<MobileSharpHost> SelectNewHosts(PatrollerApplication patrollerApplication)
        {
            // The list is materialised at once so the filter runs entirely while TriggerPairing
            // holds both locks, not later during enumeration.
            return patrollerApplication.SharpsAddresses.Where(h => !IsHostConnected(h) && !IsHostDisconnected(h) && !m_pairingMonitor.HasPairingStarted(h)).Select(h => h).ToList();
        }

        /// <summary>
        /// Reset and the count check share the lock used by Enqueue and Set. A host queued before
        /// this lock is seen in the count, and one queued after it sets the event again after the
        /// Reset, so no wake-up is lost.
        /// </summary>
        private void WaitForDisconnectedSharp()
        {
            bool waitForEvents;

            lock (m_disconnectedSharps)
            {
                m_sharpDisconnectedEvent.Reset();

                waitForEvents = m_disconnectedSharps.Count == 0;
            }

            if (waitForEvents)
            {
                // Blocks without a timeout; only a newly queued host or Dispose can release it.
                m_sharpDisconnectedEvent.WaitOne();
            }
        }
    }
}
