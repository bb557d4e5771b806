using System;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;

namespace Lantedor.LicensePlateManagement.PlateReader.Imagers
{
    /// <summary>
    /// Create an IImager object
    /// </summary>
    internal static class ImagerFactory
    {
        /// <summary>
        /// Create an IImager
        /// </summary>
        /// <param name="cameraType">The type of camera associated to the IImager</param>
        /// <param name="settingCameras">Cameras setup information</param>
        /// <param name="lprSensorType">Sensor type of the LPR camera</param>
        /// <param name="contextSensorType">Sensor type of the context camera</param>
        /// <returns>The created IImager</returns>
        /// <exception cref="Exception">The camera type is not supported.</exception>
        public static IImager CreateImager( CameraType cameraType, CameraSetting[] settingCameras, SensorType lprSensorType, SensorType contextSensorType )
        {
            switch ( cameraType )
            {
                case CameraType.Basler1394:
                case CameraType.Gvp:
                case CameraType.PointgreyFireflyMv:
                case CameraType.PointgreyFlea2:
                case CameraType.Activesilicon:
                    throw new Exception( $"{cameraType} cameras are no longer supported" );

                case CameraType.QuaneVikLpr:
                case CameraType.QuaneVikContext:
                    return new QuaneVikImager( settingCameras, contextSensorType );

                case CameraType.SimulatorHd:
                case CameraType.SimulatorSd:
                    return new SimulationCamerasImager();

                case CameraType.SimulatorExposureHd:
                case CameraType.SimulatorExposureSd:
                    throw new Exception( $"{cameraType} cameras type has been deleted. Feel free to make it live again!" );
            }

            throw new Exception( $"Unknown Camera type: {cameraType}" );
        }
    }
}
