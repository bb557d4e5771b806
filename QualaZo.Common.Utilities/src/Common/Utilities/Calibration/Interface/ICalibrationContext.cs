using System.Collections.Generic;
using System.Drawing;

namespace QualaZo.Common.Utilities.Calibration.Interface
{
	/// <summary>
	/// Calibration information for a given camera, and its links with the LP reading camera, if any.
	/// </summary>
	public interface ICalibrationContext
	{
		/// <summary>
		/// Returns the context corresponding points for the provided LPR image position.
		/// </summary>
		/// <param name="lprPoints">List of points in LPR image.</param>
		/// <returns>List of points in the context image.</returns>
		List<PointF> FindCorrespondenceLprToContext(IEnumerable<PointF> lprPoints);

		/// <summary>
		/// Saves the calibration context to the provided directory. The file names will be appended in the filename.
		/// </summary>
		/// <param name="directory">The directory.</param>
		/// <param name="cameraIndex">Zero based camera index.</param>
		void Save(string directory, int cameraIndex);

		/// <summary>
		/// Saves the calibration context to the provided directory. The file names will be appended in the filename.
		/// Adds a comment to SerialNumberComment
		/// </summary>
		/// <param name="directory">The directory.</param>
		/// <param name="cameraIndex">Zero based camera index.</param>
		/// <param name="serialNumberComment">User can add comments.</param>
		void Save(
			string directory, 
			int cameraIndex, 
			string serialNumberComment);

		string SerialNumberComment { get; set; }
		string PoseEstimationComment { get; set; }

		ICalibrationParameters Lpr { get; }
		ICalibrationParameters Context { get; }
	}
}
