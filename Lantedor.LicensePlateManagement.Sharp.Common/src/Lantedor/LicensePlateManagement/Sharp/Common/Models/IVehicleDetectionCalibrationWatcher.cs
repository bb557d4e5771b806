/*
 * Start and Stop the watcher, and read calibration status from GetCalibrationProgression.
 */
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Models
{
	public interface IVehicleDetectionCalibrationWatcher
	{
		VehicleDetectionCalibrationStatus GetCalibrationProgression();

		void Start();

		void Stop();
	}
}
