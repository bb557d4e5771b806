using System;
using System.Globalization;

namespace Lantedor.LicensePlateManagement.PlateReader.Gps
{
    /// <summary>
    /// The different type of messages sent by the GPS.
    /// </summary>
    public enum GpsMessageType
    {
        /// <summary>
        /// GPS Fix Data
        /// </summary>
        GGA,

        /// <summary>
        /// Recommended Minimum Specific GNSS Data
        /// </summary>
        RMC,

        /// <summary>
        /// Unsupported message.
        /// </summary>
        Unsupported,
    }

    /// <summary>
    /// Contains information corresponding to a position update from the GPS.
    /// </summary>
    public class GpsEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the GPS message type.
        /// </summary>
        public GpsMessageType GpsMessageType { get; private set; }

        /// <summary>
        /// Gets the heading in Degrees clockwise relative to the true north.
        /// </summary>
        public double? Heading { get; private set; }

        /// <summary>
        /// Gets the latitude.
        /// </summary>
        public double Latitude { get; private set; }

        /// <summary>
        /// Gets the longitude.
        /// </summary>
        public double Longitude { get; private set; }

        /// <summary>
        /// Gets the original GPS message used to create this object.
        /// </summary>
        public string OriginalMessage { get; private set; }

        /// <summary>
        /// Gets the number of satellites in view.
        /// </summary>
        public int? SatelliteCount { get; private set; }

        /// <summary>
        /// Gets the speed in kilometers per hour.
        /// </summary>
        public double? Speed { get; private set; }

        /// <summary>
        /// Gets the message timestamp in UTC.
        /// </summary>
        public DateTime Timestamp { get; private set; }

        /// <summary>
        /// Parse a message from a GPS and set properties accordingly.
        /// </summary>
        /// <param name="originalMessage">Message sent by the GPS</param>
        /// <returns>The object of type GpsEventArgs if successful, null otherwise.</returns>
        public static GpsEventArgs Build(string originalMessage)
        {
            if (!string.IsNullOrEmpty(originalMessage))
            {
                string[] strings = originalMessage.Split(',');
                if (strings.Length < 1 || strings[0].Length < 6)
                    throw new ArgumentException("Not enough tokens to recognize the message type.", nameof(originalMessage));

                switch (ParseMessageType(strings))
                {
                    case GpsMessageType.GGA:
                        return ParseGga(originalMessage, strings);
                    case GpsMessageType.RMC:
                        return ParseRmc(originalMessage, strings);
                }
            }
            return null;
        }

