/*
 * Vehicle detection calibration: trigger a recalibration, read its status, or receive progress
 * events.
 */
namespace QualaZo.Common.Objects.PlateReader.Interface
{
    public interface IVehicleDetection
    {
        event CalibrationProgress ReportCalibrationProgress;

        void TriggerRecalibration();

        VehicleDetectionCalibrationStatus GetCalibrationProgress();
    }
}
