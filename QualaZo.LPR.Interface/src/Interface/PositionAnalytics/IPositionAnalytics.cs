using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface.ReadStrategy;
using System.Collections.Generic;
using QualaZo.Common.Utilities.Calibration.Interface;
using QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation;

namespace QualaZo.LPR.Interface.PositionAnalytics
{
    public interface IPositionAnalytics
    {
        void ConfigureRelativeMotion(CameraOrientation cameraOrientation, IPlateInfoAssociatedImageFetcher imageFetcher);

        /// <summary>
        /// This will configure the speed estimation for plates read by this LPRManager.
        /// </summary>
        /// <param name="initializationParameters">Parameters for the initialization of the speed estimation.</param>
        void ConfigureSpeedEstimation(SpeedEstimationInitializationParameters initializationParameters);

        ISpeedEstimatorController GetSpeedEstimatorController();

        void ConfigurePlateDistanceCalculation(
            ICalibrationContext calibrationContext, Point3d cameraPosition,
            double cameraPanAngle, double cameraTiltAngle, double cameraRollAngle);

        void RunPositionalAnalytics(StrategyEntry bestRead, IReadOnlyList<StrategyEntry> reads);
    }
}
