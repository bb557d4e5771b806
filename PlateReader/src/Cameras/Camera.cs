/*
 * Wraps one camera channel adapter and routes its frames through focus scoring, a buffer of recent
 * images, frame counting and an image event. Start subscribes to the adapter, and every frame then
 * takes that same path. Exposure, gain, iris and focus-mode calls go to a CameraExposureManager.
 * That manager is built at construction from XML settings whose ranges are clipped to what the
 * channel supports. Readers poll GetNewLastImage with the timestamp they last saw, and a counter
 * logs a warning when no newer frame arrives for a long run of calls. AttachContextAndTires needs
 * every associated camera already present in the name dictionary it receives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.PlateReader.AutoExposure;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.VideoAnalytics.ImageProcessing.Interface;
using QualaZo.Common.Utilities;
using static Lantedor.LicensePlateManagement.PlateReader.Adapters.LprAdapter;
using QualaZo.Common.Utilities.Collections;
using QualaZo.Common.Utilities.Factory;
using Log = Lantedor.LicensePlateManagement.Logger.Log;
using QualaZo.Common.Objects.PlateReader.Interface;
using System.Text;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Shares one image storage between the adapter's event path, which writes frames, and the
    /// reader methods, which fetch the latest or the closest-matching frame.
    /// </summary>
    public class Camera : CameraInfo, ICameraImagesReader, IDisposable, IAutoExposureControllableCamera
    {
        public delegate void NewImageDelegate(RawImage image);

        #region fields

        /// <summary>
        /// Taken unchanged from the settings and may be null or empty; the names are resolved only
        /// when AttachContextAndTires runs.
        /// </summary>
        private readonly string[] m_associatedCameraNames;
        private readonly ICameraChannelAdapter m_channelAdapter;
        private readonly CameraExposureManager m_exposureManager;
        /// <summary>
        /// An empty rectangle makes the focus estimator measure the whole frame; BeginZoomAndFocus
        /// resets it to empty.
        /// </summary>
        private Rectangle m_focusRectangle;
        private readonly FrameRateCalculator m_frameRateCalculator;
        private readonly IFocusEstimator m_iFocusEstimator;
        /// <summary>
        /// Counts consecutive GetNewLastImage calls that found no newer frame; it goes back to zero
        /// as soon as one is found.
        /// </summary>
        private long m_starvingCount;

        #endregion

        #region constructor

        public Camera(CameraSetting cameraSetting, ICameraChannelAdapter channelAdapter)
        {
            // Stays -1 until a caller assigns an id through the public setter.
            CameraId = -1;
            CameraType = cameraSetting.CameraType;
            GrabMode = cameraSetting.GrabModeType;
            Name = cameraSetting.Name;
            Purpose = cameraSetting.Purpose;
            Lens = cameraSetting.Lens;
            // Dimensions come from the adapter, not the settings; each incoming frame and each
            // focus rectangle is checked against them.
            Width = channelAdapter.Width;
            Height = channelAdapter.Height;
            TraceParameters(cameraSetting, Width, Height);
            // Only GrabModeType.Colour counts as colour; every other grab mode is treated as not
            // colour.
            IsColour = GrabMode == GrabModeType.Colour;

            m_associatedCameraNames = cameraSetting.AssociatedCameraNames;
            PositionAndOrientation = cameraSetting.PositionAndOrientation;

            m_channelAdapter = channelAdapter;
            m_frameRateCalculator = new FrameRateCalculator(Name);
            
            // The exposure manager exists before its events are hooked, so the handlers below can
            // call it directly.
            m_exposureManager = CreateExposureManager(cameraSetting, m_channelAdapter);
            m_exposureManager.AutoExposureRestartRequested += RestartAutoExposure;
            // Each progression change refreshes the cloned exposure-time array.
            m_exposureManager.ExposureProgressionChanged += () => ClonedExposuresArrayToUseForExtensionOnly = m_exposureManager.GetAllExposureTimes();
            // Seeds the array so it holds the current exposure times before the first change event
            // fires.
            ClonedExposuresArrayToUseForExtensionOnly = m_exposureManager.GetAllExposureTimes();

            // Loaded from the named assembly through ClassFactory; it is used only while focus
            // mode is active.
            m_iFocusEstimator = ClassFactory<IFocusEstimator>.Create("Lantedor.ImageProcessing.dll");
        }

        #endregion

        #region Properties

        public bool CameraEnabled
        {
            get
            {
                // Reads and writes of the enabled flag go through a dedicated lock object.
                lock (m_cameraEnabledLock)
                    return m_cameraEnabled;
            }
            set
            {
                lock (m_cameraEnabledLock)
                    m_cameraEnabled = value;
            }
        }

        public int CameraId { get; set; }

        public CameraType CameraType { get; private set; }

        public int CurrentExposureIndex
        {
            get { return m_exposureManager.CurrentExposureIndex; }
            set { m_exposureManager.CurrentExposureIndex = value; }
        }

        private GrabModeType GrabMode { get; }
        public ExposureCapabilities ExposureCapabilities => m_exposureManager.ExposureCapabilities;
        public double FrameRate => m_frameRateCalculator.FrameRate;
        public CameraLens Lens { get; }
        public int NumExposures => m_exposureManager.NumExposures;

        public PositionAndOrientation PositionAndOrientation { get; private set; }
        /// <summary>
        /// With fewer than two exposures in the sequence there is nothing to alternate, so this
        /// reports false.
        /// </summary>
        public bool UseExposure => NumExposures >= 2;

        #endregion

        #region Events

        public event AutoExposureRestartRequestedDelegate AutoExposureRestartRequested;
        public event Action<RawImage> NewImageHandler;

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases the adapter and the exposure manager; suppressing finalization keeps the
        /// finalizer from running afterward.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed objects are disposed only when disposing is true; the finalizer passes false, so
        /// that path releases nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_channelAdapter.Dispose();
                m_exposureManager.Dispose();
            }
        }

        ~Camera()
        {
            Dispose(false);
        }

        #endregion

        #region Event Handlers

        private void OnChannelNewImageReceived(RawImage image)
        {
            // A size mismatch is only logged; the frame is still scored, stored and forwarded.
            if (image.Width != Width || image.Height != Height)
                Log.LogError("Plate Reader", "Unexpected image dimension.");

            // The focus score is set before the frame is stored and raised, so both storage and
            // subscribers see the same value.
            SetFocusQuality(image);

            // Frames are counted only after they are stored.
            m_imageStorage.OnImageReceived(image);
            m_frameRateCalculator.IncrementNumFramesGrabbed();
            // Subscribers are notified last, once the frame is already in storage.
            NewImageHandler?.Invoke(image);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only LPR and reverse cameras bind to others; every other purpose returns at once, as
        /// does a camera with no associated names.
        /// </summary>
        public void AttachContextAndTires(SafeDictionary<string, Camera> camerasFromName)
        {
            if (Purpose != CameraPurposeType.Lpr && Purpose != CameraPurposeType.Reverse)
                return;
            if (m_associatedCameraNames == null || m_associatedCameraNames.Length == 0)
                return;

            foreach (var associatedName in m_associatedCameraNames)
            {
                // A lookup that yields null is reported as an undefined camera.
                var cameraInfo = camerasFromName[associatedName];
                if (cameraInfo == null)
                    throw new Exception($"The associated camera {associatedName} is not defined");

                if (cameraInfo.Purpose == CameraPurposeType.Context)
                {
                    // Each plate camera may hold only one context camera; a second context camera
                    // throws.
                    if (ContextCameraName != null)
                        throw new Exception($"More than 1 context camera for camera {Name}");
                    ContextCameraName = associatedName;
                    Log.LogInformation("Plate Reader",
                        $"LPR camera '{Name}' bounds to context camera '{associatedName}'.");
                }
                else if (cameraInfo.Purpose == CameraPurposeType.Tire)
                {
                    // At most one tire camera is allowed per plate camera.
                    if (TireCameraName != null)
                        throw new Exception($"More than 1 tire camera for camera {Name}");
                    TireCameraName = associatedName;
                    Log.LogInformation("Plate Reader",
                        $"LPR camera '{Name}' bounds to tire camera '{associatedName}'.");
                }
                else if (cameraInfo.Purpose == CameraPurposeType.Reverse)
                {
                    if (ContextCameraName != null)
                        throw new Exception($"More than 1 context camera for camera {Name}");
                    ContextCameraName = associatedName;
                    Log.LogInformation("Plate Reader",
                        $"LPR camera '{Name}' bounds to context camera '{associatedName}'.");
                }
                else
                {
                    // Any other purpose, such as a second LPR camera, is a configuration error.
                    throw new Exception($"The associated camera {associatedName} is not a tire or a context camera");
                }
            }
        }

        public BeginZoomAndFocusResult BeginZoomAndFocus(TimeSpan timeout, Action actionToPerformOnStart, Action actionToPerformOnEnd)
        {
            // Clears any earlier rectangle so the whole frame is measured until SetFocusRectangle
            // supplies a new one.
            m_focusRectangle = new Rectangle();
            return m_exposureManager.BeginZoomAndFocus(timeout, actionToPerformOnStart, actionToPerformOnEnd);
        }

        /// <summary>
        /// The base camera applies no gain scaling and returns 1.0 for any gain; derived cameras
        /// may override this.
        /// </summary>
        public virtual float ComputeGainFactor(int gain)
        {
            return 1.0f;
        }

        public void EndZoomAndFocus()
        {
            m_exposureManager.EndZoomAndFocus();
        }
        
        public virtual bool ExistsMoreRecentImage(DateTime pTimeStamp)
        {
            return m_imageStorage.ExistsMoreRecentImage(pTimeStamp);
        }

        public virtual ImageAssociationQuality GetClosestImage(RawImage image, ImageStamp imageStamp, bool resize)
        {
            // Resizing is not supported here, so passing true always throws.
            if (resize)
                throw new NotImplementedException();
             
            return m_imageStorage.GetClosestImage(image, imageStamp);
        }

        public CameraExposureSettings GetDefaultExposureConfiguration()
        {
            return m_exposureManager.DefaultExposureSettings;
        }

        public double GetGain()
        {
            return m_exposureManager.GetGain();
        }

        public virtual void GetLastImage(RawImage rawImage)
        {
            m_imageStorage.GetLastImage(rawImage);
        }

        /// <summary>
        /// Ask the camera for the most recent image available, provided one more recent than dateTime exists.
        /// If image is null, a new RawImage is created and filled.
        /// </summary>
        /// <returns>True if an image was filled, False if no more recent image exists</returns>
        public bool GetNewLastImage(string dummy, ref RawImage image, DateTime dateTime)
        {
            if (!ExistsMoreRecentImage(dateTime))
            {
                // Post-increment makes the warning fire exactly once, on the 1001st consecutive
                // miss, when the count goes from 1000 to 1001.
                if (m_starvingCount++ == 1000)
                {
                    string error = "GetNewLastImage didn't return an image for a while. " +
                                   "Requested timestamp: '" + dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "', " +
                                   "Most recent image: '" +
                                   m_imageStorage.MostRecentImageTimeStamp().ToString("yyyy-MM-dd HH:mm:ss.fff") + "'";
                    Log.LogWarning("Plate Reader", error);
                }
                return false;
            }
            else if (m_starvingCount > 1000)
            {
                string warning = "GetNewLastImage stopped starving at count " + m_starvingCount +
                                 ". Requested timestamp: '" + dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                                 "'. Returning to normal operation.";
                Log.LogWarning("Plate Reader", warning);
            }
            // Any successful lookup ends the starving run, whether or not a warning was logged.
            m_starvingCount = 0;

            // This allocation is why the image is passed by ref: the caller receives the new
            // instance.
            if (image == null)
                image = new RawImage();

            // Fills the caller's image in place with the newest stored frame.
            m_imageStorage.GetLastImage(image);

            return true;
        }

        public bool IsEnabled()
        {
            return m_cameraEnabled;
        }

        public void SetExposureByAutoExposure(int exposureIndex, IrisCommand irisCommand)
        {
            m_exposureManager.SetExposureByAutoExposure(exposureIndex, irisCommand);
        }

        public void SetExposureSequenceByAutoExposure(IReadOnlyList<ExposureTimeGainFlashTag> exposures, bool stopRepeatedCommands)
        {
            m_exposureManager.SetExposureSequenceByAutoExposure(exposures, stopRepeatedCommands);
        }

        public void SetRepeatedExposureByAutoExposure(int sequencerFrameIndex, int sequencerFrameCount, ExposureTimeGainFlashTag exposure)
        {
            m_exposureManager.SetRepeatedExposureByAutoExposure(sequencerFrameIndex, sequencerFrameCount, exposure);
        }

        public void SetExposureConfiguration(CameraExposureSettings exposureSetting)
        {
            m_exposureManager.SetExposureConfiguration(exposureSetting);
        }

        public SetFocusExposureResult SetFocusExposure(double exposureLevel, bool flashEnabled)
        {
            return m_exposureManager.SetFocusExposure(exposureLevel, flashEnabled);
        }

        public void SetFocusRectangle(Rectangle rectangle)
        {
            // Rejects any rectangle that leaves the frame or has no area. On a 1920-wide frame,
            // X=1800 with Width=200 gives Right=2000, so it is rejected.
            if (rectangle.X < 0 || rectangle.Y < 0 || rectangle.Right > Width || rectangle.Bottom > Height || rectangle.Width <= 0 || rectangle.Height <= 0)
            {
                Log.LogWarning("Plate Reader", $"Invalid rectangle received (X={rectangle.X}, Y={rectangle.Y}, Width={rectangle.Width}, Height={rectangle.Height}");
                // An empty rectangle falls back to whole-frame focus measurement instead of
                // keeping the previous rectangle.
                m_focusRectangle = Rectangle.Empty;
            }
            else
            {
                m_focusRectangle = rectangle;
            }
        }

        public void SetGain(double gain)
        {
            m_exposureManager.SetGain(gain);
        }

        public void SetIris(double absolutePosition)
        {
            m_exposureManager.SetIris(absolutePosition);
        }

        public virtual void Start()
        {
            // Frames are processed only after this subscription; the exposure manager is started
            // afterward.
            m_channelAdapter.OnNewImageReceived += OnChannelNewImageReceived;

            m_exposureManager.Start();
        }
        #endregion

        #region Private methods

        static CameraExposureManager CreateExposureManager(CameraSetting cameraSetting, ICameraChannelAdapter channelAdapter)
        {
            // Loads the auto-exposure settings, the default settings and both capability ranges
            // from the camera's XML file and options.
            AutoExposureSettingsLoader.FromXmlFile(cameraSetting.ConfigFilename, cameraSetting.ConfigOptions, out AutoExposureSettings autoExposureSettings, out CameraExposureSettings defaultExposureSettings, out ExposureCapabilities autoExposureCapabilities, out ExposureCapabilities fixedExposureCapabilities);

            ExposureCapabilities channelExposureCapabilities = channelAdapter.ExposureCapabilities;

            // Auto and fixed ranges are clipped to the channel first. The defaults are then
            // clipped to the already-clipped auto range, so they satisfy both.
            autoExposureCapabilities = ExposureCapabilitiesIntersection(autoExposureCapabilities, channelExposureCapabilities);
            fixedExposureCapabilities = ExposureCapabilitiesIntersection(fixedExposureCapabilities, channelExposureCapabilities);
            defaultExposureSettings = ExposureCapabilitiesIntersection(defaultExposureSettings, autoExposureCapabilities);

            var cameraExposureManager = new CameraExposureManager(cameraSetting.Name, channelAdapter, autoExposureSettings, defaultExposureSettings, autoExposureCapabilities, fixedExposureCapabilities);

            return cameraExposureManager;
        }

        /// <summary>
        /// Narrows the shutter and gain ranges to the capabilities, then clamps the current values
        /// into them. Example: shutter range 50–2000 with capability 100–1000 and shutter 1500
        /// gives range 100–1000 and shutter 1000.
        /// </summary>
        static CameraExposureSettings ExposureCapabilitiesIntersection(CameraExposureSettings exposureSettings, ExposureCapabilities capabilities)
        {
            var result = new CameraExposureSettings(exposureSettings)
            {
                ShutterTimeMin = Math.Max(exposureSettings.ShutterTimeMin, capabilities.MinExposureCapability),
                ShutterTimeMax = Math.Min(exposureSettings.ShutterTimeMax, capabilities.MaxExposureCapability),
                GainMin = Math.Max(exposureSettings.GainMin, capabilities.MinGainCapability),
                GainMax = Math.Min(exposureSettings.GainMax, capabilities.MaxGainCapability)
            };

            // The maximum is applied before the minimum, so if the clipped range is inverted the
            // value ends at the minimum.
            if (result.Gain > result.GainMax)
                result.Gain = result.GainMax;

            if (result.Gain < result.GainMin)
                result.Gain = result.GainMin;

            if (result.ShutterTime > result.ShutterTimeMax)
                result.ShutterTime = result.ShutterTimeMax;

            if (result.ShutterTime < result.ShutterTimeMin)
                result.ShutterTime = result.ShutterTimeMin;

            return result;
        }

        /// <summary>
        /// Keeps the larger of the two minimums and the smaller of the two maximums for each bound.
        /// Example: exposure limits 10–500 and 20–400 give 20–400.
        /// </summary>
        static ExposureCapabilities ExposureCapabilitiesIntersection(ExposureCapabilities capabilities1, ExposureCapabilities capabilities2)
        {
            return new ExposureCapabilities(
                Math.Max(capabilities1.MinExposureCapability, capabilities2.MinExposureCapability),
                Math.Min(capabilities1.MaxExposureCapability, capabilities2.MaxExposureCapability),
                Math.Max(capabilities1.MinGainCapability, capabilities2.MinGainCapability),
                Math.Min(capabilities1.MaxGainCapability, capabilities2.MaxGainCapability));
        }
        
        /// <summary>
        /// Logs the camera's main settings once at construction; the config file, video path and
        /// associated-camera lines are added only when present.
        /// </summary>
        static void TraceParameters(CameraSetting cameraSettings, int width, int height)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\t CameraName = '" + cameraSettings.Name + "'");
            sb.AppendLine("\t Channel = " + cameraSettings.Channel);
            sb.AppendLine($"\t {cameraSettings.VideoFormat}, {width}x{height}, {cameraSettings.FrameRate} FPS");
            sb.AppendLine("\t " + cameraSettings.GrabModeType);
            sb.AppendLine("\t Lens = " + new CameraLensInfo(cameraSettings.Lens).FriendlyName);
            if (!string.IsNullOrEmpty(cameraSettings.ConfigFilename))
                sb.AppendLine("\t ConfigFilename = " + cameraSettings.ConfigFilename);
            if (!string.IsNullOrEmpty(cameraSettings.VideoPath))
                sb.AppendLine("\t VideoPath = " + cameraSettings.VideoPath);
            if (cameraSettings.AssociatedCameraNames != null)
                sb.AppendLine("\t AssociatedCameras = " + string.Join(", ", cameraSettings.AssociatedCameraNames));
            Log.LogInformation("Plate Reader", $"Creating '{cameraSettings.CameraType}' {cameraSettings.Purpose} camera:\n{sb}");
        }

        /// <summary>
        /// Passes the exposure manager's restart request on to this camera's own subscribers
        /// unchanged.
        /// </summary>
        private void RestartAutoExposure(AutoExposureSettings autoExposureSettings, CameraExposureSettings exposureSettings, IList<ExposureAndGain> exposureAndGains)
        {
            AutoExposureRestartRequested?.Invoke(autoExposureSettings, exposureSettings, exposureAndGains);
        }

        private void SetFocusQuality(RawImage rawImage)
        {
            // Focus is scored only during zoom-and-focus mode, because measuring costs work on
            // every frame.
            if (m_exposureManager.IsFocusModeActive)
            {
                ISimpleImage simpleImage = new SimpleImageAdapter(rawImage.Width, rawImage.Height, rawImage.Data);
                rawImage.FocusQuality = m_focusRectangle.IsEmpty ? m_iFocusEstimator.MeasureFocus(simpleImage) : m_iFocusEstimator.MeasureFocus(simpleImage, m_focusRectangle);
            }
            else
            {
                // NaN marks frames taken outside focus mode, so callers can tell they carry no
                // focus score.
                rawImage.FocusQuality = float.NaN;
            }
        }

        #endregion

        #region Fields


        private readonly object m_cameraEnabledLock = new object();
        /// <summary>
        /// Created inline so storage exists before Start subscribes and frames begin arriving.
        /// </summary>
        private readonly CameraImageStorage m_imageStorage = new CameraImageStorage();
        /// <summary>
        /// A new camera starts enabled.
        /// </summary>
        private bool m_cameraEnabled = true;

        #endregion

        #region ICameraImagesReader
        /// <summary>
        /// The explicit interface member returns the same Name as the class.
        /// </summary>
        string ICameraImagesReader.Name => Name;
        #endregion
    }
}
