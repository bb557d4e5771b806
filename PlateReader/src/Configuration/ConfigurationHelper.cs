using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Logger;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    public class ConfigurationHelper : IConfigurationHelper
    {
        public const string SourceName = "Plate Reader";
        #region IConfigurationHelper Members

        /// <summary>
        /// Get camera configuration options for the given settings.
        /// </summary>
        /// <param name="hardwareConfiguration">The hardware configuration.</param>
        /// <param name="lprPlateReflectivity">Specify whether the plates we will observe are retroflective or IR specific.</param>
        /// <param name="cameraSetting">The setting this camera will run on.</param>
        /// <returns>List of options used to configure a Mobile ID camera.</returns>
        public Dictionary<string, string> GetCameraConfigOptions(IHardwareConfiguration hardwareConfiguration, string lprPlateReflectivity, CameraSetting cameraSetting)
        {
            SensorType sensorTypeForCameraSetting = (cameraSetting.Purpose == CameraPurposeType.Context) ? hardwareConfiguration.ContextSensorType : hardwareConfiguration.LprSensorType;
            return new Dictionary<string, string>
            {
                {"PlateReflectivity", lprPlateReflectivity},
                {"Illuminator", hardwareConfiguration.IlluminatorWavelength.ToString(CultureInfo.InvariantCulture) + (hardwareConfiguration.IlluminatorModel == IlluminatorModel.HallSensitive ? "S" : "")},
                {"SensorType", sensorTypeForCameraSetting.ToString()},
                {"Range", hardwareConfiguration.Range}
            };
        }

        /// <summary>
        /// List of camera settings.
        /// </summary>
        /// <param name="lprPlateReflectivity">Specify whether the plates we will observe are retroflective or IR specific.</param>
        /// <param name="hardwareConfiguration">The hardware configuration.</param>
        /// <param name="userConfiguration">The user configuration.</param>
        /// <returns>List of CameraSetting.</returns>
        public CameraSetting[] GetCameraSettings(string lprPlateReflectivity, IHardwareConfiguration hardwareConfiguration, UserConfiguration userConfiguration)
        {
            if (hardwareConfiguration == null || userConfiguration == null)
            {
                return null;
            }

            var cameraSettings = new List<CameraSetting>();

            if (hardwareConfiguration.UseSimulatedCameraImages || global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.ForceSimulatedCameras)
            {
                string reason = hardwareConfiguration.UseSimulatedCameraImages ? "it is configured in the Hardware.config file." : "it is not running on the SharpV platform.";
                Log.LogWarning(SourceName, $"PlateReader will use SIMULATED cameras because {reason}", null);
                GenerateSharpSimulatorSettings(userConfiguration, hardwareConfiguration, ref cameraSettings);
            }
            else
            {
                switch (hardwareConfiguration.SharpType)
                {
                    case SharpType.VScan:
                    case SharpType.QuaneVik:
                        GenerateSharpVCameras(userConfiguration, hardwareConfiguration, ref cameraSettings);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            cameraSettings.Sort(Compare);
            return cameraSettings.Select(cameraSetting =>
                {
                    return CameraSettingWithOptions(cameraSetting, hardwareConfiguration, lprPlateReflectivity);
                }).ToArray();
        }
        #endregion

        #region Private Members
        private static int Compare(CameraSetting c1, CameraSetting c2)
        {
            return string.Compare(c1.Name, c2.Name, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Generate list of camera settings for simulated cameras.
        /// </summary>
        /// <param name="userConfiguration">The user configuration.</param>
        /// <param name="hardwareConfiguration">The hardware configuration.</param>
        /// <param name="cameraSettings">The camera settings list to update.</param>
        private static void GenerateSharpSimulatorSettings(UserConfiguration userConfiguration, IHardwareConfiguration hardwareConfiguration, ref List<CameraSetting> cameraSettings)
        {
            int frameRate = GetFrameRate(userConfiguration);
            bool isLprCameraOnly = hardwareConfiguration.ContextSensorType == SensorType.OFF;
            // Context Camera
            if (!isLprCameraOnly)
            {
                var context = new CameraSetting
                {
                    CameraType = CameraType.SimulatorSd,
                    Name = HardwareConfiguration.CameraContextName1,
                    Purpose = CameraPurposeType.Context,
                    Channel = 2,
                    GrabModeType = GrabModeType.Colour,
                    FrameRate = frameRate
                };
                cameraSettings.Add(context);
            }

            var lprCamera1 = new CameraSetting
            {
                LprIndex = 1,
                CameraType = CameraType.SimulatorHd,
                Name = HardwareConfiguration.CameraLprName1,
                Purpose = isLprCameraOnly ? CameraPurposeType.ContextLpr : CameraPurposeType.Lpr,
                FrameRate = frameRate,
                AssociatedCameraNames = isLprCameraOnly ? null : new string[] {HardwareConfiguration.CameraContextName1},
                PositionAndOrientation = userConfiguration.PositionAndOrientation
            };
            cameraSettings.Add(lprCamera1);

            // The wheel camera has the same settings as the context, so instead of 
            // using the same setting we duplicate it so that the image values 
            // can be changed independently.
            if (userConfiguration.SupportWheelImaging)
            {
                var wheelCamera = new CameraSetting
                {
                    CameraType = CameraType.SimulatorSd,
                    Name = HardwareConfiguration.CameraAuxName1,
                    Purpose = CameraPurposeType.Tire,
                    GrabModeType = GrabModeType.Colour,
                    FrameRate = frameRate,
                };
                cameraSettings.Add(wheelCamera);
         }
        }

        /// <summary>
        /// Generate list of camera settings for Sharp V
        /// </summary>
        /// <param name="userConfiguration">The user configuration.</param>
        /// <param name="hardwareConfiguration">The hardware configuration.</param>
        /// <param name="cameraSettings">The camera settings list to update.</param>
        private static void GenerateSharpVCameras(UserConfiguration userConfiguration, IHardwareConfiguration hardwareConfiguration, ref List<CameraSetting> cameraSettings)
        {
            int frameRate = GetFrameRate(userConfiguration);

            bool isLprCameraOnly = hardwareConfiguration.ContextSensorType == SensorType.OFF;

            //**************************
            // Context Camera
            //**************************
            if (!isLprCameraOnly)
            {
                var context = new CameraSetting
                {
                    CameraType = CameraType.QuaneVikContext,
                    Name = HardwareConfiguration.CameraContextName1,
                    Purpose = CameraPurposeType.Context,
                    GrabModeType = GrabModeType.Colour,
                    FrameRate = frameRate,
                    Lens = hardwareConfiguration.GetLens(CameraPurpose.Context)
                };
                cameraSettings.Add(context);
            }

            //**************************
            // Lpr Camera
            //**************************
            var lprCamera1 = new CameraSetting
            {
                LprIndex = 1,
                CameraType = CameraType.QuaneVikLpr,
                Name = "Lpr Camera",
                Purpose = isLprCameraOnly ? CameraPurposeType.ContextLpr : CameraPurposeType.Lpr,
                FrameRate = frameRate,
                AssociatedCameraNames = isLprCameraOnly ? null : new string[] { HardwareConfiguration.CameraContextName1 },
                Lens = hardwareConfiguration.GetLens(CameraPurpose.Lpr),
                PositionAndOrientation = userConfiguration.PositionAndOrientation
            };
            cameraSettings.Add(lprCamera1);
         }

        /// <summary>
        /// Return the hardware frame rate depending on the power line frequency. Defaults to 30fps for NTSC, 25fps for AC50.
        /// </summary>
        /// <param name="userConfiguration">The user configuration.</param>
        /// <returns>The camera frame rate to use.</returns>
        private static int GetFrameRate(UserConfiguration userConfiguration)
        {
            return userConfiguration.PowerLineFrequency == PowerLineFrequency.AC50 ? 25 : 30;
        }

        /// <summary>
        /// Returns a CameraSetting that has its ConfigOptions set
        /// </summary>
        /// <param name="cameraSetting">A CameraSetting to which we need to add the options</param>
        /// <param name="hardwareConfiguration">The hardware configuration.</param>
        /// <param name="lprPlateReflectivity">A string to use with the PlateReflectivity attribute</param>
        /// <returns>A CameraSetting that has its ConfigOptions set with the appropriate options</returns>
        private CameraSetting CameraSettingWithOptions(CameraSetting cameraSetting, IHardwareConfiguration hardwareConfiguration, string lprPlateReflectivity)
        {
            var cs = cameraSetting;
            cs.ConfigFilename = hardwareConfiguration.SharpType + cameraSetting.Name.Replace(" Camera", "").Trim();
            cs.ConfigOptions = GetCameraConfigOptions(hardwareConfiguration, lprPlateReflectivity, cameraSetting);
            return cs;
        }
        #endregion
    }
}
