using System.Drawing;

namespace QualaZo.Common.Utilities.Calibration.Interface
{
	public interface ICalibrationFactory
	{
		/// <summary>
		/// Returns QualaZo default calibration directory.
		/// </summary>
		/// <returns>QualaZo default calibration directory.</returns>
		string GetCalibrationDirectory();
		
		/// <summary>
		/// Creates calibration context from files in provided directory.
		/// </summary>
		/// <param name="directory">Directory of calibration files.</param>
		/// <param name="cameraIndex">Zero based Camera Index.</param>
		/// <returns>Created calibration context.</returns>
		ICalibrationContext CreateFromFiles(string directory, int cameraIndex);

		/// <summary>
		/// Creates calibration context from files in provided directory.
		/// </summary>
		/// <param name="directory">Directory of calibration files.</param>
		/// <param name="cameraIndex">Zero based Camera Index.</param>
		/// <param name="lprImageSize">LPR image size.</param>
		/// <param name="contextImageSize">Context image size.</param>
		/// <returns>Created calibration context.</returns>
		ICalibrationContext CreateFromFiles(
			string directory,
			int cameraIndex,
			Size lprImageSize,
			Size contextImageSize);

		ICalibrationContext CreateFromCompressedData(byte[] calibrationData);
	}
}
