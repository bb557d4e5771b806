using System.Collections.Generic;

namespace QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation
{
    /// <summary>
    /// View of a plate to wait for and the plates received for it.
    /// </summary>
    public class PlateToWaitForAndReceivedPlates
    {
        #region Properties
        /// <summary>
        /// The id of the plate to wait for.
        /// </summary>
        public int PlateToWaitForId { get; set; }

        /// <summary>
        /// The number of the plate to wait for.
        /// </summary>
        public string PlateNumber { get; set; }

        /// <summary>
        /// Indicates if this plate is waiting to be detected for pose estimation or was detected.
        /// </summary>
        public bool IsWaiting { get; set; }

        /// <summary>
        /// The plates corresponding to this plate to wait for. In the same IReadStrategy.
        /// </summary>
        public IReadOnlyList<CalibrationPlateInfo> ReceivedPlates { get; set; }

        #endregion Properties
    }
}
