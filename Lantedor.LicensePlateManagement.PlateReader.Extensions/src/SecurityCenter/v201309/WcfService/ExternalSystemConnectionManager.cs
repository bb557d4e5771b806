/*
 * Manages the unit's link to a central server and routes plate reads to it.
 * AddExternalSystemConnection keeps at most one entry in m_connections, keyed by the server's IP
 * string, and replaces a disconnected entry but rejects a new one while the current entry is
 * connected. It then announces the unit's cameras, firmware and capabilities and enrols the
 * default watch items. FindConnection looks up entries by exact key and then by DNS-resolved
 * address, dropping disposed entries as it goes. HandleBestPlate sends each read to every
 * connection through a pooled-buffer envelope, or stores it through the store-and-forward manager
 * when the map is empty; Init must run before connecting, since it supplies the serial number,
 * port, instance id and reboot flag.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Common.Proxy;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Xml;
using Point2d = QualaZo.Common.Utilities.Geometry.Point2d;
using Log = Lantedor.LicensePlateManagement.Logger.Log;

#endregion

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309.WcfService
{
    // Lantedor's namespace Lantedor.Network hides a Network class imported at file level: name the class here.
    using Network = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network;

    /// <summary>
    /// The connection dictionary doubles as the lock object for almost every operation, so any code
    /// touching Connections should take the same lock.
    /// </summary>
    public class ExternalSystemConnectionManager : IExternalSystemConnectionManager, IDisposable
    {
        #region Fields & Attributes

        private IPlateReader m_plateReader;
        /// <summary>
        /// Set only by Init; decides whether the announced capabilities include CanReboot.
        /// </summary>
        private bool m_acceptRebootRequests;
        private bool m_disposed;
        /// <summary>
        /// Supplies the image buffers placed in read envelopes; the envelope's release callback
        /// hands them back.
        /// </summary>
        private readonly BytesPool m_bytesPool = new BytesPool();

        /// <summary>
        /// The three factories are chained as proxy, then client, then connection in
        /// AddExternalSystemConnection, so all three must be assigned before it is called.
        /// </summary>
        public PlateReaderSecurityCenterClient.Factory ClientFactory { get; set; }

        /// <summary>
        /// Returns the live dictionary rather than a copy, and that same object is what the methods
        /// lock on.
        /// </summary>
        public Dictionary<string, IExternalSystemConnection> Connections
        {
            get { return m_connections; }
        }

        /// <summary>
        /// Fallback position used for reads when the plate reader reports no GPS fix.
        /// </summary>
        public Point2d Coords
        {
            get { return m_location; }
        }

        public ExternalSystemConnection.Factory ExternalConnectionFactory { get; set; }

        public SecurityCenterProxy.Factory ProxyFactory { get; set; }

        public string SharpFriendlyName { get; set; }

        /// <summary>
        /// Keys are IPAddress.ToString() of the server, and the exact-match branch of
        /// FindConnection compares against them.
        /// </summary>
        private readonly Dictionary<String, IExternalSystemConnection> m_connections = new Dictionary<string, IExternalSystemConnection>();
        /// <summary>
        /// Union of camera names watched by any connection, kept free of duplicates.
        /// </summary>
        private readonly List<string> m_watchedCameras = new List<string>();
        private Point2d m_location;
        private Guid m_plateReaderInstanceId;
        private string m_serialNumber;
        private IStoreForwardManager m_storeForwardManager;
        private int m_wcfServicePort;
        /// <summary>
        /// These three report zero when no store-and-forward manager was supplied.
        /// </summary>
        public ulong ActualDatabaseSize { get { return m_storeForwardManager?.GetDatabaseSize() ?? 0; } }
        public ulong MaxDatabaseSize { get { return m_storeForwardManager?.GetMaxDatabaseSize() ?? 0; } }
        public int NumberOfDatabaseRecords { get { return m_storeForwardManager?.NumberOfStoredPlates() ?? 0; } }

        #endregion

        #region Constructor

        /// <summary>
        /// storeForwardManager may be null; StorePlate then does nothing, so reads arriving with no
        /// connection are not kept.
        /// </summary>
        public ExternalSystemConnectionManager(



            IPlateReaderManager plateReaderManager,
            IStoreForwardManager storeForwardManager
            )
        {
            m_storeForwardManager = storeForwardManager;

            m_plateReader = plateReaderManager.PlateReader;

            // Stays at (0,0) until Init loads the configured position or SetCoords sets one.
            m_location = new Point2d(0, 0);
        }

        #endregion

        #region Destructor

        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // ------------------------------------------------------------------------
        // The bulk of the clean-up code is implemented in Dispose(bool)
        // ------------------------------------------------------------------------

        /// <summary>
        /// Cleans up any resources being used.
        /// </summary>
        /// <param name="disposing">
        /// True means we are being called direcly so cleanly dispose all the child
        /// objects. False means we are being called by the garbage collector destructor.
        /// </param>
        private void Dispose(bool disposing)
        {
            // Ignore redundant calls 
            if (m_disposed)
                return;

            // Each connection is cast to IDisposable, so every value in the map must implement it
            // or disposal throws.
            if (disposing && Connections != null)
            {
                lock (Connections)
                {
                    foreach (var externalConnection in Connections.Values)
                    {
                        ((IDisposable)externalConnection).Dispose();
                    }
                }
            }

            // When done, don't forget to NULL out any pointers
            m_plateReader = null;

            // Dispose has been executed
            m_disposed = true;
        }

        #endregion

        #region IExternalSystemConnectionManager Members

        public IExternalSystemConnection AddExternalSystemConnection(IPAddress externalSystemIpAddress, string channelIpAddress, int externalSystemWcfPort)
        {
            IExternalSystemConnection externalSystemConnection;
            lock (Connections)
            {
                // Matches on the server address first, then on the channel address.
                var existingConnection = FindConnection(externalSystemIpAddress, channelIpAddress);
                // A matching address with a different port falls through to the replace branch.
                if (existingConnection != null && externalSystemWcfPort == existingConnection.WcfPort)
                {
                    Log.LogInformation("Security Center Extension",
                        $"Not adding connection for '{externalSystemIpAddress}:{externalSystemWcfPort}'. Connection already exists ({(existingConnection.IsConnected ? "" : "not ")}connected).");
                }
                else
                {
                    // Workaround for missing timeout notification on Security Center's side:
                    // SC sometimes doesn't detect the WCF loss of connection with the client and doesn't set it to "down".
                    if (Connections.Any())
                    {
                        // Only the first entry is checked, because this method never leaves more
                        // than one entry in the map.
                        var existingDummyConnection = Connections.First();
                        var existingConnectionIp = existingDummyConnection.Value;
                        if (existingConnectionIp.IsConnected)
                        {
                            // There is another connection already connected, do not allow new connections.
                            Log.LogWarning("Security Center Extension",
                                $"Not adding connection for '{externalSystemIpAddress}:{externalSystemWcfPort}'. Sole connection already connected to '{existingConnectionIp.IpAddress}:{existingConnectionIp.WcfPort}'.");
                            // A null return tells the caller it was rejected; nothing is announced
                            // in this case.
                            return null;
                        }

                        Log.LogWarning("Security Center Extension",
                            $"Adding connection for '{externalSystemIpAddress}:{externalSystemWcfPort}' accepted. Clearing existing disconnected connection to '{existingConnectionIp.IpAddress}:{existingConnectionIp.WcfPort}'.");
                        var existingConnection1 = Connections.First();
                        ((IDisposable)existingConnection1.Value).Dispose();
                        // Cleared after disposal so that the map holds only the connection added
                        // below.
                        Connections.Clear();
                    }

                    // The proxy gets the server address, channel address, port and a fixed service
                    // name.
                    var proxy = ProxyFactory(externalSystemIpAddress.ToString(), channelIpAddress, externalSystemWcfPort, "LpmService53");
                    // m_serialNumber comes from Init and is still null if Init was never called.
                    var client = ClientFactory(proxy, m_serialNumber);
                    existingConnection = ExternalConnectionFactory(client);
                    // Add would throw if the key still existed, but the branch above has already
                    // emptied the map.
                    Connections.Add(externalSystemIpAddress.ToString(), existingConnection);
                    Log.LogInformation("Security Center Extension",
                        $"Added new connection for '{existingConnection.IpAddress}:{existingConnection.WcfPort}' ({(existingConnection.IsConnected ? "" : "not ")}connected)");
                }
                externalSystemConnection = existingConnection;
            }

            // Context and ContextLpr cameras are announced as context cameras, Lpr and
            // Undefined ones as LPR cameras; any other purpose appears in neither list.
            var camerasName = new List<string>();
            var lpmCamerasName = new List<string>();
            foreach (var cameraInfo in m_plateReader.CamerasFromName.Values)
            {
                switch (cameraInfo.Purpose)
                {
                    case CameraPurposeType.Context:
                    case CameraPurposeType.ContextLpr:
                        camerasName.Add(cameraInfo.Name);
                        break;

                    case CameraPurposeType.Lpr:
                    case CameraPurposeType.Undefined:
                        lpmCamerasName.Add(cameraInfo.Name);
                        break;
                }
            }

            // Copies each component's firmware compatibility field by field into the service
            // contract type.
            var componentFirmwareVersions = new List<FirmwareComponentCompatibility>();
            foreach (var prFwVersion in m_plateReader.GetComponentFirmwareVersions())
            {
                componentFirmwareVersions.Add(new FirmwareComponentCompatibility
                {
                    ComponentId = prFwVersion.ComponentId,
                    ComponentType = prFwVersion.ComponentType,
                    IsKnownComponent = prFwVersion.IsKnownComponent,
                    IsVersionAcceptable = prFwVersion.IsVersionAcceptable,
                    MinimumVersion = prFwVersion.MinimumVersion,
                    Version = prFwVersion.Version
                });
            }

            // Only reboot support is announced here; OutputNames is sent empty below.
            var capabilities = m_acceptRebootRequests ? LprUnitCapabilities.CanReboot : LprUnitCapabilities.None;
            // IPAddress is the unit's own address for the server's address family, so an IPv4
            // server is given an IPv4 address.
            var lprUnitInfo = new LprUnitInfo
            { 
                IPAddress = Network.GetIpAddress(externalSystemIpAddress.AddressFamily).ToString(),
                MachineName = Environment.MachineName,
                WcfServicePort = m_wcfServicePort,
                SoftwareVersion = m_plateReader.SoftwareVersion,
                LprCameraNames = lpmCamerasName.ToArray(),
                ContextCameraNames = camerasName.ToArray(),
                SerialNumber = m_serialNumber,
                FirmwareVersion = m_plateReader.FirmwareVersion,
                PlateReaderInstanceId = m_plateReaderInstanceId,
                FriendlyName = SharpFriendlyName,
                PlateReaderTimeZone = TimeZoneInfo.Local,
                Capabilities = capabilities,
                SupportsLPMProtocol = true,
                OutputNames = new string [0], // This service-side extension doesn't support output commands.
                ComponentVersionsCompatiblity = componentFirmwareVersions.ToArray()
            };

            Log.LogInformation("Security Center Extension",
                $"Connecting to external system '{externalSystemConnection.IpAddress}:{externalSystemConnection.WcfPort}' with info: {lprUnitInfo.GetDescription()}");
            // The factory must produce an ExternalSystemConnection, or this cast throws
            // InvalidCastException.
            var dummyConnection = (ExternalSystemConnection)externalSystemConnection;
            // Runs outside the lock, on the reference taken while the lock was held.
            dummyConnection.PlateReaderConnect(lprUnitInfo);

            Log.LogInformation("Security Center Extension", "Automatically enrolling Plate watch items upon connection.");
            // These three items are enrolled on every call, reused connection included.
            dummyConnection.AddWatchItem(PlateReaderWatchItems.Mmr);
            dummyConnection.AddWatchItem(PlateReaderWatchItems.PlateEvent);
            dummyConnection.AddWatchItem(PlateReaderWatchItems.Status);

            return externalSystemConnection;
        }

        /// <summary>
        /// Records the camera on the matching connection and in the shared list; the shared list
        /// gains the name even when no connection is found.
        /// </summary>
        public void AddWatchCamera(IPAddress externalSystemIpAddress, string channelIpAddress, string cameraName)
        {
            lock (Connections)
            {
                Log.LogInformation("Security Center Extension",
                    $"External system '{externalSystemIpAddress}' is interested in camera '{cameraName}'.");

                var connection = FindConnection(externalSystemIpAddress, channelIpAddress) as ExternalSystemConnection;
                connection?.AddWatchCamera(cameraName);
            }

            // Taken after the Connections lock is released; RemoveWatchCamera nests the two locks
            // in this same order.
            lock (m_watchedCameras)
            {
                if (!m_watchedCameras.Contains(cameraName))
                {
                    m_watchedCameras.Add(cameraName);
                }
            }
        }

        public void AddWatchItem(IPAddress externalSystemIpAddress, string channelIpAddress, PlateReaderWatchItems item)
        {
        }

        /// <summary>
        /// Empties the watched-camera list and the connection map, each under its own lock taken
        /// one after the other rather than nested.
        /// </summary>
        public void Clear()
        {
            lock (m_watchedCameras)
            {
                m_watchedCameras.Clear();
            }
            lock (Connections)
            {
                foreach (var externalConnection in Connections.Values)
                {
                    ((IDisposable)externalConnection).Dispose();
                }
                Connections.Clear();
            }
        }

        public IExternalSystemConnection FindConnection(string externalSystemUrl)
        {
            // Null or empty input returns null, which also covers a missing channel address in the
            // two-step lookup.
            if (string.IsNullOrEmpty(externalSystemUrl))
            {
                return null;
            }

            lock (Connections)
            {
                foreach (var externalConnectionKey in Connections.Keys)
                {
                    if (string.Equals(externalConnectionKey, externalSystemUrl, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Log.LogDebug("Security Center Extension",
                            $"Found external system '{externalSystemUrl}' connection (exact match)");
                        return GetValidatedConnection(externalConnectionKey);
                    }

                    // Try to find another key value with the same ip address
                    var existingConnectionAddress = Dns.GetHostAddresses(externalConnectionKey);
                    var externalSystemAddresses = Dns.GetHostAddresses(externalSystemUrl).ToList();
                    foreach (var existingipAddress in existingConnectionAddress)
                    {
                        Log.LogDebug("Security Center Extension",
                            $"FindConnection: Searching for external system '{externalSystemUrl}'. Comparing with '{existingipAddress}' (DNS resolved value for connection '{externalConnectionKey}')");
                        if (externalSystemAddresses.Any(externalSystemIPAddress =>
                                externalSystemIPAddress.Equals(existingipAddress)))
                        {
                            Log.LogDebug("Security Center Extension",
                                $"Found external system '{externalSystemUrl}' connection (IP address '{externalConnectionKey}')");
                            return GetValidatedConnection(externalConnectionKey);
                        }
                    }
                }

                Log.LogDebug("Security Center Extension",
                    $"FindConnection: External system '{externalSystemUrl}' not found in connection list (count={Connections.Count})");
                return null;
            }
        }

        /// <summary>
        /// Compresses the images, then either stores the read locally or hands one shared envelope
        /// to every connection.
        /// </summary>
        public void HandleBestPlate(ILicensePlate bestPlate)
        {
            // Both images are compressed to JPEG first, so stored and sent reads carry the same
            // compressed data.
            if (!bestPlate.LprSubImage.IsCompressed)
            {
                bestPlate.LprSubImage.Compress(RawImage.CompressedImageFormatType.Jpg);
            }
            if (!bestPlate.ContextImage.IsCompressed)
            {
                bestPlate.ContextImage.Compress(RawImage.CompressedImageFormatType.Jpg);
            }

            // Read once so that the stored and the sent paths use the same position; null means no
            // fix, and m_location is used instead.
            var currentGpsPosition = m_plateReader.CurrentGpsCoords;

            // let's persist during connection attempts or when none connected. (but we shouldn't be here unless we are connected)
            if (Connections.Count == 0)
            {
                StorePlate(bestPlate , currentGpsPosition);
                return;
            }
            // The envelope is built before the lock is taken, so copying the images does not block
            // other connection operations.
            var readData = BuildLprUnitReadData(bestPlate, currentGpsPosition);
            // The using block keeps a ReferenceCounterUsage over the envelope for the whole
            // hand-off to the connections.
            using (new ReferenceCounterUsage(readData))
            {
                lock (Connections)
                {
                    // Checked again under the lock because the map may have been emptied since the
                    // first check.
                    if (Connections.Count == 0)
                    {
                        StorePlate(bestPlate , currentGpsPosition);
                        return;
                    }
                    // Every connection receives the same envelope, and each must be an
                    // ExternalSystemConnection for the cast.
                    foreach (var externalConnection in Connections.Values)
                    {
                        ((ExternalSystemConnection)externalConnection).NewPlate(readData);
                    }
                }
            }
        }

        /// <summary>
        /// Must run before AddExternalSystemConnection, whose announcement uses every value set
        /// here.
        /// </summary>
        public void Init(int wcfServicePort, string serialNumber, Guid plateReaderInstanceId, bool acceptRebootRequests)
        {
            m_wcfServicePort = wcfServicePort;
            m_serialNumber = serialNumber;
            m_plateReaderInstanceId = plateReaderInstanceId;
            m_acceptRebootRequests = acceptRebootRequests;

            // Read long/lat initial positioning from configuration file
            var longitudeStr = AppConfigManagerCustom.GetSectionValue(@"Longitude");
            var latitudeStr = AppConfigManagerCustom.GetSectionValue(@"Latitude");
            // A missing or empty value gives 0; text that is not a number makes double.Parse
            // throw. Invariant culture means "45.5" parses the same on any locale.
            m_location.X = string.IsNullOrEmpty(longitudeStr)
                ? 0
                : double.Parse(longitudeStr, CultureInfo.InvariantCulture);
            m_location.Y = string.IsNullOrEmpty(latitudeStr)
                ? 0
                : double.Parse(latitudeStr, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The disconnect notice is sent outside the lock; persisting, disposal and removal then
        /// happen together under it.
        /// </summary>
        public void RemoveExternalSystemConnection(IPAddress externalSystemIpAddress, string channelIpAddress)
        {
            var externalConnection = FindConnection(externalSystemIpAddress, channelIpAddress) as ExternalSystemConnection;
            if (externalConnection != null)
            {
                externalConnection.PlateReaderDisconnect();
                lock (Connections)
                {
                    // Queued reads are persisted before disposal so they are not lost with the
                    // connection.
                    externalConnection.PersistQueuedReads();
                    externalConnection.Dispose();
                    // Removes by the connection's IpAddress, so it relies on that value equalling
                    // the key it was added under.
                    Connections.Remove(externalConnection.IpAddress);
                }
            }
        }

        /// <summary>
        /// The camera leaves the shared list only when no connection still watches it: if A and B
        /// both watch "cam1", A removing it keeps it, and B removing it afterwards drops it.
        /// FindConnection takes the Connections lock again here, which is allowed because Monitor
        /// locks are reentrant.
        /// </summary>
        public void RemoveWatchCamera(IPAddress externalSystemIpAddress, string channelIpAddress, string cameraName)
        {
            lock (Connections)
            {
                var connection = FindConnection(externalSystemIpAddress, channelIpAddress) as ExternalSystemConnection;
                connection?.RemoveWatchCamera(cameraName);

                lock (m_watchedCameras)
                {
                    // If no one watches this camera, make so TPL is not aware of the camera.
                    if (Connections.Values.All(c => !((ExternalSystemConnection)c).WatchCameras.Contains(cameraName)))
                    {
                        m_watchedCameras.Remove(cameraName);
                    }
                }
            }
        }

        /// <summary>
        /// No lock is held across the lookup and removal; a missing connection is only logged as a
        /// warning.
        /// </summary>
        public void RemoveWatchItem(IPAddress externalSystemIpAddress, string channelIpAddress, PlateReaderWatchItems item)
        {
            Log.LogInformation("Security Center Extension",
                $"External system '{externalSystemIpAddress}' is no more interested in item '{item}'.");

            var connection = FindConnection(externalSystemIpAddress, channelIpAddress) as ExternalSystemConnection;
            if (connection != null)
            {
                connection.RemoveWatchItem(item);
            }
            else
            {
                Log.LogWarning("Security Center Extension",
                    $"Didn't find connection to IP address {externalSystemIpAddress} to remove watch item {item} from it.");
            }
        }

        /// <summary>
        /// Writes the values back in invariant culture so that Init can parse them on the next
        /// start.
        /// </summary>
        public void SetCoords(double longitude, double latitude)
        {
            m_location.X = longitude;
            m_location.Y = latitude;
            // Update configuration file
            AppConfigManagerCustom.SetSectionValue(@"Longitude", m_location.X.ToString(CultureInfo.InvariantCulture));
            AppConfigManagerCustom.SetSectionValue(@"Latitude", m_location.Y.ToString(CultureInfo.InvariantCulture));
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Builds the service read from the plate and copies its images into pooled buffers. The
        /// envelope's release callback is what returns those buffers to the pool, so the envelope
        /// must be released after use.
        /// </summary>
        private ILprUnitReadDataEnvelope BuildLprUnitReadData(ILicensePlate bestPlate, Gps currentGpsPosition)
        {
            var lprUnitReadData = new LprUnitReadData
            {
                ReadId = bestPlate.Guid != Guid.Empty ? bestPlate.Guid : Guid.NewGuid(),
                TimestampUtc = bestPlate.TimeStamp.ToUniversalTime(),
                PlateNumber = bestPlate.LprRead,
                State = bestPlate.CustomFieldsDictionary[@"State Name"].Value.ToUpper(),
                LprDeviceName = bestPlate.LprCameraName,
                X = currentGpsPosition == null ? m_location.X : currentGpsPosition.Location.X,
                Y = currentGpsPosition == null ? m_location.Y : currentGpsPosition.Location.Y,
                LprUnitSerialNumber = m_serialNumber,
                HasValidWatermark = true,
                AnalyticsInfos = bestPlate.CustomFieldsDictionary.
                    ToDictionary(t => t.Key, t => t.Value).ConvertDictionaryToXml()
            };

            // Stay null when an image has no data; the release callback below redeems both either
            // way.
            byte[] contextImageBytes = null;
            byte[] lprImageBytes = null;
            if (bestPlate.ContextImage.Data != null)
            {
                contextImageBytes = m_bytesPool.GetBytesArrayExclusive(bestPlate.ContextImage.Size);
                lprUnitReadData.ContextImage = contextImageBytes;
                // Copies Size bytes into the pooled buffer, so the envelope does not share the
                // plate's image array.
                Buffer.BlockCopy(bestPlate.ContextImage.Data, 0, lprUnitReadData.ContextImage, 0, bestPlate.ContextImage.Size);
            }

            if (bestPlate.LprSubImage.Data != null)
            {
                lprImageBytes = m_bytesPool.GetBytesArrayExclusive(bestPlate.LprSubImage.Size);
                lprUnitReadData.LprImage = lprImageBytes;
                Buffer.BlockCopy(bestPlate.LprSubImage.Data, 0, lprUnitReadData.LprImage, 0, bestPlate.LprSubImage.Size);
            }

            if (bestPlate.LprImage != null)
            {
                lprUnitReadData.LprDeviceName = bestPlate.LprCameraName;
            }

            // The callback first detaches the buffers from the read data, then returns them to the
            // pool.
            return new LprUnitReadDataEnvelope(lprUnitReadData, () =>
            {
                lprUnitReadData.ContextImage = null;
                lprUnitReadData.LprImage = null;
                m_bytesPool.Redeem(contextImageBytes);
                m_bytesPool.Redeem(lprImageBytes);
            });
        }

        /// <summary>
        /// The server address is tried first and the channel address only when that finds nothing.
        /// </summary>
        private IExternalSystemConnection FindConnection(IPAddress externalSystem, string channelIp)
        {
            return FindConnection(externalSystem.ToString()) ?? FindConnection(channelIp);
        }

        /// <summary>
        /// Drops null or disposed entries from the map so that later lookups stop finding them; it
        /// is called from FindConnection under the Connections lock because it changes the map.
        /// </summary>
        private IExternalSystemConnection GetValidatedConnection(string externalSystemIpAddress)
        {
            if (externalSystemIpAddress == null)
            {
                return null;
            }
            if (!m_connections.ContainsKey(externalSystemIpAddress))
            {
                return null;
            }
            var connection = m_connections[externalSystemIpAddress];
            if (connection == null || connection.Disposed)
            {
                Log.LogDebug("Security Center Extension",
                    $"An existing connection for {externalSystemIpAddress} has been found but it is not available. It will be removed from the manager!");
                m_connections.Remove(externalSystemIpAddress);
                return null;
            }
            return connection;
        }

        /// <summary>
        /// Does nothing without a store-and-forward manager. Otherwise it gives the plate a Guid if
        /// it lacks one and stores it at the GPS position, or at m_location when there is no fix.
        /// </summary>
        private void StorePlate(ILicensePlate bestPlate, Gps currentGpsPosition)
        {
            if (m_storeForwardManager != null)
            {
                if (bestPlate.Guid == Guid.Empty)
                {
                    bestPlate.Guid = Guid.NewGuid();
                }

                var plate = new StorageLicensePlate(bestPlate, currentGpsPosition?.Location, true, true)
                {
                    LongitudeX = currentGpsPosition?.Location.X ?? m_location.X,
                    LatitudeY = currentGpsPosition?.Location.Y ?? m_location.Y
                };
                m_storeForwardManager.StorePlate(plate);
            }
        }
        #endregion
    }
}
