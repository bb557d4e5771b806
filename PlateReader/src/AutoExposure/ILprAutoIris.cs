namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    /// <summary>
    /// Computes iris commands for the LPR processing.
    /// </summary>
    internal interface ILprAutoIris
    {
        /// <summary>
        /// Countdown before requesting new iris commands to close the iris.
        /// </summary>
        int CountdownBeforeClosingIris { get; }

        /// <summary>
        /// Countdown before requesting new iris commands to open the iris.
        /// </summary>
        int CountdownBeforeOpeningIris { get; }

        /// <summary>
        /// Returns the relative iris movement to apply for this exposure index and image exposure quality.
        /// </summary>
        IrisCommand ComputeIrisRelativeFraction(int exposureIndex, float imageExposureQuality);

        /// <summary>
        /// Resets the iris.
        /// </summary>
        void Reset();
    }
}
