/*
 * Wraps one camera's analytic launcher for the plate reader. Analyze turns an incoming frame into
 * LPR arguments and hands them to the launcher. EndLpr later checks a finished result and copies
 * its exposure info back onto the frame's images. The three events and most configuration calls go
 * straight to the launcher, its read strategy or the scheduler. Region-of-interest settings are
 * stored in a collection keyed by camera name, then pushed to the scheduler and read strategy. The
 * only mutable state is a flag that limits the unspecified-timestamp error to one report per
 * adapter.
 */
using System;
using System.Linq;
using QualaZo.Common.Utilities.Calibration.Interface;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;
using QualaZo.LPR.Interface.ReadStrategy;
using QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    public class LauncherAdapter : ILauncherAdapter
    {
        private readonly int m_cameraId;
        private readonly string m_cameraName;
        private readonly ILprToContext m_lprToContext;
        private readonly IAnalyticLauncher m_launcher;
        private readonly RegionOfInterestCollection m_regionOfInterestCollection;
        private readonly ILprScheduler m_scheduler;
        /// <summary>
        /// Set once the unspecified-kind timestamp error has been logged, so later frames from this
        /// camera do not repeat it.
        /// </summary>
        private bool m_timestampErrorReported;

        public bool HasRoom => m_launcher.HasRoom;

        /// <summary>
        /// Sums the launcher's own minimum and the read strategy's queue size, e.g. 3 + 5 gives 8.
        /// </summary>
        public int MinimumQueueLength => m_launcher.MinimumQueueLength + m_launcher.ReadStrategy.QueueSize;

        /// <summary>
        /// The accessors attach handlers directly to the launcher's event, so the adapter keeps no
        /// handler list of its own; the same holds for the two events below.
        /// </summary>
        public event EventHandler<FrameAnalyticsEventArgs> FrameAnalyticsDone
        {
            add => m_launcher.FrameAnalyticsDone += value;
            remove => m_launcher.FrameAnalyticsDone -= value;
        }

        public event EventHandler<ResultWithAsyncState<RelinquishReason>> ObjectRelinquished
        {
            add => m_launcher.ObjectRelinquished += value;
            remove => m_launcher.ObjectRelinquished -= value;
        }

        public event EventHandler<VehicleAnalyticsEventArgs> VehicleAnalyticsDone
        {
            add => m_launcher.VehicleAnalyticsDone += value;
            remove => m_launcher.VehicleAnalyticsDone -= value;
        }

        public LauncherAdapter(ILprScheduler scheduler, IAnalyticLauncher launcher, int cameraId, string cameraName,
            ILprToContext lprToContext, RegionOfInterestCollection regionOfInterestCollection)
        {
            m_scheduler = scheduler;
            m_launcher = launcher;
            m_cameraId = cameraId;
            m_cameraName = cameraName;
            m_lprToContext = lprToContext;
            m_regionOfInterestCollection = regionOfInterestCollection;
        }

        /// <summary>
        /// Each guard logs and returns instead of throwing, so a frame with missing images, pixels
        /// or launcher is dropped and the caller gets no signal.
        /// </summary>
        public void Analyze(ImagesForAnalytics imagesForAnalytics, PlateConstraints plateConstraints)
        {
            if (imagesForAnalytics == null)
            {
                Log.LogError("Plate Reader", "BeginLpr called with null imagesForAnalytics");
                return;
            }

            var lprImage = imagesForAnalytics.LprImage;
            if (lprImage == null)
            {
                Log.LogError("Plate Reader", "BeginLpr called with null lprImage");
                return;
            }

            var pixels = lprImage.Data;
            // RGB frames are merged into one buffer by CombineRgb before wrapping; any other
            // format uses Data as it is.
            if (lprImage.ColorFormat == ImageColorFormat.RGB)
            {
                pixels = lprImage.CombineRgb();
            }

            if (m_launcher == null)
            {
                Log.LogError("Plate Reader", "BeginLpr m_launcher == null!!!!");
                return;
            }

            if (pixels == null)
            {
                Log.LogError("Plate Reader", "BeginLpr pixels == null!!!!");
                return;
            }

            var lprSimpleImage =
                new LprAdapter.SimpleImageAdapter(lprImage.Width, lprImage.Height, pixels);
            // The context image is optional; when it is absent, the arguments carry null for it.
            ISimpleImage contextImage = null;
            if (imagesForAnalytics.ContextImage != null)
            {
                contextImage = new LprAdapter.SimpleImageAdapter(imagesForAnalytics.ContextImage.Width,
                    imagesForAnalytics.ContextImage.Height, imagesForAnalytics.ContextImage.Data);
            }

            // The name joins the camera name, the timestamp in round-trip "o" format and " Index:"
            // followed by the stamp's index.
            lprSimpleImage.Name = imagesForAnalytics.LprCameraName + " " + lprImage.Stamp.TimeStamp.ToString("o") + " Index:" + lprImage.Stamp.IndexStamp;

            // EndLpr casts a result's AsyncState back to ImagesForAnalytics, the same type passed
            // to Analyze below.
            var args = new LprArguments(lprSimpleImage, contextImage, m_cameraId,
                lprImage.ExposureIndex, lprImage.GainFactor, lprImage.TimeStamp, lprImage.Stamp.TimeSpan)
            {
                PlateConstraints = plateConstraints,
                LprToContext = m_lprToContext
            };
            // A throwing Analyze call is logged only at debug level and the frame is dropped, so
            // the timestamp check below is also skipped for that frame.
            try
            {
                m_launcher.Analyze(args, imagesForAnalytics);
            }
            catch (Exception ex)
            {
                Log.LogDebug("Plate Reader", "BeginLpr LprScheduler.BeginLpr failed with " + ex.Message, ex);
                return;
            }

            // Reached only after a successful Analyze call; the flag limits this error to one
            // report per adapter.
            if (lprImage.TimeStamp.Kind == DateTimeKind.Unspecified && !m_timestampErrorReported)
            {
                Log.LogError("Plate Reader",
                    "rawImage.TimeStamp.Kind == DateTimeKind.Unspecified, will cause problem when transferring through WCF");
                m_timestampErrorReported = true;
            }
        }

        /// <summary>
        /// Distance calculation is configured on the read strategy, while relative motion and speed
        /// estimation below are configured on the launcher itself.
        /// </summary>
        public void ConfigurePlateDistanceCalculation(
            ICalibrationContext calibrationContext, Point3d cameraPosition, double cameraPanAngle, double cameraTiltAngle, double cameraRollAngle)
        {
            m_launcher.ReadStrategy.ConfigurePlateDistanceCalculation(calibrationContext, cameraPosition, cameraPanAngle, cameraTiltAngle, cameraRollAngle);
        }
        public void ConfigureRelativeMotion(
            CameraOrientation cameraOrientation, IPlateInfoAssociatedImageFetcher imageFetcher)
        {
            m_launcher.ConfigureRelativeMotion(cameraOrientation, imageFetcher);
        }

        public void ConfigureSpeedEstimation(SpeedEstimationInitializationParameters initializationParameters)
        {
            m_launcher.ConfigureSpeedEstimation(initializationParameters);
        }

        /// <summary>
        /// Returns true only when the result is non-null, carries ImagesForAnalytics as its
        /// AsyncState, has ImageInfo and lists at least one plate. Of the false cases, only the
        /// missing images and a failed exposure copy are logged.
        /// </summary>
        public bool EndLpr(ILprResult lprResult)
        {
            if (lprResult == null)
                return false;

            var images = lprResult.AsyncState as ImagesForAnalytics;
            if (images == null)
            {
                Log.LogError("Plate Reader", "EndLpr called with null imagesForAnalytics");
                return false;
            }

            if (lprResult.ImageInfo == null)
                return false;

            // The exposure info is copied before the plate count is checked, so it reaches the
            // images even when no plate was read.
            try
            {
                images.ExposureInfo = lprResult.ImageInfo.ExposureInfo;
            }
            catch (Exception ex)
            {
                Log.LogError("Plate Reader", "IsResultValid UpdateValue failed with " + ex.Message, ex);
                return false;
            }

            return lprResult.ImageInfo.PlateInfos.Count > 0;
        }

        /// <summary>
        /// Returns the camera's stored regions, skipping any with fewer than three points, since a
        /// polygon needs at least three. The width and height come from the last region kept, or 0
        /// and 0 when none qualify.
        /// </summary>
        public NamedRegions GetRegionOfInterestSettings(
            out int imageWidth, out int imageHeight)
        {
            var regions = m_regionOfInterestCollection.GetRegionsOfInterest(m_cameraName);
            var namedRegions = new NamedRegions();

            imageWidth = 0;
            imageHeight = 0;

            foreach (var roi in regions)
            {
                if (roi.Coordinates == null || roi.Coordinates.Count < 3)
                    continue;

                namedRegions.SetNamedRegion(roi.RegionName, roi.Coordinates.ToArray());
                imageWidth = roi.ImageWidth;
                imageHeight = roi.ImageHeight;
            }

            return namedRegions;
        }

        public ISpeedEstimatorController GetSpeedEstimatorController()
        {
            return m_launcher.ReadStrategy.GetSpeedEstimatorController();
        }
        
        public void LogDiagnosticOnDeadlock()
        {
            m_launcher.LogDiagnosticOnDeadlock();
        }
        
        public void SetExpositionParameters(int minExposureIndex, int maxExposureIndex)
        {
            m_scheduler.SetExpositionParameters(m_cameraId, minExposureIndex, maxExposureIndex);
        }

        /// <summary>
        /// Every polygon is validated first, so one invalid region throws PolygonException before
        /// the stored regions change. The camera's regions are then removed and re-added with
        /// AutoSave switched off, and AutoSave is switched back on after the loop.
        /// </summary>
        public void SetRegionOfInterestSettings(NamedRegions regions, int imageWidth, int imageHeight)
        {
            if (regions.Dictionary.Any(r => !m_scheduler.IsRegionOfInterestValid(imageWidth, imageHeight, r.Value)))
            {
                throw new LprAdapter.PolygonException("LprInterop: Polygonal ROI is invalid and will be ignored.");
            }

            m_regionOfInterestCollection.AutoSave = false;
            m_regionOfInterestCollection.Remove(m_cameraName);
            // Collects the region names for the log line, e.g. "Entry, Exit".
            var stringBuilder = new System.Text.StringBuilder();

            foreach (var namedRegion in regions.Dictionary)
            {
                var region = new RegionOfInterest
                {
                    CameraName = m_cameraName,
                    RegionName = namedRegion.Key,
                    ImageWidth = imageWidth,
                    ImageHeight = imageHeight,
                    Coordinates = namedRegion.Value
                };
                m_regionOfInterestCollection.SetRegionOfInterest(region);
                if (stringBuilder.Length > 0)
                    stringBuilder.Append(", ");
                stringBuilder.Append(namedRegion.Key);
            }
            m_regionOfInterestCollection.AutoSave = true;
            
            Log.LogInformation("Plate Reader", $"Setting {regions.Count} regions of interest. [{stringBuilder}]");
            // Only after the collection is updated are the regions sent to the scheduler and their
            // names to the read strategy.
            m_scheduler.SetNamedRegionOfInterest(m_cameraId, regions);
            m_launcher.ReadStrategy.SetRegions(regions.Names);
        }
        
        /// <summary>
        /// The scheduler builds the lane regions from the settings and the image size. Unlike the
        /// region-of-interest setter, these regions are not stored in the collection.
        /// </summary>
        public void SetDualLaneSettings(DualLaneOptions settings, int imageWidth, int imageHeight)
        {
            var result = m_scheduler.DualLaneRegions(settings, null, imageWidth, imageHeight);
            Log.LogInformation("Plate Reader", $"Setting {result.Count} lanes. [{settings.LeftLaneName}, {settings.RightLaneName}]");
            m_scheduler.SetNamedRegionOfInterest(m_cameraId, result);
            m_launcher.ReadStrategy.SetRegions(result.Names);
        }
        
        /// <summary>
        /// All three integer arguments are milliseconds; e.g. a startCaptureOffset of 250 becomes a
        /// TimeSpan of 0.25 s.
        /// </summary>
        public void TriggerEvent(DateTime triggerTimeStamp, int startCaptureOffset,
            int captureDuration, int noReadEventFrameTime, bool useLprImageAsContextImage)
        { 
            var configuration = new TriggerConfiguration(TimeSpan.FromMilliseconds(startCaptureOffset), TimeSpan.FromMilliseconds(captureDuration), TimeSpan.FromMilliseconds(noReadEventFrameTime));
            m_launcher.ReadStrategy.TriggerEvent(triggerTimeStamp, configuration, useLprImageAsContextImage);
        }
    }
}
