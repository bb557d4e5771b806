namespace Lantedor.LicensePlateManagement.PlateReader.Gps
{
    /// <summary>
    /// The types of NMEA GPS message that we support.
    /// </summary>
    public enum GpsMessageType
    {
        Unsupported = 0,

        /// <summary>
        /// This GGA string has more precise location data, including elevation (altitude) and
        /// another indication of the reliability of the location.
        /// </summary>
        GGA = 1,

        /// <summary>
        /// This message is the “Recommended Minimum Position Data” and contains info on speed & direction
        /// </summary>
        RMC = 2
    }
}
