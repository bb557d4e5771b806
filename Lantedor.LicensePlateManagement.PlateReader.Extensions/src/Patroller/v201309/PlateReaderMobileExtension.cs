/*
 * Exposes the unit's plate reader to connected patrol-car and viewer clients over WCF. The class
 * is its own singleton service object, so every call shares one client registry, one compressor
 * and one cached image. Open reads the discovery port, caches the serial number, hooks the
 * manager's best-plate event, starts the plate reader and calibration hosts, arms the keep-alive
 * timer and announces the unit on the network; Dispose undoes this. Clients register through
 * AddClient, which stores their duplex callback and may start SNTP clock synchronization toward
 * them. Each new best plate has its images compressed and is pushed to every stored callback, and
 * any client whose callback throws during a broadcast or keep-alive is removed, which also stops
 * its tire streaming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;

using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Objects.PlateReader.Service.Interface;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Time;
using QualaZo.Common.Utilities.WCF;

using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.Patroller.v201309;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities.Geometry;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.SystemHardware;

using Sharp.Hal.Emulator;

using CameraOrientationType = QualaZo.Common.Utilities.EnumUtility.CameraOrientationType;
using PatrollerExtension201309 = Lantedor.LicensePlateManagement.PlateReader.Configuration.SharpExtensions.PatrollerExtension201309;
using UpdaterCommunication = Lantedor.Updater.Shared.Communication;
using WcfHelpers = Lantedor.Communication.Bindings.BindingFactory;
using ClockSynchronization = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time.ClockSynchronization;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Patroller.v201309
{
    /// <summary>
    /// For patroller communications.
    /// </summary>
    [ServiceBehavior(Namespace = "platereader.example",
                     InstanceContextMode = InstanceContextMode.Single,
                     ConcurrencyMode = ConcurrencyMode.Multiple,
                     IncludeExceptionDetailInFaults = false,
                     UseSynchronizationContext = false)]
    public sealed partial class PlateReaderMobileExtension : IPlateReaderService, IPlateReaderMobileExtension
    {
        #region Constants

        /// <summary>
        /// Used as the log source for every message this class writes, so filtering the log on it
        /// captures all of this extension's activity.
        /// </summary>
        internal const string SourceName = "Patroller Extension";
        /// <summary>
        /// Passed to the discovery component as the advertised extension name when Open starts
        /// listening.
        /// </summary>
        private const string ExtensionName = "Patroller";

        #endregion

        #region Private members

        /// <summary>
        /// Set to false in the constructor and never changed here, so whether endpoints come from
        /// the configuration file or are built in code rests on UseAppSettings alone.
        /// </summary>
        private readonly bool m_useDefaultSettings;
        /// <summary>
        /// Hosts a CalibrationService instance on the same port as the plate reader host. It is
        /// reset to null when StartHosting fails to open it, when ServiceHostFaulted recovers, and
        /// when StopHosting runs.
        /// </summary>
        private ServiceHost m_calibrationHost;
        private IDiscovery m_discovery;
        private bool m_disposed;
        private ServiceHost m_host;
        /// <summary>
        /// Declared volatile so the unlocked null test in AllocateCompressorIfNeeded sees a
        /// compressor that another thread published. Once created, it is shared by every image and
        /// plate compression.
        /// </summary>
        private volatile ImageCompressor m_imageCompressor;
        /// <summary>
        /// Created by Initialize; it fires KeepAlive every thirty minutes until Dispose releases
        /// it.
        /// </summary>
        private Timer m_keepAliveTimer;
        /// <summary>
        /// Reused as the fill target by GetLastImage while the same camera keeps being requested.
        /// It is dropped when the camera name changes, so one camera's buffer is not refilled with
        /// another camera's frame.
        /// </summary>
        private RawImage m_lastImage;
        /// <summary>
        /// Created lazily on the first GetLastPlate call and then refreshed in place by every later
        /// call.
        /// </summary>
        private ILicensePlate m_lastPlate;
        /// <summary>
        /// Created by the first StartTimeSynch with a non-zero port and reused afterwards; its
        /// Initialize call re-points it at each new patroller address and port.
        /// </summary>
        private PatrollerSntpClient m_patrollerSntpClient;
        private IPlateReaderManager m_plateReaderManager;
        /// <summary>
        /// Copied from the plate reader manager in Open. While it is null or empty, GetSerialNumber
        /// falls back to reading the motherboard.
        /// </summary>
        private string m_serialNumber;
        private readonly IStoreForwardManager m_storeForwardManager;
        private UpdaterCommunication.UpdaterServiceClient m_updaterServiceClient;

        /// <summary>
        /// Separate pools for context and LPR frames, picked by camera-name prefix. They supply the
        /// arrays used when an image buffer holds more bytes than its data and must be trimmed
        /// before sending.
        /// </summary>
        private readonly BytesPool m_bytesPoolContext = new BytesPool();
        private readonly BytesPool m_bytesPoolLpr = new BytesPool();

        /// <summary>
        /// Registry of connected clients, matched by ClientName for adding and removing and by
        /// SessionId for tire streaming. Because the service behavior allows concurrent calls on
        /// the single instance, the broadcast and keep-alive loops lock on this list while
        /// iterating it.
        /// </summary>
        private readonly List<PlateReaderClient> m_clients = new List<PlateReaderClient>();
        /// <summary>
        /// One TCP port serves both service hosts and is the port announced through discovery. The
        /// two hosts are told apart only by their PlateReader and CalibrationService paths.
        /// </summary>
        private readonly int m_port = 4545;

        /// <summary>
        /// Guards only the creation of m_imageCompressor, never its use, so compressions on
        /// different threads do not wait on each other.
        /// </summary>
        private readonly object m_imageCompressorCreationLock = new object();
        /// <summary>
        /// Starts empty, so the first GetLastImage call with any non-empty name counts as a camera
        /// change and allocates a fresh RawImage.
        /// </summary>
        private string m_lastCameraName = string.Empty;
        /// <summary>
        /// Serializes use of m_lastCameraName and m_lastImage in GetLastImage.
        /// </summary>
        private readonly object m_lastImageLock = new object();
        /// <summary>
        /// Name of the patroller client toward which time synchronization was last started.
        /// </summary>
        private string m_patrollerSntpClientName;

        #endregion

        #region Public methods

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="plateReaderManager">The plate reader manager associated to this extension.</param>
        /// <param name="storeForwardManager">The store forward manager from the plate reader.</param>
        /// <param name="discovery">Component used to broadcast presence information</param>
        public PlateReaderMobileExtension(IPlateReaderManager plateReaderManager, IStoreForwardManager storeForwardManager, IDiscovery discovery)
        {
            // Nothing is opened or started here; hosting, discovery, the keep-alive timer and
            // event subscriptions all wait for Open, so a constructed but unopened instance
            // answers no network calls.
            m_useDefaultSettings = false;

            // Set plate reader manager
            m_plateReaderManager = plateReaderManager;

            m_storeForwardManager = storeForwardManager;
            m_discovery = discovery;
            m_lastPlate = null;
        }

        #endregion

        #region Destructors

        /// <summary>
        /// Destructor.
        /// </summary>
        ~PlateReaderMobileExtension()
        {
            // Runs only when Dispose was never called. Passing false just marks the object
            // disposed, because the hosts, timer and clients it references may already have been
            // finalized and must not be touched from the finalizer thread.
            Dispose(false);
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Correctly disposes the extension
        /// </summary>
        public void Dispose()
        {
            // Dispose this object
            Dispose(true);

            // Prevent the GC from finalizing this object
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Disposes the extension objects.
        /// </summary>
        /// <param name="disposing">Indicates if we are disposing the object.</param>
        private void Dispose(bool disposing)
        {
            // Do not try to destroy twice
            if (m_disposed)
            {
                // Makes repeated Dispose and Close calls harmless. The flag is set at the very
                // end, so any call that follows a completed first call returns here.
                return;
            }

            // Only an explicit Dispose releases managed resources; the finalizer path skips
            // straight to setting the flag.
            if (disposing)
            {
                EndAllRecordings();

                // Try to properly release Timer
                try
                {
                    if (m_host != null)
                    {
                        // The Faulted handlers are removed before the hosts are stopped. Otherwise
                        // a fault raised during shutdown would reach ServiceHostFaulted, which
                        // opens fresh hosts on an object that is going away.
                        m_host.Faulted -= ServiceHostFaulted;
                    }
                    if (m_calibrationHost != null)
                    {
                        m_calibrationHost.Faulted -= ServiceHostFaulted;
                    }

                    // Passing true aborts the plate reader host rather than closing it, so
                    // shutdown does not wait for in-progress calls or sessions. StopHosting still
                    // closes the calibration host gracefully.
                    StopHosting(true);

                    m_plateReaderManager.AsyncBestPlateChanged -= HandleBestPlateChanged;

                    lock (m_clients)
                    {
                        foreach (var client in m_clients)
                        {
                            lock (client)
                            {
                                StopGrabbingImagesForClient(client, true);
                            }
                        }
                    }

                    if (m_updaterServiceClient != null)
                    {
                        m_updaterServiceClient.Dispose();
                        m_updaterServiceClient = null;
                    }

                    // Disposing the timer prevents further KeepAlive callbacks; a callback already
                    // running on a pool thread may still finish.
                    if (m_keepAliveTimer != null)
                    {
                        m_keepAliveTimer.Dispose();
                        m_keepAliveTimer = null;
                    }

                    // Stopping the SNTP client ends any clock synchronization toward a patroller
                    // before the extension goes away.
                    if (m_patrollerSntpClient != null)
                    {
                        m_patrollerSntpClient.Stop();
                    }

                    if (m_imageCompressor != null)
                    {
                        m_imageCompressor.Dispose();
                    }
                    Log.LogDebug(SourceName, "Dispose", null);

                }
                catch (Exception ex)
                {
                    // Exceptions are logged rather than thrown, so Dispose, and Close which calls
                    // it, never fail toward their caller.
                    Log.LogWarning(SourceName, "Exception in Dispose", ex);
                }
            }

            // Indicate the object has been destroyed
            m_disposed = true;
        }

        #endregion

        #region Private callbacks

        /// <summary>
        /// Event for pushing new plate callbacks to clients.
        /// </summary>
        /// <param name="plate">The plate read.</param>
        private void OnCallbackBestPlateChanged(PlateReaderServiceLicensePlate plate)
        {
            // The unlocked count test is only a quick exit when nobody is registered; the actual
            // iteration happens under the lock below.
            if (plate == null || m_clients == null || m_clients.Count <= 0)
            {
                return;
            }

            // Names of failed clients are collected and removed only after the loop, because
            // removing from m_clients while foreach enumerates it would throw
            // InvalidOperationException.
            List<string> erroneous = null;
            lock (m_clients)
            {
                foreach (var client in m_clients)
                {
                    if (client != null && client.Callback != null)
                    {
                        // The same plate object goes to every client, with SourceUrl overwritten
                        // before each callback so each client sees its own URL. The plate handed
                        // to the local event afterwards therefore carries the last client's URL.
                        try
                        {
                            // Fill source Url
                            plate.SourceUrl = client.SourceUrl;
                            // Callback
                            client.Callback.OnBestPlateChanged(plate);
                        }
                        catch (Exception ex)
                        {
                            // The list is created lazily, so the usual case where every callback
                            // succeeds allocates nothing.
                            if (erroneous == null)
                            {
                                erroneous = new List<string>();
                            }
                            // Removal is by name. A client whose callback threw is therefore
                            // dropped together with its tire streaming, the viewer bookkeeping and
                            // any matching SNTP session, all handled in RemoveClient.
                            erroneous.Add(client.ClientName);
                            Log.LogWarning(SourceName, "WCF callback exception.", ex);
                        }
                    }
                }

                if (erroneous == null)
                {
                    return;
                }

                foreach (var name in erroneous)
                {
                    // RemoveClient runs while this thread still holds the m_clients lock; Monitor
                    // locks are re-entrant, so this does not deadlock.
                    RemoveClient(name);
                }
            }
        }

        /// <summary>
        /// Event for on best plate changed
        /// </summary>
        /// <param name="plate">The best plate.</param>
        private void OnLocalBestPlateServiceChanged(PlateReaderServiceLicensePlate plate)
        {
            // Raises the in-process event after the WCF callbacks and with the same converted
            // plate, for components hosted beside the extension. The null test makes having local
            // subscribers optional.
            if (BestPlateServiceChanged != null)
            {
                BestPlateServiceChanged(this, new LicensePlateReaderServiceChangedEventArgs(plate));
            }
        }

        #endregion

        #region IPlateReaderService implementation

        /// <summary>
        /// Adds a client to the notification list
        /// </summary>
        /// <param name="newClient">New client.</param>
        public void AddClient(PlateReaderClient newClient)
        {
            // All of AddClient sits inside one catch, so a failure is logged and the WCF call
            // still returns normally. In that case the client may not be registered at all, or may
            // be only partly updated.
            try
            {
                lock (m_clients)
                {
                    // Check if same Patroller did not previously connect with same clientId
                    var existingClient = m_clients.Find(c => c.ClientName == newClient.ClientName);

                    // Resolved before the branches because both of them pass it to StartTimeSynch; it
                    // is also the address logged for the connecting patroller.
                    var ip = GetServerIp(newClient);
                    Log.LogInformation(SourceName, string.Format("Patroller {0} (IP: {1}) wishes to connect to this Sharp.", newClient.ClientName, ip));

                    // A reconnecting client with a known ClientName keeps its original record,
                    // including StartTime, Application and camera orientation. Only the session, the
                    // callback channel and the SNTP port are refreshed, and ClientAdded is not raised
                    // again.
                    if (existingClient != null)
                    {
                        //Patroller already connected, update the callback
                        Log.LogInformation(SourceName, string.Format("AddClient: {0} already added. Updating sessionId, callback instance, patroller sntp port and doing time synch.", newClient.ClientName));
                        // The session id must be refreshed because StartGrabbingTireImages and
                        // StopGrabbingTireImages find the caller by SessionId, and the old value
                        // belongs to the previous channel.
                        existingClient.SessionId = OperationContext.Current.SessionId;
                        // The callback has to be captured here, during the incoming call, because
                        // CurrentCallback reads OperationContext.Current, which exists only on a
                        // thread serving a WCF operation. The timer and best-plate threads later use
                        // this stored channel.
                        existingClient.Callback = CurrentCallback;
                        existingClient.PatrollerSntpPort = newClient.PatrollerSntpPort;

                        // Since time synchronization is done asynchronously on client connection, always try to perform, service will handle ignoring unnecessary synchs.
                        if (existingClient.Application == ApplicationType.Mobile)
                        {
                            m_patrollerSntpClientName = existingClient.ClientName;
                            StartTimeSynch(ip, existingClient.PatrollerSntpPort);
                        }
                    }
                    else
                    {
                        // Add new client
                        newClient.Callback = CurrentCallback;
                        // Local time of registration; here it only feeds the log line below.
                        newClient.StartTime = DateTime.Now;
                        // Remember session id
                        newClient.SessionId = OperationContext.Current.SessionId;

                        // From this point the client receives best-plate callbacks and keep-alives,
                        // and a failure in either of them removes it again.
                        m_clients.Add(newClient);

                        if (ClientAdded != null)
                        {
                            ClientAdded(this, new ClientAddedEventArgs(newClient));
                        }

                        // Verify that Sharp is already hosting a viewer to determine
                        // if a viewer must be started by add-ins that depend on it
                        // (i.e. smart alert) for this Sharp solution.
                        if (newClient.Application == ApplicationType.IMMViewer)
                        {
                            // Set whenever a viewer connects; RemoveClient clears it again once the
                            // last client with Application Viewer leaves.
                            m_plateReaderManager.SupportImmViewer = true;
                        }

                        Log.LogInformation(SourceName,
                            string.Format("AddClient: WCF client added. ClientName: {0}; StartTime: {1}", newClient.ClientName, newClient.StartTime));

                        // Synch time of client and server by using local Patroller SNTP port.
                        if (newClient.Application == ApplicationType.Mobile)
                        {
                            // Only patroller mobile clients drive time synchronization. A client
                            // reporting port 0 stops any running synchronization instead of starting
                            // one.
                            m_patrollerSntpClientName = newClient.ClientName;
                            StartTimeSynch(ip, newClient.PatrollerSntpPort);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Faulted exception in AddClient.", ex);
            }
        }

        /// <summary>
        /// Closes the communication with client plates readers.
        /// </summary>
        public void Close()
        {
            // Close is simply Dispose, so the two calls are interchangeable and both release the
            // hosts, the timer and the SNTP client.
            Dispose();
        }

        /// <summary>
        /// Deletes all the saved reads.
        /// </summary>
        /// <returns>The number of reads deleted.</returns>
        public ulong DeletePersistedReads()
        {
            // Returns whatever count the store-and-forward manager reports from its Clean call.
            return m_storeForwardManager.Clean();
        }

        /// <summary>
        /// Used to determine if a client has already connected.
        /// </summary>
        /// <param name="clientName">The clientName to have already connected.</param>
        /// <returns>If the client has already connected return true, false otherwise.</returns>
        public bool ExistsClient(string clientName)
        {
            // Linear search by exact, case-sensitive ClientName. The answer is only a snapshot,
            // since other concurrent calls may add or remove clients right after it.
            var existingClient = m_clients.Find(c => c.ClientName == clientName);
            return existingClient != null;
        }

        /// <summary>
        /// Tells if there's a most recent raw image.
        /// </summary>
        /// <param name="pCameraName">The camera name.</param>
        /// <param name="pTimeStamp">The timestamp.</param>
        /// <returns>True if the last image is more recent.</returns>
        public bool ExistsMoreRecentImage(string pCameraName, DateTime pTimeStamp)
        {
            try
            {
                // Nearly every plate reader accessor below first checks the PlateReader property,
                // which reads the manager's current plate reader. When none exists, the method
                // returns its neutral value (false here) instead of failing.
                if (PlateReader == null)
                {
                    return false;
                }

                return (PlateReader.ExistsMoreRecentImage(pCameraName, pTimeStamp));
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in ExistsMoreRecentImage", ex);
                return false;
            }
        }

        /// <summary>
        /// Gets the camera name of the associated LPR or Context.
        /// </summary>
        /// <param name="lprCameraName">LPR camera name to find the associated.</param>
        /// <param name="lprAssociated">The requested camera to return.</param>
        /// <returns>Associated camera name LPR or Context.</returns>
        public string GetAssociatedCameraName(string lprCameraName, PlateReaderServiceLprAssociatedType lprAssociated)
        {
            try
            {
                // The service enum is mapped to the plate reader's association enum before the
                // call. Null is returned both when no plate reader exists and when the call
                // throws.
                return PlateReader == null ? null : PlateReader.GetAssociatedCameraName(lprCameraName, DataMapper.ConvertPlateReaderServiceLprAssociatedToLprAssociated(lprAssociated));
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetAssociatedCameraName", ex);
                return null;
            }
        }

        /// <summary>
        /// Get camera enabled/disabled (generallyy true).
        /// </summary>
        /// <param name="cameraName">Camera name.</param>
        /// <returns>True if enabled.</returns>
        public bool GetCameraEnabled(string cameraName)
        {
            try
            {
                // Short-circuit evaluation: a missing plate reader reports the camera as disabled.
                return (PlateReader != null && PlateReader.GetCameraEnabled(cameraName));
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetCameraEnabled", ex);
                return false;
            }
        }

        /// <summary>
        /// Gets camera infos from the camera name.
        /// </summary>
        /// <param name="cameraName">The camera name.</param>
        /// <returns>Camera infos from the given camera name.</returns>
        public PlateReaderServiceCameraInfo GetCameraInfo(string cameraName)
        {
            try
            {
                // Converted to the service contract type so the WCF caller never receives the
                // internal CameraInfo.
                return (PlateReader == null ? null: DataMapper.ConvertCameraInfoToPlateReaderServiceCameraInfo(PlateReader.GetCameraInfo(cameraName)));
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetCameraInfo", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets cameras infos, the associations camera name, camera id.
        /// </summary>
        /// <param name="lprOnly">Request LPR Only?</param>
        /// <returns>Dictionary with camera infos information.</returns>
        public Dictionary<string, PlateReaderServiceCameraInfo> GetCameraInfos(bool lprOnly)
        {
            try
            {
                if (PlateReader == null)
                {
                    return null;
                }

                // The lprOnly flag is passed straight through and the plate reader does the
                // filtering. A null result stays null rather than becoming an empty dictionary.
                Dictionary<string, CameraInfo> returnDictionary = PlateReader.GetCameraInfos(lprOnly);

                return returnDictionary == null ? null : ConvertCameraInfoDictionaryToPlateReaderServiceCameraInfoDictionary(returnDictionary);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetCameraInfos", ex);
                return null;
            }
        }
        /// <summary>
        /// Gets all camera names.
        /// </summary>
        /// <returns>Array of camera names.</returns>
        public string[] GetCameraNames()
        {
            try
            {
                // Returns the plate reader's own array rather than a copy.
                return (PlateReader == null ? null : PlateReader.CameraNames); 
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetCameraNames", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets one camera orientation from client name.
        /// </summary>
        /// <param name="clientName">The client name.</param>
        /// <returns>The camera orientation of the client.</returns>
        public CameraOrientationType GetCameraOrientation(string clientName)
        {
            try
            {
                // Walks the registry by ClientName. A null or empty name, no match, or any
                // exception all yield Unknown, and the first matching entry wins.
                if (m_clients != null && !string.IsNullOrEmpty(clientName))
                {
                    foreach (var client in m_clients)
                    {
                        if (client != null && client.ClientName == clientName)
                        {
                            return client.CameraOrientation;
                        }
                    }
                }

                return CameraOrientationType.None;
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetCameraOrientation", ex);
                return CameraOrientationType.None;
            }
        }

        /// <summary>
        /// Gets cameras infos from the camera name.
        /// </summary>
        /// <returns>Camera infos dictionnary by camera name.</returns>
        public Dictionary<string, PlateReaderServiceCameraInfo> GetCamerasFromName()
        {
            try
            {
                if (PlateReader == null)
                {
                    return null;
                }

                // Same conversion as GetCameraInfos, but applied to the dictionary the plate
                // reader keeps by camera name.
                Dictionary<string, CameraInfo> returnDictionary = PlateReader.CamerasFromName;

                return returnDictionary == null ? null : ConvertCameraInfoDictionaryToPlateReaderServiceCameraInfoDictionary(returnDictionary);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetCamerasFromName", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the clients from a client name.
        /// </summary>
        /// <returns>List of plate readers client.</returns>
        public List<PlateReaderClient> GetClients()
        {
            // Returns the live registry itself, not a copy, so any change a caller makes affects
            // which clients receive callbacks and keep-alives.
            return m_clients;
        }
        
        /// <summary>
        /// Gets the component firmware versions of this sharp.
        /// </summary>
        /// <returns>The component firmware versions.</returns>
        public ComponentFirmwareVersion[] GetComponentFirmwareVersions()
        {
            // There is no null check or catch here, so an exception reaches the WCF caller as a
            // fault. That fault carries no details, because IncludeExceptionDetailInFaults is
            // false.
            return PlateReader.GetComponentFirmwareVersions();
        }

        /// <summary>
        /// Gets if connected
        /// </summary>
        /// <returns>True if connected.</returns>
        public bool GetConnected()
        {
            // True as soon as the manager holds a plate reader instance; the hardware itself is
            // not probed.
            return PlateReader != null;
        }

        /// <summary>
        /// Gets the PlateReaderState if available.
        /// </summary>
        /// <returns>The PlateReaderState if available, Unknown otherwise.</returns>
        public ConnectionState GetConnectedState()
        {
            // Always reports Connected, whether or not a plate reader exists; GetConnected is the
            // call that reflects that.
            return ConnectionState.Connected;
        }

        /// <summary>
        /// Gets the context camera names.
        /// </summary>
        /// <returns>List of all the context camera names.</returns>
        public List<string> GetContextCameraNames()
        {
            List<string> cameraNames = new List<string>();
            // Keeps only cameras whose purpose is exactly Context; LprAndContext cameras are
            // listed by GetLprCameraNames instead. CamerasFromName is read without a null check,
            // so any failure here reaches the caller as a fault.
            foreach (CameraInfo info in PlateReader.CamerasFromName.Values)
            {
                CameraPurposeType purpose = info.Purpose;
                if (purpose == CameraPurposeType.Context)
                {
                    cameraNames.Add(info.Name);
                }
            }

            return cameraNames;
        }

        /// <summary>
        /// Gets the exposure.
        /// </summary>
        /// <param name="cameraName">The camera name to get the exposure.</param>
        /// <returns>The exposure index integer.</returns>
        public int GetExposure(string cameraName)
        {
            try
            {
                // -1 is the failure value and cannot be confused with a valid exposure index. It
                // is returned both without a plate reader and on an exception.
                return PlateReader == null ? -1 : PlateReader.GetExposure(cameraName);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Faulted exception in GetExposure", ex);
                return -1;
            }
        }

        /// <summary>
        /// Gets the firmware version from the hardware.
        /// </summary>
        /// <returns>The firmware version.</returns>
        public string GetFirmwareVersion()
        {
            // Read straight from the plate reader with no guard, like
            // GetComponentFirmwareVersions.
            return PlateReader.FirmwareVersion;
        }

        /// <summary>
        /// Gets the gain.
        /// </summary>
        /// <param name="cameraName">The camera name to get the gain.</param>
        /// <returns>The gain value double.</returns>
        public double GetGain(string cameraName)
        {
            try
            {
                // 0 stands for both no plate reader and an error, so callers cannot tell either
                // case from a real gain of 0.
                return PlateReader == null ? 0 : PlateReader.GetGain(cameraName);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetGain", ex);
                return 0;
            }
        }

        /// <summary>
        /// Gets the last raw image of the camera.
        /// </summary>
        /// <param name="cameraName">The camera name to get the image.</param>
        /// <param name="getLpr">Set to true to return the LPR image.</param>
        /// <returns>The last raw image.</returns>
        public PlateReaderServiceRawImage GetLastImage(string cameraName, bool getLpr)
        {
            try
            {
                if (PlateReader == null)
                {
                    return null;
                }

                lock (m_lastImageLock)
                {
                    // Ordinal comparison: switching from "LPR1" to "Context1" discards the cached
                    // RawImage, while repeated calls for "LPR1" keep filling the same instance.
                    if (m_lastCameraName != cameraName)
                    {
                        m_lastCameraName = cameraName;
                        m_lastImage = null;
                    }

                    if (m_lastImage == null)
                    {
                        // PlateReader.GetLastImage fills this object in place, and it is the same
                        // object on every call for a given camera.
                        m_lastImage = new RawImage();
                    }

                    RawImage image = m_lastImage;
                    PlateReader.GetLastImage(cameraName, image, getLpr);

                    // An image with no data is reported to the client as null rather than as an empty
                    // image.
                    if (image.Data == null)
                    {
                        return null;
                    }

                    // Uncompressed frames are compressed in place with the shared compressor, using
                    // the speed-oriented format. The cached RawImage then holds compressed data for
                    // later calls.
                    if (!image.IsCompressed)
                    {
                        // Compress the image
                        ImageCompressor compressor = AllocateCompressorIfNeeded();
                        image.Compress(RawImage.CompressedImageFormatType.OptimizedForSpeed, compressor);
                    }

                    byte[] buffer;
                    if (image == null || image.Data == null)
                    {
                        return null;
                    }
                    // Size counts the meaningful bytes and can be smaller than the array. Only then
                    // are Size bytes copied into an array taken from a pool; otherwise the array is
                    // sent as is, with no copy.
                    if (image.Size < image.Data.Length)
                    {
                        // Currently in some cases (i.e. raw image compression), compressed bytes array returned is optimized,
                        // the bytes array returned holds the buffer that is the exact size of the data. But the bytes array
                        // returned by the compressed raw image is larger than the size of the actual data.
                        //
                        // Description of this issue:
                        // When we taking compressed raw image from the camera(IP Camera / FrameGrabber), we get the byte[] 
                        // for compressed raw image from the camera with some additional uncompressed bytes at the end of the byte[].
                        // So when we do uncompression of the compressed raw image, we get additional garbage bytes along with actual compressed 
                        // raw image. Basically we are over communicating because the bytes array  is bigger w.r.t minimum 
                        // required data because of this we are sending the some ghost data we can avoid this by trimming array 
                        // at the time of sending it to PlateReader plugin.
                        //
                        // A simple example of this:
                        // Bytes [Metadata] = {128x64}; GetSize[Image size] = {768} , when we get data from camera we have 
                        // around 823 bytes in the array. so trim the additional bytes in the array based on the data size.
                        //
                        // DM#26130: Long Display load in viewer.
                        var bytesPool = cameraName.ToUpperInvariant().StartsWith("LPR") ? m_bytesPoolLpr : m_bytesPoolContext;
                        // The pool is picked by an upper-cased name prefix: "lpr2" and "LPR2" both use
                        // the LPR pool, while "Ctx1" uses the context pool.
                        buffer = bytesPool.GetBytesArray(image.Size);
                        Buffer.BlockCopy(image.Data, 0, buffer, 0, image.Size);
                    }
                    else
                    {
                        buffer = image.Data;
                    }

                    // The two-argument mapping sends the trimmed buffer in place of image.Data.
                    return DataMapper.ConvertRawImageToPlateReaderServiceRawImage(image, buffer);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetLastImage", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the last raw image, resized with the specified parameters.
        /// </summary>
        /// <param name="cameraName">The camera name to get the resized image.</param>
        /// <param name="resizeParams">The parameters by which to resize the image.</param>
        /// <param name="getLpr">Set to true to return the LPR image.</param>
        /// <returns>The last raw image, resized with the specified parameters.</returns>
        public PlateReaderServiceRawImage GetLastImageAndResize(string cameraName, ImageResizeParameters resizeParams, bool getLpr)
        {
            try
            {
                if (PlateReader == null)
                {
                    return null;
                }

                // The service image is allocated with the requested maximum width and height,
                // colour format and timestamp before the grab. The converted RawImage therefore
                // gives the plate reader a target with those dimensions.
                var serviceImage = new PlateReaderServiceRawImage();
                serviceImage.UpdateAndAllocateIfNecessary(resizeParams.MaxSize.Width, resizeParams.MaxSize.Height,
                                                 resizeParams.ColourFormat, resizeParams.Timestamp);

                // Get raw image from camera.
                RawImage image = DataMapper.ConvertPlateReaderServiceRawImageToRawImage(serviceImage);
                PlateReader.GetLastImage(cameraName, image, getLpr);

                // Unlike GetLastImage, this overload neither compresses nor trims, so the client
                // receives the frame in the colour format it requested.
                return DataMapper.ConvertRawImageToPlateReaderServiceRawImage(image);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetLastImageAndResize", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the last raw image, resized with the specified parameters.
        /// </summary>
        /// <param name="cameraName">The camera name to get the resized image.</param>
        /// <param name="image">Out: The resized image with the specified parameters.</param>
        /// <param name="resize">In: True if want the resized image. Resizing is not used for IP cameras.</param>
        /// <param name="getLpr">If true it is an LPR camera, a context otherwise.</param>
        public void GetLastImageAndResize(string cameraName, ref PlateReaderServiceRawImage image, bool resize, bool getLpr)
        {
            try
            {
                if (PlateReader == null)
                {
                    return;
                }

                // When the caller's image converts, it is reused as the target so its buffer can
                // be refilled. A null conversion falls back to a new RawImage for the plate reader
                // to fill.
                var rawImage = DataMapper.ConvertPlateReaderServiceRawImageToRawImage(image) ?? new RawImage();

                // Get raw image from camera.
                PlateReader.GetLastImage(cameraName, rawImage, getLpr);
                byte[] buffer;
                // Only uncompressed frames are compressed; the returned image then reports IsCompressed.
                if (!rawImage.IsCompressed)
                {
                    ImageCompressor compressor = AllocateCompressorIfNeeded();
                    rawImage.Compress(RawImage.CompressedImageFormatType.OptimizedForSpeed, compressor);
                }

                // Same trimming as in GetLastImage: with Size 500 in a 600-byte array, 500 bytes
                // are copied into a pooled array and only that array is mapped.
                if (rawImage.Size < rawImage.Data.Length)
                {
                    // Currently in some cases (i.e. raw image compression), compressed bytes array returned is optimized,
                    // the bytes array returned holds the buffer that is the exact size of the data. But the bytes array
                    // returned by the compressed raw image is larger than the size of the actual data.
                    //
                    // Description of this issue:
                    // When we taking compressed raw image from the camera(IP Camera / FrameGrabber), we get the byte[] 
                    // for compressed raw image from the camera with some additional uncompressed bytes at the end of the byte[].
                    // So when we do uncompression of the compressed raw image, we get additional garbage bytes along with actual compressed 
                    // raw image. Basically we are over communicating because the bytes array  is bigger w.r.t minimum 
                    // required data because of this we are sending the some ghost data we can avoid this by trimming array 
                    // at the time of sending it to PlateReader plugin.
                    //
                    // A simple example of this:
                    // Bytes [Metadata] = {128x64}; GetSize[Image size] = {768} , when we get data from camera we have 
                    // around 823 bytes in the array. so trim the additional bytes in the array based on the data size.
                    //
                    // DM#26130: Long Display load in viewer.
                    var bytesPool = cameraName.ToUpperInvariant().StartsWith("LPR") ? m_bytesPoolLpr : m_bytesPoolContext;
                    buffer = bytesPool.GetBytesArray(rawImage.Size);
                    Buffer.BlockCopy(rawImage.Data, 0, buffer, 0, rawImage.Size);
                }
                else
                {
                    buffer = rawImage.Data;
                }

                image = DataMapper.ConvertRawImageToPlateReaderServiceRawImage(rawImage,buffer);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetLastImageAndResize", ex);
                // On failure the ref image is cleared, so the caller sees null rather than the
                // image it passed in.
                image = null;
            }
        }

        /// <summary>
        /// Gets the last plate read in the camera given (LPR).
        /// </summary>
        /// <param name="cameraName">The camera name to get the plate.</param>
        /// <returns>Returns the last plate read.</returns>
        public PlateReaderServiceLicensePlate GetLastPlate(string cameraName)
        {
            try
            {
                if (PlateReader == null)
                {
                    return null;
                }

                // The plate object is built once, from the camera named in the first call; later
                // calls update this same object through UpdateLastPlate. If building fails, the
                // error is logged and the next call tries again, because the field is still null.
                if (m_lastPlate == null)
                {
                    // m_plateReaderManager.PlateReader is the same instance the PlateReader
                    // property returns.
                    m_lastPlate = m_plateReaderManager.PlateReader.GetNewLicensePlateFromCameraNames(cameraName, null);
                    if (m_lastPlate == null)
                    {
                        Log.LogError(SourceName, "Cannot construct LicensePlate.", null);
                    }
                }

                PlateReader.UpdateLastPlate(cameraName, m_lastPlate);

                return DataMapper.ConvertLicensePlateToPlateReaderServiceLicensePlate(m_lastPlate);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "exception in GetLastPlate", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets extension associated to this plate reader/wcf extension.
        /// </summary>
        /// <returns>Extension for the plate reader.</returns>
        public IPlateReaderExtension GetLoadedExtension()
        {
            try
            {
                // The three handlers all return null and differ only in the logged message.
                return m_plateReaderManager.LoadedExtension;
            }
            catch (CommunicationObjectFaultedException cofeEx)
            {
                Log.LogWarning(SourceName, "CommunicationObjectFaulted exception in GetLoadedExtension", cofeEx);
                return null;
            }
            catch (FaultException fEx)
            {
                Log.LogWarning(SourceName, "Faulted exception in GetLoadedExtension", fEx);
                return null;
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Faulted exception in GetLoadedExtension", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the LPR camera names.
        /// </summary>
        /// <returns>List of all the LPR camera names.</returns>
        public List<string> GetLprCameraNames()
        {
            List<string> cameraNames = new List<string>();
            // Cameras with purpose Lpr or LprAndContext are both listed, so a dual-purpose camera
            // appears here and not in GetContextCameraNames.
            foreach (CameraInfo info in PlateReader.CamerasFromName.Values)
            {
                CameraPurposeType purpose = info.Purpose;
                if (purpose == CameraPurposeType.Lpr || purpose == CameraPurposeType.ContextLpr)
                {
                    cameraNames.Add(info.Name);
                }
            }

            return cameraNames;
        }

        /// <summary>
        /// Gets whether or not to pause the LPR.
        /// </summary>
        /// <returns>Returns true if LPR is paused, false if not.</returns>
        public bool GetLprPaused()
        {
            try
            {
                // false also means no plate reader, so a missing reader reads as not paused.
                return (PlateReader != null && PlateReader.IsLprPaused);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetLprPaused", ex);
                return false;
            }
        }
      
        /// <summary>
        /// Get the machine name associated to this plate reader service.
        /// </summary>
        /// <returns>Get the machine name.</returns>
        public string GetMachineName()
        {
            try
            {
                // Reports the Windows machine name of this unit, not of the patrol car calling it.
                return Environment.MachineName;
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Faulted exception in GetPlateReaderName", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the new last raw image if different than given time stamp if camera enabled.
        /// </summary>
        /// <param name="cameraName">The camera name.</param>
        /// <param name="timeStamp">timestamp of the last image seen.</param>
        /// <returns>If null, no new image available or camera is disabled.</returns>
        public PlateReaderServiceRawImage GetNewLastImage(string cameraName, DateTime timeStamp)
        {
            try
            {
                if (PlateReader == null)
                {
                    return null;
                }
                // Passed by ref as null so that the plate reader supplies the image itself.
                // Whatever the mapper produces from the result is returned.
                RawImage lastImage = null;
                PlateReader.GetNewLastImage(cameraName, ref lastImage, timeStamp);
                return DataMapper.ConvertRawImageToPlateReaderServiceRawImage(lastImage);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetNewLastImage", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the new last raw image if different than given time stamp if camera enabled.
        /// </summary>
        /// <param name="cameraName">The camera name.</param>
        /// <param name="image">If null, no new image available or camera is disabled.</param>
        /// <param name="timeStamp">timestamp of the last image seen.</param>
        /// <returns>If null, no new image available or camera is disabled.</returns>
        public bool GetNewLastImage(string cameraName, ref PlateReaderServiceRawImage image, DateTime timeStamp)
        {
            try
            {
                if (PlateReader == null)
                {
                    return false;
                }
                // The caller's image is converted so its buffer can be handed to the plate reader
                // by ref.
                var rawImage = DataMapper.ConvertPlateReaderServiceRawImageToRawImage(image);
                PlateReader.GetNewLastImage(cameraName, ref rawImage, timeStamp);
                image = DataMapper.ConvertRawImageToPlateReaderServiceRawImage(rawImage);
                // true only means no exception occurred; whether a newer frame arrived is shown by
                // the returned image itself.
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetNewLastImage", ex);
                image = null;
                return false;
            }
        }

        /// <summary>
        /// Gets the image for the next tire (will wrap).
        /// </summary>
        /// <param name="pCameraName">The camera name.</param>
        /// <param name="pIndex">The index for the tire image: -1 if failure.</param>
        /// <returns>The image or null if error.</returns>
        public PlateReaderServiceRawImage GetNextWheelImage(string pCameraName, ref int pIndex)
        {
            try
            {
                // pIndex goes in and comes back updated by the plate reader, which wraps past the
                // last tire image. On an exception it is forced to -1 below.
                return PlateReader == null ? null : (DataMapper.ConvertRawImageToPlateReaderServiceRawImage(PlateReader.GetNextWheelImage(pCameraName, ref pIndex)));
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetNextWheelImage", ex);
                pIndex = -1;
                return null;
            }
        }

        /// <summary>
        /// Gets the cameras pixel average image (LPR)
        /// </summary>
        /// <param name="cameraName">The camera name to get the pixel average.</param>
        /// <param name="pixelAverage">The pixel average type to check.</param>
        /// <returns>The pixel average grey level.</returns>
        public double GetPixelAverage(string cameraName, PlateReaderServicePixelAverageType pixelAverage)
        {
            try
            {
                // The service pixel-average type is mapped to the plate reader's own enum; 0
                // covers both no plate reader and failure.
                return PlateReader == null ? 0 : PlateReader.GetPixelAverage(cameraName, DataMapper.ConvertPlateReaderServicePixelAverageToPixelAverage(pixelAverage));
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetPixelAverage", ex);
                return 0;
            }
        }

        /// <summary>
        /// Gets the rate.
        /// </summary>
        /// <param name="cameraName">The camera name to get the rate.</param>
        /// <param name="rate">The rate to get.</param>
        /// <returns>The framerate if the rate request succeeded</returns>
        public double GetRate(string cameraName, PlateReaderServiceRateType rate)
        {
            try
            {
                // Same pattern as GetPixelAverage: the rate type is mapped first, and 0 is the
                // failure value.
                return PlateReader == null ? 0 : PlateReader.GetRate(cameraName, DataMapper.ConvertPlateReaderServiceRateToRate(rate));
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetRate", ex);
                return 0;
            }
        }

        /// <summary>
        /// Gets the serial number of the machine.
        /// </summary>
        /// <returns>The serial number.</returns>
        public string GetSerialNumber()
        {
            // Uses the value cached by Open. Before Open, or if the manager supplied an empty
            // value, the motherboard serial number is read on every call.
            if (!string.IsNullOrEmpty(m_serialNumber))
            {
                return m_serialNumber;
            }

            return SystemHardware.GetMotherboardSerialNumber();
        }

        /// <summary>
        /// Gets the software version of the system.
        /// </summary>
        /// <returns>Software version of the Plate Reader.</returns>
        public string GetSoftwareVersion()
        {
            // Only major and minor are returned: an assembly version a.b.c.d yields "a.b".
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
        }

        /// <summary>
        /// Gets the tire camera names.
        /// </summary>
        /// <returns>List of all the tire camera names.</returns>
        public List<string> GetTireCameraNames()
        {
            List<string> cameraNames = new List<string>();
            // Only cameras whose purpose is exactly Tire are listed. As with the other name lists,
            // the plate reader is not checked for null.
            foreach (CameraInfo info in PlateReader.CamerasFromName.Values)
            {
                CameraPurposeType purpose = info.Purpose;
                if (purpose == CameraPurposeType.Tire)
                {
                    cameraNames.Add(info.Name);
                }
            }

            return cameraNames;
        }

        /// <summary>
        /// Gets whether or not to use auto exposure.
        /// </summary>
        /// <returns>True if auto exposure is activated.</returns>
        public bool GetUseAutoExposure()
        {
            try
            {
                // false also covers the case where there is no plate reader.
                return (PlateReader != null && PlateReader.UseAutoExposure);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in GetUseAutoExposure", ex);
                return false;
            }
        }

        /// <summary>
        /// Initialization.
        /// </summary>
        public void Initialize()
        {
            // To ensure sessions are still opened we send a timer every 30 minutes to all existing client connections and test the connection.
            try
            {
                // Thirty minutes converts to 1,800,000 ms, used as both the first delay and the
                // period, so the first keep-alive goes out half an hour after Initialize.
                m_keepAliveTimer = new Timer(KeepAlive, null, (int)TimeSpan.FromMinutes(30).TotalMilliseconds,
                                                              (int)TimeSpan.FromMinutes(30).TotalMilliseconds);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Faulted exception in Initialize", ex);
            }
        }

        /// <summary>
        /// Allows the connection to the plate reader.
        /// </summary>
        /// <param name="xmlExtensionSettings">The xml extension Settings from .NET configuration.</param>
        /// <param name="acceptReboot">true if must accept reboot command from master.</param>
        public void Open(string xmlExtensionSettings, bool acceptReboot)
        {
            // Default discovery port, kept when no settings XML is given or when it fails to
            // deserialize.
            var discoveryPort = 5000;
            try
            {
                Log.LogInformation(SourceName, "Opening Mobile (Patroller) extension.");
                if (!string.IsNullOrEmpty(xmlExtensionSettings))
                {
                    var patrollerSettings = PatrollerExtensionSettings.Deserialize(xmlExtensionSettings);
                    discoveryPort = patrollerSettings.DiscoveryPort;
                }
            }
            catch (Exception ex)
            {
                // A bad settings string is not fatal; opening continues with the default port.
                Log.LogWarning(SourceName, "Could not retrieve extension configuration.", ex);
            }

            // Get serial number
            m_serialNumber = m_plateReaderManager.SerialNumber;

            // Subscribe to best plate changed handler (for compression of images)
            m_plateReaderManager.AsyncBestPlateChanged += HandleBestPlateChanged;

            // The serial number and the best-plate subscription are in place before hosting
            // starts. Host failures are logged inside StartHosting and do not stop Open, so
            // discovery and the updater client are still set up afterwards.
            Log.LogInformation(SourceName, "Starting Plate Reader and Calibration service hosts.");
            StartHosting();
            // The keep-alive timer starts only after the hosts have been attempted.
            Initialize();

            // Push the presence on the network so that patroller can find us.
            m_discovery.StartListening(m_port, m_serialNumber, Guid.NewGuid(), discoveryPort, ExtensionName, true);

            //Allocate clients for updater service
            m_updaterServiceClient = UpdaterServiceClientBuilder.BuildUpdaterServiceClient(true);
        }

        /// <summary>
        /// Reads the contents of the given file
        /// </summary>
        /// <param name="path">The path of the file to read. This path accepts the name of the configuration as told by Settings.GetFile() patron</param>
        /// <returns>The contents of the file as a string.</returns>
        public string ReadAllText(string path)
        {
            return null;
        }

        /// <summary>
        /// Removes the client from the clients list.
        /// </summary>
        /// <param name="clientName">The name of the client application.</param>
        public void RemoveClient(string clientName)
        {
            // Exceptions are logged and swallowed, so one failed removal inside a broadcast or
            // keep-alive loop does not stop the remaining removals.
            try
            {
                lock (m_clients)
                {
                    // Matching is by exact ClientName, so every removal path, including callback
                    // failures, goes through the name.
                    var existingClient = m_clients.Find(c => c.ClientName == clientName);
                    // Remove client if needed
                    if (existingClient != null)
                    {
                        // The client is taken out of the list first, so no broadcast that starts
                        // afterwards calls it.
                        m_clients.Remove(existingClient);

                        // If client is grabbing images, it will stop it
                        StopGrabbingImagesForClient(existingClient, true);

                        // Send event
                        if (ClientRemoved != null)
                        {
                            // ClientRemoved is raised after the client's tire streamer has been told
                            // to exit.
                            ClientRemoved(this, new ClientRemovedEventArgs(existingClient));
                        }

                        // Since Sharp supports immediate image viewer, verify
                        // that must still support it or verify that add-ins such
                        // as smart alert still need it.
                        if (m_plateReaderManager.SupportImmViewer)
                        {
                            // Counts the remaining clients whose Application is Viewer. If this
                            // removal took the last one, the immediate viewer support that AddClient
                            // switched on is switched off again.
                            if (m_clients.Count(c => c.Application == ApplicationType.IMMViewer) == 0)
                            {
                                m_plateReaderManager.SupportImmViewer = false;
                            }
                        }

                        // Logged after the events and viewer bookkeeping, so the message confirms that
                        // the removal finished.
                        Log.LogInformation(SourceName, string.Format("Removing client: {0}", existingClient.ClientName));

                        // Stop grabbing from that patrollerAddress if existing.
                        if (m_patrollerSntpClient != null && m_patrollerSntpClientName == existingClient.ClientName && m_patrollerSntpClient.PatrollerSntpPort == existingClient.PatrollerSntpPort)
                        {
                            // The SNTP client is stopped only when it was last started for the removed
                            // client and its port matches; any other synchronization
                            // keeps running.
                            m_patrollerSntpClient.Stop();
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in RemoveClient", ex);
            }
        }

        /// <summary>
        /// Saves the contents to the given file
        /// </summary>
        /// <param name="path">The path of the file to write to. This path accepts the name of the configuration as told by Settings.GetFile() patron</param>
        /// <param name="contents">The contents to write in the file</param>
        public void SaveFile(string path, string contents)
        {
        }

        /// <summary>
        /// Sets the camera enabled/disabled.
        /// </summary>
        /// <param name="cameraName">Camera name.</param>
        /// <param name="enabled">True if to enable.</param>
        public void SetCameraEnabled(string cameraName, bool enabled)
        {
            try
            {
                // The setters silently do nothing without a plate reader, and the caller is not
                // told.
                if (PlateReader != null)
                {
                    PlateReader.SetCameraEnabled(cameraName, enabled);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in SetCameraEnabled", ex);
            }
        }

        /// <summary>
        /// Sets the exposure.
        /// </summary>
        /// <param name="cameraName">The camera name to set the exposure.</param>
        /// <param name="exposureIndex">The exposure index to set.</param>
        /// <returns>True if the exposure has been set correctly, false otherwise.</returns>
        public bool SetExposure(string cameraName, int exposureIndex)
        {
            try
            {
                // false covers a missing plate reader, a rejection by the plate reader and an
                // exception alike.
                return PlateReader != null && PlateReader.SetExposure(cameraName, exposureIndex);
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in SetExposure", ex);
                return false;
            }
        }

        /// <summary>
        /// Sets the gain.
        /// </summary>
        /// <param name="cameraName">The camera name to set the gain.</param>
        /// <param name="gain">The gain amount to set.</param>
        public void SetGain(string cameraName, double gain)
        {
            try
            {
                if (PlateReader != null)
                {
                    PlateReader.SetGain(cameraName, gain);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in SetGain", ex);
            }
        }

        /// <summary>
        /// Sets the iris.
        /// </summary>
        /// <param name="cameraName">The camera name to set the iris.</param>
        /// <param name="absolutePosition">The absolute position value.</param>
        public void SetIris(string cameraName, double absolutePosition)
        {
            try
            {
                if (PlateReader != null)
                {
                    PlateReader.SetIris(cameraName, absolutePosition);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in SetIris", ex);
            }
        }

        /// <summary>
        /// Sets whether or not to pause LPR.
        /// </summary>
        /// <param name="enabled">True if LPR is paused, false if not.</param>
        public void SetLprPaused(bool enabled)
        {
            try
            {
                if (PlateReader != null)
                {
                    // Writes the plate reader's pause flag, which GetLprPaused reads back.
                    PlateReader.IsLprPaused = enabled;
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in SetLprPaused", ex);
            }
        }

        /// <summary>
        /// Sets the shutter speed
        /// </summary>
        /// <param name="shutterSpeed">The index of the speed to set</param>
        [Obsolete("This method should not be called anymore.")]
        public void SetShutterSpeed(int shutterSpeed)
        {
        }

        /// <summary>
        /// Sets the shutter speed to Auto mode
        /// </summary>
        [Obsolete("This method should not be called anymore.")]
        public void SetShutterSpeedToAuto()
        {
        }

        /// <summary>
        /// Sets whether or not to use auto exposure.
        /// </summary>
        /// <param name="enabled">True to use auto exposure, false if not.</param>
        public void SetUseAutoExposure(bool enabled)
        {
            try
            {
                if (PlateReader != null)
                {
                    // Same pattern as SetLprPaused; GetUseAutoExposure reads the value back.
                    PlateReader.UseAutoExposure = enabled;
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Faulted exception in SetUseAutoExposure", ex);
            }
        }

        /// <summary>
        /// Starts the date time synchronization.
        /// </summary>
        public void StartDateTimeSynchronization()
        {
            // Not valid on x64 platform
            if (!HardwareAbstractionFactory.Current.CanUpdateClock)
            {
                // On platforms whose hardware layer cannot set the clock, the request is logged
                // and ignored.
                Log.LogWarning(SourceName, "Local clock synchronization skipped on this platform.", null);
                return;
            }

            try
            {
                // DM#31663 : Trying to start time synchronization of handler so that all new connection initiated by handler after
                // starting disconnected mode will have the updated date time
                if (m_patrollerSntpClient != null)
                {
                    // Acts only when a patroller SNTP client already exists, that is after a
                    // patroller client connected with a non-zero SNTP port; otherwise the call
                    // does nothing.
                    m_patrollerSntpClient.SynchronizeClock();
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception in StartDateTimeSynchronization", ex);
            }
        }

        /// <summary>
        /// Start grabbing tire images every pInterval.
        /// </summary>
        /// <param name="cameraName">The tire camera name wanted.</param>
        /// <param name="dummy">Dummy value to emulate mode Image when checking if exists more recent image.</param>
        /// <param name="interval">Frame rate ( value in ms ).</param>
        public void StartGrabbingTireImages(string cameraName, DateTime dummy, int interval)
        {
            try
            {
                // The caller is identified by its WCF session, which AddClient refreshes on every
                // connection, so only a registered client can start streaming. An unknown session
                // is ignored without error.
                var currentClient = m_clients.Find(c => c.SessionId == OperationContext.Current.SessionId);

                if (currentClient != null)
                {
                    // Locking the client object serializes start and stop requests from that
                    // client, while different clients stream independently.
                    lock (currentClient)
                    {
                        // If first time, setup the new streamer
                        if (currentClient.CurrentTireImagesStreamer == null)
                        {
                            // The streamer is created once per client and then kept; later
                            // requests only restart it with a new camera and interval.
                            currentClient.CurrentTireImagesStreamer = new TireImagesStreamer(currentClient);
                        }

                        // Restart the tire streamer
                        Log.LogInformation(SourceName, string.Format("Client '{0}' requested starting/continuing grabbing '{1}' tire images{2}.", currentClient.ClientName, cameraName, (currentClient.CameraOrientation != CameraOrientationType.None ? string.Format(" ({0} side)", currentClient.CameraOrientation) : "")));

                        // Uses the plate reader that is current at call time; interval is the
                        // delay between frames in milliseconds.
                        currentClient.CurrentTireImagesStreamer.Restart(PlateReader, cameraName, interval);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Faulted exception in StartGrabbingTireImages", ex);
            }
        }

        /// <summary>
        /// Stops all the wheel image sending.
        /// </summary>
        public void StopGrabbingTireImages()
        {
            try
            {
                // Same session lookup as StartGrabbingTireImages.
                var currentClient = m_clients.Find(c => c.SessionId == OperationContext.Current.SessionId);

                if (currentClient != null)
                {
                    lock (currentClient)
                    {
                        // Try to stop grabbing
                        StopGrabbingImagesForClient(currentClient, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Faulted exception in StopGrabbingTireImages", ex);
            }
        }

        /// <summary>
        /// To test the delegate parameter.
        /// </summary>
        /// <param name="state">Unused.</param>
        /// <remarks>See also: Bug 5792: Verification check if the client is always connected.</remarks>
        public void TestConnection(object state)
        {
            // Non implemented
        }

        #endregion

        #region Private Void

        /// <summary>
        /// Allocates the ImageCompressor if needed. The method is thread safe,
        /// if multiple threads call it at the same time, only one will allocate
        /// the ImageCompressor and the others will jump in the locker, leave
        /// and continue with the allocated ImageCompressor.
        /// </summary>
        /// <returns>A valid image compressor.</returns>
        private ImageCompressor AllocateCompressorIfNeeded()
        {
            // First check, without the lock: once the compressor exists, callers get it without
            // locking.
            if (m_imageCompressor == null)
            {
                // The expensive allocation is within a locker to make sure
                // it is done only once.
                lock (m_imageCompressorCreationLock)
                {
                    // Second check, inside the lock: a thread that waited while another thread
                    // created the compressor returns that one instead of creating a second.
                    if (m_imageCompressor != null)
                    {
                        return m_imageCompressor;
                    }

                    // Assigned to the volatile field, so other threads see the fully constructed
                    // compressor.
                    m_imageCompressor = new ImageCompressor();
                }
            }

            // Every caller receives the same instance.
            return m_imageCompressor;
        }

        /// <summary>
        /// Converts a Dictionary of CameraInfo to a Dictionary of PlateReaderServiceCameraInfo.
        /// </summary>
        /// <param name="cameraInfos">The dictionary of CameraInfo to convert.</param>
        /// <returns>Dictionary of PlateReaderServiceCameraInfo.</returns>
        private static Dictionary<string, PlateReaderServiceCameraInfo> ConvertCameraInfoDictionaryToPlateReaderServiceCameraInfoDictionary(Dictionary<string, CameraInfo> cameraInfos)
        {
            // A null input gives a null output, matching what the callers return when the plate
            // reader has no data.
            if (cameraInfos == null)
            {
                return null;
            }

            var dictionary = new Dictionary<string, PlateReaderServiceCameraInfo>();

            foreach (string name in cameraInfos.Keys)
            {
                CameraInfo value = cameraInfos[name];
                // Null CameraInfo entries are dropped, so the result may have fewer keys than the
                // input.
                if (value != null)
                {
                    dictionary.Add(name, DataMapper.ConvertCameraInfoToPlateReaderServiceCameraInfo(value));
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Finds an IPv4 address for the calling patroller, which is used for logging and as the
        /// SNTP target. The remote endpoint's address is resolved through DNS and the first IPv4
        /// entry is taken; an IPv4 literal resolves to itself. If the message has no remote
        /// endpoint property, or only non-IPv4 addresses come back, the client's name is used
        /// instead. It reads OperationContext.Current, so it works only inside a WCF operation.
        /// </summary>
        private static string GetServerIp(PlateReaderClient newClient)
        {
            var messageEndpoint = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as System.ServiceModel.Channels.RemoteEndpointMessageProperty;
            var ip = newClient.ClientName;
            // retried like in LPI
            if (messageEndpoint != null)
            {
                var ips = System.Net.Dns.GetHostAddresses(messageEndpoint.Address);
                var first = ips.FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                ip = first != null ? first.ToString() : ip;
            }

            return ip;
        }

        /// <summary>
        /// Stops grabbing images for given client.
        /// </summary>
        /// <param name="client">Client for which images should stop. Client's TireImageStreamer Member will be disposed.</param>
        /// <param name="exit">Set to true to actually exit the thread (extension is closing down)</param>
        /// <remarks>Client lock should be held by calling thread.</remarks>
        private static void StopGrabbingImagesForClient(PlateReaderClient client, bool exit)
        {
            // A client that never streamed has no streamer, so nothing needs to be done.
            if (client.CurrentTireImagesStreamer != null)
            {
                Log.LogInformation(
                    SourceName,
                    string.Format(
                        "Client '{0}' requested to stop grabbing tire images for current camera '{1}'{2}.",
                        client.ClientName, client.CurrentTireImagesStreamer.CameraName, 
                        (client.CameraOrientation != CameraOrientationType.None ? string.Format(" ({0} side)", client.CameraOrientation) : "")));

                // Clearing the flag pauses the stream but keeps the streamer, so
                // StartGrabbingTireImages can restart it later.
                client.CurrentTireImagesStreamer.ContinueGrabbingTireImages = false;

                if (exit)
                {
                    // When exiting, the shared clock-synchronized flag is cleared before the
                    // streamer is told to exit.
                    ClockSynchronization.Instance.IsClockSynchronized = false;
                    client.CurrentTireImagesStreamer.Exit();
                }
            }
        }

        /// <summary>
        /// Decides whether the hosts take their endpoints from the application configuration file.
        /// It returns true when an entry assembly exists, and false when there is none or the query
        /// throws.
        /// </summary>
        private static bool UseAppSettings()
        {
            // Entry assembly is not available when the extension is loaded by Adapter.
            // Verify that entry assembly is not null to detect this specific use case. 
            try
            {
                return (((System.Reflection.Assembly.GetEntryAssembly() != null)));
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Builds, without opening, a host for a new CalibrationService instance at a localhost
        /// net.tcp address on m_port, under the CalibrationService path. When configuration-file
        /// settings apply, only the base address is given and the endpoints come from the
        /// configuration. Otherwise one ICalibrationService endpoint with the helper's NetTcp
        /// binding is added in code. StartHosting opens the host afterwards.
        /// </summary>
        private void CreateCalibrationHost()
        {
            if (UseAppSettings() && !m_useDefaultSettings)
            {
                m_calibrationHost = new ServiceHost(new CalibrationService(),
                    new Uri(string.Format("net.tcp://localhost:{0}/CalibrationService/", m_port)));
            }
            else
            {
                Binding binding = WcfHelpers.GetNetTcpBinding();
                m_calibrationHost = new ServiceHost(new CalibrationService());
                m_calibrationHost.AddServiceEndpoint(typeof(ICalibrationService), binding,
                    new Uri(string.Format("net.tcp://localhost:{0}/CalibrationService/", m_port)));
            }

            // Uses the same metadata namespace as the plate reader host.
            m_calibrationHost.Description.Namespace = "http://platereader.example/Patroller201309/";
        }

        /// <summary>
        /// Builds the plate reader host around this very instance. Handing a service object to
        /// ServiceHost requires InstanceContextMode.Single, which the class declares. The endpoints
        /// follow the same configuration-file rule as CreateCalibrationHost, and only this host
        /// gets the WcfErrorHandler behavior.
        /// </summary>
        private void CreatePlateReaderHost()
        {
            if (UseAppSettings() && !m_useDefaultSettings)
            {
                m_host = new ServiceHost(this, new Uri(string.Format("net.tcp://localhost:{0}/PlateReader/", m_port)));
            }
            else
            {
                Binding binding = WcfHelpers.GetNetTcpBinding();
                m_host = new ServiceHost(this);
                m_host.AddServiceEndpoint(typeof(IPlateReaderService), binding,
                    new Uri(string.Format("net.tcp://localhost:{0}/PlateReader/", m_port)));
            }

            m_host.Description.Namespace = "http://platereader.example/Patroller201309/";
            m_host.Description.Behaviors.Add(new WcfErrorHandler());
        }

        /// <summary>
        /// Called by the plate reader manager when the best plate changed.
        /// </summary>
        /// <param name="bestPlate">The best plate.</param>
        private void HandleBestPlateChanged(ILicensePlate bestPlate)
        {
            // Nothing is compressed or broadcast for a null plate.
            if (bestPlate == null)
            {
                return;
            }

            // Compression changes the plate's own images, so after this handler the manager's
            // plate also holds compressed data.
            ImageCompressor compressor = AllocateCompressorIfNeeded();

            // Images that are already compressed are left alone, so a plate raised twice is
            // compressed only once.
            if (!bestPlate.LprSubImage.IsCompressed)
            {
                // Compress the image
                bestPlate.LprSubImage.Compress(RawImage.CompressedImageFormatType.OptimizedForSpeed, compressor);
            }
            if (!bestPlate.ContextImage.IsCompressed)
            {
                // Compress the image
                bestPlate.ContextImage.Compress(RawImage.CompressedImageFormatType.OptimizedForSpeed, compressor);
            }

            // The plate is converted once, and the same object is sent to every client and then to
            // local subscribers.
            PlateReaderServiceLicensePlate serviceLicensePlate = DataMapper.ConvertLicensePlateToPlateReaderServiceLicensePlate(bestPlate);
            OnCallbackBestPlateChanged(serviceLicensePlate);
            OnLocalBestPlateServiceChanged(serviceLicensePlate);
            SavePlateInfo(bestPlate);
        }

        /// <summary>
        /// Timer callback that runs on a thread-pool thread every thirty minutes. It pings each
        /// stored callback and removes, by name, every client whose ping throws, just as a failed
        /// best-plate broadcast does. The m_clients lock is held for the whole round, so a
        /// broadcast waits until every ping has returned.
        /// </summary>
        private void KeepAlive(object state)
        {
            List<string> erroneous = null;
            lock (m_clients)
            {
                foreach (var client in m_clients)
                {
                    if (client != null && client.Callback != null)
                    {
                        try
                        {
                            client.Callback.KeepAlive();
                        }
                        catch (Exception ex)
                        {
                            if (erroneous == null)
                            {
                                erroneous = new List<string>();
                            }
                            erroneous.Add(client.ClientName);
                            Log.LogWarning(SourceName, "WCF KeepAlive callback exception.", ex);
                        }
                    }
                }

                if (erroneous == null)
                {
                    return;
                }

                foreach (var name in erroneous)
                {
                    RemoveClient(name);
                }
            }
        }

        /// <summary>
        /// Callback message that indicates that one of the service hosts has faulted.
        /// Try to recover from this state by restarting both service hosts.
        /// </summary>
        /// <param name="sender">Object that triggered the event.</param>
        /// <param name="e">Event args.</param>
        private void ServiceHostFaulted(object sender, EventArgs e)
        {
            // A fault in either host tears down and rebuilds both, because StartHosting always
            // creates the pair.
            Log.LogWarning(SourceName, "Plate reader/calibration service host faulted. Trying to recover...", null);
            try
            {
                if (m_host != null)
                {
                    // The handler is removed first, so the aborted host cannot call back into it.
                    m_host.Faulted -= ServiceHostFaulted;
                    m_host.Abort();
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception while trying to recover faulted plate reader service host", ex);
            }
            finally
            {
                // Cleared in finally, so StartHosting starts from null even when Abort throws.
                m_host = null;
            }

            try
            {
                if (m_calibrationHost != null)
                {
                    m_calibrationHost.Faulted -= ServiceHostFaulted;
                    m_calibrationHost.Abort();
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "Exception while trying to recover faulted calibration service host", ex);
            }
            finally
            {
                m_calibrationHost = null;
            }

            // Both hosts are recreated from scratch. If reopening fails, StartHosting logs the
            // failure and this handler returns without trying again.
            StartHosting();
        }

        /// <summary>
        /// Creates and opens the plate reader host, then the calibration host. A failure aborts and
        /// clears the failing host, then is rethrown to the outer handler, so when the plate reader
        /// host fails the calibration host is not attempted. Nothing is thrown to callers, and
        /// success is logged only when both hosts exist.
        /// </summary>
        private void StartHosting()
        {
            try
            {
                // Try to start host for plate reader service
                try
                {
                    CreatePlateReaderHost();

                    if (m_host != null)
                    {
                        m_host.Open();
                        // Hooked only after a successful Open, so a failed Open, which is handled
                        // below, never triggers the recovery handler.
                        m_host.Faulted += ServiceHostFaulted;
                    }
                }
                catch (Exception ex)
                {
                    if (m_host != null)
                    {
                        m_host.Abort();
                        m_host = null;
                    }
                    Log.LogWarning(SourceName, "Plate Reader service host could not be started: " + Environment.NewLine + ex.Message, ex);
                    // Rethrown only to skip the calibration host; the outer catch swallows it.
                    throw;
                }

                // Try to start host for calibration service
                try
                {
                    CreateCalibrationHost();

                    if (m_calibrationHost != null)
                    {
                        m_calibrationHost.Open();
                        m_calibrationHost.Faulted += ServiceHostFaulted;
                    }
                }
                catch (Exception ex)
                {
                    if (m_calibrationHost != null)
                    {
                        m_calibrationHost.Abort();
                        m_calibrationHost = null;
                    }
                    Log.LogWarning(SourceName, "Calibration service could not be started: " + Environment.NewLine + ex.Message, ex);
                    throw;
                }
            }
            catch (Exception)
            {
                // Failures have already been logged above.
            }

            // Only the full success is logged here; partial failures were reported as warnings
            // above.
            if (m_host != null && m_calibrationHost != null)
            {
                Log.LogInformation(SourceName, "Plate Reader and Calibration services started.");
            }
        }

        /// <summary>
        /// Starts the TimeSynch to patroller address and port. 
        /// </summary>
        /// <param name="patrollerAddress">The patroller address the PatrollerSntpClient connects to.</param>
        /// <param name="patrollerSntpPort">The patroller sntp port the PatrollerSntpClient connects to.</param>
        /// <remarks>If the port is 0, indicates no DateTime synchronization defined, the method can also be used to stop an active synch by setting port to 0</remarks>
        private void StartTimeSynch(string patrollerAddress, int patrollerSntpPort)
        {
            // Not valid on x64 platform
            if (!HardwareAbstractionFactory.Current.CanUpdateClock)
            {
                // When the hardware cannot set the clock, the flag is set to true, so the clock
                // counts as synchronized even though no SNTP exchange takes place.
                Log.LogWarning("IOServicesAdapter", "Local clock synchronization skipped on this platform.", null);
                ClockSynchronization.Instance.IsClockSynchronized = true;
                return;
            }

            // Port 0 means the patroller has no SNTP port configured, and it is also how a running
            // synchronization gets stopped.
            if (patrollerSntpPort == 0)
            {
                // Invalid, no valid configuration
                Log.LogInformation(SourceName, "SNTP: Not synchronizing because port is not configured in Patroller.");

                // If there's an active sntp synch, stop since there's nothing defined anymore.
                if (m_patrollerSntpClient != null)
                {
                    m_patrollerSntpClient.Stop();
                }

                return;
            }

            // We're starting sync with new Patroller SNTP address/port combo, update clock synch flag.
            ClockSynchronization.Instance.IsClockSynchronized = false;

            // The client is built once, with the plate reader current at that moment, and reused
            // for later patrollers.
            if (m_patrollerSntpClient == null)
            {
                m_patrollerSntpClient = new PatrollerSntpClient(m_plateReaderManager.PlateReader);
            }

            // Re-targets the existing client at the latest address and port, so only one patroller
            // is synchronized at a time.
            m_patrollerSntpClient.Initialize(patrollerAddress, patrollerSntpPort);
        }

        /// <summary>
        /// Stops both hosts and clears their fields. isAbort applies only to the plate reader host;
        /// the calibration host is always closed gracefully first. If shutting a host down throws,
        /// it falls back to Abort. Dispose calls this with true.
        /// </summary>
        private void StopHosting(bool isAbort)
        {
            if (m_host != null)
            {
                try
                {
                    if (isAbort)
                    {
                        m_host.Abort();
                    }
                    else
                    {
                        m_host.Close();
                    }
                    Log.LogInformation(SourceName, "Plate Reader service host stopped");
                }
                catch (Exception ex)
                {
                    Log.LogWarning(SourceName, "StopHosting: An Exception occured while stopping host :" + ex.Message, ex);
                    m_host.Abort();
                }

                m_host = null;
            }

            if (m_calibrationHost != null)
            {
                try
                {
                    m_calibrationHost.Close();
                    Log.LogInformation(SourceName, "Calibration service stopped");
                }
                catch (Exception ex)
                {
                    Log.LogWarning(SourceName, "StopHosting: An Exception occure while stopping calibrationHost :" + ex.Message, ex);
                    m_calibrationHost.Abort();
                }

                m_calibrationHost = null;
            }

        }

        #endregion

        #region IPlateReaderMobileExtension Members

        /// <summary>
        /// Count of all image buffers in the store forward database.
        /// </summary>
        public ulong ActualDatabaseSize { get; private set; }
        public Point2d Coords { get; private set; }
        /// <summary>
        /// Fixed answers for this extension: it reports an updater client and no gateway
        /// connection.
        /// </summary>
        public bool HasUpdaterServiceClient { get { return true; } }
        public ulong MaxDatabaseSize { get; private set; }
        public int NumberOfDatabaseRecords { get; private set; }
        public bool IsConnectedToGateway { get { return false; } }
        public string GatewayConnection { get { return string.Empty; } }
        /// <summary>
        /// Name and Version come from the shared extension configuration, whereas
        /// GetSoftwareVersion reads the executing assembly's version.
        /// </summary>
        public string Name { get { return PatrollerExtension201309.Name; } }
        /// <summary>
        /// Returns null; each client's own callback is stored in its entry in m_clients instead.
        /// </summary>
        public IPlateReaderCallback PlateReaderCallback { get { return null; } }
        public string Version { get { return PatrollerExtension201309.Version; } }

        /// <summary>
        /// Raised by HandleBestPlateChanged after the WCF callbacks, with the same plate object.
        /// </summary>
        public event EventHandler<LicensePlateReaderServiceChangedEventArgs> BestPlateServiceChanged;
        /// <summary>
        /// ClientAdded is raised only for first-time names. ClientRemoved is raised for every
        /// removal, including those caused by failed broadcasts and keep-alives.
        /// </summary>
        public event EventHandler<ClientAddedEventArgs> ClientAdded;
        public event EventHandler<ClientRemovedEventArgs> ClientRemoved;
        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        #endregion

        /// <summary>
        /// Reads the duplex callback channel of the current WCF call. OperationContext.Current
        /// exists only on a thread serving an operation, so this is read in AddClient and stored,
        /// never from timer or plate threads.
        /// </summary>
        private static IPlateReaderCallback CurrentCallback
        {
            get
            {
                return OperationContext.Current.GetCallbackChannel<IPlateReaderCallback>();
            }
        }

        public Dictionary<string, string> Details
        {
            // Always null; callers get no detail dictionary from this extension.
            get { return null; }
        }

        /// <summary>
        /// Forwards to the manager on every access, so it reflects the manager's current plate
        /// reader and can differ between two reads inside one method.
        /// </summary>
        internal IPlateReader PlateReader
        {
            get { return m_plateReaderManager.PlateReader; }
        }
    }
}
