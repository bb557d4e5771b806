using QualaZo.Common.Utilities.Calibration.Interface;

namespace QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation
{
    /// <summary>
    /// Parameters to calculate poses for speed estimation.
    /// </summary>
    public class SpeedEstimationInitializationParameters
    {
        #region Public properties
        /// <summary>
        /// The calibration context to calculate the relative poses from.
        /// </summary>
        public readonly ICalibrationContext CalibrationContext;

        /// <summary>
        /// The directory in which logs will be created
        /// </summary>
        public readonly string PoseEstimationDirectory;

        /// <summary>
        /// Used to tag the logging directory so the user can find it.
        /// This is applied at the end of the name of the logging directory and prefixed by the camera IP address.
        /// This tag should describe the state of the plates captured and the condition the LPR was in.
        /// This tag is also applied when the user manually triggers the clearing of the variation and pose estimation for the calibration.
        /// </summary>
        public readonly string PoseEstimationClearTag;

        /// <summary>
        /// The index of the camera in the LPR array of DetectionModel.
        /// This is used to identify corners in the images.
        /// </summary>
        public readonly int CameraIndex;

        /// <summary>
        /// An object capable fetching images for associated to a plate information.
        /// </summary>
        public readonly IPlateInfoAssociatedImageFetcher PlateInfoAssociatedImageFetcher;

        /// <summary>
        /// Indicates if a calibration is restarted automatically after completion.
        /// </summary>
        public readonly bool DoesCalibrationAutomaticallyStart;

        /// <summary>
        /// The name of the LPR Context.
        /// </summary>
        public readonly string LprContextName;

        #endregion Public properties

        #region Public methods
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="calibrationContext">The calibration context to calculate the relative poses from.</param>
        /// <param name="poseEstimationDirectory">The directory in which logs will be created.</param>
        /// <param name="cameraIndex">The index of the camera in the lpr object.</param>
        /// <param name="plateInfoAssociatedImageFetcher">An object capable of fetching images associated to a plate information.</param>
        /// <param name="poseEstimationClearTag">
        /// Used to tag the logging directory so the user can find it.
        /// This is applied at the end of the name of the logging directory and prefixed by the camera IP address.
        /// This tag should describe the state of the plates captured and the condition the LPR was in.
        /// This tag is also applied when the user manually triggers the clearing of the variation and pose estimation for the calibration.
        /// </param>
        /// <param name="doesCalibrationAutomaticallyStart">Indicates if a calibration is restarted automatically after completion.</param>
        /// <param name="lprContextName">The name of the LPR Context for logging purposes.</param>
        public SpeedEstimationInitializationParameters(
            ICalibrationContext calibrationContext,
            string poseEstimationDirectory,
            int cameraIndex,
            IPlateInfoAssociatedImageFetcher plateInfoAssociatedImageFetcher,
            string poseEstimationClearTag,
            bool doesCalibrationAutomaticallyStart,
            string lprContextName)
        {
            CalibrationContext = calibrationContext;
            PoseEstimationDirectory = poseEstimationDirectory;
            CameraIndex = cameraIndex;
            PlateInfoAssociatedImageFetcher = plateInfoAssociatedImageFetcher;
            PoseEstimationClearTag = poseEstimationClearTag;
            DoesCalibrationAutomaticallyStart = doesCalibrationAutomaticallyStart;
            LprContextName = lprContextName;
        }
        #endregion Public methods
    }
}
