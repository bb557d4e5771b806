namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    /// <summary>
    /// <para>
    /// Class to represents coordinates latitude and longitude.
    /// </para>
    /// <para>
    /// We have this class to avoid passing parameter in the Gps class constructor.
    /// Passing Longitude, Latitude in Gps class constructor will require for the caller to have sequential selector knowledge, which has the potential to create problems.
    /// Hence, having a dedicated class for coordinates instead.
    /// </para>
    /// </summary>
    public class Coordinates
    {
        /// <summary>
        /// <para>Latitude.</para>
        /// </summary>
        public double Latitude { get; }

        /// <summary>
        /// <para>Longitude.</para>
        /// </summary>
        public double Longitude { get; }

        private readonly CoordinatesValidator Validator = new CoordinatesValidator();

        /// <summary>
        /// Constructor.
        /// Verify that the coordinates are valid.
        /// <para>Longitude must be between -180 and 180, latitude between -90 and 90.</para>
        /// </summary>
        /// <param name="longitude">Longitude value. Should be set between -180 and 180.</param>
        /// <param name="latitude">Latitude value. Should be set between -90 and 90.</param>
        public Coordinates(double longitude, double latitude)
        {
            Validator.Validate(longitude, latitude);

            Longitude = longitude;
            Latitude = latitude;
        }
    }
}
