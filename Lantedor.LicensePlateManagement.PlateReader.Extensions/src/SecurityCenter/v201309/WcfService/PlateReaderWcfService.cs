/*
 * Hosts the plate reader's own HTTP WCF endpoint and ties it to the connections with external
 * systems held by the connection manager. Open must run first: it stores the settings, opens the
 * ServiceHost on the control port, records the resulting port, initializes the connection manager
 * with it and subscribes the manager to best-plate events. When ConnectToServer is set, Open also
 * makes a first connection attempt and starts a 45-second timer that reconnects whenever the
 * configured server's connection is missing, disconnected or lacks a plate event watch item. Calls
 * such as WatchCamera, WatchItem, SetCoords and ConnectToExternalSystem resolve addresses and
 * delegate to the connection manager, passing the address from Network.GetClientIp. Dispose undoes
 * Open: it stops hosting, unsubscribes, closes the timer and disposes the manager and update
 * adapter.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.SecurityCenter.v201309;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using QualaZo.Common.Utilities.Geometry;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Lantedor.LicensePlateManagement.Logger;

using Timer=System.Timers.Timer;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309.WcfService
{
    // Lantedor's namespace Lantedor.Network hides a Network class imported at file level: name the class here.
    using Network = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network;

    /// <summary>
    /// Single instance mode is required because Open passes this object itself to the ServiceHost
    /// constructor, so one instance serves every call.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                     Namespace = "platereader.example",
                     UseSynchronizationContext = false,
                     IncludeExceptionDetailInFaults = false)]
    public class PlateReaderWcfService :
        IPlateReaderWcfService,
        QualaZo.Common.Objects.PlateReader.Interface.IPlateReaderFixedExtension,
        IDisposable
    {
        /// <summary>
        /// Seconds between reconnect checks; Open multiplies it by 1000, so the timer interval is
        /// 45000 ms.
        /// </summary>
        private const double SettingCheckConnectionPeriod = 45.0;
        private readonly IPlateReaderManager m_plateReaderManager;
        
        /// <summary>
        /// Set at the end of Dispose so that a second Dispose does nothing.
        /// </summary>
        protected bool Disposed;
        /// <summary>
        /// Port read back from the first endpoint URI after Open, or -1 when there is no endpoint;
        /// it is passed to the connection manager's Init.
        /// </summary>
        protected int m_wcfServicePort;
        protected ServiceHost ServiceHost;
        
        /// <summary>
        /// Copied in Open; RebootUnit ignores reboot requests while this is false.
        /// </summary>
        private bool m_acceptReboot;
        /// <summary>
        /// Created only when ConnectToServer is set, so it stays null otherwise; Dispose checks for
        /// that.
        /// </summary>
        private Timer m_checkConnectivityToSecurityCenterTimer;
        private IExternalSystemConnectionManager m_externalSystemConnectionManager;
        private Guid m_plateReaderInstanceId;
        private readonly IPlatesRepository m_platesRepository;
        /// <summary>
        /// Null until Open runs, after which it is never null because Open substitutes default
        /// settings.
        /// </summary>
        private SecurityCenterExtensionSettings m_settings;
        private readonly IUpdateAdapter m_updateAdapter;

        public ulong ActualDatabaseSize => m_externalSystemConnectionManager.ActualDatabaseSize;

        public event EventHandler DisconnectRequest;

        public event DelegateArgVoid Error;

        public System.Collections.Generic.Dictionary<string, QualaZo.Common.Objects.PlateReader.Interface.IExternalSystemConnection> Connections => m_externalSystemConnectionManager.Connections;

        public Point2d Coords => m_externalSystemConnectionManager.Coords;

        /// <summary>
        /// True as soon as any connection reports IsConnected; false when no connection is
        /// connected or the dictionary is empty.
        /// </summary>
        public bool IsConnectedToGateway
        {
            get
            {
                foreach (var item in m_externalSystemConnectionManager.Connections)
                {
                    if (item.Value.IsConnected)
                        return true;
                }

                return false;
            }
        }

        public ulong MaxDatabaseSize => m_externalSystemConnectionManager.MaxDatabaseSize;

        public int NumberOfDatabaseRecords => m_externalSystemConnectionManager.NumberOfDatabaseRecords;

        public string SharpFriendlyName
        {
            get => m_externalSystemConnectionManager.SharpFriendlyName;
            set => m_externalSystemConnectionManager.SharpFriendlyName = value;
        }

        public int WcfServicePort => m_wcfServicePort;

        /// <summary>
        /// Only stores the dependencies; no hosting, subscription or timer starts until Open.
        /// </summary>
        public PlateReaderWcfService(
            IPlateReaderManager plateReaderManager,
            IExternalSystemConnectionManager externalSystemConnectionManager,
            IPlatesRepository platesRepository,
            IUpdateAdapter updateAdapter)
        {
            m_updateAdapter = updateAdapter;
            m_plateReaderManager = plateReaderManager;
            m_externalSystemConnectionManager = externalSystemConnectionManager;
            m_platesRepository = platesRepository;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// StopHosting and the best-plate unsubscription run whatever the disposing flag is; the
        /// timer, connection manager and update adapter are released only when disposing is true.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                StopHosting();

                // Removes the handler added in Open so best-plate events stop reaching the
                // connection manager before it is disposed below.
                m_plateReaderManager.AsyncBestPlateChanged -= m_externalSystemConnectionManager.HandleBestPlate;
                
                // If disposing equals true, dispose all managed and unmanaged resources.
                if (disposing)
                {
                    if (m_checkConnectivityToSecurityCenterTimer != null)
                    {
                        // The handler is detached before Close so the timer no longer triggers
                        // reconnect checks.
                        m_checkConnectivityToSecurityCenterTimer.Elapsed -= OnConnectToExternalSystemIfNecessary;
                        m_checkConnectivityToSecurityCenterTimer.Close();
                    }

                    ((IDisposable) m_externalSystemConnectionManager).Dispose();
                    m_updateAdapter.Dispose();
                }

                Disposed = true;
            }
        }

        private static void OnServiceHostUnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        {
            Log.LogWarning("Security Center Extension", "Unknown message received from the Security Center: " + e.Message);
        }

        /// <summary>
        /// Timer callback that reconnects to the configured server when needed; it returns at once
        /// while ConnectToServer is off.
        /// </summary>
        private void OnConnectToExternalSystemIfNecessary(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (m_settings.ConnectToServer == false)
                return;

            // Stopping the timer during the check keeps a slow connection attempt from overlapping
            // the next tick; the finally block restarts it, which begins a fresh 45-second
            // interval.
            m_checkConnectivityToSecurityCenterTimer.Stop();

            try
            {
                bool connected = false;
                // The lookup runs under a lock on the Connections dictionary so that
                // FindConnection and the state checks see one consistent set of connections.
                lock (m_externalSystemConnectionManager.Connections)
                {
                    var externalSystemConnection = m_externalSystemConnectionManager.FindConnection(m_settings.Server);
                    // A connection that exists and is connected but has no plate event watch item
                    // still counts as not connected, so it triggers a new connection attempt.
                    if (externalSystemConnection!=null)
                        connected = externalSystemConnection.IsConnected && externalSystemConnection.HasPlateEventWatchItem;
                }

                if (connected)
                {
                    Log.LogInformation("Security Center Extension", string.Format("Already connected to external system '{0}'", m_settings.Server));
                }
                else
                {
                    Log.LogInformation("Security Center Extension", string.Format("Not yet connected to external system '{0}'", m_settings.Server));
                    ConnectToExternalSystem(m_settings.Server, m_settings.Port, true);
                }
            }
            catch (Exception exception)
            {
                // Exceptions are logged and swallowed so the timer thread keeps running and the
                // finally block still restarts the timer.
                Log.LogWarning("Security Center Extension", "Exception occurred in OnConnectToExternalSystemIfNecessary.", exception);
            }
            finally
            {
                m_checkConnectivityToSecurityCenterTimer.Start();
            }
        }

        /// <summary>
        /// Returns false when there is no connection manager or the name cannot be resolved. With
        /// connect true it adds a connection and returns whether one was created; with connect
        /// false it hands the disconnect to DisconnectRequest subscribers if any, otherwise calls
        /// Disconnect.
        /// </summary>
        public bool ConnectToExternalSystem(string externalSystem, int wcfPort, bool connect)
        {
            if (m_externalSystemConnectionManager == null)
            {
                Log.LogInformation("Security Center Extension","ConnectToExternalSystem return False because ExternalSystemConnectionManager is NULL");
                return false;
            }

            // Try to resolve server
            var externalSystemIpAddress = Network.ResolveIpAddress(externalSystem);
            // An unresolved name returns false without logging, so connect and disconnect both
            // stop here.
            if (externalSystemIpAddress == null)
                return false;

           

            var gatewayClientIp = Network.GetClientIp(); 
            if (connect)
            {
                Log.LogInformation("Security Center Extension", "Preparing connection to external system '" + externalSystem +
                                                                   "' using IP address '" + externalSystemIpAddress +
                                                                   "' and port " + wcfPort + ".");

                var externalSystemConnection = m_externalSystemConnectionManager.AddExternalSystemConnection(externalSystemIpAddress, gatewayClientIp, wcfPort);
                // The updater service is pointed at the same resolved address and WCF port as the
                // new connection, for example port 8080 for both, and only when the connection was
                // created.
                if (externalSystemConnection != null)
                    m_updateAdapter.ConnectUpdaterService(new IPEndPoint(externalSystemIpAddress, wcfPort));
                return (externalSystemConnection!=null);
            }

            

            Log.LogInformation("Security Center Extension", "Disconnecting from external system '" + externalSystem +
                                                               "' using IP address '" + externalSystemIpAddress + "'.");
            // When a DisconnectRequest handler is attached the connection is not removed here; the
            // method returns true and leaves the removal to the handler.
            if (DisconnectRequest != null)
                DisconnectRequest.Invoke(this, new EventArgs());
            else
                return Disconnect(externalSystemIpAddress);

            return true;
        }

        /// <summary>
        /// Returns whatever the repository's Clean reports.
        /// </summary>
        public ulong DeletePersistedReads() => m_platesRepository.Clean();

        /// <summary>
        /// Removes the connection identified by the external address together with the
        /// Network.GetClientIp address, and returns true whatever the removal does.
        /// </summary>
        public bool Disconnect(IPAddress externalSystemIpAddress)
        {
            var gatewayClientIp = Network.GetClientIp();
            m_externalSystemConnectionManager.RemoveExternalSystemConnection(externalSystemIpAddress, gatewayClientIp);
            return true;
        }

        /// <summary>
        /// Requires Open to have run, since m_settings and the timer come from it. Each call with
        /// ConnectToServer set restarts the timer, postponing the next reconnect check by a full 45
        /// seconds.
        /// </summary>
        public Guid GetPlateReaderInstanceId()
        {
            if (m_settings.ConnectToServer)
            {
                // Restart timer
                m_checkConnectivityToSecurityCenterTimer.Stop();
                m_checkConnectivityToSecurityCenterTimer.Start();
            }
            return m_plateReaderInstanceId;
        }

        public void Open(Guid plateReaderInstanceId, string serialNumber, IPAddress ipAddress, bool acceptReboot, bool useStoreForward, SecurityCenterExtensionSettings settings)
        {
            m_settings = settings ?? new SecurityCenterExtensionSettings();

            m_plateReaderInstanceId = plateReaderInstanceId;
            m_acceptReboot = acceptReboot;

            string baseAddress = string.Format("http://{0}/{1}", new IPEndPoint(ipAddress, m_settings.ControlPort), "PlateReader");

            Log.LogInformation("Security Center Extension", "Trying to start Plate Reader service on " + baseAddress);
            ServiceHost = new ServiceHost(this, new Uri(baseAddress));
            ServiceHost.Faulted += ServiceHostFaulted;
            ServiceHost.UnknownMessageReceived += OnServiceHostUnknownMessageReceived;

            var binding = GetHttpBinding();
            // An empty relative address places the endpoint directly at the base address.
            ServiceHost.AddServiceEndpoint(typeof(IPlateReaderWcfService), binding, string.Empty);

            ServiceHost.Description.Namespace = "http://platereader.example/";
            // add metadata
            var serviceMetaDataBehavior = ServiceHost.Description.Behaviors.Find<System.ServiceModel.Description.ServiceMetadataBehavior>();
            // The metadata behavior is added when absent and HTTP GET is enabled, so service
            // metadata can be fetched from the base address over HTTP.
            if (serviceMetaDataBehavior == null)
            {
                // create metadata behaviour
                serviceMetaDataBehavior = new System.ServiceModel.Description.ServiceMetadataBehavior();
                ServiceHost.Description.Behaviors.Add(serviceMetaDataBehavior);
            }
            serviceMetaDataBehavior.HttpGetEnabled = true;

            try
            {
                ServiceHost.Open();
                Log.LogInformation("Security Center Extension", string.Format("Plate Reader WCF service started on url '{0}'.", baseAddress));
            }
            catch (Exception exc)
            {
                // A failed open aborts the host and raises Error, but Open continues: the port is
                // still read, the manager initialized and the connection attempt made.
                ServiceHost.Abort();
                Log.LogWarning("Security Center Extension", "Plate Reader WCF service could not be started.", exc);
                if (Error != null)
                    Error();
            }

            // The port is taken from the first endpoint's URI, for example 8001 for the address
            // built above.
            if (ServiceHost.Description.Endpoints.Count > 0)
                m_wcfServicePort = ServiceHost.Description.Endpoints[0].Address.Uri.Port;
            else
                m_wcfServicePort = -1;

            m_externalSystemConnectionManager.Init(m_wcfServicePort, serialNumber, plateReaderInstanceId, m_acceptReboot);

            // Best-plate events from the plate reader manager now reach the connection manager;
            // Dispose removes this subscription.
            m_plateReaderManager.AsyncBestPlateChanged += m_externalSystemConnectionManager.HandleBestPlate;

            if (m_settings.ConnectToServer)
            {
                //Try to connect
                Log.LogInformation("Security Center Extension", "ConnectToServer setting active, going to try to connect to external system.");
                // The result is ignored; if this first attempt fails, the timer started below
                // retries every 45 seconds.
                ConnectToExternalSystem(m_settings.Server, m_settings.Port, true);

                //Start timer to check if still connected
                m_checkConnectivityToSecurityCenterTimer = new Timer(SettingCheckConnectionPeriod * 1000.0);
                m_checkConnectivityToSecurityCenterTimer.Elapsed += OnConnectToExternalSystemIfNecessary;
                m_checkConnectivityToSecurityCenterTimer.Start();
            }
        }

        public void RebootUnit()
        {
            if (m_acceptReboot)
            {
                Log.LogWarning("Security Center Extension", "Reboot command received from Security Center...");
                m_plateReaderManager.Reboot(ClientApplicationType.Extension);
            }
        }

        /// <summary>
        /// Forwards host failures to the Error event, the same event raised when the host cannot be
        /// opened.
        /// </summary>
        public void ServiceHostFaulted(object sender, System.EventArgs e)
        {
            if (Error != null)
                Error();
        }

        public void SetCoords(Double longitude, Double latitude)
        {
            m_externalSystemConnectionManager.SetCoords(longitude, latitude);
        }

        public DateTime SynchronizeDateTime(double ms)
        {
            return m_plateReaderManager.PlateReader.SynchronizeClockFromExtension(ms);
        }

        /// <summary>
        /// The watch flag chooses between adding and removing the camera; the gateway string is
        /// resolved on each call and passed with the Network.GetClientIp address.
        /// </summary>
        public void WatchCamera(string gatewayIpAddress, string cameraName, bool watch)
        {
            var gatewayClientIp = Network.GetClientIp();
            if (watch)
                m_externalSystemConnectionManager.AddWatchCamera(Network.ResolveIpAddress(gatewayIpAddress),
                                                                 gatewayClientIp,
                                                                 cameraName);
            else
                m_externalSystemConnectionManager.RemoveWatchCamera(Network.ResolveIpAddress(gatewayIpAddress),
                                                                    gatewayClientIp,
                                                                    cameraName);
        }

        /// <summary>
        /// Same pattern as WatchCamera, but adds or removes a PlateReaderWatchItems value instead
        /// of a camera name.
        /// </summary>
        public void WatchItem(string gatewayIpAddress, PlateReaderWatchItems item, bool watch)
        {
            var gatewayClientIp = Network.GetClientIp();
            if (watch)
                m_externalSystemConnectionManager.AddWatchItem(Network.ResolveIpAddress(gatewayIpAddress),
                                                               gatewayClientIp,
                                                               item);
            else
                m_externalSystemConnectionManager.RemoveWatchItem(Network.ResolveIpAddress(gatewayIpAddress),
                                                                  gatewayClientIp,
                                                                  item);
        }

        /// <summary>
        /// Plain HTTP with no security and size limits raised to int.MaxValue (2147483647). In
        /// buffered transfer mode MaxBufferSize must equal MaxReceivedMessageSize, which holds here
        /// since both are 2147483647. Receive timeout is 10 minutes; open, close and send are 1
        /// minute.
        /// </summary>
        private static Binding GetHttpBinding()
        {
            return new BasicHttpBinding(BasicHttpSecurityMode.None)
            {
                CloseTimeout = new TimeSpan(0, 1, 0),
                OpenTimeout = new TimeSpan(0, 1, 0),
                ReceiveTimeout = new TimeSpan(0, 10, 0),
                SendTimeout = new TimeSpan(0, 1, 0),
                AllowCookies = false,
                BypassProxyOnLocal = false,
                HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                MaxBufferSize = int.MaxValue,
                MaxBufferPoolSize = 2147483647,
                MaxReceivedMessageSize = 2147483647,
                MessageEncoding = WSMessageEncoding.Text,
                TextEncoding = System.Text.Encoding.UTF8,
                TransferMode = TransferMode.Buffered,
                UseDefaultWebProxy = true,
                ReaderQuotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = int.MaxValue,
                    MaxStringContentLength = int.MaxValue,
                    MaxBytesPerRead = int.MaxValue,
                    MaxNameTableCharCount = int.MaxValue,
                    MaxArrayLength = int.MaxValue
                }
            };
        }

        /// <summary>
        /// Returns at once when nothing is hosted; otherwise detaches the handlers and closes the
        /// host with a one-second timeout.
        /// </summary>
        private void StopHosting()
        {
            if (ServiceHost == null)
                return;

            try
            {
                ServiceHost.UnknownMessageReceived -= OnServiceHostUnknownMessageReceived;
                ServiceHost.Faulted -= ServiceHostFaulted;

                ServiceHost.Close(TimeSpan.FromSeconds(1));

                // A host still in the Opened state after Close is aborted to force it down.
                if (ServiceHost.State == CommunicationState.Opened)
                {
                    ServiceHost.Abort();
                }

                Log.LogInformation("Security Center Extension", "Stopped Security Center extension v201309.");
            }
            catch (Exception exception)
            {
                Log.LogWarning("Security Center Extension", exception.Message, exception);
            }
            // Cleared even when closing threw, so a later call, for example from Dispose, returns
            // early.
            ServiceHost = null;
        }
    }
}
