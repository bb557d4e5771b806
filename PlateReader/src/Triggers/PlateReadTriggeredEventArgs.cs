namespace Lantedor.LicensePlateManagement.PlateReader.Triggers
{
    /// <summary>
    /// Event arguments used when a LPR read is triggered
    /// </summary>
    class PlateReadTriggeredEventArgs
    {
        /// <summary>
        /// Gets capture duration after the capture start
        /// </summary>
        public int CaptureDuration { get; private set; }

        /// <summary>
        /// Gets capture start time relative to trigger time
        /// </summary>
        public int CaptureStartOffset { get; private set; }

        /// <summary>
        /// Gets name of the camera to be triggered
        /// </summary>
        public string LprCameraName { get; private set; }

        /// <summary>
        /// Gets maximum time to wait for a frame without a plate
        /// </summary>
        public int NoPlateFrameTime { get; private set; }

        /// <summary>
        /// Gets whether to use LPR frame as context frame
        /// </summary>
        public bool UseLprImageAsContextImage { get; private set; }

        /// <summary>
        /// Initializes an instance with given capture properties
        /// </summary>
        /// <param name="captureStartOffset">capture start relative time</param>
        /// <param name="captureDuration">capture duration</param>
        /// <param name="noPlateFrameTime">capture maximum time waiting for a non-plate frame</param>
        /// <param name="lprCameraName">camera name</param>
        /// <param name="useLprImageAsContextImage">whether context frame and LPR frame are the same</param>
        public PlateReadTriggeredEventArgs(int captureStartOffset, int captureDuration , int noPlateFrameTime, string lprCameraName, bool useLprImageAsContextImage)
        {
            UseLprImageAsContextImage = useLprImageAsContextImage;
            NoPlateFrameTime = noPlateFrameTime;
            LprCameraName = lprCameraName;
            CaptureStartOffset = captureStartOffset;
            CaptureDuration = captureDuration;
        }
    }
}
