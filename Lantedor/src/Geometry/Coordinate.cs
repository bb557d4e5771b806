using System.Device.Location;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System;
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Lantedor.Geometry
{
    /// <summary>
    /// Coordinates struct that stores a latitude, longitude, and an altitude.
    /// A Coordinate is similar to a GeoCoordinate.  Unfortunately we cannot use
    /// GeoCoordinate because it is sealed and grows latitude and longitude north
    /// and east.
    /// </summary>
    /// <remarks>
    /// the compiler creates a default constructor that does exactly what this
    /// statement means: default values for each member, unless you explicitly
    /// provide another value.
    /// </remarks>
    [Serializable]
    [DataContract]
    public struct Coordinate : IEquatable<Coordinate>
    {
        #region Public Member Definitions

        /// <summary>
        /// Coordinate that is empty. This should be treated
        /// as if the coordinate was any value. But is here to mimic
        /// certian functions IE .ToString() and others.
        /// </summary>
        public static Coordinate Empty = new Coordinate(0.0, 0.0, 0.0);
        #endregion Public Member Definitions

        #region Private Member Definitions
        private double m_latitude;
        private double m_longitude;
        private double m_altitude;

        #endregion Private Member Definitions

        #region Constructors
        /// <summary>
        /// Coordinate struct contructor that takes a lat/long and sets altitude
        /// as 0.0.
        /// </summary>
        /// <param name="latitude">Tipical notation as in North/South</param>
        /// <param name="longitude">Tipical notation as in East/West</param>
        public Coordinate(double latitude, double longitude)
            : this(latitude, longitude, 0.0)
        {
        }

        /// <summary>
        /// Coordinate struct contructor that takes a lat/long and an alt.
        /// </summary>
        /// <param name="latitude">Tipical notation as in North/South</param>
        /// <param name="longitude">Tipical notation as in East/West</param>
        /// <param name="altitude">Altitude</param>
        public Coordinate(double latitude, double longitude, double altitude)
        {
            this.m_latitude = latitude;
            this.m_longitude = longitude;
            this.m_altitude = altitude;
        }

        /// <summary>
        /// Coordinate constructor taking a GeoCoordinate for initialization
        /// </summary>
        /// <param name="location"></param>
        public Coordinate(GeoCoordinate location)
        {
            if (location != null)
            {
                this.m_latitude = location.Latitude;
                this.m_longitude = location.Longitude;
                this.m_altitude = location.Altitude;
            }
            else
            {
                this.m_latitude = 0;
                this.m_longitude = 0;
                this.m_altitude = 0;
            }
        }

        /// <summary>
        /// Coordinate constructor taking Point(.Net base type) for initialization
        /// </summary>
        public Coordinate(Point point)
        {
            this.m_latitude = point.Y;
            this.m_longitude = point.X;
            this.m_altitude = 0;
        }

        #endregion Constructors

        #region Public Properties
        /// <summary>
        /// Get/Set Latitude.
        /// </summary>
        [DataMember]
        public double Latitude
        {
            get { return m_latitude; }
            set { m_latitude = value; }
        }

        /// <summary>
        /// Get/Set Longitude.
        /// </summary>
        [DataMember]
        public double Longitude
        {
            get { return m_longitude; }
            set { m_longitude = value; }
        }

        /// <summary>
        /// Get/Set Altitude.
        /// </summary>
        [DataMember]
        public double Altitude
        {
            get { return m_altitude; }
            set { m_altitude = value; }
        }

        /// <summary>
        /// Returns true if the Coordinate equals Coordinate.Empty
        /// This actually just checks for all zeros.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Conforms to standards of others, Point included.")]
        public bool IsEmpty
        {
            get { return m_latitude == 0 && m_longitude == 0 && m_altitude == 0; }
        }
        #endregion Public Properties

        #region Public Operators

        /// <summary>
        /// Equality operator.
        /// </summary>
        /// <param name="coor1">Coordinate one.</param>
        /// <param name="coor2">Coordinate two.</param>
        /// <returns>Returns True if values are equal.</returns>
        public static bool operator ==(Coordinate coor1, Coordinate coor2)
        {
            return (coor1.m_latitude == coor2.m_latitude &&
                coor1.m_longitude == coor2.m_longitude &&
                coor1.m_altitude == coor2.m_altitude);
        }

        /// <summary>
        /// InEquality operator.
        /// </summary>
        /// <param name="coor1">Coordinate one.</param>
        /// <param name="coor2">Coordinate two.</param>
        /// <returns>Returns True if values are not equal.</returns>
        public static bool operator !=(Coordinate coor1, Coordinate coor2)
        {
            return !(coor1 == coor2);
        }
        #endregion Public Operators

        #region Public Operator Cast
        /// <summary>
        /// Implicit cast from GeoCoordinate to Coordinate.
        /// </summary>
        /// <param name="location">GeoCoordinate to cast into Coordinate.</param>
        /// <returns>Returns an implicitly castable Coordinate from a GeoCoordinate.</returns>
        public static implicit operator Coordinate(GeoCoordinate location)
        {
            if (location == null)
            {
                return Empty;
            }

            return new Coordinate(location);
        }

        /// <summary>
        /// Implicit cast from Coordinate to GeoCoordinate.
        /// </summary>
        /// <param name="coor">Coordinate to cast into GeoCoordinate.</param>
        /// <returns>Returns an implicitly castable GeoCoordinate from a Coordinate.</returns>
        public static implicit operator GeoCoordinate(Coordinate coor)
        {
            return new GeoCoordinate(coor.m_latitude, coor.m_longitude, coor.Altitude);
        }
        #endregion Public Operator Cast

        #region Object Overrides
        /// <summary>
        /// Equals from Object type.
        /// </summary>
        /// <param name="obj">Object to compare to.</param>
        /// <returns>True if equal.</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is Coordinate))
            {
                return (false);
            }

            Coordinate coor = (Coordinate)obj;
            return (this.m_longitude == coor.m_longitude &&
                this.m_latitude == coor.m_latitude &&
                this.m_altitude == coor.m_altitude);
        }

        /// <summary>
        /// Equals that takes a Coordinate as a parameter.
        /// </summary>
        /// <param name="coord">Coordinate to compare.</param>
        /// <returns>Returns True if this Coordinate equals another</returns>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Conforms to standards of others, Point included.")]
        public bool Equals(Coordinate coord)
        {
            return (this.m_longitude == coord.m_longitude &&
                this.m_latitude == coord.m_latitude &&
                this.m_altitude == coord.m_altitude);
        }

        /// <summary>
        /// Gets the Hashcode for this Coordinate.
        /// </summary>
        /// <returns>Hashcode generated from this coordinate.</returns>
        [SuppressMessage("Microsoft.Usage", "CA2303:DoNotHardcodeLocaleSpecificStrings",
             Justification = "This is only for debugging.")]
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns a string with its values. Uses CultureInfo.InvariantCulture.
        /// </summary>
        /// <returns>Returns the values in string format.</returns>
        public override string ToString()
        {
            return String.Format("({0},{1})", 
                m_latitude.ToString("G", CultureInfo.InvariantCulture), 
                m_longitude.ToString("G", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns string of this Coordinate instance as 
        /// degree minutes seconds.
        /// North, South, East, West respectively use N,S,E,W as abbreviations, 
        /// respectively.  But they can be overrided by supplying new abbreviations.
        /// </summary>
        /// <param name="northAbbr"> Abbreviation for North.  Defaulted to 'N'</param>
        /// <param name="southAbbr"> Abbreviation for South.  Defaulted to 'S'</param>
        /// <param name="eastAbbr"> Abbreviation for East.  Defaulted to 'E'</param>
        /// <param name="westAbbr"> Abbreviation for West.  Defaulted to 'W'</param>
        /// <returns>DMS representation of this Coordinate</returns>
        public string ToDegreeMinutesSeconds(string northAbbr = "N",
                                             string southAbbr = "S",
                                             string eastAbbr = "E",
                                             string westAbbr = "W")
        {
            var lat = ToDms(m_latitude, southAbbr, northAbbr);
            var lon = ToDms(m_longitude, westAbbr, eastAbbr);

            return string.Format("{0}  {1}", lat, lon);
        }

        /// <summary>
        /// Implements DMS Algorithm DDPossitveFormat.
        /// See http://en.wikipedia.org/wiki/Geographic_coordinate_conversion#Degrees.2C_minutes.2C_and_seconds_to_decimal_degrees
        /// for the exact algorithm
        /// </summary>
        /// <param name="coordinate">decimal coordinate to convert to DMS</param>
        /// <param name="negativeCardinalAbbr">Abbreviation (usually a one char letter) is negative</param>
        /// <param name="positiveCardinalAbbr">Abbreviation (usually a one char letter) is positive</param>
        /// <returns>String of DMS coordinate</returns>
        private static string ToDms(double coordinate, string negativeCardinalAbbr, string positiveCardinalAbbr)
        {
            var isNegative = coordinate < 0;
            coordinate = Math.Abs(coordinate);

            var intDegree = (int)coordinate;
            coordinate -= intDegree;
            coordinate *= 60;

            var intMinutes = (int)coordinate;
            coordinate -= intMinutes;
            coordinate *= 60;

            var intSeconds = (int)coordinate;

            var degree = intDegree.ToString();
            var minutes = intMinutes.ToString("D2");
            var seconds = intSeconds.ToString("D2");

            var result = string.Format("{0}°{1}\'{2}\"", degree, minutes, seconds);
            result += (isNegative) ? negativeCardinalAbbr : positiveCardinalAbbr;
            return result;
        }
        #endregion Object Overrides
    }
}
