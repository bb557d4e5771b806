using System.Drawing;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.Common.Utilities.Calibration.Interface
{
	/// <summary>
	/// Contains a set of parameters defining the calibration of an image.
	/// </summary>
	public interface ICalibrationParameters
	{
		string SerialNumberComment { get; set; }
		string PoseEstimationComment { get; set; }

		/// <summary>
		/// Gets the focal distance in millimeters.
		/// </summary>
		double FocalDistance { get; }

		/// <summary>
		/// Gets the size of the sensor element.
		/// </summary>
		SizeF CameraSensorElementSize { get; }

		/// <summary>
		/// Gets the size of the image used for the calibration.
		/// </summary>
		Size ImageSize { get; }

		/// <summary>
		/// Gets the optical center of the camera. This is used to do the transition from pixel to millimeter.
		/// </summary>
		Point2d OpticalCenter { get; }

		/// <summary>
		/// Converts the given image point to a point in the world with real-world coordinates, as defined by the calibration protocol.
		/// </summary>
		/// <param name="croppedImagePoint">A point in the image.</param>
		/// <param name="worldZ">The Z component of the real-world point in 3D.</param>
		/// <returns>The corresponding real-world 3D point.</returns>
		Point3d? ImageToWorld(Point2d croppedImagePoint, double worldZ);

		/// <summary>
		/// Converts the given real-world point into a point in the image.
		/// </summary>
		/// <param name="worldPoint3D">A point in the real world defined by the same coordinate system as the one used for the calibration.</param>
		/// <returns>The image coordinates corresponding to the provided world point.</returns>
		Point2d? WorldToImage(Point3d worldPoint3D);

		/// <summary>
		/// Converts a 3D point in the camera "world" to a real-world 3D point.
		/// This method is used exclusively during calibration to reposition the calibration object (e.g., grid or L).
		/// </summary>
		/// <param name="cameraPoint">The camera world point (i.e., millimeter).</param>
		/// <returns>The corresponding real-world point.</returns>
		Point3d CameraToWorld(Point3d cameraPoint);

		void WriteCalibrationFile(string filename);
	}
}
