using System;
using System.Globalization;
using Lantedor.Geolocation;

namespace Lantedor.Geometry
{
    /// <summary>
    /// A 2D point
    /// </summary>
    public struct Point2D
    {
        /// <summary>
        /// Empty point
        /// </summary>
        public static Point2D Empty
        {
            get { return new Point2D(); }
        }

        private double m_x;
        private double m_y;

        /// <summary>
        /// Construct the point
        /// </summary>
        /// <param name="pX">X</param>
        /// <param name="pY">Y</param>
        public Point2D( double pX, double pY )
        {
            m_x = pX;
            m_y = pY;
        }

        /// <summary>
        /// Get or set the X value
        /// </summary>
        public double X
        {
            get
            {
                return m_x;
            }
            set
            {
                m_x = value;
            }
        }

        /// <summary>
        /// Get or set the Y value
        /// </summary>
        public double Y
        {
            get
            {
                return m_y;
            }
            set
            {
                m_y = value;
            }
        }

        /// <summary>
        /// Point2D isEmpty status
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return m_x == 0 && m_y == 0;
            }
        }

        /// <summary>
        /// Point2D is at Origin status
        /// </summary>
        public bool IsOrigin
        {
            get
            {
                return m_x == 0 && m_y == 0;
            }
        }

        public override int GetHashCode()
        {
            return m_x.GetHashCode() ^ m_y.GetHashCode();
        }

        public override bool Equals(object pObject)
        {
            return pObject is Point2D && (Point2D)this == (Point2D)pObject;
        }

        static public bool operator ==(Point2D a, Point2D b)
        {
            return a.m_x == b.m_x && a.m_y == b.m_y;
        }

        static public bool operator !=(Point2D a, Point2D b)
        {
            return a.m_x != b.m_x || a.m_y != b.m_y;
        }

        public static Point2D operator +(Point2D a, Vector2D b)
        {
            return new Point2D(a.m_x + b.X, a.m_y + b.Y);
        }

        public static Point2D operator -(Point2D a, Vector2D b)
        {
            return new Point2D(a.m_x - b.X, a.m_y - b.Y);
        }

        public static Vector2D operator -(Point2D a, Point2D b)
        {
            return new Vector2D(a.m_x - b.m_x, a.m_y - b.m_y);
        }

        /// <summary>
        /// Get the point inbetween
        /// </summary>
        /// <param name="a">point to the other point</param>
        /// <param name="t">ratio t in [0,1]</param>
        /// <returns></returns>
        public Point2D GetInterpolation(Point2D a, double t)
        {
            return new Point2D((1 - t) * m_x + t * a.m_x, (1 - t) * m_y + t * a.m_y);
        }

        /// <summary>
        /// Get distance between 2 points
        /// </summary>
        public double GetDistance(Point2D a)
        {
            return Math.Sqrt((m_x - a.m_x) * (m_x - a.m_x) + (m_y - a.m_y) * (m_y - a.m_y));
        }

        /// <summary>
        /// Get distance between 2 points
        /// </summary>
        public double GetDistanceSq(Point2D a)
        {
            return (m_x - a.m_x) * (m_x - a.m_x) + (m_y - a.m_y) * (m_y - a.m_y);
        }

        /// <summary>
        /// Get manhattan distance between 2 points
        /// </summary>
        public double GetManhattanDistance(Point2D a)
        {
            return Math.Abs(m_x - a.m_x) + Math.Abs(m_y - a.m_y);
        }

        static public explicit operator Vector2D(Point2D p)
        {
            return new Vector2D(p.X, p.Y);
        }

        static public explicit operator Point2D(Vector2D v)
        {
            return new Point2D(v.X, v.Y);
        }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "({0},{1})", m_x, m_y);
        }

        public Coordinate ToCoordinate()
        {
            return new Coordinate(m_y, m_x);
        }

        // parse a Point2D output from the ToString method
        public static Point2D Parse(string pString)
        {
            Point2D result = new Point2D();

            if (pString == null)
                return result;

            string[] values = pString.Trim('(', ')', ' ').Split(',');
            if (values.Length != 2)
                return result;

            result.m_x = Double.Parse(values[0], CultureInfo.InvariantCulture);
            result.m_y = Double.Parse(values[1], CultureInfo.InvariantCulture);

            return result;
        }
    }
}
