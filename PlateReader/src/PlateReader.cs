/*
 * Runs the plate-reading unit by wiring hardware services, cameras and LPR processing together and
 * then forwarding caller requests to them by camera or relay name. InitializeLocally builds, in
 * order, the I/O services, version info, output relays, input pins, the read coordinator and the
 * cameras. It then wraps each LPR-purpose camera in an LprCamera and starts its threads. Each read
 * flows from an LprCamera through RaiseBestPlateHandler, which adds the source name and GPS
 * position before raising BestPlateChanged. Relay and pin queries open a short-lived HAL client
 * per call. A one-second timer counts down the password-recovery window until a recovery plate, a
 * button press or the deadline ends it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QualaZo.Common.Utilities;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Adapters;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.HardwareServices;
using Lantedor.LicensePlateManagement.PlateReader.Imagers;
using Lantedor.LicensePlateManagement.PlateReader.Triggers;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using QualaZo.Common.Utilities.Collections;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Lantedor.Sharp.Hal;
using Lantedor.Sharp.Hal.Factory;
using System.Drawing;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime;
using Sharp.DualH264Streamer;
using Sharp.Hal.Emulator;
using EnumUtility = QualaZo.Common.Utilities.EnumUtility;
using Point2D = Lantedor.Geometry.Point2D;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    // Lantedor's namespace Lantedor.Network hides a Network class imported at file level: name the class here.
    using Network = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network;

    /// <summary>
    /// Most public members look a camera up in a case-insensitive name map and return a neutral
    /// value (null, false, 0, -1 or Estimated) when the name is unknown rather than throwing.
    /// InitializeLocally must run before camera, pin or relay calls do anything useful. Dispose
    /// must run to stop the LPR threads and release the cameras.
    /// </summary>
    [Serializable]
    sealed internal class PlateReader : IPlateReader, IDisposable, ILocalPlateReader
    {
        /// <summary>
        /// Setting true arms the reset-button watcher and (re)starts the recovery countdown.
        /// Setting false disarms it and resets RecoveringUntil to MinValue, even if a recovery
        /// plate is still being watched; the next timer tick then treats the window as elapsed and
        /// disarms the plate watch as well. Writing the current value again returns early, so
        /// repeated writes never restart the deadline.
        /// </summary>
        public bool RecoveryResetButton
        {
            get { return m_recoveryResetButtonWatcher.IsActive; }
            set
            {
                if (m_recoveryResetButtonWatcher.IsActive == value) 
                    return;
                Log.LogInformation(LogHeader, value
                    ? "Portal password reset: Start waiting for reset button"
                    : "Portal password reset: Stop waiting for reset button");
                m_recoveryResetButtonWatcher.IsActive = value;
                if (value)
                {
                    StartMonitoringPasswordRecovery();
                }
                else
                {
                    RecoveringUntil = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// A non-null plate arms the plate watcher with that number and (re)starts the countdown.
        /// Null disarms it and resets RecoveringUntil to MinValue. The early return uses string
        /// equality, so assigning the same plate again leaves the running deadline untouched, while
        /// a different plate restarts it from now.
        /// </summary>
        public string RecoveryPlateNumber
        {
            get { return m_recoveryPlateWatcher.RecoveryPlateNumber; }
            set
            {
                if (m_recoveryPlateWatcher.RecoveryPlateNumber == value) 
                    return;
                Log.LogInformation(LogHeader, value != null
                    ? "Portal password reset: Start waiting for recovery plate"
                    : "Portal password reset: Stop waiting for recovery plate " + value);
                m_recoveryPlateWatcher.RecoveryPlateNumber = value;
                if (value != null)
                {
                    StartMonitoringPasswordRecovery();
                }
                else
                {
                    RecoveringUntil = DateTime.MinValue;
                }
            }
        }
        /// <summary>
        /// UTC deadline of the current recovery window. MinValue means no window is open.
        /// StartMonitoringPasswordRecovery sets it to now plus the wait time, and the timer
        /// callback measures the remaining time against it.
        /// </summary>
        public DateTime RecoveringUntil { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Forwarded to the LPR adapter. Before InitializeLocally stores the adapter, reads return
        /// false and writes are dropped without being remembered.
        /// </summary>
        public bool BackgroundSubtraction
        {
            get { return m_lprAdapter != null && m_lprAdapter.BackgroundSubtraction; }
            set
            {
                if (m_lprAdapter != null)
                {
                    m_lprAdapter.BackgroundSubtraction = value;
                }
            }
        }

        /// <summary>
        /// Built once on first read from the CamerasFromName snapshot and cached for all later
        /// reads. Returns null until InitializeLocally has filled that snapshot.
        /// GetLprCameraNameFromId uses the array's length as its upper bound.
        /// </summary>
        public string[] CameraNames
        {
            get
            {
                if (CamerasFromName == null)
                    return null;

                if (m_cameraNames == null)
                {
                    m_cameraNames = new string[CamerasFromName.Count];
                    int index = 0;
                    foreach (CameraInfo cameraInfo in CamerasFromName.Values)
                    {
                        // Null entries are skipped without shrinking the array, so their slots
                        // stay null at the end of the array.
                        if (cameraInfo != null)
                        {
                            m_cameraNames[index++] = cameraInfo.Name;
                        }
                    }
                }
                return m_cameraNames;
            }
        }

        public EnumUtility.CameraOrientationType CameraOrientation
        {
            // This reader only supports fixed mounting, so the value is constant.
            get { return EnumUtility.CameraOrientationType.Fixed; }
        }

        /// <summary>
        /// Snapshot of per-camera info built by GetCameraInfos(false) once the cameras exist. Its
        /// dictionary uses the default case-sensitive comparer, unlike the internal camera maps.
        /// </summary>
        public Dictionary<string, CameraInfo> CamerasFromName { get; private set; }

        public global::Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning.Gps CurrentGpsCoords
        {
            // Each read wraps the adapter's current coordinates in a new Gps object and keeps it
            // in m_currentGps. Returns null when the I/O services failed to connect or report no
            // coordinates.
            get
            {
                if (m_ioServicesAdapter == null || m_ioServicesAdapter.CurrentGpsCoords == null)
                    return null;

                m_currentGps = new global::Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning.Gps(m_ioServicesAdapter.CurrentGpsCoords);
                return m_currentGps;
            }
        }

        public string FirmwareVersion
        {
            // Reports the configured hardware type as text, not a version read from a device.
            get { return m_hardwareConfiguration.SharpType.ToString(); }
        }

        public bool IsLicenseValid
        {
            get { return LicenseCheck.IsLicenseValid(); }
        }

        public bool IsLprPaused
        {
            // Reads and writes go through m_lockObject, the same lock that guards UseAutoExposure,
            // so the flag can be toggled from any thread.
            get
            {
                lock (m_lockObject)
                {
                    return m_isLprPaused;
                }
            }
            set
            {
                lock (m_lockObject)
                {
                    m_isLprPaused = value;
                }
            }
        }

        public string[] OutputNames
        {
            // Returns a new array each time, so callers cannot alter the relay list that
            // GetOutputIndex searches.
            get { return m_outputNames.ToArray(); }
        }

        public string SoftwareVersion
        {
            // Uses the entry assembly of the process, so this reports the host application's file
            // version rather than this library's.
            get { return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion; }
        }

        public bool SynchronizeTimeWithGps
        {
            get { return m_synchronizeTimeWithGps; }
            // The value is stored even when the I/O services are missing. It is pushed to the
            // adapter only if the adapter exists at the moment of the write.
            set
            {
                m_synchronizeTimeWithGps = value;
                if (m_ioServicesAdapter != null)
                {
                    m_ioServicesAdapter.SynchronizeTimeWithGps = value;
                }
            }
        }

        public bool UseAutoExposure
        {
            // Shared by all cameras: whichever camera was last given an exposure configuration
            // decides this value, because SetExposureConfiguration writes it.
            get
            {
                lock (m_lockObject)
                {
                    return m_useAutoExposure;
                }
            }
            set
            {
                lock (m_lockObject)
                {
                    m_useAutoExposure = value;
                }
            }
        }

        public QualaZo.Common.Objects.PlateReader.Interface.VersionInfo VersionInfo
        {
            get { return m_versionInfo; }
        }

        #region Event declarations

        /// <summary>
        /// Subscribe and unsubscribe are logged, and handlers are kept in the private
        /// SafeBestPlateChanged delegate, which RaiseBestPlateHandler invokes for each read.
        /// </summary>
        public event PlateEventDelegate BestPlateChanged
        {
            add
            {
                Log.LogDebug(LogHeader, "Adding listener to BestPlateChanged");
                SafeBestPlateChanged += value;
            }
            remove
            {
                Log.LogDebug(LogHeader, "Removing listener from BestPlateChanged");
                SafeBestPlateChanged -= value;
            }
        }

        public event EventHandler<Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO.InputPinStateChangedEventArgs> InputPinStateChanged;
        /// <summary>
        /// The two recovery events are raised from the watcher callbacks before the matching watch
        /// is disarmed. RecoveryTimeRemaining is raised once per timer tick while either watch is
        /// armed.
        /// </summary>
        public event Action RecoveryResetButtonTriggered;
        public event Action RecoveryPlateReceived;
        public event EventHandler<TimeSpan> RecoveryTimeRemaining;

        private event PlateEventDelegate SafeBestPlateChanged;

        #endregion // Event declarations


        #region Constants

        /// <summary>
        /// Prefix for every log entry from this class. Per-read and firmware details are logged
        /// under this prefix with " (Verbose)" appended.
        /// </summary>
        private const string LogHeader = "Plate Reader";

        /// <summary>
        ///   Name uniquely identifying this plate reader.
        /// </summary>
        private readonly string m_sourceUrl = Network.GetHostname();

        #endregion // Constants


        #region Private members

        /// <summary>
        /// Supplied by the constructor. The helper produces the camera settings, and the hardware
        /// configuration provides the sensor types, GPS port and hardware name used during
        /// initialisation.
        /// </summary>
        private readonly IConfigurationHelper m_configurationHelper ;
        private readonly IHardwareConfiguration m_hardwareConfiguration;

        /// <summary>
        /// Cameras in creation order. A camera's CameraId equals its index here, and this list is
        /// what AttachContextAndTires and the start loop walk.
        /// </summary>
        private readonly List<Camera> m_cameras = new List<Camera>();
        /// <summary>
        /// Same cameras keyed by name, ignoring case. InitializeCameras rejects a second camera
        /// whose name differs only in case.
        /// </summary>
        private readonly SafeDictionary<string, Camera> m_camerasFromName = new SafeDictionary<string, Camera>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards m_isLprPaused and m_useAutoExposure.
        /// </summary>
        private readonly object m_lockObject = new object();

        /// <summary>
        /// LprCamera wrappers keyed by the name of the camera they wrap, ignoring case. Callers
        /// here test the indexer result for null rather than catching a missing key.
        /// </summary>
        private readonly SafeDictionary<string, LprCamera> m_lprCamerasFromName = new SafeDictionary<string, LprCamera>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// List of all output relay detected on our platform.
        /// </summary>
        private readonly List<string> m_outputNames = new List<string>();

        /// <summary>
        /// Both exposure counters stay null when the counter category could not be opened in the
        /// constructor. SetExposure only touches them while m_canMonitorPerformance is true.
        /// </summary>
        private readonly PerformanceCounter m_exposureSetPerSecondCounter;
        private readonly PerformanceCounter m_exposureSetPerSecondCounterTotal;
        /// <summary>
        /// Created with the object. Their events are hooked in InitializeLocally and unhooked in
        /// Dispose, and the plate watcher is also handed to every LprCamera so reads can be checked
        /// against the recovery plate.
        /// </summary>
        private readonly IRecoveryPlateWatcher m_recoveryPlateWatcher = new RecoveryPlateWatcher();
        private readonly IRecoveryResetButtonWatcher m_recoveryResetButtonWatcher = new RecoveryResetButtonWatcher();
       
        private readonly PerformanceCounter m_syncsPerSecondCounterTotal;
        /// <summary>
        /// True only when the configured time source is FromGps or FromNtp. It gates
        /// SynchronizeClockFromExtension.
        /// </summary>
        private bool m_acceptClockSynchronizationFromExtension;

        /// <summary>
        /// Starts true and is switched off for good on the first counter failure, when counter
        /// validation fails during initialisation, or on Dispose.
        /// </summary>
        private bool m_canMonitorPerformance = true;
        private string[] m_cameraNames;

        private bool m_disposed;

        /// <summary>
        /// Receives every uncompressed frame from every camera through H264_NewImageHandler. It
        /// stays null until InitializeLocally stores it.
        /// </summary>
        private IH264Unit m_h264;
        /// <summary>
        /// Limits SendImage failure logging to one warning. Creating a camera resets it.
        /// </summary>
        private bool m_h264ErrorReported;

        /// <summary>
        /// The polling client, state provider and history holder are created during initialisation.
        /// The pin getters below depend on the polling client existing.
        /// </summary>
        private IInputPinPollingClient m_inputPinPollingClient;
        private IInputPinStateHistoryHolder m_inputPinStateHistoryHolder;
        private IInputPinStateProvider m_inputPinStateProvider;
        private IImager m_imager;

        /// <summary>
        /// Skips a timer tick while a previous one is still running. It is static and therefore
        /// shared by every PlateReader instance in the process.
        /// </summary>
        private static volatile bool s_isCheckingRemainingTime;
        private IoServicesAdapter m_ioServicesAdapter;
        private ILprAdapter m_lprAdapter;
        /// <summary>
        /// Created disarmed in the constructor, run with a one-second period while recovery is
        /// monitored, and disposed and nulled in Dispose.
        /// </summary>
        private Timer m_resetPasswordTimer;
        /// <summary>
        /// Gates the "camera-region" naming form in SetRegionOfInterest.
        /// </summary>
        private bool m_supportsMultiLane = true;
        private PlateReadCoordinator m_plateReadCoordinator;
        private bool m_synchronizeTimeWithGps;
        private QualaZo.Common.Objects.PlateReader.Interface.VersionInfo m_versionInfo;
        
        private bool m_useAutoExposure = true;

        private bool m_isLprPaused = false;

        private global::Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning.Gps m_currentGps = null;

        #endregion // Private members


        #region Ctors / Destructor / Dispose pattern

        public PlateReader(IHardwareConfiguration hardwareConfiguration, IConfigurationHelper configurationHelper)
        {
            m_hardwareConfiguration = hardwareConfiguration;
            m_configurationHelper = configurationHelper;

            // Infinite due time and period leave the timer disarmed. Passing this as the state
            // lets the static callback reach the instance.
            m_resetPasswordTimer = new Timer(TimeToCheckResetPasswordRemainingTime, this, Timeout.Infinite, Timeout.Infinite);

            try
            {
                m_exposureSetPerSecondCounter = PlateReaderPerformanceCounterFactory.GetExposureSetPerSecondCounter(false);
                m_exposureSetPerSecondCounterTotal = PlateReaderPerformanceCounterFactory.GetExposureSetPerSecondCounter(false, "Total");
                m_syncsPerSecondCounterTotal = PlateReaderPerformanceCounterFactory.GetSyncsPerSecondCounter(false, "Total");
            }
            catch (InvalidOperationException ioe)
            {
                // Either failure nulls all three counters and disables monitoring, so later code
                // never works with a partly opened set.
                m_canMonitorPerformance = false;
                Log.LogWarning(LogHeader, "Unable to monitor m_exposureSetPerSecondCounter performance: disabling InvalidOperationException : " + ioe.Message, ioe);
                m_exposureSetPerSecondCounter = null;
                m_exposureSetPerSecondCounterTotal = null;
                m_syncsPerSecondCounterTotal = null;
            }
            catch (Win32Exception e)
            {
                m_canMonitorPerformance = false;
                Log.LogWarning(LogHeader, "Unable to monitor m_exposureSetPerSecondCounter performance: disabling Win32Exception : " + e.Message, e);
                m_exposureSetPerSecondCounter = null;
                m_exposureSetPerSecondCounterTotal = null;
                m_syncsPerSecondCounterTotal = null;
            }
        }

        /// <summary>
        /// For IPlateReader implementation.
        /// </summary>
        public void Dispose()
        {
            // The finalizer is suppressed because the managed teardown has already run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its teardown only once, guarded by m_disposed. The finalizer path skips all managed
        /// work and only sets the flag. LPR cameras are stopped before the cameras that feed them
        /// are disposed, and the imager is disposed after its cameras.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            if (disposing)
            {
                m_canMonitorPerformance = false;
                // Turns the plate-reader status indicator off first. TryHalOperation wraps the HAL
                // call, which is given a description for logging.
                HalHelper.TryHalOperation(client => client.StatusPlatereader = false, "Deactivating StatusPlatereader", LogHeader);

                // The timer is disarmed before its watchers lose their handlers and before the
                // timer itself is disposed.
                StopMonitoringPasswordRecovery();
                m_recoveryPlateWatcher.RecoveryPlateReceived -= OnRecoveryPlateWatcherReceived;
                m_recoveryResetButtonWatcher.Triggered -= OnRecoveryResetButtonWatcherTriggered;
                m_recoveryResetButtonWatcher?.Dispose();
                m_resetPasswordTimer?.Dispose();
                m_resetPasswordTimer = null;

                if (m_inputPinPollingClient != null)
                {
                    m_inputPinPollingClient.InputPinStateChanged -= OnInputPinStateChanged;
                    m_inputPinPollingClient.Dispose();
                }

                if (m_inputPinStateProvider != null)
                {
                    m_inputPinStateProvider.InputPinStatesMeasured -= OnInputPinStateProviderInputPinStatesMeasured;
                }

                // Null when the I/O services failed to connect, hence the null-conditional call.
                m_ioServicesAdapter?.Dispose();

                // Dispose/nullify LPR cameras.
                foreach (var lprCamera in m_lprCamerasFromName.Values)
                {
                    // The read handler is unhooked before the threads stop, so reads are no longer
                    // forwarded to BestPlateChanged once teardown starts.
                    lprCamera.RaiseBestPlateEvent -= RaiseBestPlateHandler;
                    lprCamera.StopLprThreads();
                    lprCamera.Dispose();
                }
                m_lprCamerasFromName.Clear();

                // Dispose/nullify cameras
                foreach (var camera in m_camerasFromName.Values)
                {
                    // The encoder handler is detached before disposal, so frames stop reaching
                    // H264_NewImageHandler.
                    camera.NewImageHandler -= H264_NewImageHandler;
                    camera.Dispose();
                }
                m_camerasFromName.Clear();
                foreach (var camera in m_cameras)
                {
                    camera.Dispose();
                }
                m_cameras.Clear();

                // Dispose the imager.
                if (m_imager != null)
                {
                    m_imager.Dispose();
                }

                // Dispose exposure counter
                if (m_exposureSetPerSecondCounter != null)
                {
                    m_exposureSetPerSecondCounter.Dispose();
                }

                // Dispose exposure counter
                if (m_exposureSetPerSecondCounterTotal != null)
                {
                    m_exposureSetPerSecondCounterTotal.Dispose();
                }

                // Dispose sync counter
                if (m_syncsPerSecondCounterTotal != null)
                {
                    m_syncsPerSecondCounterTotal.Dispose();
                }

                //Dispose PlateReadCoordinator
                if (m_plateReadCoordinator != null)
                {
                    // Handlers are unhooked before disposal so a late coordinator event does not
                    // reach OnPlateReadTriggered or OnPlateReadActiveChanged.
                    m_plateReadCoordinator.PlateReadTriggered -= OnPlateReadTriggered;
                    m_plateReadCoordinator.PlateReadActiveChanged -= OnPlateReadActiveChanged;

                    m_plateReadCoordinator.Dispose();
                }

                // Attempt to clear all managed memory
                Log.LogDebug(LogHeader, "PlateReader Dispose() starting GC.");
                // CompactOnce makes the next full blocking collection also compact the large
                // object heap, after which the runtime resets the setting. The collection and wait
                // then reclaim what the disposed cameras and images released.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Log.LogDebug(LogHeader, "PlateReader Dispose() done.");
            }

            // dispose of fixed references
            m_disposed = true;
        }

        ~PlateReader()
        {
            Dispose(false);
        }

        #endregion // Ctors / Destructor / Dispose pattern


        #region Private methods

        private void H264_NewImageHandler(RawImage image)
        {
            if (m_h264 == null)
                return;

            if (image.IsCompressed) // Not Supported.
                return;

            bool isGrayscale = !image.IsColour;
            int camId = isGrayscale ? 2 : 1;

            try
            {
                // The image's index stamp is cast to UInt64 for the unit, and the stamp's time
                // span is passed alongside it.
                m_h264.SendImage(camId, image.Data, image.Size, (UInt64)image.Stamp.IndexStamp.Value, image.Stamp.TimeSpan);
            }
            catch (Exception ex)
            {
                if (!m_h264ErrorReported)
                {
                    m_h264ErrorReported = true;
                    Log.LogWarning(LogHeader, $"H264.SendImage could not process the image for camera #{camId}. This message will only print once.", ex);
                }
            }
            
        }

        /// <summary>
        /// Converts the hardware-services event arguments into the common-library type with the
        /// same pin number and state, and re-raises them with this object as sender.
        /// </summary>
        private void OnInputPinStateChanged(object sender, HardwareServices.InputPinStateChangedEventArgs eventArgs)
        {
            InputPinStateChanged?.Invoke(this,
                new Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO.InputPinStateChangedEventArgs(eventArgs.Number, eventArgs.State));
        }
        /// <summary>
        /// Records each measured set of pin states against the image stamp it came with. The holder
        /// is the same one every LprCamera receives.
        /// </summary>
        private void OnInputPinStateProviderInputPinStatesMeasured(ImageStamp stamp, bool[] states)
        {
            m_inputPinStateHistoryHolder.RememberPinStates(stamp, states);
        }

        /// <summary>
        /// Pushes the coordinator's active flag to every LPR camera. Events arriving after Dispose
        /// are ignored.
        /// </summary>
        private void OnPlateReadActiveChanged(object sender, PlateReadActiveChangedEventArgs e)
        {
            if (m_disposed)
                return;

            foreach (LprCamera lprCamera in m_lprCamerasFromName.Values)
            {
                lprCamera.BestPlateReadActivate = e.PlateReadActive;
            }
        }

        /// <summary>
        /// An unknown camera name yields null from the lookup and the trigger is dropped. Otherwise
        /// the coordinator's capture window and context-image choice are passed through unchanged.
        /// </summary>
        private void OnPlateReadTriggered(object sender, PlateReadTriggeredEventArgs e)
        {
            if (m_disposed)
                return;

            LprCamera lprCamera = m_lprCamerasFromName[e.LprCameraName];

            lprCamera?.TriggerSingleRead(e.CaptureStartOffset, e.CaptureDuration,e.NoPlateFrameTime,
                e.UseLprImageAsContextImage);
        }

        /// <summary>
        /// The event is raised first, then clearing RecoveryPlateNumber disarms the plate watch and
        /// resets the deadline. If a subscriber throws, the clearing is skipped and the watch stays
        /// armed until the timer's deadline.
        /// </summary>
        private void OnRecoveryPlateWatcherReceived()
        {
            Log.LogInformation(LogHeader, "Received recovery plate.");
            try
            {
                RecoveryPlateReceived?.Invoke();
                RecoveryPlateNumber = null;
            }
            catch (Exception ex)
            {
                Log.LogError(LogHeader, "Error when raising recovery plate event", ex);
            }
        }

        /// <summary>
        /// Same order as the plate case: subscribers run before RecoveryResetButton is cleared. A
        /// throwing subscriber leaves the button watch armed until the deadline.
        /// </summary>
        private void OnRecoveryResetButtonWatcherTriggered()
        {
            Log.LogInformation(LogHeader, "Recovery button triggered.");
            try
            {
                RecoveryResetButtonTriggered?.Invoke();
                RecoveryResetButton = false;
            }
            catch (Exception ex)
            {
                Log.LogError(LogHeader, "Error when raising recovery reset button event", ex);
            }
        }

        /// <summary>
        /// Completes each read before publishing it: it fills an empty source with this host's
        /// name, clears the context boundary when a context image is present, and stamps longitude
        /// from X and latitude from Y of the current GPS position. Any exception, including one
        /// from a subscriber, is logged and not passed back to the raising LprCamera.
        /// </summary>
        private void RaiseBestPlateHandler(LprCamera lprCamera, LicensePlate licensePlate)
        {
            try
            {
                Log.LogInformation(LogHeader + " (Verbose)", "Read " + licensePlate.LprRead + " at " + licensePlate.TimeStamp.ToString(@"yyyy/MMM/dd HH:mm:ss.ffff"));

                if (String.IsNullOrEmpty(licensePlate.SourceUrl))
                    licensePlate.SourceUrl = m_sourceUrl;

                TranslateToContextCoodinates(licensePlate);

                // Read once into a local because every read of CurrentGpsCoords builds a new Gps
                // object.
                var currentGpsCoords = CurrentGpsCoords;
                if (currentGpsCoords != null)
                {
                    licensePlate.LongitudeX = currentGpsCoords.Location.X;
                    licensePlate.LatitudeY = currentGpsCoords.Location.Y;
                }
                
                SafeBestPlateChanged?.Invoke(licensePlate);
            }
            catch (Exception ex)
            {
                Log.LogError(LogHeader, "Problem raising BestPlate event.", ex);
            }
        }

        /// <summary>
        /// Joins the exception type, message and stack trace on separate lines and hands the text
        /// to the string overload.
        /// </summary>
        public static void MessageBox(Exception exception)
        {
            MessageBox(exception.GetType()
                   + Environment.NewLine
                   + exception.Message
                   + Environment.NewLine
                   + exception.StackTrace
                   + Environment.NewLine);
        }

        public static void MessageBox(string pString)
        {
            // The "u" format ends in 'Z'. Replacing colons and dropping the last character turns a
            // value shaped like yyyy-MM-dd HH:mm:ssZ into yyyy-MM-dd HH-mm-ss before it is
            // prefixed to the text.
            var tDate = DateTime.Now.ToString("u", DateTimeFormatInfo.InvariantInfo).Replace(':', '-');
            tDate = tDate.Substring(0, tDate.Length - 1);
            pString = string.Format("{0}\r\n{1}",tDate,pString);
        }

        /// <summary>
        ///   Return the context/plate image association quality.
        /// </summary>
        /// <param name = "lprCameraName">Reference to the plate reader</param>
        /// <param name = "image">Output image</param>
        /// <param name = "stamp">Image stamp</param>
        /// <returns>The association quality between the context and plate images</returns>
        public ImageAssociationQuality GetAssociatedImage(string lprCameraName, ref RawImage image, ImageStamp stamp, LprAssociatedType lprAssociated)
        {
            // Returns Estimated when the LPR camera is unknown, when the association type is
            // neither Context nor Tire, or when the associated camera is unnamed or missing. Only
            // otherwise is the closest image to the stamp copied in, with a new image allocated if
            // the caller passed null.
            var camera = m_camerasFromName[lprCameraName];

            if (camera == null)
                return ImageAssociationQuality.Estimated;

            var associatedCamera = string.Empty;

            switch (lprAssociated)
            {
                case LprAssociatedType.Context:
                    associatedCamera = camera.ContextCameraName;
                    break;
                case LprAssociatedType.Tire:
                    associatedCamera = camera.TireCameraName;
                    break;
            }
            
            Camera associatedImageCamera;

            // If this camera doesn't have an associated context camera, then there isn't an associatged context image to get.
            if (string.IsNullOrEmpty(associatedCamera) ||
                !(m_camerasFromName.TryGetValue(associatedCamera, out associatedImageCamera)))
            {
                return ImageAssociationQuality.Estimated;
            }

            if (image == null)
                image = new RawImage();

            return associatedImageCamera.GetClosestImage(image, stamp, false);
        }

        /// <summary>
        /// Returns null for an unknown camera. The two callbacks switch the status LED focus mode
        /// on when the camera starts autofocus and off when it finishes, each wrapped in
        /// TryHalOperation so a HAL failure does not break focusing.
        /// </summary>
        public QualaZo.Common.Objects.PlateReader.Interface.BeginZoomAndFocusResult BeginZoomAndFocus(string cameraName, TimeSpan timeout)
        {
            var camera = m_camerasFromName[cameraName];

            if (camera == null)
                return null;

            Action finishedAutoFocus = () => HalHelper.TryHalOperation(client => client.SetStatusLedFocusMode(false), "Deactivating SetStatusLedFocusMode", LogHeader);
            Action startedAutoFocus = () => HalHelper.TryHalOperation(client => client.SetStatusLedFocusMode(true), "Activating SetStatusLedFocusMode", LogHeader);

            var retVal = camera.BeginZoomAndFocus(timeout, actionToPerformOnStart: startedAutoFocus, actionToPerformOnEnd: finishedAutoFocus);

            return retVal;
        }

        /// <summary>
        /// Unknown names are ignored, so calling it without a matching begin has no effect here.
        /// </summary>
        public void EndZoomAndFocus(string cameraName)
        {
            var camera = m_camerasFromName[cameraName];

            camera?.EndZoomAndFocus();
        }

        /// <summary>
        /// False for an unknown camera as well as when no newer image exists.
        /// </summary>
        public bool ExistsMoreRecentImage(string cameraName, DateTime timestamp)
        {
            var camera = m_camerasFromName[cameraName];

            return camera != null && camera.ExistsMoreRecentImage(timestamp);
        }

        public void FlushLprCalibrations()
        {
            // Find all subfolders in grip cache, then delete them.
            // Don't just erase grip cache, as this folder might contain other
            // files that we don't want to delete.
            var hardwareDirectories = HardwareAbstractionFactory.Current.Directories; 
            if (Directory.Exists(hardwareDirectories.GripCacheDir))
            {
                foreach (string dir in Directory.GetDirectories(hardwareDirectories.GripCacheDir))
                {
                    Directory.Delete(dir, recursive: true);
                }
                Log.LogInformation(LogHeader, $"All calibration files under '{hardwareDirectories.GripCacheDir}' has been removed.");
            }
        }

        public string GetAssociatedCameraName(string lprCameraName,LprAssociatedType lprAssociated)
        {
            var camera = m_camerasFromName[lprCameraName];
            if (camera != null)
            {
                var associatedCamera = string.Empty;

                switch (lprAssociated)
                {
                    case LprAssociatedType.Context:
                        associatedCamera = camera.ContextCameraName;
                        break;
                    case LprAssociatedType.Tire:
                        associatedCamera = camera.TireCameraName;
                        break;
                }

                if (!string.IsNullOrEmpty(associatedCamera))
                {
                    return associatedCamera;
                }
            }
            return string.Empty;
        }

        public ICameraImagesReader GetCamera(string cameraName)
        {
            var camera = m_camerasFromName[cameraName];

            return camera;
        }

        public string GetCameraDescription(string cameraName)
        {
            var camera = m_camerasFromName[cameraName];

            if (camera == null)
                return null;

            var info = new CameraLensInfo(camera.Lens);

            return string.Format("{0}, {1}x{2}, {3}",
                camera.Name,
                camera.Width,
                camera.Height,
                info.FriendlyName
                );
        }

        public bool GetCameraEnabled(string cameraName)
        {
            var camera = m_camerasFromName[cameraName];

            return camera != null && camera.CameraEnabled;
        }

        public CameraInfo GetCameraInfo(string cameraName)
        {
            // Returns null for an unknown name, otherwise the camera's Clone() result rather than
            // the live Camera object.
            var camera = m_camerasFromName[cameraName];

            return camera?.Clone();
        }

        public Dictionary<string, CameraInfo> GetCameraInfos(bool lprOnly)
        {
            var cameraInfos = new Dictionary<string, CameraInfo>();
            foreach (Camera camera in m_camerasFromName.Values)
            {
                if (lprOnly && camera.Purpose != CameraPurposeType.Lpr && camera.Purpose != CameraPurposeType.ContextLpr)
                    continue;

                cameraInfos.Add(camera.Name, GetCameraInfo(camera.Name));
            }
            return new Dictionary<string, CameraInfo>(cameraInfos);
        }
        

        public ComponentFirmwareVersion[] GetComponentFirmwareVersions()
        {
            string[] components = new string[0];

            try
            {
                // Retrieves the component version reported by the underlying plateau.
                using (var halClient = HalClientFactory.CreateAndConnect())
                {
                    // Retrieves the firmware versions of all hardware components.
                    components = halClient.GetFirmwareVersions(1);

                }
                // Create a list of detailed components versions from the list returned by the HAL client.
                var detailedComponents = new List<ComponentFirmwareVersion>(components.Length);
                for (int componentIndex = 0; componentIndex < components.Length; componentIndex++)
                {
                    // Extra fields after the second are ignored. For example, "X|1.2" gives type X
                    // and version 1.2, "X" is logged and skipped, and "X|" is skipped silently.
                    string[] parts = components[componentIndex].Split('|');

                    if (parts.Length < 2)
                    {
                        Log.LogDebug(LogHeader, $"Invalid component firmware version received (no enough parts): '{components[componentIndex]}'");
                        continue;
                    }
                    if (string.IsNullOrEmpty(parts[1]))
                    {
                        continue;
                    }

                    // New components start as unknown and acceptable
                    var detailedComponent = new ComponentFirmwareVersion()
                    {
                        ComponentType = parts[0],         // first part: componentType
                        ComponentId = "1",                // For now, always 1
                        Version = parts[1],               // second part: version
                        MinimumVersion = "",              // Not needed, New components always pass
                        IsKnownComponent = false,
                        IsVersionAcceptable = true
                    };

                    detailedComponents.Add(detailedComponent);
                }
                // Add the minimum versions for known components.
                var sensorType = m_hardwareConfiguration.ContextSensorType; // We only care about the context sensor.
                // TagMinimalSupport receives the whole list each time and applies one minimum per
                // known component type. Entries it does not match stay unknown and acceptable.
                var minimumVersionList = MinimumFirmwareVersions.GetRequirements(sensorType);
                foreach (var componentVersion in minimumVersionList)
                {
                    ComponentFirmwareSupport.TagMinimalSupport(detailedComponents, componentVersion.ComponentType, componentVersion.Version);
                }


                // prepare string for log.
                var sb = new StringBuilder();
                foreach (var component in detailedComponents)
                {
                    if (sb.Length > 0)
                        sb.AppendLine();
                    // Each line looks like "\tKnown  'X-1'  v1.2  [min. v1.0] :  OK", with the
                    // first lines separated by AppendLine.
                    sb.AppendFormat("\t{0}  '{1}-{2}'  v{3}  [min. v{4}] :  {5}",
                        component.IsKnownComponent ? "Known" : "UNKNOWN",
                        component.ComponentType, component.ComponentId,
                        component.Version,
                        component.MinimumVersion,
                        component.IsVersionAcceptable ? "OK" : "NOT OK");
                }
                Log.LogDebug(LogHeader + " (Verbose)",
                    $"GetComponentFirmwareVersions returned {detailedComponents.Count} components. "+
                    $"{detailedComponents.Count(r => !r.IsKnownComponent)} unknown, "+
                    $"{detailedComponents.Count(r => r.IsKnownComponent && !r.IsVersionAcceptable)} outdated:\n{sb}");

                return detailedComponents.ToArray();
            }
            catch (Exception ex)
            {
                Log.LogDebug(LogHeader,
                    $"Could not retrieve/parse firmware versions: \"{string.Concat(components)}\".", ex);
            }

            return new ComponentFirmwareVersion[0];
        }

        public List<string> GetContextCameraNames()
        {
            var contextCameraNames = new List<string>();
            foreach (KeyValuePair<string, CameraInfo> keyValuePair in CamerasFromName)
            {
                if (keyValuePair.Value.Purpose == CameraPurposeType.Context)
                    contextCameraNames.Add(keyValuePair.Key);
            }
            return contextCameraNames;
        }

        /// <summary>
        /// Gets the default exposure configuration from the ImagerFactory.
        /// </summary>
        /// <returns>Returns the imager's default exposure configuration or null if no camera can be found.</returns>
        public CameraExposureSettings GetDefaultExposureConfiguration(string cameraName)
        {
            // A null or empty name is rejected before the lookup, and an unknown name also yields
            // null.
            if (string.IsNullOrEmpty(cameraName))
                return null;

            var camera = m_camerasFromName[cameraName];
            return camera?.GetDefaultExposureConfiguration();
        }

        public int GetExposure(string cameraName)
        {
            var camera = m_camerasFromName[cameraName];

            // Returns -1 both for an unknown camera and for a camera that does not use exposure
            // control.
            return camera != null && camera.UseExposure ? camera.CurrentExposureIndex : -1;
        }

        public ExposureCapabilities GetExposureCapabilities(string cameraName)
        {
            var camera = m_camerasFromName[cameraName];

            return camera?.ExposureCapabilities;
        }

        public double GetGain(string cameraName)
        {
            var camera = m_camerasFromName[cameraName];

            // Returns 0.0 for an unknown camera or one without exposure control.
            if (camera == null || !camera.UseExposure)
                return 0.0;

            return camera.GetGain();
        }

        public Dictionary<string, bool> GetInputPinDictionary()
        {
            var inputDictionary = new Dictionary<string, bool>();

            using (var halClient = HalClientFactory.CreateAndConnect())
            {
                var inputNames = halClient.GetAuxInputNames();

                for (int i = 0; i < inputNames.Length; i++)
                {
                    inputDictionary.Add(inputNames[i], m_inputPinPollingClient.GetInputPinState(i+1));
                }
            }
            return inputDictionary;
        }

        public bool GetInputPinState(int index)
        {
            bool result = false;

            var client = m_inputPinPollingClient;

            if (client != null)
            {
                result = client.GetInputPinState(index);
            }
            return result;
        }

        public bool[] GetInputPinStates()
        {
            // No null check here, so this needs InitializeLocally to have created the polling
            // client.
            return m_inputPinPollingClient.GetInputPinStates();
        }

        /// <summary>
        ///   Return the latest region of interest image from the camera referred to by its name.
        /// </summary>
        /// <param name = "cameraName">Reference to the plate reader</param>
        /// <param name = "image">Return the latest available image from the specified camera</param>
        public void GetLastImage(string cameraName, RawImage image)
        {
            // The assertion only runs in debug builds. A release build passes a null image on to
            // the camera.
            Debug.Assert(image != null);

            // Unknown names return without touching the image.
            if (!m_camerasFromName.TryGetValue(cameraName, out var camera))
                return;

            camera.GetLastImage(image);
        }

        /// <summary>
        ///   Return the latest region of interest image and the region of interest used to captured it
        ///   from the camera referred to by its name.
        /// </summary>
        /// <param name = "cameraName">Reference to the plate reader</param>
        /// <param name = "image">Return the latest available image from the specified camera</param>
        /// <param name = "getLpr">
        ///   True to return the image with the region of interest applied to it;
        ///   False to return the region of interest for the image returned.
        /// </param>
        public void GetLastImage(string cameraName, RawImage image, bool getLpr)
        {
            // Throws once disposed. A null image is ignored without error.
            if (m_disposed)
                throw new ObjectDisposedException("PlateReader");

            if (image == null) return;

            // With getLpr set and a known LPR camera, the last processed LPR image is copied.
            // Otherwise, including for names that only match a plain camera, the raw last frame is
            // returned.
            if (getLpr)
            {
                var lprCamera = m_lprCamerasFromName[cameraName];
                if (lprCamera != null)
                {
                    lprCamera.CopyLastLprImageTo(image);
                    return;
                }
            }

            GetLastImage(cameraName, image);
        }

        /// <summary>
        /// Obtains the LPR camera name from its camera id
        /// </summary>
        /// <param name="cameraId">camera id</param>
        /// <returns>name of the camera or string empty</returns>
        public string GetLprCameraNameFromId(uint cameraId)
        {
            // Maps 1 to "Lpr Camera" and n to "Lpr Camera n". For example, 3 gives "Lpr Camera 3"
            // only if at least three cameras exist and that exact name, with matching case, is in
            // CamerasFromName. The bound counts every camera, not just LPR ones, and CameraNames
            // is null before initialisation.
            if (cameraId == 0)
                return String.Empty;

            if (cameraId > CameraNames.Length)
                return String.Empty;

            string lprCameraName = cameraId == 1 ? "Lpr Camera" : $"Lpr Camera {cameraId}";

            if (!this.CamerasFromName.ContainsKey(lprCameraName))
                return String.Empty;

            return lprCameraName;
        }

        public bool GetNewLastImage(string cameraName, ref RawImage image, DateTime timestamp)
        {
            // A null image is replaced by a new one even when the method then returns false.
            if (image == null)
                image = new RawImage();

            if (!m_camerasFromName.TryGetValue(cameraName, out var camera))
                return false;

            if (!camera.ExistsMoreRecentImage(timestamp))
                return false;

            camera.GetLastImage(image);
            return true;
        }

        public ILicensePlate GetNewLicensePlateFromCameraNames(string cameraName, string contextCameraName)
        {
            // Creates a plate bound to the given LPR and context camera names.
            return new LicensePlate(cameraName, contextCameraName);
        }

        /// <summary>
        /// Gets the next image in the list that was taken from the camera identified by the handle.
        /// </summary>
        /// <param name="cameraName">The unique name for a camera</param>
        /// <param name="index"></param>
        /// <returns>copy of the next RawImage taken by the camera, null if the camera does not exist</returns>
        [Obsolete]
        public RawImage GetNextWheelImage(string cameraName, ref int index)
        {
            // Always throws, whatever the arguments.
            throw new Exception("Not supported anymore.");
        }

        /// <summary>
        /// Gets the current state of all the digital outputs on the system.
        /// </summary>
        /// <returns>Returns a dictionary containing the state of all input and output pin, by port name</returns>
        public Dictionary<string, bool> GetOutputPinDictionary()
        {
            // Pairs relay names and states by position and expects the HAL to return equally long
            // arrays. Unlike GetOutputState, HAL errors are not caught here.
            var outputDictionary = new Dictionary<string, bool>();

            using (var halClient = HalClientFactory.CreateAndConnect())
            {
                var relayNames = halClient.GetRelaysNames();
                var relayStates = halClient.GetRelays();
                for (int i = 0; i < relayNames.Length; i++)
                {
                    outputDictionary.Add(relayNames[i], relayStates[i]);
                }
            }
            return outputDictionary;
        }

        /// <summary>
        /// Gets the state of an Output specified by its name.
        /// </summary>
        /// <param name="outputName">Name of the output relay to check.</param>
        /// <returns>Returns the state of the specified output relay.</returns>
        public OutputState GetOutputState(string outputName)
        {
            // Unknown relay names, HAL failures and out-of-range indexes all end in the catch and
            // return Unknown with a warning.
            try
            {
                var output = GetOutputIndex(outputName);
                using (var halClient = HalClientFactory.CreateAndConnect())
                {
                    bool[] outputStates = halClient.GetRelays();
                    return outputStates[output] ? OutputState.On : OutputState.Off;
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(LogHeader, $"Request for getting the output relay \"{outputName}\" FAILED. Returning {OutputState.Unknown}.", ex);
                return OutputState.Unknown;
            }               
        }

        public double GetPixelAverage(string pCameraName, PixelAverageType pPixelAverage)
        {
            // Returns 0.0 for every camera and average type.
            return 0.0;
        }

        public double GetRate(string cameraName, RateType rate)
        {
             // Frame rate comes from the plain camera. Every other rate type comes from the LPR
             // camera. Unknown names yield 0.0 either way.
             if (rate == RateType.Frame)
            {
                var camera = m_camerasFromName[cameraName];
                
                return camera?.FrameRate ?? 0.0;
            }
        
            var lprCamera = m_lprCamerasFromName[cameraName];
            return lprCamera?.GetRate(rate) ?? 0.0;
        }

        public List<Point> GetRegionOfInterest(string lprCameraName, out int imageWidth, out int imageHeight)
        {
            imageWidth = 0;
            imageHeight = 0;

            Point[] res = null;
            var lprCamera = m_lprCamerasFromName[lprCameraName];
            if (lprCamera != null)
            {
                res = lprCamera.GetRegionOfInterestSettings(out imageWidth, out imageHeight).DefaultRegion;
            }

            // Is this an index-based region of interest?
            var names = lprCameraName.Split("-".ToCharArray());
            if (names.Length == 2)
            {
                lprCamera = m_lprCamerasFromName[names[0]];
                if (lprCamera != null)
                {
                    var regionName = (names[1] == "Default") ? string.Empty : names[1];

                    // Retrieve the region of interest associated to this name
                    res = lprCamera.GetRegionOfInterestSettings(out imageWidth, out imageHeight).GetNamedRegion(regionName);
                }
            }

            // Null when neither lookup matched an LPR camera.
            return res?.ToList();
        }

        public ISpeedEstimatorController GetSpeedEstimatorController()
        {
            // Takes the first LPR camera, in dictionary enumeration order, that offers a
            // controller. Returns null when none does.
            var speedEstimatorController = m_lprCamerasFromName.Values
                .Select(lprCamera => lprCamera.GetSpeedEstimatorController())
                .FirstOrDefault(controller => controller != null);
            return speedEstimatorController;
        }

        public IVehicleDetection GetVehicleDetectionManager()
        {
            // Same first-match rule as GetSpeedEstimatorController.
            foreach (LprCamera lprCamera in m_lprCamerasFromName.Values)
            {
                IVehicleDetection vehicleDetection = lprCamera.GetVehicleDetectionManager();
                if (vehicleDetection != null)
                {
                    return vehicleDetection;
                }
            }
            return null;
        }

        public bool InitializeLocally(ILprAdapter lprAdapter, UserConfiguration userConfiguration, IH264Unit h264Unit)
        {
            m_h264 = h264Unit;

            // Only checked in debug builds. A null adapter fails at PlateReflectivity inside the
            // try and surfaces as InitializationException.
            Debug.Assert(lprAdapter != null);

            m_lprAdapter = lprAdapter;
            // Extension time sync is accepted only for the GPS and NTP modes; every other mode
            // makes SynchronizeClockFromExtension a logged no-op.
            m_acceptClockSynchronizationFromExtension = 
                userConfiguration.TimeSyncSettings.TimeSyncMode == TimeSyncMode.FromGps ||
                userConfiguration.TimeSyncSettings.TimeSyncMode == TimeSyncMode.FromNtp;

            m_recoveryPlateWatcher.RecoveryPlateReceived += OnRecoveryPlateWatcherReceived;
            m_recoveryResetButtonWatcher.Triggered += OnRecoveryResetButtonWatcherTriggered;

            try
            {
                // Counter trouble only disables monitoring; it never stops initialisation.
                if (!PlateReaderPerformanceCounterFactory.ValidatePerfCounterExists())
                {
                    Log.LogWarning(LogHeader, "Performance counters are either missing or corrupted.");
                    m_canMonitorPerformance = false;
                }
                else
                {
                    Log.LogInformation(LogHeader, "Performance counters are present and valid.");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(LogHeader, "Error occurred while refreshing performance counters. Performance counters may be corrupted.", ex);
                m_canMonitorPerformance = false;
            }

            try
            {
                // The order matters: inputs must exist before the coordinator, which takes the
                // polling client, and before the cameras, whose imager may start delivering pin
                // states to the history holder as soon as it starts.
                InitializeLogFile();
                InitializeIoServices();
                InitializeVersionInfo();
                InitializeOutputs();
                InitializeInputs();
                InitializePlateReadCoordinator(userConfiguration.ReadModeConfiguration, m_inputPinPollingClient);
                InitializeCameras(lprAdapter.PlateReflectivity, userConfiguration);

                // Runs only after every camera exists, so each camera can resolve its context and
                // tire names against the full map.
                AttachContextAndTires();
            }
            catch (Exception ex)
            {
                Log.LogError(LogHeader, "Cannot initialize application.", ex);
                throw new InitializationException(ex);
            }

            // Until this line CamerasFromName, and so CameraNames, is null.
            CamerasFromName = GetCameraInfos(false);

            // Create our LPR camera's and associated LPR components.
            foreach (Camera camera in m_camerasFromName.Values)
            {
                if (camera.Purpose == CameraPurposeType.Lpr || camera.Purpose == CameraPurposeType.ContextLpr)
                {
                    var memoryLogger = new LowOverheadMemoryLogger(LogHeader + " (Verbose)", camera.Name);

                    ILprToContext lprToContext = null;
                    // The LPR-to-context link is only built when vehicle class reading is enabled;
                    // otherwise null is passed to the launcher.
                    if (userConfiguration.VehicleClassReading)
                    {
                        lprToContext = userConfiguration.VehicleDetectionConfiguration.GetLprToContext();
                    }

                    var launcherAdapter = m_lprAdapter.GetLauncher(camera.CameraId, camera.Name, lprToContext);

                    m_lprCamerasFromName.Add(camera.Name,
                       new LprCamera(camera, GetAssociatedContextCamera(camera), this, launcherAdapter, m_recoveryPlateWatcher, userConfiguration, m_inputPinStateHistoryHolder, memoryLogger));
                }
                else if (camera.Purpose == CameraPurposeType.Context &&
                         userConfiguration.ExposureSettingsContext != null)
                {
                    // Context cameras get their exposure here. Because LPR exposures are applied
                    // in the next loop, the LPR setting decides UseAutoExposure whenever both are
                    // configured.
                    SetExposureConfiguration(camera.Name, userConfiguration.ExposureSettingsContext);
                }
            }

            foreach (var lprCamera in m_lprCamerasFromName.Values)
            {
                // The read handler is attached and the current active state copied before the
                // threads start, so the first read already reaches BestPlateChanged under the
                // coordinator's state.
                lprCamera.RaiseBestPlateEvent += RaiseBestPlateHandler;

                lprCamera.BestPlateReadActivate = m_plateReadCoordinator.PlateReadActive;

                lprCamera.StartLprThreads();

                // ExposuresSettings used if present, otherwise no change.
                if (userConfiguration.ExposureSettings != null)
                {
                    SetExposureConfiguration(lprCamera.Name, userConfiguration.ExposureSettings);
                }
            }

        
            // Turned on only after every LPR camera has started.
            HalHelper.TryHalOperation(client => client.StatusPlatereader = true, "Activating StatusPlatereader", LogHeader);

            return true;
        }

        // Prepare for significant/potential time change (used to temporarily disable stamp validation checks)
        public void PrepareForSystemTimeChange()
        {
        }

        public void SetCameraEnabled(string cameraName, bool isEnabled)
        {
            // An unknown name is logged and changes nothing.
            var camera = m_camerasFromName[cameraName];
            if (camera == null)
            {
                Log.LogWarning(LogHeader,
                               $"Refusing request for {(isEnabled ? "ENABLING" : "DISABLING")} LPR camera '{cameraName}'. Camera not found.");
                return;
            }

            // The log names the tire and context cameras, but only the named camera's
            // CameraEnabled is set here.
            Log.LogInformation(LogHeader,
                               $"Processing request for {(isEnabled ? "ENABLING" : "DISABLING")} LPR camera '{cameraName}' (and '{camera.TireCameraName}', '{camera.ContextCameraName}')");
            camera.CameraEnabled = isEnabled;
        }

        /// <summary>
        /// Sets the currently used exposure level for the camera's exposure.
        /// </summary>
        /// <param name="cameraName">If the cameraName can't be recognized, the exposure doesn't do anything</param>
        /// <param name="exposureIndex"></param>
        public bool SetExposure(string cameraName, int exposureIndex)
        {
            // Returns false for an unknown camera or one without exposure control. Otherwise it
            // sets the index and returns true, even if counting then fails.
            var camera = m_camerasFromName[cameraName];

            if (camera == null || !camera.UseExposure)
                return false;

            camera.CurrentExposureIndex = exposureIndex;

            // The flag check matters: when monitoring was disabled in the constructor the counters
            // are null, and locking on null would throw.
            if (m_canMonitorPerformance)
            {
                try
                {
                    // Renaming the shared counter instance and incrementing it happen under one
                    // lock, so concurrent calls cannot count against another camera's name. The
                    // first failure disables all later counting.
                    lock (m_exposureSetPerSecondCounter)
                    {
                        m_exposureSetPerSecondCounter.InstanceName = cameraName;
                        m_exposureSetPerSecondCounter.Increment();
                        m_exposureSetPerSecondCounterTotal.Increment();
                    }
                }
                catch (InvalidOperationException ioe)
                {
                    m_canMonitorPerformance = false;
                    Log.LogWarning(LogHeader, "Unable to use exposure performance counter.", ioe);
                }
                catch (Win32Exception e)
                {
                    m_canMonitorPerformance = false;
                    Log.LogWarning(LogHeader, "Unable to use exposure performance counter.", e);
                }
            }

            return true;
        }

        public void SetExposureConfiguration(string cameraName, CameraExposureSettings exposureSettings)
        {
            // Unknown names are ignored without changing UseAutoExposure.
            var camera = m_camerasFromName[cameraName];

            if (camera == null) return;

            camera.SetExposureConfiguration(exposureSettings);

            // Only FixedShutter turns auto exposure off. Every other mode turns it back on.
            UseAutoExposure = exposureSettings.ExposureMode != ExposureMode.FixedShutter;
        }

        public SetFocusExposureResult SetFocusExposure(string cameraName, double exposureLevel, bool flashEnabled)
        {
            // Returns null for an unknown camera.
            var camera = m_camerasFromName[cameraName];
            return camera?.SetFocusExposure(exposureLevel, flashEnabled);
        }

        public void SetFocusRectangle(string cameraName, Rectangle focusRectangle)
        {
            var camera = m_camerasFromName[cameraName];
            camera?.SetFocusRectangle(focusRectangle);
        }

        public void SetGain(string cameraName, double gain)
        {
            // Ignored for unknown cameras and for cameras without exposure control.
            var camera = m_camerasFromName[cameraName];

            if (camera == null || !camera.UseExposure)
                return;

            camera.SetGain(gain);
        }

        public void SetIris(string cameraName, double absolutePosition)
        {
            // Unknown names are ignored.
            var camera = m_camerasFromName[cameraName];
            camera?.SetIris(absolutePosition);
        }

        /// <summary>
        /// Sets the state of an Output specified by its name.
        /// </summary>
        /// <param name="outputName">Name of the output relay to change</param>
        /// <param name="state">Desired state to set the output relay to.</param>
        public void SetOutputState(string outputName, OutputState state)
        {
            // We accept only Enable or Disable.
            if (OutputState.On != state && OutputState.Off != state)
                return;

            // Any other state is dropped without a log entry. The relay is looked up by exact,
            // case-sensitive name, and failures are logged rather than thrown.
            try
            {
                Log.LogDebug(LogHeader, $"Processing request for setting the output relay \"{outputName}\" to state '{state}'.");
                var output = GetOutputIndex(outputName);
                using (var halClient = HalClientFactory.CreateAndConnect())
                {
                    halClient.SetRelay(output, state: (state == OutputState.On));
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(LogHeader, $"Request for setting the output relay \"{outputName}\" to state '{state}' FAILED.", ex);
            }
        }

        /// <summary>
        ///   Sets the four corners of the region of interest, for specifics about the order refer to <see cref = "PointF" />
        /// </summary>
        /// <param name = "lprCameraName">Reference to the plate reader</param>
        /// <param name = "coordinates">The points that make the region of interest</param>
        /// <param name="imageWidth">Width of images region of interest was determined on.</param>
        /// <param name="imageHeight">Height of images region of interest was determined on.</param>
        public void SetRegionOfInterest(string lprCameraName, Point2D[] coordinates, int imageWidth, int imageHeight)
        {
            var lprCamera = m_lprCamerasFromName[lprCameraName];

            var zones = new NamedRegions();

            // Compute point that are relative to the image
            var imagePoints = coordinates?.Select(c => new Point((int)c.X, (int)c.Y)).ToArray();
            if (lprCamera != null)
            {
                zones.DefaultRegion = imagePoints;
                lprCamera.SetRegionOfInterestSettings(zones, imageWidth, imageHeight);
                return;
            }

            // Splitting on the '-' character matches the naming used by GetRegionOfInterest. For
            // example, "Lpr Camera-Lane2" targets region "Lane2" of camera "Lpr Camera".
            var names = lprCameraName.Split("-"[0]);
            if (names.Length == 2 && m_supportsMultiLane)
            {
                lprCamera = m_lprCamerasFromName[names[0]];
                if (lprCamera != null)
                {
                    if (names[1] == "Default")
                    {
                        zones.DefaultRegion = imagePoints;
                        lprCamera.SetRegionOfInterestSettings(zones, imageWidth, imageHeight);
                    }
                    else
                    {
                        zones = lprCamera.GetRegionOfInterestSettings(out var prevImageWidth, out var prevImageHeight);

                        zones.SetNamedRegion(names[1], imagePoints);
                        lprCamera.SetRegionOfInterestSettings(zones, imageWidth, imageHeight);
                    }
                }
            }
        }

        public bool SetDualLaneConfiguration(string cameraName, DualLaneSettings dualLaneSettings)
        {
            // Returns false for an unknown LPR camera and true once the settings have been handed
            // over.
            var lprCamera = m_lprCamerasFromName[cameraName];

            if (lprCamera == null) return false;

            lprCamera.SetDualLaneSettings(dualLaneSettings);
            return true;
        }

        [Obsolete("This method should not be called anymore.")]
        public void SetShutterSpeed(string cameraName, int shutterSpeed)
        {
        }

        public void SynchronizeCameraClocks()
        {
        }

        /// <summary>
        ///   Synchronize local clock with the NTP server.
        /// </summary>
        /// <param name = "pSntpServerName">Server who's time will be used to update the local clock.</param>
        /// <returns></returns>
        public bool SynchronizeClock(string pSntpServerName)
        {
            if (!HardwareAbstractionFactory.Current.CanUpdateClock)
            {
                Log.LogWarning(LogHeader, "Local clock synchronization skipped on this platform.");
                return false;
            }

            try
            {
                var sntpClient = new SNTPClient(pSntpServerName);
                sntpClient.Connect(true);

                SynchronizeCameraClocks();

                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning(LogHeader, "Could not synchronize the clock.", ex);
                return false;
            }
        }

        /// <summary>
        ///   Synchronize local clock with an extension watchdog via gps.
        /// </summary>
        /// <param name = "offset">Difference in time in seconds between local and extension clock.</param>
        /// <returns>DateTime of when clock was set.</returns>
        public DateTime SynchronizeClockFromExtension(double offset)
        {
            if (!m_acceptClockSynchronizationFromExtension)
            {
                Log.LogInformation(LogHeader, "Local clock synchronization from extension is ignored because of time synchronization source.");
                return QuickDateTime.Now;
            }

            if (!HardwareAbstractionFactory.Current.CanUpdateClock)
            {
                Log.LogWarning(LogHeader, "Local clock synchronization skipped on this platform.");
                return QuickDateTime.Now;
            }

            PrepareForSystemTimeChange();

            DateTime time = Time.SynchronizeDateTime(offset);

            SynchronizeCameraClocks();

            return time;
        }

        public void TriggerSingleRead(string lprCameraName)
        {
            if (m_lprCamerasFromName[lprCameraName] == null)
            {
                throw new ArgumentException(
                    $"{lprCameraName} is not a valid LPR camera name. No camera with that name is configurate for the Sharp");
            }

            m_plateReadCoordinator.TriggerSingleRead(lprCameraName);
        }

        public void UpdateLastPlate(string cameraName, ILicensePlate licensePlate)
        {
            // The cast requires the concrete LicensePlate type. An unknown camera leaves the plate
            // untouched.
            var lprCamera = m_lprCamerasFromName[cameraName];

            if (lprCamera == null) return;

            lprCamera.CopyLastLicensePlateTo((LicensePlate)licensePlate);
        }

        private static void InitializeLogFile()
        {
            var logFileName = Assembly.GetExecutingAssembly().Location + ".log";
            ((DefaultTraceListener)Trace.Listeners[0]).LogFileName = logFileName;
            ((DefaultTraceListener)Debug.Listeners[0]).LogFileName = logFileName;
        }

        /// <summary>
        /// Clears the context boundary of a license plate that carries a context image.
        /// </summary>
        /// <param name="licensePlate"></param>  
        private static void TranslateToContextCoodinates(LicensePlate licensePlate)
        {
            // Plates without a context image keep their boundary, and a null plate is tolerated.
            if (licensePlate?.ContextImage == null) return;

            licensePlate.ContextBoundary = Rectangle2d.Empty;
        }

        private void AttachContextAndTires()
        {
            foreach (var cam in m_cameras)
            {
                cam.AttachContextAndTires(m_camerasFromName);
            }
        }
        private Camera GetAssociatedContextCamera(Camera camera)
        {
            if (camera.Purpose == CameraPurposeType.Lpr)
            {
                return m_camerasFromName[camera.ContextCameraName];
            }
            else if (camera.Purpose == CameraPurposeType.ContextLpr)
            {
                return camera;
            }
            return null;
        }

        private uint GetOutputIndex(string outputName)
        {
            for (int i = 0; i < m_outputNames.Count; i++)
            {
                if (String.Compare(m_outputNames[i], outputName, ignoreCase: false) == 0)
                {
                    return (uint) i;
                }
            }
            throw new System.ArgumentException("There is no Output Relay found with name \"" + outputName + "\" within the " + m_outputNames.Count + " registered relays.");
        }

        private void InitializeCameras(string lprPlateReflectivity, UserConfiguration userConfiguration)          
        {
            var cameraSettings = m_configurationHelper
                .GetCameraSettings(lprPlateReflectivity, m_hardwareConfiguration, userConfiguration);

            foreach (CameraSetting cameraSetting in cameraSettings)
            {
                // For Gvp cameras the channel number is also printed as its GvpChannelType name.
                Log.LogInformation(LogHeader, $"[Camera configuration] {cameraSetting.CameraType} camera '{cameraSetting.Name}' on channel #{cameraSetting.Channel}{(cameraSetting.CameraType== CameraType.Gvp ? $" ({(GvpChannelType)cameraSetting.Channel})" : "")}");
            }
          
            
            if( cameraSettings.Length > 0)
            {
                m_imager = ImagerFactory.CreateImager(cameraSettings[0].CameraType, cameraSettings, m_hardwareConfiguration.LprSensorType, m_hardwareConfiguration.ContextSensorType);
            }
            // Create cameras
            for (int index = 0; index < cameraSettings.Length; index++)
            {
                var cameraSetting = cameraSettings[index];
                Camera createdCamera = m_imager.CreateCamera(cameraSetting);
                createdCamera.CameraId = index;

                // The camera joins m_cameras before the duplicate check, so a camera rejected
                // there is still disposed by Dispose.
                m_cameras.Add(createdCamera);

                // The name map ignores case, so names that differ only in case count as
                // duplicates.
                if (m_camerasFromName.ContainsKey(createdCamera.Name))
                {
                    throw new Exception($"Non unique camera identifier {createdCamera.Name} in IMM");
                }

                m_camerasFromName.Add(createdCamera.Name, createdCamera);
                m_h264ErrorReported = false;
                createdCamera.NewImageHandler += H264_NewImageHandler;
            }

            // Only imagers that report pin states feed the history holder.
            m_inputPinStateProvider = m_imager as IInputPinStateProvider;
            if (m_inputPinStateProvider != null)
            {
                m_inputPinStateProvider.InputPinStatesMeasured += OnInputPinStateProviderInputPinStatesMeasured;
            }
            else
            {
                Log.LogWarning(LogHeader, "There is no IInputPinStateProvider available.");
            }
            

            // Start imager first, then cameras
            if (m_imager != null)
            {
                m_imager.Start();
            }

            foreach (Camera camera in m_cameras)
            {
                camera.Start();
            }
        }

        private void InitializeInputs()
        {
            m_inputPinStateHistoryHolder = new InputPinStateHistoryHolder(Log.LogClient);
            using (var halClient = HalClientFactory.CreateAndConnect())
            {
                m_inputPinStateHistoryHolder.SetInputPinNames(halClient.GetAuxInputNames());
            }

            m_inputPinPollingClient = new InputPinPollingClient();
            m_inputPinPollingClient.InputPinStateChanged += OnInputPinStateChanged;
        }

        private void InitializeIoServices()
        {
            try
            {
                m_ioServicesAdapter = new IoServicesAdapter(this, m_hardwareConfiguration.GpsPort);
            }
            catch (Exception ex)
            {
                m_ioServicesAdapter = null;
                Log.LogError(LogHeader, "Could not connect to IO services.", ex);
            }
        }

        /// <summary>
        /// Obtains names of all output relay available on the platform.
        /// </summary>
        private void InitializeOutputs()
        {
            try
            {
                string[] outputNames;
                using (var halclient = HalClientFactory.CreateAndConnect()) 
                {
                    outputNames = halclient.GetRelaysNames();
                }
                if (outputNames.Length == 0)
                {
                    Log.LogInformation(LogHeader, "There are no output relays to register, check your Hardware.config file");
                }
                else
                {
                    Log.LogInformation(LogHeader, $"There are {outputNames.Length} output relays to register");

                    foreach (var outputName in outputNames)
                    {
                        Log.LogDebug(LogHeader, $"Registering output relays \"{outputName}\"");
                        m_outputNames.Add(outputName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(LogHeader, "Error while setting the output relays information. Some may be missing.", ex);
            }
        }

        private void InitializePlateReadCoordinator(ReadModeConfiguration readModeConfiguration, IInputPinPollingClient inputPinPollingClient)
        {
            m_plateReadCoordinator = PlateReadCoordinatorFactory.BuildPlateReadCoordinator(readModeConfiguration, inputPinPollingClient);
           
            m_plateReadCoordinator.PlateReadTriggered += OnPlateReadTriggered;
            m_plateReadCoordinator.PlateReadActiveChanged += OnPlateReadActiveChanged;           
            
        }

        private void InitializeVersionInfo()
        {
            var hardware = new QualaZo.Common.Objects.PlateReader.Interface.Hardware(m_hardwareConfiguration.HardwareName);
            m_versionInfo = new QualaZo.Common.Objects.PlateReader.Interface.VersionInfo(hardware);
        }

        private void StartMonitoringPasswordRecovery()
        {
            // Set portal recovery watch to 2 hours unless a debug variable is present.
            int waitTimeInSec = 7200;
            int waitTimeTest;
            string test = Environment.GetEnvironmentVariable("DEBUG_PR_PWD_RECOVERY_TIME");
            if (int.TryParse(test, out waitTimeTest))
            {
                if (waitTimeTest < 1)
                    waitTimeTest = 1;
                if (waitTimeTest > 7200)
                    waitTimeTest = 7200;

                Log.LogInformation(LogHeader, $"Portal password reset: The environment variable DEBUG_PR_PWD_RECOVERY_TIME (\"{test}\"=>{waitTimeTest}) will override the default wait timeout.");
                waitTimeInSec = waitTimeTest;
            }

            RecoveringUntil = DateTime.UtcNow + TimeSpan.FromSeconds(waitTimeInSec);

            m_resetPasswordTimer.Change(0, 1000);
        }

        private void StopMonitoringPasswordRecovery()
        {
            m_resetPasswordTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private static void TimeToCheckResetPasswordRemainingTime(object state)
        {
            // Skips this tick when a previous one is still running. The finally block clears the
            // flag even when the tick fails.
            if (s_isCheckingRemainingTime)
                return;

            s_isCheckingRemainingTime = true;
            var this_ = (PlateReader)state;
            try
            {
                var now = DateTime.UtcNow;
                TimeSpan recoveryTimeRemaining = now > this_.RecoveringUntil ? TimeSpan.FromSeconds(0) : (this_.RecoveringUntil - now);

                if (!this_.RecoveryResetButton && this_.RecoveryPlateNumber == null) // Nothing to watch?
                {
                    Log.LogInformation(LogHeader, "Portal password reset: Operation finished. Stop watching plate and reset button.");
                    this_.StopMonitoringPasswordRecovery();
                }
                else
                {
                    var handler = this_.RecoveryTimeRemaining;
                    handler?.Invoke(this_, recoveryTimeRemaining);
                    // Zero is only reached through the floor, that is, once the deadline has
                    // passed.
                    if (recoveryTimeRemaining == TimeSpan.FromSeconds(0))
                    {
                        Log.LogWarning(LogHeader, "Portal password reset: Time elapsed. Stop watching plate and reset button.");
                        this_.StopMonitoringPasswordRecovery();
                        // Each setter returns early if its watch is already off. Otherwise it
                        // disarms the watch and resets RecoveringUntil to MinValue.
                        this_.RecoveryPlateNumber = null;
                        this_.RecoveryResetButton = false;
                    };
                }
            }
            catch (Exception)
            {
                //Ignore
            }
            finally
            {
                s_isCheckingRemainingTime = false;
            }
        }

        #endregion // Private methods
    }
}