        /// <summary>
        /// Check if there are enough tokens in the given line to build a GPS event.
        /// </summary>
        /// <param name="line">Line to inspect.</param>
        /// <returns>True if enough token, false otherwise.</returns>
        public static bool HasEnoughTokens(string line)
        {
            var tokens = line.Split(',');
            if (tokens.Length == 0 || tokens[0].Length < 6)
                return false;

            switch (ParseMessageType(tokens))
            {
                case GpsMessageType.GGA:
                    return tokens.Length == 15;

                case GpsMessageType.RMC:
                    return tokens.Length >= 12;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Convert a coordinate in the for ddmm.mmmm (degrees, minutes, decimal minutes) to degree decimal format.
        /// </summary>
        /// <param name="coordinate">Degrees, minutes, decimal format, e.g.: 4553.7525</param>
        /// <returns>The converted value in decimal degree format.</returns>
        private static double DegreeMinuteToDecimalDegree(double coordinate)
        {
            var degrees = (int) coordinate/100;
            var minutes = coordinate - degrees*100;
            return degrees + minutes/60;
        }

        private static double LatitudeDecimalDegree(string latitude, bool isSouth)
        {
            var lat = string.IsNullOrEmpty(latitude) ? (double) 0 : Convert.ToDouble(latitude, CultureInfo.InvariantCulture);
            return DegreeMinuteToDecimalDegree(isSouth ? -lat : lat);
        }

        private static double LongitudeDecimalDegree(string longitude, bool isWest)
        {
            var lon = string.IsNullOrEmpty(longitude) ? (double) 0 : Convert.ToDouble(longitude, CultureInfo.InvariantCulture);
            return DegreeMinuteToDecimalDegree(isWest ? -lon : lon);
        }

        private static GpsEventArgs ParseGga(string message, string[] strings)
        {
            if (strings.Length < 8)
                throw new ArgumentException("Was expecting at least 8 tokens for a GGA message.", nameof(strings));

            // https://en.wikipedia.org/wiki/NMEA_0183#GPGGA
            return new GpsEventArgs
            {
                GpsMessageType = GpsMessageType.GGA,
                Heading = null,
                Latitude = LatitudeDecimalDegree(strings[2], strings[3] == "S"),
                Longitude = LongitudeDecimalDegree(strings[4], strings[5] == "W"),
                OriginalMessage = message,
                SatelliteCount = strings[7].Length == 0 ? 0 : Convert.ToInt32(strings[7], CultureInfo.InvariantCulture),
                Speed = null,
                Timestamp = ParseGpsTime(strings[1]),
            };
        }

        private static DateTime ParseGpsTime(string dateTime)
        {
            if (dateTime.Length < 6)
                return DateTime.MinValue;

            var dt = DateTime.UtcNow.Date;
            var result =
                dt.Add(new TimeSpan(int.Parse(dateTime.Substring(0, 2), CultureInfo.InvariantCulture),
                   int.Parse(dateTime.Substring(2, 2), CultureInfo.InvariantCulture),
                   int.Parse(dateTime.Substring(4, 2), CultureInfo.InvariantCulture)));
            return result - DateTime.UtcNow > TimeSpan.FromHours(12) ? result.AddDays(-1) : result;

        }

        private static DateTime ParseGpsDateTime(string time, string date)
        {
            var t = ParseGpsTime(time);
            DateTime day;
            if (t == DateTime.MinValue || date.Length < 6 ||
                !DateTime.TryParseExact(date.Substring(0, 6), "ddMMyy", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out day))
                return t;
            return day.Add(t.TimeOfDay);
        }

        /// <summary>
        /// Parse the NMEA message type contained in the 6 first character of the first token.
        /// </summary>
        /// <param name="strings">Message parsed to strings</param>
        /// <returns>Message type. Unsupported returned if message is not supported.</returns>
        private static GpsMessageType ParseMessageType(string[] strings)
        {
            string micId = strings[0].Substring(3, 3);
            if (!Enum.IsDefined(typeof(GpsMessageType), micId))
            {
                return GpsMessageType.Unsupported;
            }
            return (GpsMessageType)Enum.Parse(typeof(GpsMessageType), micId);
        }

        private static GpsEventArgs ParseRmc(string message, string[] strings)
        {
            if (strings.Length < 9)
                throw new ArgumentException("Was expecting at least 9 tokens for a RMC message.", nameof(strings));

            // See https://en.wikipedia.org/wiki/NMEA_0183#GPRMC
            return new GpsEventArgs
            {
                GpsMessageType = GpsMessageType.RMC,
                Heading = strings[8].Length == 0 ? (double?)null : Convert.ToDouble(strings[8], CultureInfo.InvariantCulture),
                Latitude = LatitudeDecimalDegree(strings[3], strings[4] == "S"),
                Longitude = LongitudeDecimalDegree(strings[5], strings[6] == "W"),
                OriginalMessage = message,
                SatelliteCount = null,
                // Convert knots to MPH (1.15077944802), then MPH to KPH (1.609344)
                Speed = strings[7].Length == 0 ? 0 : Convert.ToDouble(strings[7], CultureInfo.InvariantCulture) * 1.15077944802 * 1.609344,
                Timestamp = ParseGpsDateTime(strings[1], strings.Length > 9 ? strings[9] : string.Empty),
            };
        }
    }
}
