/*
 * Runs a licence plate recognition engine on the camera unit and passes its best reads to
 * listeners on a background thread. Initialize builds the recognition adapter, resolves the plate
 * reader from a child Autofac scope, optionally starts H264 streaming, creates the unit, loads
 * extensions and a WCF configuration service, then starts the ProcessReads thread. Best reads
 * arrive on the plate reader's event, are copied into a fixed ring of slots and queued by index,
 * and ProcessReads dequeues them, fixes up and compresses the context image and raises
 * AsyncBestPlateChanged. A dedicated thread waits on a static event to tear down and rebuild the
 * reader while holding two reader-writer locks. Clock synchronisation drives w32tm from an hourly
 * timer, and GetLastActivities gathers uptime, connections, streams and coordinates into one
 * report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities.Factory;
using QualaZo.Common.Utilities.WCF;
using QualaZo.LPR.Interface;
using Autofac;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Adapters;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.Service;
using Lantedor.LicensePlateManagement.PlateReader.Extensions;
using Lantedor.LicensePlateManagement.PlateReader.DaldeNia;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Lantedor.Sharp.Hal.Factory;
using Lantedor.Updater.Shared.Communication;
using Sharp.DualH264Streamer;
using Sharp.Hal.Emulator;
using Sharp.Interfaces;
using Point2D = Lantedor.Geometry.Point2D;
using StrategyType = QualaZo.LPR.Interface.ReadStrategy.StrategyType;
using WcfHelpers = Lantedor.Communication.Bindings.BindingFactory;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Represents a PlateReaderManager
    /// </summary>
    public sealed class PlateReaderManager : IPlateReaderManager
    {
        #region Private Constants

        /// <summary>
        /// Number of slots in the best-read ring buffer. BestPlateChangedHandler drops a new read
        /// once this many indexes are already waiting in m_newBestPlateIndexes.
        /// </summary>
        private const int AsyncBufferSize = 10;

        /// <summary>
        /// Default port of the Patroller Configuration service
        /// </summary>
        private const int PatrollerConfigurationPort = 2323;

        /// <summary>
        /// Timer period in milliseconds: 60 * 60 * 1000 = 3,600,000 ms, so a forced resync runs
        /// once an hour after the first one.
        /// </summary>
        private const int SyncTimeEveryHour = 60 * 60 * 1000;

        /// <summary>
        /// Delay in milliseconds before the first timer callback, so the first resync runs half a
        /// second after StartTimer rather than an hour later.
        /// </summary>
        private const int SyncTimeFirstDelay = 500;

        #endregion

        #region Private Static Fields

        /// <summary>
        /// Static, so it is shared by every instance. Each signal wakes the restart thread started
        /// in the constructor, and that thread then runs RestartPlateReader once.
        /// </summary>
        private static readonly AutoResetEvent RestartEvent = new AutoResetEvent(false);

        /// <summary>
        /// Full path of the Windows time tool in the system directory, so launching it does not
        /// depend on a PATH search.
        /// </summary>
        private static readonly string m_timeSyncFullPath = Path.Combine(Environment.SystemDirectory, "w32tm.exe");

        #endregion

        #region Private Members

        /// <summary>
        /// File system abstraction used to load and save the user configuration and the plate
        /// reader configuration.
        /// </summary>
        private readonly IFileSystem m_fileSystem;
        /// <summary>
        /// Log sink handed to the recognition container in CreateLprAdapter. It is kept across
        /// restarts, and RestartPlateReader calls ForgetActiveSources on it before a new adapter is
        /// built.
        /// </summary>
        private readonly LprAdapter.LprLog m_lprLog;

        /// <summary>
        /// Guards m_plateReader. The PlateReader property reads under it, and RestartPlateReader
        /// holds the write lock while it swaps in a new instance. The policy is NoRecursion, so
        /// code that holds the write lock must use the field and must not go through the
        /// PlateReader property.
        /// </summary>
        private readonly ReaderWriterLockSlim m_plateReaderLock;

        /// <summary>
        /// Write-locked while m_unit is created in Initialize and during the whole body of a
        /// restart.
        /// </summary>
        private readonly ReaderWriterLockSlim m_unitLock;

        /// <summary>
        /// WCF host opened by SetupConfigurationService. It is null when no extension needs it and
        /// after TearDownConfigurationService aborts the host.
        /// </summary>
        private ServiceHost m_configurationService;

        /// <summary>
        /// Set at the end of Dispose. ProcessReads checks it on every turn of its outer loop.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Snapshot of the active RTSP streams. OnH264StreamingChanged rebuilds it and RtspStreams
        /// reads it, both under m_LockObject.
        /// </summary>
        private readonly List<RtspStreamInfos> m_h264Streams;

        /// <summary>
        /// Stays null when encoding is not H264 or when running on a VM or workstation. A restart
        /// disposes and clears it under m_LockObject, which is why OnH264StreamingChanged checks it
        /// under the same lock.
        /// </summary>
        private IH264Unit m_h264Unit;

        /// <summary>
        /// Set by Initialize. SerialNumber and IsIts read it, so both need Initialize to have run
        /// first.
        /// </summary>
        private HardwareConfiguration m_hardwareConfiguration;

        /// <summary>
        /// Makes Initialize run only once. Later calls return at once without touching any state.
        /// </summary>
        private bool m_isInitialized;

        /// <summary>
        /// True while RestartPlateReader runs. A second call that finds it set returns at once.
        /// </summary>
        private bool m_isRestarting;

        /// <summary>
        /// Next ring slot to write. The modulo in BestPlateChangedHandler keeps it in the range 0
        /// to AsyncBufferSize - 1.
        /// </summary>
        private int m_licensePlateIndex;

        /// <summary>
        /// Recognition adapter built by CreateLprAdapter. Each restart disposes it and builds a new
        /// one.
        /// </summary>
        private ILprAdapter m_lprAdapter;

        /// <summary>
        /// Makes the "camera disabled" notice appear once per run of reads from a disabled camera.
        /// It is cleared as soon as a read from an enabled camera arrives.
        /// </summary>
        private bool m_messageSentOnce;

        /// <summary>
        /// Current plate reader, resolved from m_plateReaderScope. A restart replaces it.
        /// </summary>
        private IPlateReader m_plateReader;

        /// <summary>
        /// Child Autofac scope tagged "PlateReader" that owns m_plateReader. Disposing it ends that
        /// instance, so it is disposed before a new reader is resolved.
        /// </summary>
        private ILifetimeScope m_plateReaderScope;

        /// <summary>
        /// Hourly clock resync timer. It is null whenever synchronisation is stopped.
        /// </summary>
        private Timer m_timer;

        /// <summary>
        /// Created from the plate reader in Initialize. RtspStreams and GetLastActivities use its
        /// video inputs and stream lists, so both need Initialize first.
        /// </summary>
        private IUnit m_unit;

        /// <summary>
        /// Updater client built when the active extension does not provide one, or by
        /// PrepareForUpdate.
        /// </summary>
        private UpdaterServiceClient m_updaterServiceClient;

        /// <summary>
        /// Upload-to-cloud extension, loaded alongside the main one when UploadToCloudEnabled is on
        /// and the main extension is not the LPM protocol.
        /// </summary>
        private IPlateReaderExtension m_uploadToCloudExtension;

        /// <summary>
        /// Current user settings. RestartPlateReader reloads them from disk and
        /// UpdateUserConfiguration replaces them, so the properties below always read the latest
        /// object.
        /// </summary>
        private UserConfiguration m_userConfiguration;

        /// <summary>
        /// Static, so it is shared by all instances. Each constructor sets it to true, and it is
        /// passed to every copy of a best read.
        /// </summary>
        private static bool s_settingSupportImmViewer;

        // Inputs
        private readonly LicensePlate[] m_licensePlatesAsync = new LicensePlate[AsyncBufferSize];

        // Outputs
        private readonly Queue<int> m_newBestPlateIndexes = new Queue<int>();

        /// <summary>
        /// Autofac scope from which each plate reader child scope is begun.
        /// </summary>
        private readonly ILifetimeScope m_parentScope;

        /// <summary>
        /// Signalled by BestPlateChangedHandler to wake ProcessReads. It is auto-reset, so several
        /// signals sent before the thread waits collapse into one; for that reason ProcessReads
        /// drains the whole queue on each wake.
        /// </summary>
        private readonly AutoResetEvent m_plateAvailableEvent = new AutoResetEvent(false);

        /// <summary>
        /// Set by Dispose. It is the first handle in the ProcessReads wait, so signalling it ends
        /// that thread.
        /// </summary>
        private readonly ManualResetEvent m_quitEvent = new ManualResetEvent(false);

        /// <summary>
        /// Guards m_h264Streams and the disposal of m_h264Unit.
        /// </summary>
        private readonly object m_LockObject = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores dependencies, creates the locks and starts the restart thread.
        /// Configuration, reader, unit and adapter stay null until Initialize, so most members must
        /// not be used before it.
        /// </summary>
        public PlateReaderManager(IFileSystem fileSystem, ICertificateManager certificateManager,
            INetworkSettingsManager networkSettingsManager, ILifetimeScope parentScope)
        {
            m_parentScope = parentScope;
            m_lprLog = new LprAdapter.LprLog();
            s_settingSupportImmViewer = true;

            NetworkSettingsManager = networkSettingsManager;
            m_plateReaderLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
            m_unitLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

            m_fileSystem = fileSystem;
            CertificateManager = certificateManager;

            // A background thread, so it does not keep the process alive. It loops for the life of
            // the process and runs one restart per signal of RestartEvent.
            Thread restartThread = new Thread(() =>
                {
                    while (RestartEvent.WaitOne())
                    {

                        RestartPlateReader();

                        // A signal that arrives while a restart is running is cleared here, so
                        // requests made during a restart are dropped instead of queued.
                        RestartEvent.Reset();
                    }
                })
                {
                    Name = "Restart PlateReader Manager",
                    IsBackground = true
                };

            m_h264Streams = new List<RtspStreamInfos>();

            restartThread.Start();
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its body only once. Listeners are detached and extensions closed first, then the
        /// timer and configuration service are stopped, and only then is m_quitEvent set so
        /// ProcessReads exits. After that the reader scope, unit, updater client, adapter, locks
        /// and H264 unit are released. With disposing false it only marks the object disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    AsyncBestPlateChanged = null;
                    PlateReaderRestarted = null;
                    RecoveryBestPlateReceived = null;
                    RecoveryResetButtonTriggered = null;
                    LoadedExtension?.Close();
                    m_uploadToCloudExtension?.Close();

                    StopTimer();

                    TearDownConfigurationService();

                    // Makes WaitAny in ProcessReads return index 0, so that thread closes the
                    // event and leaves its loop.
                    m_quitEvent.Set();

                    m_plateReaderScope?.Dispose();

                    if (m_plateReader != null)
                    {
                        m_plateReader.BestPlateChanged -= BestPlateChangedHandler;
                        m_plateReader.RecoveryPlateReceived -= RecoveryPlateReceivedHandler;
                        m_plateReader.RecoveryResetButtonTriggered -= RecoveryResetButtonTriggeredHandler;
                        m_plateReader.RecoveryTimeRemaining -= RecoveryTimeRemainingHandler;
                    }

                    // Also sets both extension fields to null after closing them.
                    UnLoadExtension();

                    m_unit?.Dispose();

                    if (m_updaterServiceClient != null)
                    {
                        m_updaterServiceClient.Dispose();
                    }

                    if (m_lprAdapter != null)
                    {
                        m_lprAdapter.Dispose();
                        m_lprAdapter = null;
                    }

                    // From here on the PlateReader property throws, because entering a disposed
                    // ReaderWriterLockSlim raises ObjectDisposedException.
                    m_plateReaderLock?.Dispose();
                    m_unitLock?.Dispose();

                    if (m_h264Unit != null)
                    {
                        m_h264Unit.StreamingChanged -= OnH264StreamingChanged;
                        m_h264Unit.Stop();
                        m_h264Unit?.Dispose();
                    }
                }

                m_disposed = true;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Producer side of the ring buffer. It copies the read into slot m_licensePlateIndex,
        /// queues that index, advances the slot and wakes ProcessReads. It returns early when there
        /// are no listeners or the read's camera is disabled. When AsyncBufferSize indexes are
        /// already waiting, the read is dropped, ProcessReads is woken anyway, and the calling
        /// thread sleeps 100 ms to slow the producer.
        /// </summary>
        private void BestPlateChangedHandler(ILicensePlate bestPlate)
        {
            if (AsyncBestPlateChanged == null)
            {
                return;
            }

            // Goes through the PlateReader property, so it takes the read lock on each best read.
            if (!PlateReader.GetCameraEnabled(bestPlate.LprCameraName))
            {
                if (!m_messageSentOnce)
                {
                    Log.LogInformation("Plate Reader (Verbose)", string.Format("Best reads for camera '{0}' won't be sent until the camera is re-enabled.", bestPlate.LprCameraName));
                    m_messageSentOnce = true;
                }

                return;
            }

            m_messageSentOnce = false;

            // For example, with 9 indexes queued the read is accepted as the tenth; with 10 queued
            // it is dropped.
            if (m_newBestPlateIndexes.Count < m_licensePlatesAsync.Length)
            {
                // The first use of a slot allocates a copy. Later uses copy into the existing
                // object under its lock, the same lock ProcessReads holds while handing the plate
                // out, so a listener never sees a half-written plate. The cast requires the
                // concrete LicensePlate type and throws InvalidCastException for any other
                // ILicensePlate.
                if (m_licensePlatesAsync[m_licensePlateIndex] == null)
                {
                    m_licensePlatesAsync[m_licensePlateIndex] = new LicensePlate((LicensePlate)bestPlate, s_settingSupportImmViewer, true, true);
                }
                else
                {
                    lock (m_licensePlatesAsync[m_licensePlateIndex])
                    {
                        m_licensePlatesAsync[m_licensePlateIndex].Copy((LicensePlate)bestPlate, s_settingSupportImmViewer, true, true);
                    }
                }

                lock (m_newBestPlateIndexes)
                {
                    m_newBestPlateIndexes.Enqueue(m_licensePlateIndex);
                }

                // For example, index 9 becomes 10 and 10 % 10 = 0, so writing wraps back to the
                // first slot.
                m_licensePlateIndex++;
                m_licensePlateIndex %= m_licensePlatesAsync.Length;
                m_plateAvailableEvent.Set();
                return;
            }

            Log.LogWarning("Plate Reader (Verbose)", "PlateReaderManager queue is full. Best read is discarded (won't be transmitted).");
            m_plateAvailableEvent.Set();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Logs the fault only; nothing here reopens the host.
        /// </summary>
        private static void OnConfigurationServiceFaulted(object sender, EventArgs e)
        {
            Log.LogWarning("Plate Reader", "Configuration service has faulted. Restarting");
        }

        /// <summary>
        /// The refresh runs on the thread pool so the streaming callback returns at once. Both
        /// arguments are ignored: every change rebuilds m_h264Streams from GetStreamsList under
        /// m_LockObject. The refresh is skipped when a restart has already cleared the unit.
        /// </summary>
        private async void OnH264StreamingChanged(int streamNumber, bool started)
        {
            await Task.Run(() =>
            {
                lock (m_LockObject)
                {
                    if (m_h264Unit == null)
                    {
                        return;
                    }

                    m_h264Streams.Clear();

                    List<RtspStreamInfos> streams = m_h264Unit.GetStreamsList();
                    if (streams != null)
                    {
                        m_h264Streams.AddRange(streams);
                    }
                }
            });
        }

        private void RecoveryPlateReceivedHandler()
        {
            // Relays the plate reader's event with a null sender.
            RecoveryBestPlateReceived?.Invoke(null, new EventArgs());
        }

        private void RecoveryResetButtonTriggeredHandler()
        {
            // Relays the plate reader's event with a null sender.
            RecoveryResetButtonTriggered?.Invoke(null, new EventArgs());
        }

        private void RecoveryTimeRemainingHandler(object sender, TimeSpan remainingTime)
        {
            // Relays the remaining time unchanged.
            RecoveryTimeRemaining?.Invoke(remainingTime);
        }

        #endregion

        #region Public Static Properties

        /// <summary>
        /// This and the other properties that read m_userConfiguration throw NullReferenceException
        /// before Initialize has stored a configuration.
        /// </summary>
        public bool AcceptReboot
        {
            get { return m_userConfiguration.AcceptReboot; }
        }

        public X509Certificate2 ActiveCertificate
        {
            // Looks up the certificate whose thumbprint is stored in the portal security settings
            // of the current configuration.
            get { return CertificateManager.GetCertificate(m_userConfiguration.PortalSecurityConfiguration.ActiveCertificateThumbprint); }
        }

        public ICertificateManager CertificateManager { get; }

        public RtspEncodingType EncodingType
        {
            get { return m_userConfiguration.RtspEncoding; }
        }

        /// <summary>
        /// Gets/Sets the extension factory used to create an extension when LPM sends a request
        /// </summary>
        public IPlateReaderExtensionFactory ExtensionFactory { get; set; }

        /// <summary>
        /// Refreshed by UpdateUserConfigurationDependencies from CurrentExtension. It is
        /// NoExtension when that GUID matches no known extension.
        /// </summary>
        public ExtensionType ExtentionType { get; private set; }

        public IH264Unit H264Unit
        {
            get
            {
                return m_h264Unit;
            }
        }

        /// <summary>
        /// Gets/Sets the H264Unit factory used to create a H264Unit
        /// </summary>
        public Func<IH264Unit> H264UnitFactory { get; set; }

        public bool IsSecured
        {
            get { return m_userConfiguration.PortalSecurityConfiguration.UseHttps; }
        }

        public IPlateReaderExtension LoadedExtension { get; private set; }

        public LpmProtocolStatus LpmProtocolStatus { get; set; }

        public INetworkSettingsManager NetworkSettingsManager { get; }

        /// <summary>
        /// The read lock keeps a caller from seeing the field while a restart swaps it. A later
        /// restart can still dispose the instance the caller got.
        /// </summary>
        public IPlateReader PlateReader
        {
            get
            {
                m_plateReaderLock.EnterReadLock();
                try
                {
                    return m_plateReader;
                }
                finally
                {
                    m_plateReaderLock.ExitReadLock();
                }
            }
        }

        public Func<IPlateReader> PlateReaderFactory { get; set; }

        /// <summary>
        /// Gets the RTSP streams, if any are active
        /// </summary>
        public List<string> RtspStreams
        {
            // Formats each known stream as "destination: port input @ rate FPS encoder". Stream
            // inputs are 1-based, so Input 2 with two video inputs maps to VideoInputs[1], while
            // Input 0 or Input 3 is skipped.
            get
            {
                List<string> infos = new List<string>();

                lock (m_LockObject)
                {
                    foreach (var value in m_h264Streams)
                    {
                        if (value.Input < 1 || value.Input > m_unit.VideoInputs.Count)
                        {
                            continue;
                        }

                        IVideoInput video = m_unit.VideoInputs[value.Input - 1];
                        string info = string.Format(
                                "{0}: {1} {2} @ {3} FPS {4}",
                                value.Destination,
                                value.Port,
                                video.Name,
                                value.Encoder.FrameRate,
                                value.Encoder.Name);

                        infos.Add(info);
                    }
                }

                return infos;
            }
        }

        public string SerialNumber
        {
            get { return m_hardwareConfiguration.SerialNumber; }
        }

        /// <summary>
        /// The setter changes the static value for every instance. Only copies made afterwards by
        /// BestPlateChangedHandler use the new value.
        /// </summary>
        public bool SupportImmViewer
        {
            get { return s_settingSupportImmViewer; }
            set { s_settingSupportImmViewer = value; }
        }

        /// <summary>
        /// Gets/Sets the unit factory used to create a unit
        /// </summary>
        public IUnitFactory UnitFactory { get; set; }

        /// <summary>
        /// Null when no upload-to-cloud extension is loaded.
        /// </summary>
        public Dictionary<string, string> UploadToCloudDetails { get { return m_uploadToCloudExtension?.Details; } }

        public bool UseApiStorage
        {
            get { return m_userConfiguration.UseApiStorage; }
            // Sets the flag on the in-memory configuration and saves that object to disk.
            set
            {
                UserConfiguration.Load(m_fileSystem);
                m_userConfiguration.UseApiStorage = value;
                m_userConfiguration.Save(m_fileSystem);
            }
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised on the ProcessReads thread while the slot lock is held. The plate passed is the
        /// ring slot itself and is overwritten after AsyncBufferSize more reads, so a listener that
        /// keeps it must copy it.
        /// </summary>
        public event PlateEventDelegate AsyncBestPlateChanged;

        public event EventHandler<ThumbprintUpdateEventArgs> CertificateThumbprintChanged;

        /// <summary>
        /// Raised at the end of InitializeExtension.
        /// </summary>
        public event Action LpmProtocolConnect;

        public event Action LpmProtocolDisconnect;

        /// <summary>
        /// Raised after a restart while the LPM protocol is active, and when
        /// UpdateUserConfiguration switches to UseLprMaster.
        /// </summary>
        public event Action LpmProtocolForceSynchronizeTime;

        /// <summary>
        /// Raised when the plate reader has been restarted.
        /// </summary>
        public event EventHandler PlateReaderRestarted;

        /// <summary>
        /// Raised with a null sender when the plate reader reports a recovery plate.
        /// </summary>
        public event EventHandler RecoveryBestPlateReceived;

        /// <summary>
        /// Raised with a null sender when the plate reader reports the recovery reset button.
        /// </summary>
        public event EventHandler RecoveryResetButtonTriggered;

        /// <summary>
        /// Carries the plate reader's remaining recovery time unchanged.
        /// </summary>
        public event Action<TimeSpan> RecoveryTimeRemaining;

        #endregion

        #region Public Methods

        /// <summary>
        /// Checks the polygon validity.
        /// </summary>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="polygon">The polygon.</param>
        /// <returns></returns>
        public VehicleDetectionPolygonValidity CheckPolygonValidity(int width, int height, IEnumerable<Point> polygon)
        {
            // Passes the current adapter to the validator, so the result depends on the adapter
            // built by the last Initialize or restart.
            return VehicleDetectionPolygonValidater.CheckPolygonValidity(width, height, polygon, m_lprAdapter);
        }

        public void DisableExtensions()
        {
            // The empty GUID is stored and saved first, so a later reload or restart loads no
            // extension. The loaded extension is then closed and the configuration service
            // stopped.
            m_userConfiguration.CurrentExtension = Guid.Empty;
            m_userConfiguration.Save(m_fileSystem);
            LoadedExtension?.Close();
            TearDownConfigurationService();
        }

        /// <summary>
        /// Disable the LPM protocol. Will return control to the extensions, if any.
        /// </summary>
        public void DisableLpmProtocol()
        {
            // With the status cleared, GetLastActivities reports the loaded extension instead, and
            // a restart reloads extensions rather than forcing a time sync.
            LpmProtocolStatus = null;
            LpmProtocolDisconnect?.Invoke();
        }

        /// <summary>
        /// Gets the previous connections and the current active connection
        /// And also the last reboot timestamp, calculated from the system's uptime
        /// </summary>
        public LastActivities GetLastActivities()
        {
            // The computer's uptime
            var systemUptime = TimeSpan.Zero;
            // The first NextValue call only primes the counter; the second returns the uptime in
            // seconds.
            using (var upTime = new PerformanceCounter("System", "System Up Time"))
            {
                upTime.NextValue();
                systemUptime = TimeSpan.FromSeconds(upTime.NextValue());
            }

            var currentTimestamp = DateTime.UtcNow;
            GpsCoordinates gpsCoord = null;

            // Get the gateway status and create the list of connection to be sent
            var isUploadToCloudConnected = m_userConfiguration?.UploadToCloudEnabled == true
                ? m_uploadToCloudExtension?.IsConnectedToGateway == true
                : (bool?)null;

            var streams = new List<string>();
            // Uses m_unit, so this method needs Initialize to have run.
            streams.AddRange(m_unit.MjpegVideoStreams);
            streams.AddRange(m_unit.RtspVideoStreams);

            var connections = new List<Tuple<string, bool>>();

            // Override by LPM Protocol if set
            if (LpmProtocolStatus != null)
            {
                // Pairs each server URI with whether it is the connected one, and Distinct removes
                // identical pairs. For example, two entries for the same connected URI give one
                // (uri, true) tuple. When ServerInformations is null, connections becomes null.
                connections = LpmProtocolStatus.ServerInformations?
                    .Select(s => new Tuple<string, bool>(s.Uri, s.Uri.Equals(LpmProtocolStatus.ConnectedUri)))
                    .Distinct().ToList();

                if (LpmProtocolStatus.Coordinates != null)
                {
                    var x = LpmProtocolStatus.Coordinates.Longitude;
                    var y = LpmProtocolStatus.Coordinates.Latitude;

                    if (AreValidCoordinates(x, y))
                    {
                        gpsCoord = new GpsCoordinates
                        {
                            X = x,
                            Y = y
                        };
                    }
                }
            }
            // Use extension if set
            else if (LoadedExtension != null)
            {
                // An extension reports a single gateway connection and its state.
                connections = new List<Tuple<string, bool>>
                {
                    new Tuple<string, bool>(
                        LoadedExtension.GatewayConnection,
                        LoadedExtension.IsConnectedToGateway)
                };

                var x = LoadedExtension.Coords.X;
                var y = LoadedExtension.Coords.Y;

                if (AreValidCoordinates(x, y))
                {
                    gpsCoord = new GpsCoordinates
                    {
                        X = x,
                        Y = y
                    };
                }
            }

            // LastReboot is the current UTC time minus the uptime, so an uptime of 7,200 s places
            // it two hours before ReferenceTime. The connection state and the name come from the
            // LPM status first, then the loaded extension, then false or an empty string.
            var lastActivities = new LastActivities
            {
                ReferenceTime = currentTimestamp,
                LastAppRestart = Process.GetCurrentProcess().StartTime,
                LastReboot = currentTimestamp - systemUptime,
                IsExtensionConnected = LpmProtocolStatus?.IsConnected ?? LoadedExtension?.IsConnectedToGateway ?? false,
                Connections = connections,
                IsUploadToCloudConnected = isUploadToCloudConnected,
                VideoStreams = streams,
                ExtensionName = LpmProtocolStatus?.Name ?? LoadedExtension?.Name ?? string.Empty,
                Coords = gpsCoord,
            };
            return lastActivities;
        }

        /// <summary>
        /// Runs once. The order matters: configuration fields, then time sync, then reader, unit,
        /// extensions and configuration service. UnitFactory, ExtensionFactory and, for H264
        /// encoding, H264UnitFactory must be set before the call. The ProcessReads thread starts
        /// before the reader's events are hooked, so reads are only queued once a consumer exists.
        /// </summary>
        public void Initialize(HardwareConfiguration hardwareConfiguration, UserConfiguration userConfiguration)
        {
            if (m_isInitialized)
            {
                return;
            }
            Log.LogInformation("Plate Reader", "STEP 6. INITIALIZING PLATE READER MANAGER");

            m_isInitialized = true;
            m_hardwareConfiguration = hardwareConfiguration;
            m_userConfiguration = userConfiguration;

            UpdateUserConfigurationDependencies();
            // Needs m_userConfiguration, which is set just above.
            SetupTimeServer(userConfiguration.TimeSyncSettings);

            // Initialize PlateReader including H264 Server
            InitializePlateReader();

            // Create Unit
            m_unitLock.EnterWriteLock();
            // The unit is created from the plate reader just initialized, so this must follow
            // InitializePlateReader.
            m_unit = UnitFactory.CreateUnitFromPlateReader();
            m_unitLock.ExitWriteLock();

            // Load extensions
            if (LpmProtocolStatus == null)
            {
                InitializeExtension();
            }

            // Start server for configuration
            InitializeConfigurationService();

            // Goes through the PlateReader property, so it takes the read lock.
            PlateReader.SynchronizeTimeWithGps = false;

            // Start processing thread
            var processReads = new Thread(ProcessReads)
            {
                Name = "ProcessReads",
                IsBackground = true,
            };

            Log.LogInformation("Plate Reader", "Starting thread for processing Reads");
            processReads.Start();
            m_plateReader.BestPlateChanged += BestPlateChangedHandler;
            m_plateReader.RecoveryPlateReceived += RecoveryPlateReceivedHandler;
            m_plateReader.RecoveryResetButtonTriggered += RecoveryResetButtonTriggeredHandler;
            m_plateReader.RecoveryTimeRemaining += RecoveryTimeRemainingHandler;
        }

        public bool IsIts()
        {
            return m_hardwareConfiguration.IsIts();
        }

        /// <summary>
        /// Only the "Lebanon" context gets engine sizes; every other context passes null.
        /// Multi-lane support is asked of the current adapter, which must exist.
        /// </summary>
        public ContextDependentOptions GetContextDependentOptions(string context)
        {
            int[] engineSizes = null;
            if (context == "Lebanon")
            {
                engineSizes = new[] { 13, 150 };
            }
            return new ContextDependentOptions(context, engineSizes, m_lprAdapter.IsMultiLaneSupportedForConfig(context));
        }

        /// <summary>
        /// Returns true at once when the same name and version are already loaded. Otherwise it
        /// closes the current extension and creates and opens the new one. Open receives the
        /// configuration stored under CurrentExtension, not under the new extension's own GUID. The
        /// method returns true even when Open throws; the failed instance stays as LoadedExtension.
        /// For example, requesting version 2 of a name while version 1 is loaded closes version 1
        /// first.
        /// </summary>
        public bool LoadExtension(string name, string version)
        {
            Log.LogInformation("Plate Reader", string.Format("Loading extension requested: \"{0} - {1}\"", name, version));

            if (LoadedExtension != null)
            {
                // Both names and versions must match exactly for the load to be skipped.
                if (LoadedExtension.Name.Equals(name) && LoadedExtension.Version.Equals(version))
                {
                    Log.LogInformation("Plate Reader", string.Format("Extension \"{0} - {1}\" state: {2} already loaded. No need to load it.", name, version, LoadedExtension.IsConnectedToGateway));
                    return true;
                }

                Log.LogInformation("Plate Reader", string.Format("Closing current extension \"{0} - {1}\" before loading the new one.", LoadedExtension.Name, LoadedExtension.Version));
                LoadedExtension.Close();
            }

            LoadedExtension = ExtensionFactory.CreateExtension(name, version, "Plate Reader");

            try
            {
                var currentExtension = m_userConfiguration.CurrentExtension;
                // Retreive configuration string, default null
                m_userConfiguration.Extension.TryGetValue(currentExtension, out var configuration);

                LoadedExtension.Open(configuration, m_userConfiguration.AcceptReboot);
                Log.LogInformation("Plate Reader", string.Format("Extension \"{0} - {1}\" initialized.", LoadedExtension.Name, LoadedExtension.Version));

                // The name and version are persisted only after Open succeeded.
                PersistConfiguration();
            }
            catch (Exception ex)
            {
                Log.LogError("Plate Reader", string.Format("Could not initialize extension \"{0} - {1}\".", LoadedExtension.Name, LoadedExtension.Version), ex);
            }

            return true;
        }

        /// <summary>
        /// Unloads both extensions, then builds a fresh updater client.
        /// </summary>
        public void PrepareForUpdate()
        {
            UnLoadExtension();
            m_updaterServiceClient = UpdaterServiceClientBuilder.BuildUpdaterServiceClient();
        }

        /// <summary>
        /// Requests from PlateReader are always accepted. Requests from Configuration and Extension
        /// are accepted only when AcceptReboot is set, and every other type is ignored. When the
        /// platform cannot reboot but can restart, it relaunches the process with "-restart" and
        /// returns whether Process.Start gave a process, while this instance keeps running.
        /// Otherwise it refreshes the HTTPS binding and asks Windows to reboot.
        /// </summary>
        public bool Reboot(ClientApplicationType clientApplicationType)
        {
            var shouldProcessReboot = false;
            switch (clientApplicationType)
            {
                case ClientApplicationType.PlateReader:
                    shouldProcessReboot = true;
                    break;

                case ClientApplicationType.Configuration:
                case ClientApplicationType.Extension:
                    shouldProcessReboot = m_userConfiguration.AcceptReboot;
                    break;
            }

            if (shouldProcessReboot)
            {
                if (!HardwareAbstractionFactory.Current.CanReboot)
                {
                    if (HardwareAbstractionFactory.Current.CanRestartPlateReader)
                    {
                        Log.LogInformation("Plate Reader", "Cannot reboot unit when running under this platform. Will restart PlateReader instead.");

                        // We are reloading with no argument. BaseApplicationClass will load
                        // User config when app starts.
                        var args = Environment.GetCommandLineArgs();
                        // args[0] is the executable path. Removing ".vshost" turns a
                        // hosting-process name such as "App.vshost.exe" into "App.exe".
                        var process = Process.Start(args[0].Replace(".vshost", ""), "-restart");
                        return process != null;
                    }

                    Log.LogWarning("Plate Reader", "Cannot reboot when running under this platform. Will restart PlateReader instead.");
                    return false;
                }

                // The binding is refreshed before the reboot so the secure port matches the portal
                // setting after startup: the certificate is bound when secured, and the binding is
                // removed otherwise.
                try
                {
                    var portalConfiguration = new WebAppConfig(m_fileSystem, CertificateManager);

                    if (portalConfiguration.IsSecured)
                    {
                        CertificateManager.BindCertificateToPort(portalConfiguration.CertificateThumbprint, WebAppConfig.SecureBasePort);
                    }
                    else
                    {
                        HttpApi.UnbindCertificate(WebAppConfig.SecureBasePort);
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("Plate Reader", "Problem setting HTTP/HTTPS port binding.", e);
                    throw;
                }
                finally
                {
                    Log.LogInformation("Plate Reader", "Executing reboot request from " + clientApplicationType);
                    WindowsController.ExitWindows(RestartOptions.Reboot, true);
                }

                return true;
            }

            Log.LogInformation("Plate Reader", "Reboot request from " + clientApplicationType + " is ignored.");
            return false;
        }

        /// <summary>
        /// Rebuilds the whole recognition stack under both write locks. It detaches the old reader,
        /// stops H264, disposes the adapter, reloads the configuration from disk, reinitialises
        /// GPIO on some hardware types, builds a new reader and hooks it up again. After the locks
        /// are released it reloads extensions or forces a time sync, and it raises
        /// PlateReaderRestarted even when the rebuild failed.
        /// </summary>
        public void RestartPlateReader()
        {
            // Only allow one concurrent restart of the plate reader
            if (m_isRestarting)
            {
                return;
            }

            Log.LogInformation("Plate Reader", "---------- Restarting PlateReader ----------");
            m_isRestarting = true;

            // The plate reader lock is always taken before the unit lock.
            m_plateReaderLock.EnterWriteLock();
            m_unitLock.EnterWriteLock();

            Exception exception = null;
            try
            {
                // Ends the old reader's scope before the handlers are removed from that instance,
                // so the new reader is the only one that feeds the ring buffer.
                m_plateReaderScope?.Dispose();

                if (m_plateReader != null)
                {
                    m_plateReader.BestPlateChanged -= BestPlateChangedHandler;
                    m_plateReader.RecoveryPlateReceived -= RecoveryPlateReceivedHandler;
                    m_plateReader.RecoveryResetButtonTriggered -= RecoveryResetButtonTriggeredHandler;
                    m_plateReader.RecoveryTimeRemaining -= RecoveryTimeRemainingHandler;
                }

                if (m_h264Unit != null)
                {
                    m_h264Unit.Stop();
                    m_h264Unit.StreamingChanged -= OnH264StreamingChanged;

                    // Disposed and cleared under m_LockObject, so OnH264StreamingChanged sees
                    // either the live unit or null.
                    lock (m_LockObject)
                    {
                        m_h264Unit.Dispose();
                        m_h264Unit = null;
                    }
                }

                m_lprAdapter?.Dispose();
                m_lprLog.ForgetActiveSources();

                // The configuration is reloaded from disk, so changes held only in memory are
                // discarded by a restart; UpdateUserConfiguration, for one, never saves.
                m_userConfiguration = UserConfiguration.Load(m_fileSystem);
                PlateReaderService.LoadUserConfiguration();

                // Only the results database type or the default SharpType value get a HAL
                // reconnect, the focus LED turned off and GPIO reinitialised.
                bool isResultsDatabaseType = m_hardwareConfiguration.IsType(new[] { SharpType.SharpResultsDatabase, default(SharpType) });
                if (isResultsDatabaseType)
                {
                    var hal = HalClientFactory.CreateAndConnect();
                    hal.SetStatusLedFocusMode(false);
                    PlateReaderService.InitializeGpio(hal);
                }

                InitializePlateReader();
                // The handlers are attached to the new instance so best reads reach the ring
                // buffer again.
                if (m_plateReader != null)
                {
                    // Hook the plate handler to the newly created plate reader instance
                    m_plateReader.BestPlateChanged += BestPlateChangedHandler;
                    m_plateReader.RecoveryPlateReceived += RecoveryPlateReceivedHandler;
                    m_plateReader.RecoveryResetButtonTriggered += RecoveryResetButtonTriggeredHandler;
                    m_plateReader.RecoveryTimeRemaining += RecoveryTimeRemainingHandler;
                }
            }
            catch (Exception e)
            {
                exception = e;
                Log.LogError("Plate Reader", "Could not restart PlateReader.", e);
            }
            finally
            {
                m_plateReaderLock.ExitWriteLock();
                m_unitLock.ExitWriteLock();
            }

            // Runs outside the locks, so extension loading never blocks PlateReader readers.
            if (LpmProtocolStatus == null)
            {
                ReloadExtension();
            }
            else
            {
                LpmProtocolForceSynchronizeTime?.Invoke();
            }

            if (exception == null)
            {
                Log.LogInformation("Plate Reader", "---------- PlateReader restarted ----------");
            }

            PlateReaderRestarted?.Invoke(null, new EventArgs());
            m_isRestarting = false;
        }

        /// <summary>
        /// Acts only when the reader implements ILocalPlateReader. Points are converted to Point2D,
        /// and null coordinates are passed through as null. Each use of PlateReader takes the read
        /// lock separately.
        /// </summary>
        public void SetRegionOfInterestSettings(string lprCameraName, IEnumerable<Point> coordinates, int imageWidth, int imageHeight)
        {
            var plateReader = PlateReader as ILocalPlateReader;
            if (plateReader != null)
            {
                Point2D[] coords = null;

                if (coordinates != null)
                {
                    coords = coordinates.Select(c => new Point2D(c.X, c.Y)).ToArray();
                }

                PlateReader.SetRegionOfInterest(lprCameraName, coords, imageWidth, imageHeight);
            }
        }

        /// <summary>
        /// Returns the counter's RawValue at the time of the call; no sampling over time is done
        /// here.
        /// </summary>
        public long SetupBestPlatePerSecondCounter()
        {
            // Setup performance counters to measure the best read per second rate
            var bestPlatePerSecondCounter = PlateReaderPerformanceCounterFactory.GetBestPlatePerSecondCounter(false, "Total");

            long value = bestPlatePerSecondCounter.RawValue;

            return value;
        }

        /// <summary>
        /// Stores the settings in the in-memory configuration without saving them. Manual mode with
        /// a server configures w32tm's peer and starts the timer: the first resync runs after 500
        /// ms, then every hour. Manual mode without a server logs a warning and stops the timer,
        /// and every other mode stops it too.
        /// </summary>
        public void SetupTimeServer(TimeSynchronizationSettings settings)
        {
            m_userConfiguration.TimeSyncSettings = settings;

            if (m_userConfiguration.TimeSyncSettings.TimeSyncMode == TimeSyncMode.Manual)
            {
                if (!string.IsNullOrEmpty(m_userConfiguration.TimeSyncSettings.TimeServer))
                {
                    SetupTimeSynchronization(m_userConfiguration.TimeSyncSettings.TimeServer);
                    StartTimer();
                }
                else
                {
                    Log.LogWarning("Plate Reader", "Time synchronization incorrectly configured: no NTP time server provided.");
                    StopTimer();
                }
            }
            else
            {
                StopTimer();
            }
        }

        /// <summary>
        /// Only NtpServer mode becomes UseLprMaster; other modes stay as they are. The
        /// configuration is saved in every case, and the timer is not touched here.
        /// </summary>
        public void SwitchTimeSynchronization()
        {
            if (m_userConfiguration.TimeSyncSettings.TimeSyncMode == TimeSyncMode.NtpServer)
            {
                m_userConfiguration.TimeSyncSettings.TimeSyncMode = TimeSyncMode.UseLprMaster;
            }

            m_userConfiguration.Save(m_fileSystem);
        }

        public void TriggerCertificateThumbprintChanged(string certificateThumbPrint)
        {
            // Raised with this manager as sender.
            CertificateThumbprintChanged?.Invoke(this, new ThumbprintUpdateEventArgs(certificateThumbPrint));
        }

        /// <summary>
        /// Updates the user configuration.
        /// </summary>
        /// <param name="xmlUserConfiguration">The XML user configuration.</param>
        /// <returns>True if configuration is successfully updated.</returns>
        public bool UpdateUserConfiguration(string xmlUserConfiguration)
        {
            try
            {
                // Check for time sync change before we replace it.
                TimeSyncMode previousTimeSyncMode = m_userConfiguration.TimeSyncSettings.TimeSyncMode;

                m_userConfiguration = UserConfiguration.Deserialize(xmlUserConfiguration);

                // Only when modified
                if (m_userConfiguration.TimeSyncSettings.TimeSyncMode != previousTimeSyncMode)
                {
                    // Master LPR time have priority, start time sync from gps extension (it shouldn't be
                    // already doing anything since we just switch the gps mode).
                    if (m_userConfiguration.TimeSyncSettings.TimeSyncMode == TimeSyncMode.UseLprMaster)
                    {
                        LpmProtocolForceSynchronizeTime?.Invoke();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Plate Reader", "Could not update userconfiguration", ex);
                return false; // Use last known configuration.
            }

            // Update dependencies now that the user configuration has changed.
            UpdateUserConfigurationDependencies();

            return true;
        }

        /// <summary>
        /// Sets the settings in memory, applies them to the reader, then saves. On any failure the
        /// previous settings are restored and saved again before the exception is rethrown, so
        /// memory and file end up as they were.
        /// </summary>
        public void SetDualLaneConfiguration(string cameraName, DualLaneSettings settings)
        {
            var previousSettings = m_userConfiguration.DualLaneSettings;
            try
            {
                m_userConfiguration.DualLaneSettings = settings;
                PlateReader.SetDualLaneConfiguration(cameraName, settings);
                m_userConfiguration.Save(m_fileSystem);
            }
            catch
            {
                m_userConfiguration.DualLaneSettings = previousSettings;
                m_userConfiguration.Save(m_fileSystem);
                throw;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Does nothing for an image that is already compressed.
        /// </summary>
        private static void CompressImage(RawImage image, RawImage.CompressedImageFormatType imageFormat, ImageCompressor imageCompressor)
        {
            // Skip if image is already compressed
            if (image.IsCompressed)
            {
                return;
            }

            image.Compress(imageFormat, imageCompressor);
        }

        /// <summary>
        /// DoubleUpLines runs for images 240 high and at least 640 wide, or 288 high and at least
        /// 768 wide. For example, 640x240 is doubled, while 640x480 and 600x240 are left as they
        /// are.
        /// </summary>
        private static void DoubleUpLineIfNotProportionalDimensions(RawImage image)
        {
            const int pal640By255Height = 240;
            const int pal640By255Width = 640;
            const int pal768By576Height = 288;
            const int pal768By576Width = 768;

            if (((image.Height == pal640By255Height) && (image.Width >= pal640By255Width))
                || ((image.Height == pal768By576Height) && (image.Width >= pal768By576Width)))
            {
                image.DoubleUpLines();
            }
        }

        /// <summary>
        /// Starts the W32time service, then runs "w32tm /resync". Exit code 0 is logged as success
        /// and any other code is logged in hex. The timeserver argument is used only in the log
        /// messages; the resync uses the peer set earlier by SetupTimeSynchronization.
        /// </summary>
        private static void ForceTimeSynchronization(string timeserver)
        {
            // On SEOSDK platform, w32tm is not implemented, ignore Force Time Synchronization
            if (!HardwareAbstractionFactory.Current.CanUpdateClock)
            {
                Log.LogWarning("Plate Reader", "Local clock synchronization skipped on this platform.");
                return;
            }

            new ServiceManager("Plate Reader").StartService("W32time");

            var output = new StringBuilder();
            int result = ProcessLauncher.Start(
                    m_timeSyncFullPath,
                    "/resync",
                    output);

            if (result == 0)
            {
                Log.LogInformation("Plate Reader", string.Format("Syncronization with NTP server '{0}' occurred. Command output:\n'{1}'", timeserver, output));
            }
            else
            {
                Log.LogWarning("Plate Reader", string.Format("Could not synchronize with NTP server '{0}' (exit code = 0x{1:X}). Command output:\n'{2}'", timeserver, result, output));
            }
        }

        /// <summary>
        /// OcrOnly mode forces the OCR strategy. Otherwise the name of ReadStrategy is parsed
        /// case-sensitively into StrategyType, so a name that StrategyType lacks throws
        /// ArgumentException.
        /// </summary>
        private static StrategyType GetReadStrategyType(UserConfiguration userConfiguration)
        {
            var strategyStr = userConfiguration.ReadModeConfiguration.ReadingMode == ReadingMode.OcrOnly ? StrategyType.OCR.ToString() : userConfiguration.ReadStrategy.ToString();
            return (StrategyType)Enum.Parse(typeof(StrategyType), strategyStr, false);
        }

        /// <summary>
        /// Skipped on platforms that cannot update the clock. CheckHostName accepts only a DNS name
        /// or an IP address, so a value that contains a space returns Unknown and nothing is
        /// configured. On success w32tm is given a manual peer list holding this server and told to
        /// apply it with /update.
        /// </summary>
        private static void SetupTimeSynchronization(string timeserver)
        {
            // On SEOSDK platform, w32tm is not implemented, ignore Time Synchronization config Rstp - Workstation
            if (!HardwareAbstractionFactory.Current.CanUpdateClock)
            {
                return;
            }

            // Only a plain host name or IP address may be passed on to w32tm
            if (Uri.CheckHostName(timeserver) == UriHostNameType.Unknown)
            {
                Log.LogWarning("Plate Reader", string.Format("Invalid NTP server '{0}'. Time synchronization is not configured.", timeserver));
                return;
            }

            new ServiceManager("Plate Reader").StartService("W32time");

            string args = $"/config /syncfromflags:MANUAL /manualpeerlist:{timeserver},0x8 /update";

            Log.LogInformation("Plate Reader", string.Format("Configuring NTP server '{0}' with command: \"{1} {2}\"", timeserver, m_timeSyncFullPath, args));

            var output = new StringBuilder();
            int result = ProcessLauncher.Start(
                    m_timeSyncFullPath,
                    args,
                    output);

            if (result == 0)
            {
                Log.LogInformation("Plate Reader", string.Format("Configured NTP server '{0}' to synchronize clock on demand. Command output:\n'{1}'", timeserver, output));
            }
            else
            {
                Log.LogWarning("Plate Reader", string.Format("Could not configure NTP server '{0}' (exit code = 0x{1:X}). Command output:\n'{2}'", timeserver, result, output));
            }
        }

        /// <summary>
        /// Exceptions from Close are logged and swallowed, so one failing extension cannot stop the
        /// rest of an unload.
        /// </summary>
        private static void UnloadExtensionHelper(IPlateReaderExtension extension)
        {
            if (extension == null)
            {
                return;
            }

            try
            {
                Log.LogInformation("Plate Reader", string.Format("Closing current extension {0} - {1}", extension.Name, extension.Version));
                extension.Close();
            }
            catch (Exception ex)
            {
                Log.LogError("Plate Reader", string.Format("Could not unload extension {0} - {1}", extension.Name, extension.Version), ex);
            }
        }

        /// <summary>
        /// Both absolute values must exceed 0.001. For example, (10.0, 20.0) is accepted, while
        /// (0.0005, 20.0) and (0, 0) are rejected.
        /// </summary>
        private bool AreValidCoordinates(double x, double y)
        {
            // We dont return {0,0} coordinate, that's the GPS default when there isn't a proper value.
            if (Math.Abs(x) > 0.001 && Math.Abs(y) > 0.001)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the container configuration from the user settings with one agent per processor
        /// and a log directory under the hardware cache directory. It loads the container factory
        /// from the recognition assembly by file name and wraps the result in a new adapter. The
        /// previous adapter is not disposed here; callers dispose it first.
        /// </summary>
        private void CreateLprAdapter()
        {
            // Select the scenario depending on the User Configuration
            var analyticKeys = GetAnalyticKeys();
            var logDirectory = Path.Combine(HardwareAbstractionFactory.Current.Directories.GripCacheDir, "LprInformation");
            var configuration = new AnalyticContainerConfiguration
            {
                StrategyType = GetReadStrategyType(m_userConfiguration),
                NumberOfAgents = Environment.ProcessorCount,
                ConfigScope = m_userConfiguration.LprContextName,
                AnalyticKeys = analyticKeys,
                LogDirectory = logDirectory,
                StateProvinceReading = m_userConfiguration.StateProvinceReading,
                Log = m_lprLog,
                CalculateConfidenceScore = true,
                MakeRecognition = m_userConfiguration.MakeReading
            };
            var analyticContainer = ClassFactory<IAnalyticContainerFactory>.Create("QualaZo.LPR.dll").Create((IAnalyticContainerConfiguration)configuration);
            m_lprAdapter = new LprAdapter(analyticContainer)
            {
                BackgroundSubtraction = m_userConfiguration.SubstractBackground
            };
            Log.LogInformation("Plate Reader",
                $"LPR Adapter initialized with the following settings." +
                $" Agents: {Environment.ProcessorCount}," +
                $" Context: {m_userConfiguration.LprContextName}," +
                $" ReadState: {m_userConfiguration.StateProvinceReading}," +
                $" BackgroundSubstraction: {m_userConfiguration.SubstractBackground}," +
                $" ConfidenceScore: {true}.");
        }

        /// <summary>
        /// Both flags on give ["State Name", "Vehicle Class"]; neither gives an empty list.
        /// </summary>
        private List<string> GetAnalyticKeys()
        {
            var analyticKeys = new List<string>();
            if (m_userConfiguration.StateProvinceReading)
            {
                analyticKeys.Add("State Name");
            }

            if (m_userConfiguration.VehicleClassReading)
            {
                analyticKeys.Add("Vehicle Class");
            }

            return analyticKeys;
        }

        /// <summary>
        /// Opens the configuration host only for the SecurityCenter extension type, on the control
        /// port read from that extension's stored settings. Unknown extensions, NoExtension, other
        /// types and missing settings all leave the host closed.
        /// </summary>
        private void InitializeConfigurationService()
        {
            Log.LogInformation("Plate Reader", "STEP 6f. INITIALIZING CONFIGURATION SERVICE");

            Guid guid = m_userConfiguration.CurrentExtension;
            Extension extension = SharpExtensions.GetExtension(guid);

            // We don't use an extension. We should have a Configuration service but as sharps could
            // be really old (and their extension data corrupted), we don't want to always have those
            // service (currently) started by default (without extension).
            if (extension == null || extension.Type == ExtensionType.None)
            {
                Log.LogInformation("Plate Reader", "No extension defined. Skipping Sharp Configuration service initialization.");
                return;
            }

            if (extension.Type.Equals(ExtensionType.SecurityCenter))
            {
                Log.LogInformation("Plate Reader", "Initializing Sharp Configuration service for SecurityCenter extension.");
                if (m_userConfiguration.Extension != null
                    && m_userConfiguration.Extension.ContainsKey(m_userConfiguration.CurrentExtension))
                {
                    // Hardcode extension for now
                    var setting = SecurityCenterExtensionSettings.Deserialize(m_userConfiguration.Extension[m_userConfiguration.CurrentExtension]);

                    // Initialise thi based on the port set in the extension configuration
                    SetupConfigurationService(setting.ControlPort);
                }
            }
            else
            {
                Log.LogInformation("Plate Reader", $"Sharp Configuration service is not required for extension '{extension.Name}'.");
            }
        }

        /// <summary>
        /// On a device, firewall rules are applied from the configuration; on a workstation they
        /// are skipped. It then loads the current extension, builds a default updater client when
        /// the extension has none, and adds the upload-to-cloud extension if enabled.
        /// LpmProtocolConnect is raised last.
        /// </summary>
        private void InitializeExtension()
        {
            Log.LogInformation("Plate Reader", "STEP 6e. INITIALIZING EXTENSION");
            if (!HardwareAbstractionHelper.IsRunningOnWorkstation())
            {
                Log.LogInformation("Plate Reader", "Applying firewall rules.");
                FirewallHelper.ApplyConfiguration(m_userConfiguration);
            }
            else
            {
                Log.LogWarning("Plate Reader", "Skipping firewall rules modifications (running on a workstation, not a real Sharp).");
            }

            Guid guid = m_userConfiguration.CurrentExtension;

            Extension extension = SharpExtensions.GetExtension(guid);
            if (extension != null && extension.Type != ExtensionType.None)
            {
                LoadedExtension = InitializeExtensionHelper(extension);
            }

            // Extension does not exists or does not implements it.
            if (LoadedExtension == null || !LoadedExtension.HasUpdaterServiceClient)
            {
                Log.LogInformation("Plate Reader", "Active extension does not support updater service. Creating a default one.");
                m_updaterServiceClient = UpdaterServiceClientBuilder.BuildUpdaterServiceClient();
            }

            if (m_userConfiguration.UploadToCloudEnabled)
            {
                // Don't load the extension twice, the LPM protocol must be the active extension
                if (null == extension || extension.Type != ExtensionType.LpmProtocol)
                {
                    m_uploadToCloudExtension = InitializeExtensionHelper(SharpExtensions.UploadToCloudExtension);
                }
            }

            // Start the LPM protocol
            LpmProtocolConnect?.Invoke();
        }

        /// <summary>
        /// Creates the extension and opens it with its own stored configuration, or null when none
        /// is stored. The instance is returned whether or not Open succeeded.
        /// </summary>
        private IPlateReaderExtension InitializeExtensionHelper(Extension ext)
        {
            Log.LogDebug("Plate Reader", string.Format("Initializing extension '{0}' (GUID={1}).", ext.Name, ext.Guid));

            IPlateReaderExtension extension = null;
            try
            {
                // Create the extension (the container has none for SmartFusion or LpmProtocol: it throws, and null is returned)
                extension = ExtensionFactory.CreateExtension(ext, m_fileSystem, "Plate Reader");

                // Retreive the configuration string, null if it's not set
                m_userConfiguration.Extension.TryGetValue(ext.Guid, out var configuration);
                extension.Open(configuration, m_userConfiguration.AcceptReboot);

                Log.LogInformation("Plate Reader", string.Format("Extension \"{0} - {1}\" initialized.", extension.Name, extension.Version));
            }
            catch (Exception ex)
            {
                Log.LogError("Plate Reader", string.Format("Could not initialize extension \"{0}\".", ext), ex);
            }

            return extension;
        }

        /// <summary>
        /// Skipped on a VM or workstation. The rtspPort value appears only in the log message, and
        /// a failure is logged so the process continues without H264.
        /// </summary>
        private void InitializeH264(ushort rtspPort)
        {
            if (HardwareAbstractionHelper.IsRunningOnVirtualMachine() || HardwareAbstractionHelper.IsRunningOnWorkstation())
            {
                Log.LogInformation("Plate Reader", "H264 will be turned off because PlateReader is not running on the SharpV platform");
                return;
            }

            try
            {
                m_h264Unit = H264UnitFactory();
                m_h264Unit.StreamingChanged += OnH264StreamingChanged;
                m_h264Unit.Start(30);

                Log.LogInformation("Plate Reader", "H264 RTSP server started on port " + rtspPort);
            }
            catch (Exception e)
            {
                Log.LogError("Plate Reader", "Cannot initialize H264 RTSP server. Process will continue, but H264 will be disabled.", e);
            }
        }

        /// <summary>
        /// The order matters: the adapter is built first, then the reader is resolved from a new
        /// child scope, H264 is started if configured, and all three are joined by
        /// InitializeLocally. m_h264Unit may be null there. The cast needs the resolved reader to
        /// be the concrete PlateReader type.
        /// </summary>
        private void InitializePlateReader()
        {
            // Load LPR Adapter
            Log.LogInformation("Plate Reader", "STEP 6a. INITIALIZING LPR ADAPTER AND ANALYTIC ADAPTERS");
            CreateLprAdapter();

            // Create PlateReader
            Log.LogInformation("Plate Reader", "STEP 6b. CREATING PLATEREADER");
            m_plateReaderScope = m_parentScope.BeginLifetimeScope("PlateReader");
            m_plateReader = m_plateReaderScope.Resolve<IPlateReader>();

            // Initialize H264 service when the plate reader uses H264 encoding.
            if (m_userConfiguration.RtspEncoding == RtspEncodingType.H264)
            {
                Log.LogInformation("Plate Reader", "STEP 6c. INITIALIZING H264");
                InitializeH264(554);
            }
            else
            {
                Log.LogInformation("Plate Reader", "STEP 6c. INITIALIZING H264 -- skipped");
            }

            // Connect plate reader object to lpr, save video and h264 adapters
            Log.LogInformation("Plate Reader", "STEP 6d. INITIALIZING PLATEREADER");
            ((PlateReader)m_plateReader).InitializeLocally(m_lprAdapter, m_userConfiguration, m_h264Unit);
        }

        /// <summary>
        /// Simply sav the current configuration to the harware. Do not call that function if you can
        /// help it, saving on EEPROM causes life loss. Only used when an extension is loaded and we
        /// want to remember it after a reboot.
        /// </summary>
        private void PersistConfiguration()
        {
            // Writes to storage only when the stored name or version differs from the loaded
            // extension, which limits how often the configuration is saved.
            var plateReaderConfiguration = PlateReaderConfiguration.GetPlateReaderConfiguration(m_fileSystem);
            bool save = false;

            if (!plateReaderConfiguration.LastRequestedExtensionName.Equals(LoadedExtension.Name))
            {
                plateReaderConfiguration.LastRequestedExtensionName = LoadedExtension.Name;
                save = true;
            }

            if (!plateReaderConfiguration.LastRequestedExtensionVersion.Equals(LoadedExtension.Version))
            {
                plateReaderConfiguration.LastRequestedExtensionVersion = LoadedExtension.Version;
                save = true;
            }

            if (save)
            {
                plateReaderConfiguration.SaveConfiguration(m_fileSystem);
            }
        }

        /// <summary>
        /// Process reads in the backgroud thread
        /// </summary>
        private void ProcessReads()
        {
            using (var imageCompressor = new ImageCompressor())
            {
                var waitHandles = new WaitHandle[] { m_quitEvent, m_plateAvailableEvent };

                Log.LogInformation("Plate Reader", "PlateReader is ready to process best reads");
                while (!m_disposed)
                {
                    // WaitAny returns 0 for m_quitEvent, which comes first in the array, so
                    // quitting wins when both events are set.
                    if (WaitHandle.WaitAny(waitHandles) == 0)
                    {
                        m_quitEvent.Close();
                        break;
                    }

                    while (m_newBestPlateIndexes.Count > 0)
                    {
                        int plateIndex;
                        lock (m_newBestPlateIndexes)
                        {
                            plateIndex = m_newBestPlateIndexes.Dequeue();
                        }

                        try
                        {
                            lock (m_licensePlatesAsync[plateIndex])
                            {
                                // A local copy of the delegate keeps a listener that unsubscribes
                                // concurrently from causing a null invocation.
                                var bestPlateChanged = AsyncBestPlateChanged;
                                if (bestPlateChanged != null)
                                {
                                    LicensePlate licensePlate = m_licensePlatesAsync[plateIndex];

                                    // Force double line conversion if is was not done. It should have
                                    // already been done by PlateReader when transmitting the best over
                                    // a call back but we may want to rework some code and in the
                                    // meantime, in case there was a problem in stable release, we put
                                    // some measures to fix it.
                                    DoubleUpLineIfNotProportionalDimensions(licensePlate.ContextImage);

                                    // Compress images if not already done
                                    if (!licensePlate.ContextImage.IsCompressed)
                                    {
                                        CompressImage(licensePlate.ContextImage,
                                            RawImage.CompressedImageFormatType.Compressed,
                                            imageCompressor);
                                    }

                                    bestPlateChanged(licensePlate);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.LogWarning("Plate Reader (Verbose)", "Error processing best read.", ex);
                        }
                    }
                }
            }

            Log.LogInformation("Plate Reader", "Best read processing thread ended");
        }

        /// <summary>
        /// Disposes the updater client, unloads both extensions and stops the configuration
        /// service, then runs InitializeExtension and InitializeConfigurationService again. Every
        /// failure is logged, not thrown, so a restart always continues to PlateReaderRestarted.
        /// </summary>
        private void ReloadExtension()
        {
            // Reload extension (updater service)
            try
            {
                if (m_updaterServiceClient != null)
                {
                    m_updaterServiceClient.Dispose();
                }

                UnLoadExtension();
                TearDownConfigurationService();

                if (m_userConfiguration.CurrentExtension != Guid.Empty)
                {
                    var extension = SharpExtensions.GetExtension(m_userConfiguration.CurrentExtension);
                    // An unknown GUID is logged as "<unknown>".
                    Log.LogInformation("Plate Reader", $"Reloading extension '{extension?.Name ?? "<unknown>"}'");
                }

                InitializeExtension();
                InitializeConfigurationService();
            }
            catch (Exception e)
            {
                Log.LogError("Plate Reader", "Could not reload extension (including the updater service client)", e);
            }
        }

        /// <summary>
        /// Sets the up configuration service.
        /// </summary>
        private void SetupConfigurationService(int port)
        {
            Log.LogInformation("Plate Reader", string.Format("Initializing Sharp Configuration service on port {0}", port));
            try
            {
                var baseAddress = new Uri(string.Format("http://{0}/Configuration", new IPEndPoint(IPAddress.IPv6Any, port)));

                m_configurationService = new ServiceHost(new PrConfigurationService(this, m_hardwareConfiguration));
                m_configurationService.AddServiceEndpoint(typeof(IPrConfigurationService), WcfHelpers.GetHttpBinding(), baseAddress);
                m_configurationService.Description.Behaviors.Add(new WcfErrorHandler());
                m_configurationService.Faulted += OnConfigurationServiceFaulted;
                m_configurationService.Open();

                Log.LogInformation("Plate Reader", "Sharp Configuration service is ready to accept requests");
            }
            catch (Exception exception)
            {
                Log.LogError("Plate Reader", "Could not initialize Sharp Configuration service.", exception);
            }
        }

        /// <summary>
        /// Disposes any previous timer first, so only one schedule exists. Callbacks run on
        /// thread-pool threads.
        /// </summary>
        private void StartTimer()
        {
            StopTimerNoLog();

            Log.LogInformation("Plate Reader", $"Start synchronizing time with NTP server '{m_userConfiguration.TimeSyncSettings.TimeServer}' now and every hour.");
            TimerCallback timerCallback = TimerElapsed;

            m_timer = new Timer(timerCallback, this, SyncTimeFirstDelay, SyncTimeEveryHour);
        }

        private void StopTimer()
        {
            StopTimerNoLog();
            Log.LogInformation("Plate Reader", "Stopped synchronizing time with NTP server.");
        }

        private void StopTimerNoLog()
        {
            if (m_timer != null)
            {
                m_timer.Dispose();
                m_timer = null;
            }
        }

        /// <summary>
        /// Tears down configuration service
        /// </summary>
        private void TearDownConfigurationService()
        {
            if (m_configurationService != null)
            {
                m_configurationService.Abort();
                m_configurationService = null;
                Log.LogInformation("Plate Reader", "Stopped Sharp Configuration service.");
            }
        }

        /// <summary>
        /// The mode and server are checked again on every tick because the configuration may have
        /// been replaced since the timer started. For example, after a switch away from Manual,
        /// ticks do nothing until SetupTimeServer stops the timer.
        /// </summary>
        private void TimerElapsed(object stateInfo)
        {
            //If we are reaching here, it means the sync is not set to the gps and have a server set
            if (m_userConfiguration.TimeSyncSettings.TimeSyncMode == TimeSyncMode.Manual && !string.IsNullOrEmpty(m_userConfiguration.TimeSyncSettings.TimeServer))
            {
                ForceTimeSynchronization(m_userConfiguration.TimeSyncSettings.TimeServer);
            }
        }

        /// <summary>
        /// Unload extension
        /// </summary>
        private void UnLoadExtension()
        {
            UnloadExtensionHelper(LoadedExtension);
            LoadedExtension = null;

            UnloadExtensionHelper(m_uploadToCloudExtension);
            m_uploadToCloudExtension = null;
        }

        /// <summary>
        /// Call it after each update of m_userConfiguration.
        /// Unfortunately, there is no Observer pattern to do this automatically.
        /// </summary>
        private void UpdateUserConfigurationDependencies()
        {
            Extension extension = SharpExtensions.GetExtension(m_userConfiguration.CurrentExtension);
            ExtentionType = extension?.Type ?? ExtensionType.None;
        }

        #endregion
    }
}
