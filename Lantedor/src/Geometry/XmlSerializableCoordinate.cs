/*
 * Wraps a Coordinate in a class with a parameterless constructor and public Latitude and Longitude
 * properties, so XmlSerializer can write and read it. Altitude is not exposed, and the
 * constructors copy only latitude and longitude. Values come in from a Coordinate, a
 * longitude/latitude pair or a Point2D, and go back out as a Coordinate or Point2D.
 */
namespace Lantedor.Geometry
{
    using System.Xml.Serialization;

    [XmlRoot("XmlSerializableCoordinate")]
    public class XmlSerializableCoordinate
    {
        public static XmlSerializableCoordinate Empty = new XmlSerializableCoordinate(0, 0);

        /// <summary>
        /// Starts from Coordinate.Empty, so an instance built by deserialization is all zeros until
        /// its properties are set.
        /// </summary>
        private Coordinate m_coordinate = Coordinate.Empty;

        public XmlSerializableCoordinate()
        {
        }

        public XmlSerializableCoordinate(Coordinate coordinate)
        {
            m_coordinate.Latitude = coordinate.Latitude;
            m_coordinate.Longitude = coordinate.Longitude;
        }

        /// <summary>
        /// Longitude comes first, so (10, 20) stores latitude 20 and longitude 10.
        /// </summary>
        public XmlSerializableCoordinate(double longitude, double latitude)
        {
            m_coordinate.Latitude = latitude;
            m_coordinate.Longitude = longitude;
        }

        /// <summary>
        /// Y maps to latitude and X to longitude, which matches ToPoint2D.
        /// </summary>
        public XmlSerializableCoordinate(Point2D point)
        {
            m_coordinate.Latitude = point.Y;
            m_coordinate.Longitude = point.X;
        }

        /// <summary>
        /// Altitude stays zero here, so this is true exactly when latitude and longitude are both
        /// zero.
        /// </summary>
        public bool IsEmpty
        {
            get { return m_coordinate.IsEmpty; }
        }

        [XmlElement("Latitude")]
        public double Latitude
        {
            get
            {
                return m_coordinate.Latitude;
            }

            set
            {
                m_coordinate.Latitude = value;
            }
        }

        [XmlElement("Longitude")]
        public double Longitude
        {
            get
            {
                return m_coordinate.Longitude;
            }

            set
            {
                m_coordinate.Longitude = value;
            }
        }

        /// <summary>
        /// Returns a copy of the struct, so changes to the result don't reach this instance.
        /// </summary>
        public Coordinate ToCoordinate()
        {
            return this.m_coordinate;
        }

        public Point2D ToPoint2D()
        {
            return new Point2D(this.m_coordinate.Longitude, this.m_coordinate.Latitude);
        }
    }
}
