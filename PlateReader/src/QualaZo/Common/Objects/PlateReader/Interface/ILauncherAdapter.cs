/*
 * Declares a launcher that runs analytics on submitted images. Callers configure regions of
 * interest, dual lane, plate distance, relative motion, speed estimation and exposure index
 * bounds. They then submit ImagesForAnalytics with plate constraints through Analyze and receive
 * output through the frame analytics, vehicle analytics and relinquish events. HasRoom and
 * MinimumQueueLength expose the launcher's queue capacity to callers.
 */
using System;
using QualaZo.Common.Utilities.Calibration.Interface;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;
using QualaZo.LPR.Interface.ReadStrategy;
using QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
    public interface ILauncherAdapter
    {
        event EventHandler<FrameAnalyticsEventArgs> FrameAnalyticsDone;

        /// <summary>
        /// Relinquish notifications carry a RelinquishReason wrapped together with async state.
        /// </summary>
        event EventHandler<ResultWithAsyncState<RelinquishReason>> ObjectRelinquished;

        event EventHandler<VehicleAnalyticsEventArgs> VehicleAnalyticsDone;

        bool HasRoom { get; }

        int MinimumQueueLength { get; }

        void Analyze(ImagesForAnalytics imagesForAnalytics, PlateConstraints plateConstraints);

        void ConfigurePlateDistanceCalculation(ICalibrationContext calibrationContext,
            Point3d cameraPosition,
            double cameraPanAngle,
            double cameraTiltAngle,
            double cameraRollAngle);

        void ConfigureRelativeMotion(CameraOrientation cameraOrientation, IPlateInfoAssociatedImageFetcher imageFetcher);

        void ConfigureSpeedEstimation(SpeedEstimationInitializationParameters initializationParameters);

        /// <summary>
        ///     This method ends the lpr processing for the specified <see cref="ILprResult" />.
        /// </summary>
        /// <returns>
        ///     True if the lpr processing was successfully ended, false otherwise.
        /// </returns>
        bool EndLpr(ILprResult lprResult);

        /// <summary>
        /// Returns the regions together with an image width and height through out parameters, the
        /// same shape that SetRegionOfInterestSettings accepts.
        /// </summary>
        NamedRegions GetRegionOfInterestSettings(out int imageWidth, out int imageHeight);

        ISpeedEstimatorController GetSpeedEstimatorController();

        void LogDiagnosticOnDeadlock();

        void SetExpositionParameters(int minExposureIndex, int maxExposureIndex);

        void SetDualLaneSettings(DualLaneOptions settings, int imageWidth, int imageHeight);

        void SetRegionOfInterestSettings(NamedRegions namedRegions, int imageWidth, int imageHeight);

        void TriggerEvent(
            DateTime triggerTimeStamp, int startCaptureOffset, int captureDuration, int noReadEventFrameTime, bool useLprImageAsContextImage);
    }
}
