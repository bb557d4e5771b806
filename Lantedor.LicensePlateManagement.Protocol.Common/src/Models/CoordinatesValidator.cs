using System;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models
{
    /// <summary>
    /// Provides the ability to validate the longitude and latitude.
    /// </summary>
    public class CoordinatesValidator
    {
        private const double LongitudeMax = 180d;
        private const double LongitudeMin = -180d;
        private const double LatitudeMax = 90d;
        private const double LatitudeMin = -90d;

        /// <summary>
        /// Validate the coordinates.
        /// <para>Longitude must be between -180 and 180, latitude between -90 and 90.</para>
        /// </summary>
        /// <param name="longitude">Longitude value. Should be set between -180 and 180.</param>
        /// <param name="latitude">Latitude value. Should be set between -90 and 90.</param>
        public void Validate(double longitude, double latitude)
        {
            if (longitude > LongitudeMax)
            {
                throw new ArgumentOutOfRangeException($"Longitude out of worldly bounds. Max longitude is {LongitudeMax} and you are trying to set it to {longitude}.");
            }

            if (longitude < LongitudeMin)
            {
                throw new ArgumentOutOfRangeException($"Longitude out of worldly bounds. Min longitude is {LongitudeMin} and you are trying to set it to {longitude}.");
            }

            if (latitude > LatitudeMax)
            {
                throw new ArgumentOutOfRangeException($"Latitude out of worldly bounds. Max latitude is {LatitudeMax} and you are trying to set it to {latitude}.");
            }

            if (latitude < LatitudeMin)
            {
                throw new ArgumentOutOfRangeException($"Latitude out of worldly bounds. Min latitude is {LatitudeMin} and you are trying to set it to {latitude}.");
            }
        }
    }
}
