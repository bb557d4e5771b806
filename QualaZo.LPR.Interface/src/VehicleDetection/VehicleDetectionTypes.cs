namespace QualaZo.LPR.VehicleDetection
{
    /// <summary>
    /// Possible directions that a VehicleEntry could be going.
    /// </summary>
    public enum DetectedVehicleDirection
    {
        // unknown is used to indicate the direction is unknown, because we don't know how to calibrate, or we could not tell the direction given all light sources.
        Unknown,
        Departing,
        Arriving
    }

    /// <summary>
    /// Indicates the validation region to use in the Validate function when it selects a different region.
    /// </summary>
    public enum ValidationRegionType
    {
        /// <summary>
        /// Creates a mixed line that is only crossed if the validation region registers a departing vehicle entry.
        /// </summary>
        Departure,
        /// <summary>
        /// Creates a mixed line that is only crossed if the validation region registers an arriving vehicle entry.
        /// </summary>
        Arrival,
        /// <summary>
        /// Creates a mixed line that is crossed if the validation region registers a departing or arriving vehicle entry.
        /// </summary>
        DepartureOrArrival
    }

    public static class Names
    {
        public const string Dll = "QualaZo.LPR.VehicleDetection.dll";
    }
}
