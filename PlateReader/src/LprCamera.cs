/*
 * Drives one camera and its context camera through an analytics launcher. Frames reach BeginLpr
 * through the camera group, and the launcher analyzes them asynchronously. It calls back through
 * OnFrameAnalyticsDone for each frame, OnVehicleAnalyticsDone for each best read and
 * OnObjectRelinquished when tracking ends. Each successful frame result feeds auto-exposure, the
 * recovery plate watcher and optional vehicle detection, and is stored under m_lastReadLock as the
 * last read that the CopyLast methods copy out. Best reads, from the launcher or the vehicle
 * detector, become LicensePlate objects with a plate sub-image and are raised through
 * RaiseBestPlateEvent. The constructor subscribes to events and starts a watchdog thread, so
 * Dispose must run to unsubscribe and stop it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Calibration;
using QualaZo.Common.Utilities.Calibration.Interface;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;
using QualaZo.LPR.Interface.ReadStrategy;

using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.AutoExposure;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.HardwareServices;
using QualaZo.Common.Utilities.Factory;
using SharpCommon = Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Adapters;
using static Lantedor.LicensePlateManagement.PlateReader.Adapters.LprAdapter;
using CameraOrientation = QualaZo.LPR.Interface.CameraOrientation;

namespace Lantedor.LicensePlateManagement.PlateReader
{
   /// <summary>
   /// Represents an LPR camera
   /// </summary>
   internal class LprCamera : ILprProcessingCamera, IPlateInfoAssociatedImageFetcher, IDisposable
   {
      #region RaiseBestPlate delegate

      /// <summary>
      /// The camera passes itself as the first argument, so a subscriber shared by several cameras
      /// can tell which one produced the plate.
      /// </summary>
      public delegate void RaiseBestPlate(LprCamera lprCamera, LicensePlate licensePlate);

      #endregion RaiseBestPlate delegate

      #region private member

      /// <summary>
      /// Serializes the creation, use and disposal of m_autoExposure, which StartAutoExposure can
      /// replace while frame results keep arriving on launcher callback threads.
      /// </summary>
      private readonly object m_lockAutoExposure = new object();
      private readonly PerformanceMeasurer m_performanceMeasurer = new PerformanceMeasurer();
      /// <summary>
      /// The round-trip format keeps full precision in logged timestamps.
      /// </summary>
      private const string DateTimeFormat = "o";
      private const string SourceName = "Plate Reader";
      private bool m_disposed;

      /// <summary>
      /// Set by OnFrameAnalyticsDone after each successful result and cleared by Watchdog each
      /// period; volatile because the two run on different threads.
      /// </summary>
      volatile bool m_feedWatchdog;
      /// <summary>
      /// Signalled by Dispose so the watchdog loop wakes at once instead of waiting out its period.
      /// </summary>
      private readonly ManualResetEvent m_disposeEvent;
      private readonly Thread m_watchdogThread;

      /// <summary>
      /// Guards m_lastImages and m_lastPlateInfos together, so a copy never pairs the images of one
      /// frame with the plate reads of another.
      /// </summary>
      private readonly object m_lastReadLock = new object();
      /// <summary>
      /// Holds a copy of the last successful frame's images; results are copied into it rather than
      /// kept by reference.
      /// </summary>
      private ImagesForAnalytics m_lastImages = new ImagesForAnalytics(string.Empty, string.Empty);

      /// <summary>
      /// A shared empty list keeps m_lastPlateInfos non-null, so Count checks work before any read
      /// arrives.
      /// </summary>
      private static readonly IReadOnlyList<PlateInfo> EmptyPlateInfos = new PlateInfo[0];

      private IReadOnlyList<PlateInfo> m_lastPlateInfos = EmptyPlateInfos;
      /// <summary>
      /// Set by StopLprThreads; result callbacks still end the launcher operation but skip
      /// post-processing while it is true.
      /// </summary>
      private volatile bool m_lprPostProcessingShouldStop;

      private readonly Camera m_camera;
      private readonly IInputPinStateHistoryHolder m_inputPinStateHistoryHolder;
      private readonly ILauncherAdapter m_launcher;
      private readonly IPlateExtractor m_plateExtractor;
      private readonly SpeedEstimationControllerAdapter m_speedEstimationControllerAdapter;
      private readonly IProvider<ImagesForAnalytics> m_imagesProvider;
      private readonly ILowOverheadLogger m_lprLogger;
      private readonly IPlateReader m_plateReader;

      // RecoveryPlateWatcher
      private readonly IRecoveryPlateWatcher m_recoveryPlateWatcher;

      private readonly CameraGroup m_cameraGroup;
      private IAutoExposure m_autoExposure;
      private VehicleDetectionAdapter m_vehicleDetector;
      /// <summary>
      /// Rotating counter that CopyLastLicensePlateTo uses to pick which of several last plates
      /// fills the single-plate fields.
      /// </summary>
      private int m_somewhatRandomIndex;
      private readonly bool m_assignConfidenceScore;
      #endregion private member

      #region public

      /// <summary>
      /// Determines if LPR has room, returns true otherwise false
      /// </summary>
      public bool IsTooBusy
      {
         // The camera counts as too busy when the launcher has no room for another frame.
         get { return !m_launcher.HasRoom; }
      }

      /// <summary>
      /// Checked on each launcher best-read callback; when false those reads are dropped, while
      /// plates from the vehicle detector are still raised.
      /// </summary>
      private volatile bool m_bestPlateReadActivate = true;
      /// <summary>
      /// Determines if a license plate will be raise from the best read strategy.
      /// </summary>
      public bool BestPlateReadActivate
      {
         get { return m_bestPlateReadActivate; }
         set { m_bestPlateReadActivate = value; }
      }

      public event RaiseBestPlate RaiseBestPlateEvent;

      /// <summary>
      /// Get the current context camera part from the main patrol camera.
      /// </summary>
      public string ContextCameraName
      {
         get { return m_camera.ContextCameraName; }
      }
      public string Name
      {
         get { return m_camera.Name; }
      }

      public string TireCameraName
      {
         get { return m_camera.TireCameraName; }
      }

      /// <summary>
      /// Built once from user configuration; SmallPlateConstraints keeps the user slope range but
      /// fixes character heights to 10 to 40 pixels.
      /// </summary>
      public PlateConstraints UserPlateConstraints { get; }
      public PlateConstraints SmallPlateConstraints { get; }

      /// <summary>
      /// Passed with each frame to the launcher; SetDualLaneSettings switches it between the user
      /// and small-plate sets.
      /// </summary>
      private PlateConstraints ActivePlateConstraints { get; set; }

      #endregion

      #region events

      /// <summary>
      /// Re-raised from the launcher when it stops tracking an object, carrying that object's
      /// images.
      /// </summary>
      public event EventHandler<ImagesForAnalytics> ObjectRelinquished;

      #endregion

      #region constructor

      public LprCamera(Camera camera, Camera contextCamera, IPlateReader plateReader, ILauncherAdapter launcher, IRecoveryPlateWatcher recoveryPlateWatcher, UserConfiguration userconfig,
         IInputPinStateHistoryHolder inputPinStateHistoryHolder, ILowOverheadLogger logger)
      {
         m_camera = camera;
         m_launcher = launcher;
         m_lprLogger = logger;
         m_plateReader = plateReader;
         m_recoveryPlateWatcher = recoveryPlateWatcher;
         m_inputPinStateHistoryHolder = inputPinStateHistoryHolder;

         // The extractor crops plate sub-images for outgoing plates; a null result is only logged
         // here.
         m_plateExtractor = ClassFactory<IPlateExtractor>.Create("QualaZo.LPR.dll");

         if (m_plateExtractor == null)
         {
            Log.LogError(SourceName, "ClassFactory returned null PlateExtractor object");
         }

         // Results can arrive only after frames are sent, which happens once the camera group is
         // started through StartLprThreads.
         m_launcher.FrameAnalyticsDone += OnFrameAnalyticsDone;
         m_launcher.VehicleAnalyticsDone += OnVehicleAnalyticsDone;
         m_launcher.ObjectRelinquished += OnObjectRelinquished;

         // Speed estimation is set up only for single-lane operation, with a calibration context
         // built from the image size alone.
         if (userconfig.EstimateVehicleSpeed && !userconfig.DualLaneSettings.Enabled)
         {
            //When using Sharp V with Blast product, this might be use in conjunction with the SpeedCam
            //application when it can actually be supplied from sharp. This is a workaround for the
            //usual way to access the calibration context form sharp...
            m_speedEstimationControllerAdapter = new SpeedEstimationControllerAdapter(m_launcher, this,
               GetDummyCalibrationContextForSharpV(), userconfig.LprContextName);
         }

         // Plate distance calculation is configured only when the camera has a position and
         // orientation and the calibration file loads; otherwise a warning is logged and nothing
         // is configured.
         if (m_camera.PositionAndOrientation != null)
         {
            ICalibrationContext calibrationContext = GetCalibrationContextForBladeRunner();
            if (calibrationContext != null)
            {
               m_launcher.ConfigurePlateDistanceCalculation(calibrationContext,
                  new Point3d(m_camera.PositionAndOrientation.X, m_camera.PositionAndOrientation.Y, m_camera.PositionAndOrientation.Z),
                  m_camera.PositionAndOrientation.Pan, m_camera.PositionAndOrientation.Tilt,
                  m_camera.PositionAndOrientation.Roll);
               Log.LogInformation("Plate Reader (Verbose)", $"ReadStrategy ConfigurePlateDistanceCalculation for camera {CameraIndexForCalibration()} position=({m_camera.PositionAndOrientation.X}, {m_camera.PositionAndOrientation.Y}, {m_camera.PositionAndOrientation.Z}) pan={m_camera.PositionAndOrientation.Pan} tilt={m_camera.PositionAndOrientation.Tilt} roll={m_camera.PositionAndOrientation.Roll}");
            }
            else
            {
               Log.LogWarning(SourceName, "Cannot obtain calibration context for Position and Orientation calibration.");
            }
         }

         // The same converted orientation serves relative motion here and vehicle detection below.
         var cameraOrientation = ConvertToLprEnum(userconfig.CameraOrientation);
         m_launcher.ConfigureRelativeMotion(cameraOrientation, this);


         UserPlateConstraints = new PlateConstraints
         {
            UseOptimizedSettings = userconfig.OptimizeForCharacterHeight,
            MinCharactersHeightPixels = userconfig.LprCharacterHeight.Min,
            MaxCharactersHeightPixels = userconfig.LprCharacterHeight.Max,
            MinPlateSlope = (float)userconfig.LprSlope.Min,
            MaxPlateSlope = (float)userconfig.LprSlope.Max
         };
         // Starts with the user constraints; SetDualLaneSettings below may replace them with the
         // small-plate set.
         ActivePlateConstraints = UserPlateConstraints;

         SmallPlateConstraints = new PlateConstraints
         {
            UseOptimizedSettings = true,
            MinCharactersHeightPixels = 10,
            MaxCharactersHeightPixels = 40,
            MinPlateSlope = (float)userconfig.LprSlope.Min,
            MaxPlateSlope = (float)userconfig.LprSlope.Max
         };

         m_assignConfidenceScore = userconfig.AssignConfidenceScore;

         // Must run after both constraint sets exist, because it assigns ActivePlateConstraints.
         SetDualLaneSettings(userconfig.DualLaneSettings);

         Log.LogInformation("Plate Reader (Verbose)", "AnalyticLauncher MinimumQueueLength = " + m_launcher.MinimumQueueLength);

         // The camera group's queue is one longer than the launcher's minimum queue length; for
         // example, a minimum of 3 gives a queue size of 4.
         int queueSize = m_launcher.MinimumQueueLength + 1;

         m_imagesProvider = new Provider<ImagesForAnalytics>(m_lprLogger);

         m_performanceMeasurer.CreatePerformanceCounters(Name);

         m_camera.AutoExposureRestartRequested += StartAutoExposure;
         // Vehicle detection runs only in Verification reading mode with dual lane disabled; it
         // needs both the LPR and context image sizes.
         bool isVehicleDetectionOn = userconfig.ReadModeConfiguration.ReadingMode == ReadingMode.Verification &&
           !userconfig.DualLaneSettings.Enabled;
         string vehicleDetectionStateString = isVehicleDetectionOn ? "ON" : "OFF";

         Log.LogInformation(SourceName, string.Format(CultureInfo.CurrentCulture,
            "Vehicle detection is turned {0} for LPR camera '{1}'", vehicleDetectionStateString, camera.Name));

         if (isVehicleDetectionOn)
         {
            SetVehicleDetection(userconfig.VehicleDetectionConfiguration, m_camera.CameraId,
               new Size(camera.Width, camera.Height), new Size(contextCamera.Width, contextCamera.Height),
               cameraOrientation);
         }

         // Created after the images provider, which it shares; the group receives this camera as
         // the target that gets its frames.
         m_cameraGroup = new CameraGroup(camera, contextCamera, m_imagesProvider, this, queueSize, m_lprLogger);

         // At first every camera exposure is usable by LPR: with NumExposures of 4 the range is 0
         // to 3. StartAutoExposure narrows it later.
         m_launcher.SetExpositionParameters(0, camera.NumExposures - 1);

         m_disposeEvent = new ManualResetEvent(false);
         // A background thread does not keep the process alive; it ends on the dispose signal or
         // after its first stuck report.
         m_watchdogThread = new Thread(Watchdog){Name="LprCamera.Watchdog", IsBackground=true};
         m_watchdogThread.Start();

      }

      [Obsolete("Use SharpHal to provide this data. This is a workaround for BladeRunner")]
      private ICalibrationContext GetDummyCalibrationContextForSharpV()
      {
         // The context comes from the image size alone, with the given pixel size, zero passed as
         // the third parameter and a focal distance of -1.
         SizeF pixelsize = new SizeF(0.00375f, 0.00375f);
         // The image center is the middle of the pixel grid; a width of 1280 gives x = 639.5.
         Point2d imageCenter = new Point2d((m_camera.Width - 1) * 0.5, (m_camera.Height - 1) * 0.5);
         CalibrationContext context = new CalibrationContext(
            new CalibrationParameters(pixelsize, imageCenter, 0.0, new Size(m_camera.Width, m_camera.Height))
            { FocalDistance = -1 }, null);
         return context;
      }

      [Obsolete("Use SharpHal to provide this data. This is a workaround for BladeRunner")]
      private ICalibrationContext GetCalibrationContextForBladeRunner()
      {
         // Reads a compressed calibration file at a fixed path and builds the context through the
         // calibration factory; any failure returns null, which the constructor logs as a warning.
         try
         {
            byte[] compressedCalibrationBuffer = File.ReadAllBytes(@"D:\QualaZo\sharp.compressedcalib");
            ICalibrationFactory calibrationFactory = ClassFactory<ICalibrationFactory>.Create(@"QualaZo.Calibration.dll");
            ICalibrationContext calibrationContext = calibrationFactory.CreateFromCompressedData(compressedCalibrationBuffer);
            return calibrationContext;
         }
         catch (Exception)
         {
            // ignored
         }

         return null;
      }

      #endregion

      #region dispose
      public void Dispose()
      {
         // Finalization is suppressed before cleanup, since all the work happens in the disposing
         // branch.
         GC.SuppressFinalize(this);
         Dispose(true);
      }

      protected void Dispose(bool disposing)
      {
         // A second call is a no-op; m_disposed is set whichever branch runs.
         if (!m_disposed)
         {
            if (disposing)
            {
               // Signalled first so the watchdog exits without a report while resources are
               // released.
               m_disposeEvent.Set();

               m_imagesProvider.Clear();

               m_performanceMeasurer.ClearPerformanceCounters();

               // Unsubscribing before disposing auto-exposure and the camera group stops further
               // callbacks from reaching this instance.
               m_camera.AutoExposureRestartRequested -= StartAutoExposure;
               m_launcher.FrameAnalyticsDone -= OnFrameAnalyticsDone;
               m_launcher.VehicleAnalyticsDone -= OnVehicleAnalyticsDone;
               m_launcher.ObjectRelinquished -= OnObjectRelinquished;

               // Taking the same lock as StartAutoExposure and SendToAutoExposure keeps them from
               // using an instance while it is being disposed.
               lock (m_lockAutoExposure)
               {
                  if (m_autoExposure != null)
                  {
                     m_autoExposure.Dispose( );
                     m_autoExposure = null;
                  }
               }
               m_cameraGroup.Dispose();
               if (m_vehicleDetector != null)
               {
                  m_vehicleDetector.Dispose();
               }
               m_watchdogThread.Join();
               m_disposeEvent.Dispose();
            }
         }
         m_disposed = true;
      }
      #endregion

      #region public

      public double GetRate(RateType rate)
      {
         return m_performanceMeasurer.GetRate(rate);
      }

      public SharpCommon.ISpeedEstimatorController GetSpeedEstimatorController()
      {
         // Returns null when speed estimation was not configured in the constructor.
         return m_speedEstimationControllerAdapter?.GetController();
      }

      public NamedRegions GetRegionOfInterestSettings(out int imageWidth, out int imageHeight)
      {
         NamedRegions regions = m_launcher.GetRegionOfInterestSettings(out imageWidth, out imageHeight);
         // If the launcher reports a zero width or height, the camera's own size is returned with
         // its regions.
         if ((imageWidth == 0) || (imageHeight == 0))
         {
            imageWidth = m_camera.Width;
            imageHeight = m_camera.Height;
         }
         return regions;
      }

      public void SetRegionOfInterestSettings(NamedRegions regions, int imageWidth, int imageHeight)
      {
         m_launcher.SetRegionOfInterestSettings(regions, imageWidth, imageHeight);
      }

      public void SetDualLaneSettings(DualLaneSettings dualLaneSettings)
      {
         // Disabling dual lane reapplies the launcher's current region of interest settings and
         // restores the user plate constraints.
         if (!dualLaneSettings.Enabled)
         {
            int width, height;
            var regions = m_launcher.GetRegionOfInterestSettings(out width, out height);
            m_launcher.SetRegionOfInterestSettings(regions, width, height);
            ActivePlateConstraints = UserPlateConstraints;
            return;
         }

         var dualLaneOptions = new DualLaneOptions
         {
            LeftLaneName = dualLaneSettings.LeftLaneName,
            RightLaneName = dualLaneSettings.RightLaneName,
            SeparatorBottomPosition = dualLaneSettings.SeparatorBottomPosition,
            SeparatorTopPosition = dualLaneSettings.SeparatorTopPosition
         };
         // Dual lane mode sends the lane names and separator positions with the camera size, then
         // analyzes against the small-plate constraints.
         m_launcher.SetDualLaneSettings(dualLaneOptions, m_camera.Width, m_camera.Height);

         ActivePlateConstraints = SmallPlateConstraints;
      }

      public IVehicleDetection GetVehicleDetectionManager()
      {
         return m_vehicleDetector;
      }

      #endregion public

      #region public interface ILprCameraHandle

      public ISimpleImage GetSourceLprImage(PlateInfo plateInfo, object asyncState)
      {
         // The async state is the ImagesForAnalytics given to Analyze; any other type, or a
         // missing image, yields null with a warning.
         var imagesForAnalytics = asyncState as ImagesForAnalytics;
         var image = imagesForAnalytics?.LprImage;
         if (image == null)
         {
            Log.LogWarning(SourceName, $"Cannot get LprImage in GetSourceLprImage (asyncState is null? : {(asyncState == null)}, licensePlate.UniqueId = {imagesForAnalytics?.UniqueId}");
            return null;
         }
         return new SimpleImageAdapter(image);
      }

      #endregion public

      #region private


      /// <summary>
      /// Watchdog reviews if the Lpr camera's listener thread is not stuck processing without end. 
      /// </summary>
      private void Watchdog()
      {
         // The check period is 120000 ms.
         const int waitTime = 2 * 60 * 1000; // 2 minutes

         /*
         When frame analytics are done, this watchdog is fed, but if it is 
         not, this is a deadlock.                                         */
         m_feedWatchdog = false;
         // WaitOne returns true when Dispose signals, which ends the loop; a timeout returns false
         // and runs one check.
         while (!m_disposeEvent.WaitOne(waitTime))
         {
            if (m_disposed)
            {
               return;
            }
            // No successful frame result fed the flag during the last period: a diagnostic report
            // is logged once, and monitoring stops.
            if (!m_feedWatchdog)
            {
               try
               {
                  Log.LogError(SourceName, "LprCamera seems deadlocked.");

                  if (m_lprLogger.IsSourceActive)
                  {
                     LowOverheadLogger.BackupAllPossiblyOverridingLast("ThreadStopped");
                  }

                  m_launcher.LogDiagnosticOnDeadlock();

                  m_cameraGroup.LogDiagnosticOnDeadlock();

                  Log.LogDebug(SourceName, $"m_licensePlateProvider contains {m_imagesProvider.Count} element(s)");
               }
               catch (Exception ex)
               {
                  Log.LogError(SourceName, "Exception during deadlock report production", ex);
               }
               Log.LogWarning(SourceName, "LprCamera watchdog ends and will no longer monitor the LPR camera activity.");
               break;
            }
            // Clearing the flag means the next period needs a fresh completion.
            m_feedWatchdog = false;
         }
      }

      private void StartAutoExposure(AutoExposureSettings autoExposureSettings, CameraExposureSettings exposureSettings,
         IList<ExposureAndGain> exposureAndGains)
      {
         lock (m_lockAutoExposure)
         {
            // The previous instance's state is read before disposal, so the new one continues from
            // it.
            var state = m_autoExposure?.GetState();
            m_autoExposure?.Dispose();
            m_autoExposure = null;

            try
            {
               m_autoExposure = AutoExposureFactory.Create(m_camera, autoExposureSettings, exposureSettings, exposureAndGains, state, Name);
            }
            catch (Exception ex)
            {
               Log.LogError(SourceName, "Error creating auto-exposure", ex);
            }
            // If creation failed, m_autoExposure stays null and the count is 0. Otherwise a count
            // of 3 tells the launcher to use exposure indices 0 to 2.
            int exposureCountForLpr = m_autoExposure?.ExposureCountForLpr ?? 0;
            m_launcher.SetExpositionParameters(0, exposureCountForLpr - 1);
         }
      }

      public void StartLprThreads()
      {
         // Cleared before starting, so results for new frames are post-processed.
         m_lprPostProcessingShouldStop = false;
         m_cameraGroup.Start();
      }

      public void StopLprThreads()
      {
         m_cameraGroup.Stop();
         // The group stops first and the flag is set after, so results still in flight are ended
         // but not post-processed.
         m_lprPostProcessingShouldStop = true;
      }

      public void TriggerSingleRead(int startCaptureOffset, int captureDuration, int noReadEventFrameTime, bool useLprImageAsContextImage)
      {
         try
         {
            // The trigger is stamped with local time; launcher exceptions are only logged.
            m_launcher.TriggerEvent(DateTime.Now, startCaptureOffset, captureDuration, noReadEventFrameTime, useLprImageAsContextImage);
         }
         catch(Exception ex)
         {
            Log.LogError(SourceName, "Read strategy TriggerEvent method exception.", ex);
         }
      }
      public void CopyLastLicensePlateTo(LicensePlate licensePlate)
      {
         lock (m_lastReadLock)
         {
            // Returns without touching the plate when there are no reads and no image data from a
            // successful result.
            if ((m_lastPlateInfos.Count == 0) && (m_lastImages.LprImage.Size == 0))
            {
               return;
            }

            int index = 0;
            StringBuilder builder = new StringBuilder();
            StringBuilder builderAnsi = new StringBuilder();
            
            // With several reads, one plate fills the fields in turn and Read is replaced by all
            // reads. For example, reads A, B and C with a counter of 4 give index 4 % 3 = 1, so
            // B's fields, Read "A / B / C" and AnsiRead "ABC", with no separator.
            if (m_lastPlateInfos.Count > 1)
            {
               index = m_somewhatRandomIndex % m_lastPlateInfos.Count;
               ++m_somewhatRandomIndex;
               // Wrapping back to 0 keeps the increment from overflowing.
               if (m_somewhatRandomIndex == Int32.MaxValue) 
               {
                  m_somewhatRandomIndex = 0;
               }

               foreach (PlateInfo t in m_lastPlateInfos) 
               {
                  if (builder.Length > 0)
                  {
                     builder.Append(" / ");
                  }
                  builder.Append(t.Read);

                  builderAnsi.Append(t.AnsiRead);
               }
            }

            // A null plate info is passed when there are no reads. The images are deep-copied so
            // the caller's plate stays valid after the next result overwrites m_lastImages.
            licensePlate.FillWith(m_lastPlateInfos.Count > 0 ? m_lastPlateInfos[index] : null, m_assignConfidenceScore);
            licensePlate.FillWith(m_lastImages, LicensePlateExtension.ImageCopyMode.DeepCopy);

            if (builder.Length > 0) 
            {
               licensePlate.Read = builder.ToString();
            }

            if (builderAnsi.Length > 0)
            {
               licensePlate.AnsiRead = builderAnsi.ToString();
            }

            try
            {
               // The sub-image is cut from the copied LPR image; a failure is logged and the plate
               // keeps its other fields.
               var imageAdapter = new SimpleImageAdapter(licensePlate.LprImage.Width, licensePlate.LprImage.Height, licensePlate.LprImage.Data);
               licensePlate.UpdateSubImage(m_plateExtractor, imageAdapter, true);
            }
            catch (Exception ex)
            {
               Log.LogError(SourceName, $"Plate extractor failed with with {ex.Message}", ex);
            }
         }
      }

      public void CopyLastLprImageTo(RawImage image)
      {
         lock (m_lastReadLock)
         {
            // Copies only when an image with data is stored; otherwise the target is left
            // unchanged.
            if ((m_lastImages.LprImage != null) && (m_lastImages.LprImage.Size > 0))
            {
               image.Copy(m_lastImages.LprImage);
            }
         }
      }

      public void CopyLastContextImageTo(RawImage image)
      {
         lock (m_lastReadLock)
         {
            if ((m_lastImages.ContextImage != null) && (m_lastImages.ContextImage.Size > 0))
            {
               image.Copy(m_lastImages.ContextImage);
            }
         }
      }

      private static string LogString(ImageStamp stamp)
      {
         // The index is zero-padded to six digits, so 42 becomes "000042"; "?" marks a missing
         // index.
         return " image index = " + (stamp.IndexStamp.HasValue ? stamp.IndexStamp.Value.ToString("d6") : "?") +
            " image timestamp = " + stamp.TimeStamp.ToString(DateTimeFormat);
      }


      private static string LogString(ImagesForAnalytics imageForAnalytics)
      {
         return LogString(imageForAnalytics, imageForAnalytics.LprImage);
      }

      private static string LogString(ImagesForAnalytics imagesForAnalytics, RawImage image)
      {
         return "imagesForAnalytics UniqueId = " + imagesForAnalytics.UniqueId.ToString("d2") + LogString(image.Stamp);
      }

      private int CameraIndexForCalibration()
      {
         // Takes the trailing digits after "CAMERA" in the upper-cased name, so "Lpr Camera 2"
         // gives 2. No match, or digits too large for an int, gives 1.
         const string cameraIndexRegExp = @"CAMERA\s*(\d+)$";
         var match = System.Text.RegularExpressions.Regex.Match(Name.ToUpperInvariant(), cameraIndexRegExp);
         if(!match.Success)
         {
            return 1;
         }
         int index;
         if(!int.TryParse(match.Groups[1].Value, out index))
         {
            return 1;
         }
         return index;
      }

      private static CameraOrientation ConvertToLprEnum(Lantedor.LicensePlateManagement.PlateReader.Configuration.CameraOrientation cameraOrientation)
      {
         CameraOrientation orientation;
         // The two enums are matched by member name; an unmatched name falls back to LeftToRight.
         if(Enum.TryParse(cameraOrientation.ToString(), out orientation))
         {
            return orientation;
         }
         return CameraOrientation.LeftOriented;
      }
      /// <summary>
      /// LP Processing result callback
      /// </summary>
      /// <param name="sender">invoker of the callback</param>
      /// <param name="args">articles</param>
      private void OnFrameAnalyticsDone(object sender, FrameAnalyticsEventArgs args)
      {
         ILprResult lprResult = args.AsyncResult;

         // EndLpr runs for every result, even while post-processing is stopped, so the launcher
         // completes the operation. Its return value tells the measurer whether the frame was
         // queued.
         bool bWasQueued = m_launcher.EndLpr(lprResult);

         var imagesForAnalytics = lprResult.AsyncState as ImagesForAnalytics;
         if (imagesForAnalytics == null)
         {
            // The exception is thrown on the launcher's callback thread.
            throw new Exception("LprCamera.OnFrameAnalyticsDone called with null imagesForAnalytics");
         }

         // Hardware status is added before anything below reads or copies the images.
         imagesForAnalytics.AddCameraHardwareStatusInformation(m_inputPinStateHistoryHolder);

         m_performanceMeasurer.OnLicensePlateOutOfLpr(bWasQueued, lprResult);

         if (m_lprLogger.IsSourceActive)
         {
            // Logged reads are joined with " / ", and "null" means the result had no image info.
            string reads = "null";
            bool bFirst = true;
            if (lprResult.ImageInfo != null)
            {
               foreach (var plateInfo in lprResult.ImageInfo.PlateInfos)
               {
                  if (bFirst)
                  {
                     reads = plateInfo.NoNonCharacterAnsiRead;
                     bFirst = false;
                  }
                  else
                  {
                     reads += " / " + plateInfo.NoNonCharacterAnsiRead;
                  }
               }
            }
            m_lprLogger.LogPerformance("OnFrameAnalyticsDone:   " + LogString(imagesForAnalytics) + " State = " + lprResult.State + " reads = " + reads);
         }

         if (!lprResult.IsCompleted)
         {
            Log.LogError(SourceName, "LprResult should not be disposed before completion");
         }

         // Only the ProcessingCompleted state counts; any other state skips all post-processing below,
         // including feeding the watchdog.
         bool bCalibrated = lprResult.State == ProcessResultState.ProcessingCompleted;

         if (m_lprPostProcessingShouldStop)
         {
            return;
         }

         if (bCalibrated && lprResult.ImageInfo != null)
         {
            m_performanceMeasurer.OnProcessingCompleted(lprResult.ImageInfo.PlateCount);

            // A negative requested index means LPR asked for no specific exposure;
            // SendToAutoExposure picks its call accordingly.
            int requestedExposureIndexByLpr = lprResult.ImageInfo.ExposureInfo.RequestedExposureIndex;
            SendToAutoExposure(imagesForAnalytics, lprResult.ImageInfo.PlateInfos, requestedExposureIndexByLpr);

            for (int i = 0, nCount = lprResult.ImageInfo.PlateCount; i < nCount; ++i)
            {
               var currentPlate = lprResult.ImageInfo.PlateInfos[i];

               m_recoveryPlateWatcher.OnPlateRead(currentPlate.NoNonCharacterAnsiRead);

               if (m_lprLogger.IsSourceActive)
               {
                  m_lprLogger.LogPerformance("Sending to ReadStrategy " + LogString(imagesForAnalytics) + " read (" + i + "/" + nCount + ") = " +
                     (currentPlate.NoNonCharacterAnsiRead ?? "null"));
               }
            }

            // Checked again because a stop may have been requested while the plates above were
            // handled.
            if (m_lprPostProcessingShouldStop)
            {
               return;
            }

            try
            {
               // Frames are skipped while the detector waits for configuration. Exceptions are
               // caught and logged so they do not prevent storing the last read or feeding the watchdog.
               if ((m_vehicleDetector != null) && !m_vehicleDetector.GetCalibrationProgress().WaitingForConfiguration)
               {
                  m_vehicleDetector.SendToVehicleDetection(imagesForAnalytics, lprResult.ImageInfo.PlateInfos);
               }
            }
            catch (Exception ex)
            {
               Log.LogError(SourceName, "Vehicle detection failed.", ex);
            }

            lock (m_lastReadLock)
            {
               // The images are copied into the existing object, while the plate list is kept by
               // reference.
               ImagesForAnalytics.Copy(imagesForAnalytics, m_lastImages);
               m_lastPlateInfos = lprResult.ImageInfo.PlateInfos;
            }

            // This is the only place that feeds the watchdog.
            m_feedWatchdog = true;
         }
      }



      /// <summary>
      /// Called when LPR no longer tracks an object
      /// </summary>
      /// <param name="sender">Sender will always be a launcherAdapter.</param>
      /// <param name="result">Result will give a reason and an async state</param>
      private void OnObjectRelinquished(object sender, ResultWithAsyncState<RelinquishReason> result)
      {
         var imagesForAnalytics = result.AsyncState as ImagesForAnalytics;
         if (imagesForAnalytics == null)
         {
            Log.LogError(SourceName, "OnObjectRelinquished imagesForAnalytics null");
            return;
         }

         if (m_lprLogger.IsSourceActive)
         {
            m_lprLogger.LogPerformance("OnObjectRelinquished    " + LogString(imagesForAnalytics));
         }

         // Subscribers receive the same ImagesForAnalytics instance that was sent to the launcher.
         ObjectRelinquished?.Invoke(this, imagesForAnalytics);
      }

      private void OnVehicleAnalyticsDone(object o, VehicleAnalyticsEventArgs args)
      {
         if (!m_bestPlateReadActivate)
         {
            Log.LogDebug(SourceName,"The generated plate read is ignored because raising best plate has been deactivated.");
            return;
         }

         // Best reads are counted before the async state is checked.
         m_performanceMeasurer.OnBestRead();

         var imagesForAnalytics = args.AsyncState as ImagesForAnalytics;
         if(imagesForAnalytics == null)
         {
            Log.LogError(SourceName, "BestRead imagesForAnalytics null");
            return;
         }

         PlateInfo plateInfo = args.BestPlateInfo;

         // The warning is logged only when the LPR image carries an index stamp; the plate is
         // raised either way.
         if (!imagesForAnalytics.ContextImageAssociationReliable)
         {
            if (imagesForAnalytics.LprImage.Stamp.IndexStamp != null)
            {
               Log.LogWarning(SourceName, "Context image association unreliable for read   " + plateInfo.NoNonCharacterAnsiRead + "   timestamp = " + imagesForAnalytics.TimeStamp.ToString(DateTimeFormat));
            }
         }

         if (m_lprLogger.IsSourceActive)
         {
            m_lprLogger.LogPerformance("BestRead                " + LogString(imagesForAnalytics) + " Read = " + plateInfo.Read);
         }

         // With no subscribers, no plate is built and no sub-image is extracted.
         if (RaiseBestPlateEvent == null)
         {
            return;
         }

         //Create a copy of licensePlate to pass to the read event manager
         var licensePlate = imagesForAnalytics.CreateLicensePlate(LicensePlateExtension.ImageCopyMode.ShallowCopy, plateInfo, args.CustomFields, m_assignConfidenceScore);
         // The plate shares image data with the frame through a shallow copy and is marked as the
         // best read.
         licensePlate.IsBestPlate = true;

         // Runs before sub-image extraction so the plate is prepared first.
         licensePlate.ProcessTriggeredNoPlate();
         try
         {
            var imageAdapter = new SimpleImageAdapter(licensePlate.LprImage.Width, licensePlate.LprImage.Height, licensePlate.LprImage.Data);
            licensePlate.UpdateSubImage(m_plateExtractor, imageAdapter, true);
         }
         catch (Exception ex)
         {
            Log.LogError(SourceName, $"Plate extractor failed with with {ex.Message}", ex);
         }
         // Raised even when extraction failed above.
         RaiseBestPlateEvent(this, licensePlate);

         if (m_lprLogger.IsSourceActive)
         {
            m_lprLogger.LogPerformance("OnVehicleAnalyticsDone finished " + LogString(imagesForAnalytics));
         }
      }

      #endregion private

      public void BeginLpr(ImagesForAnalytics imagesForAnalytics)
      {
         // Counted as started even if Analyze throws; on success the result comes back through
         // OnFrameAnalyticsDone.
         m_performanceMeasurer.OnProcessingStarted();

         try
         {            
            // The current ActivePlateConstraints go with each frame, so a dual-lane switch applies
            // from the next frame sent.
            m_launcher.Analyze(imagesForAnalytics, ActivePlateConstraints);
         }
         catch(Exception ex)
         {
            Log.LogError(SourceName, "Failed to begin LPR", ex);
         }

         if (m_lprLogger.IsSourceActive)
         {
            m_lprLogger.LogPerformance("Enqueued:               " + LogString(imagesForAnalytics, imagesForAnalytics.LprImage));
         }
      }

      private void SendToAutoExposure(ImagesForAnalytics images, IReadOnlyList<PlateInfo> plateInfos,
         int requestedExposureIndexByLpr)
      {
         try
         {
            bool bLogoRead = false;

            // Runs only when the plate reader uses auto-exposure; missing exposure info throws,
            // and the catch below logs it.
            if ((m_plateReader.UseAutoExposure) && !bLogoRead)
            {
               ExposureInfo exposureInfo = images.ExposureInfo;
               if (exposureInfo == null)
               {
                  throw new Exception("No exposure info in ImagesForAnalytics.");
               }

               float[] averageBackgrounds = null;
               float[] averageForegrounds = null;
               string[] lprReads = null;
               bool hasLogoRead = false;

               // The per-plate arrays stay null when there are no plates.
               if (plateInfos.Count > 0)
               {
                  averageBackgrounds = new float[plateInfos.Count];
                  averageForegrounds = new float[plateInfos.Count];
                  lprReads = new string[plateInfos.Count];

                  for (int i = 0; i < plateInfos.Count; i++)
                  {
                     averageBackgrounds[i] = plateInfos[i].AverageBackground;
                     averageForegrounds[i] = plateInfos[i].AverageForeground;
                     lprReads[i] = plateInfos[i].NoNonCharacterAnsiRead;

                     CustomField vehicleMake;
                     if (plateInfos[i].CustomFieldsDictionary.TryGetValue("Vehicle Make", out vehicleMake))
                     {
                        // HasLogoRead becomes true when any plate has a "Vehicle Make" field whose
                        // value is neither null nor "-".
                        hasLogoRead |= vehicleMake.Value != null && vehicleMake.Value != "-";
                     }
                  }
               }

               var autoExposureInfo = new AutoExposureInfo
               {
                  IrisPosition = images.IrisPosition,
                  ExposureIndex = images.ExposureIndex,
                  TimeStamp = images.TimeStamp,
                  TimeSpan = images.TimeSpan,
                  IsOverExposed = exposureInfo.IsOverExposed,
                  ImageExposureQuality = exposureInfo.ImageExposureQuality,
                  LogoExposureQualities = exposureInfo.LogoExposureQualities,
                  PlateExposureQualities = exposureInfo.PlateExposureQualities,
                  ImageAverageGray = exposureInfo.AverageGrey,
                  Bottom1PercentGrey = exposureInfo.Bottom1PercentGrey,
                  Top1PercentGrey = exposureInfo.Top1PercentGrey,
                  AverageBackgrounds = averageBackgrounds,
                  AverageForegrounds = averageForegrounds,
                  LprReads = lprReads,
                  HasLogoRead = hasLogoRead
               };

               lock (m_lockAutoExposure)
               {
                  // A non-negative index passes LPR's exposure request along; otherwise
                  // auto-exposure decides from the frame's exposure info alone.
                  if (requestedExposureIndexByLpr >= 0)
                  {
                     m_autoExposure?.SetRequestedExposureIndexByLpr(autoExposureInfo, requestedExposureIndexByLpr);
                  }
                  else
                  {
                     m_autoExposure?.SetExposure(autoExposureInfo);
                  }

                  // Any extra text from auto-exposure is stored in the frame's custom fields under
                  // "Lpr Exposure Extra Info".
                  if (!string.IsNullOrWhiteSpace(m_autoExposure?.ExposureCustomField))
                  {
                     images.CustomFields["Lpr Exposure Extra Info"] = new CustomField(m_autoExposure.ExposureCustomField);
                  }
               }
            }
         }
         catch (Exception ex)
         {
            Log.LogError(SourceName, "Error when sending to auto-exposure.", ex);
         }
      }



      private void SetVehicleDetection(
         VehicleDetectionConfiguration vehicleDetectionSettings, int cameraId, Size lprSize, Size lumaSize, CameraOrientation cameraOrientation)
      {
         // An empty LPR field of view is logged, but construction is still attempted.
         if (vehicleDetectionSettings.LprFovInContextImage.IsEmpty)
         {
            Log.LogError(SourceName, "Vehicle detection initialization failed: undefined LPR FOV in context image");
         }

         try
         {
            m_vehicleDetector = new VehicleDetectionAdapter(vehicleDetectionSettings, lprSize, m_camera.Name, cameraOrientation,
            lumaSize, m_camera.ContextCameraName, cameraId);
            Log.LogInformation(SourceName, "Vehicle Detection initialized (camera orientation: " + cameraOrientation + ")");
         }
         catch (Exception ex)
         {
            // vehicle detection initialization failure is not critical for LPR operation
            Log.LogError(SourceName, "Vehicle detection initialization failed.", ex);
            return;
         }

         // The handler is attached only when construction succeeded; on failure m_vehicleDetector
         // stays null and frames skip detection.
         m_vehicleDetector.VehicleDetected += OnVehicleDetected;
      }

      /// <summary>
      /// Pipe the license plate to the best read to the read strategy and add camera hardware status information
      /// for EvoRS
      /// </summary>
      /// <param name="licensePlate"></param>
      private void OnVehicleDetected(LicensePlate licensePlate)
      {
         // Plates from the vehicle detector are raised without the m_bestPlateReadActivate check.
         licensePlate.AddCameraHardwareStatusInformation(m_inputPinStateHistoryHolder);
         ExtractNoPlateImage(licensePlate);
         RaiseBestPlateEvent?.Invoke(this, licensePlate);
      }

      /// <summary>
      /// Intent of this method is to extract the LP Image for no plate Image. In the flow, we tend to hijack the
      /// LPE image for no plate image... we shouldn't.
      /// NOTE: there is other cases/flow that still needs rework... but this is best effort until a full blown
      /// rework of the flow/model.
      /// </summary>
      /// <param name="licensePlate"></param>
      public void ExtractNoPlateImage(LicensePlate licensePlate)
      {
         // The sub-image comes from the plate's context image rather than its LPR image; an
         // extractor exception passes to the caller.
         var imageAdapter = new SimpleImageAdapter(licensePlate.ContextImage.Width, licensePlate.ContextImage.Height, licensePlate.ContextImage.Data);
         licensePlate.PlateImageParameters = null; // null out so that LPM will extract from the sharp context image
         licensePlate.UpdateSubImage(m_plateExtractor, imageAdapter, true);
      }
   }
}
