/*
 * Adapts a fixed plate reader service object to the extension interface that the platform side
 * calls. The constructor stores that service and resolves a discovery listener from a child
 * lifetime scope. Open parses the XML settings and opens the service with a fresh serial and the
 * Ethernet MAC. Only when the settings say not to connect to the server does Open also start
 * discovery listening on the service's port. The status properties forward to the service and fall
 * back to empty values when it is null, and Close disposes the service and the scope once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Autofac;

using QualaZo.Common.Objects.PlateReader.Interface;

using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using static Lantedor.LicensePlateManagement.PlateReader.Configuration.SharpExtensions;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.SecurityCenter.v201309;
using QualaZo.Common.Utilities.Geometry;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;

using ExternalSystemConnection = System.Collections.Generic.KeyValuePair<string, QualaZo.Common.Objects.PlateReader.Interface.IExternalSystemConnection>;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309
{
    // Lantedor's namespace Lantedor.Network hides a Network class imported at file level: name the class here.
    using Network = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network;

    /// <summary>
    /// Plate reader extension to use with SecurityCenter. 
    /// </summary>
    public class PlateReaderSecurityCenterExtension : IPlateReaderExtension, IDisposable
    {
        internal const string SourceName = "Security Center Extension";
        internal const string SourceNameVerbose = SourceName + " (Verbose)";

        private const string ExtensionName = "Security Center";

        private const string DetailConnectionStateAttribute = "Connection state";
        private const string DetailDatabaseRecordsAttribute = "Number of records in database";

        private const string DetailExternalSystemConnectionKey1 = "Connection";
        private const string DetailExternalSystemConnectionKey2 = "Connection state";
        private const string DetailExternalSystemNameAttribute = "Security Center";

        private readonly Dictionary<string, string> m_details = new Dictionary<string, string>();

        /// <summary>
        /// Set when disposal runs, so later Close or Dispose calls do nothing.
        /// </summary>
        private bool m_disposed;

        private IDiscovery m_discovery;

        /// <summary>
        /// Owns m_discovery, so disposing this scope also releases what was resolved from it.
        /// </summary>
        private ILifetimeScope m_discoveryScope;

        /// <summary>
        /// The injected service; every status property and the Open and Close paths go through it.
        /// </summary>
        private IPlateReaderFixedExtension m_plateReaderWcfService;

        /// <summary>
        /// Stays null until Open deserializes non-empty settings into a non-null object.
        /// </summary>
        private SecurityCenterExtensionSettings m_settings;

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public Dictionary<string, string> Details => null;

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public Point2d Coords
        {
            get
            {
                // Returns a default Point2d instead of throwing when no service was injected.
                if (m_plateReaderWcfService == null)
                {
                    return new Point2d();
                }

                return m_plateReaderWcfService.Coords;
            }
        }

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public ulong ActualDatabaseSize
        {
            get
            {
                // Same fallback as Coords: zero when there is no service, which the next two
                // properties repeat.
                if (m_plateReaderWcfService == null)
                {
                    return 0;
                }

                return m_plateReaderWcfService.ActualDatabaseSize;
            }
        }

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public ulong MaxDatabaseSize
        {
            get
            {
                if (m_plateReaderWcfService == null)
                {
                    return 0;
                }

                return m_plateReaderWcfService.MaxDatabaseSize;
            }
        }

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public int NumberOfDatabaseRecords
        {
            get
            {
                if (m_plateReaderWcfService == null)
                {
                    return 0;
                }

                return m_plateReaderWcfService.NumberOfDatabaseRecords;
            }
        }

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public bool HasUpdaterServiceClient => true;

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public bool IsConnectedToGateway => m_plateReaderWcfService?.IsConnectedToGateway == true;

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public string GatewayConnection
        {
            get
            {
                // The Any check matters because FirstOrDefault on an empty set gives a default
                // pair whose Key is null; this way callers get string.Empty.
                if (m_plateReaderWcfService != null && m_plateReaderWcfService.Connections.Any())
                {
                    return m_plateReaderWcfService.Connections.FirstOrDefault().Key;
                }

                return string.Empty;
            }
        }

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public string Name => SecurityCenterExtension201309.Name;

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public string Version => SecurityCenterExtension201309.Version;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PlateReaderSecurityCenterExtension(IPlateReaderFixedExtension plateReaderFixedExtension, ILifetimeScope parentScope)
        {
            m_plateReaderWcfService = plateReaderFixedExtension;

            // A named child scope ties the discovery instance and its dependencies to this
            // extension, so they are released here rather than with parentScope.
            m_discoveryScope = parentScope.BeginLifetimeScope("Discovery");

            m_discovery = m_discoveryScope.Resolve<IDiscovery>();
        }

        #region Private Methods

        /// <summary>
        /// Dispose of unmanaged and managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Tells the garbage collector that no finalization is needed once disposal has run
            // explicitly.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of unmanaged and managed resources.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // With this guard, a second Dispose, for example Close after Dispose, returns without
            // touching the service again.
            if (!m_disposed)
            {
                // When disposing is false, only the flag is set and the objects are left alone.
                if (disposing)
                {
                    Log.LogInformation(SourceName, "Disposing of WCF service.");
                    m_plateReaderWcfService.Dispose();
                    m_discoveryScope?.Dispose();
                }

                m_disposed = true;
            }
        }

        #endregion Private Methods

        #region Public Methods

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public void Close()
        {
            Dispose();
        }

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public ulong DeletePersistedReads()
        {
            // Depends on the injected object also implementing IPlateReaderWcfService; otherwise
            // the cast throws InvalidCastException to the caller.
            return ((IPlateReaderWcfService)m_plateReaderWcfService).DeletePersistedReads();
        }

        /// <inheritdoc cref="IPlateReaderExtension"/>
        public void Open(string xmlExtensionSettings, bool acceptReboot)
        {
            try
            {
                // Null or empty XML leaves the service unopened and no discovery started, and the
                // method returns without error.
                if (string.IsNullOrEmpty(xmlExtensionSettings))
                {
                    return;
                }

                m_settings = SecurityCenterExtensionSettings.Deserialize(xmlExtensionSettings);

                if (m_settings == null)
                {
                    return;
                }

                // A new serial is made on every Open. The same value goes to both the service and
                // the discovery listener, so both report one identity.
                var serial = Guid.NewGuid();

                // The MAC is also shared between the service Open and StartListening below.
                var mac = Network.GetMacAddress(NetworkInterfaceType.Ethernet);

                m_plateReaderWcfService.Open(serial, mac, IPAddress.IPv6Any, acceptReboot, true, m_settings);

                // Start listening for discovery packets if not connected to Lantedor Server.
                if (m_settings.ConnectToServer == false)
                {
                    // Runs after the service Open, so the port it announces is read from the
                    // service only once the service has been opened.
                    m_discovery.StartListening(m_plateReaderWcfService.WcfServicePort, mac, serial, m_settings.DiscoveryPort,
                        ExtensionName, true);
                }
            }
            catch (SocketException s)
            {
                // A discovery port that is already bound is logged as a warning and swallowed. Any
                // other socket error is rethrown to the caller, and the general catch below does
                // not handle it.
                if (s.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    Log.LogWarning(SourceName, "Already listening on discovery port.", s);
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Every other failure, including bad settings XML, is logged and swallowed, so
                // Open returns normally even when the extension was not opened.
                Log.LogError(SourceName, string.Format("Failed to open Security Center extension."), ex);
            }
        }

        #endregion Public Methods
    }
}
