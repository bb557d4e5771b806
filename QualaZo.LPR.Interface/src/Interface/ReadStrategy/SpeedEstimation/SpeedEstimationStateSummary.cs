using QualaZo.Common.Utilities.Calibration;

namespace QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation
{
    /// <summary>
    /// Summary of the state of a calibration.
    /// </summary>    
    public class SpeedEstimationStateSummary
    {
        #region Properties
        /// <summary>
        /// The timestamp of the last calibration.
        /// </summary>
        public System.DateTime? CalibrationTimestamp { get; set; }

        /// <summary>
        /// Indicates the main state of the estimator.
        /// </summary>
        public SpeedEstimatorStateEnum State { get; set; }

        /// <summary>
        /// The main action required from the user to continue the calibration;
        /// </summary>
        public ManualActionRequired ManualActionRequired { get; set; }

        /// <summary>
        /// The number of plates to wait for already searched for by the calibrator but not found yet.
        /// </summary>
        public int NotWaitedForVehicleCount { get; set; }

        /// <summary>
        /// The number of plates to wait for required to calculate the Poses.
        /// </summary>
        public int NotWaitedForVehicleRequiredCount { get; set; }

        /// <summary>
        /// An error description from recent, current or previous error states.
        /// </summary>
        public string Error { get; set; }

        #endregion Properties
    }
}
