namespace QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation
{
    /// <summary>
    /// View of a plate to wait for.
    /// </summary>
    public class PlateToWaitForInfo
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

        #endregion Properties
    }
}
