using System;
using System.Collections.Generic;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    public struct CameraSetting
    {
        public int LprIndex;
        public CameraType CameraType;
        public string Name;
        public VideoFormat VideoFormat;
        public CameraPurposeType Purpose;
        public int Channel;
        public GrabModeType GrabModeType; // One-Shot or Continuous
        public string VideoPath; // For video tasks
        public int FrameRate; // For video tasks
        public string[] AssociatedCameraNames; // Which cameras to be associated
        public double ExpectedResolution; // values between 0 and 1 only, no actual resolution in pixels
        public string ConfigFilename; // Configuration file specified in Config
        public Dictionary<string, string> ConfigOptions; // Configuration file options specified in Config
        public CameraLens Lens; // Mtn lens or face lens

        //DevNum needs to be associated to the USB path.
        //I had to do this because the USB interface does not support FriendlyName/AlternateName.
        // The friendly name for the HAL is Channel.
        // Values were obtained by running the Sample app showing the devices corresponding to USB path.
        public int DevNum;

        // Hold the Camera's general position relative to the mmu roi resolution
        public PositionAndOrientation PositionAndOrientation;

        #region Public methods
        /// <summary>
        /// Return whether it's what the same as the function parameter.
        /// </summary>
        public bool IsEqual(CameraSetting cameraSetting)
        {
            bool result = CameraType == cameraSetting.CameraType &&
                          VideoFormat == cameraSetting.VideoFormat &&
                          Name == cameraSetting.Name &&
                          Purpose == cameraSetting.Purpose &&
                          Channel == cameraSetting.Channel &&
                          GrabModeType == cameraSetting.GrabModeType &&
                          VideoPath == cameraSetting.VideoPath &&
                          FrameRate == cameraSetting.FrameRate &&
                          DevNum == cameraSetting.DevNum &&
                          ExpectedResolution == cameraSetting.ExpectedResolution &&
                          ConfigFilename == cameraSetting.ConfigFilename &&
                          Lens == cameraSetting.Lens &&
                          ComparePositionAndOrientation(PositionAndOrientation, cameraSetting.PositionAndOrientation);

            int i = 0;
            if (AssociatedCameraNames != null && cameraSetting.AssociatedCameraNames != null)
            {
                if (AssociatedCameraNames.Length != cameraSetting.AssociatedCameraNames.Length)
                {
                    return false;
                }

                foreach (var td in AssociatedCameraNames)
                {
                    result = result && (td == cameraSetting.AssociatedCameraNames[i]);
                    i++;
                }
            }
            else if ((AssociatedCameraNames?.Length ?? 0) != (cameraSetting.AssociatedCameraNames?.Length ?? 0))
            {
                return false;
            }

            return result;
        }
        #endregion

        #region Private methods
        private static bool ComparePositionAndOrientation(PositionAndOrientation positionAndOrientation1, PositionAndOrientation positionAndOrientation2)
        {
            if (positionAndOrientation1 == null && positionAndOrientation2 == null)
            {
                return true;
            }

            if (positionAndOrientation1 == null || positionAndOrientation2 == null)
            {
                return false;
            }

            return Math.Abs(positionAndOrientation1.X - positionAndOrientation2.X) < 0.001 &&
                   Math.Abs(positionAndOrientation1.Y - positionAndOrientation2.Y) < 0.001 &&
                   Math.Abs(positionAndOrientation1.Z - positionAndOrientation2.Z) < 0.001 &&
                   Math.Abs(positionAndOrientation1.Pan - positionAndOrientation2.Pan) < 0.01 &&
                   Math.Abs(positionAndOrientation1.Tilt - positionAndOrientation2.Tilt) < 0.01 &&
                   Math.Abs(positionAndOrientation1.Roll - positionAndOrientation2.Roll) < 0.01;
        }
        #endregion
    }
}
