using System;
using System.Drawing;
using System.Globalization;

namespace QualaZo.Common.Utilities.Geometry
{
    /// <summary>
    /// A point of the plane in double precision. Its text form {X=..,Y=..} (invariant culture,
    /// round-trip digits) is what BaseXmlSerializer stores and what Parse reads back.
    /// </summary>
    [Serializable]
    public struct Point2d
    {
        private double m_x;
        private double m_y;

        public Point2d(double x, double y)
        {
            m_x = x;
            m_y = y;
        }

        public Point2d(PointF point)
            : this(point.X, point.Y)
        {
        }

        public double X { get { return m_x; } set { m_x = value; } }

        public double Y { get { return m_y; } set { m_y = value; } }

        public PointF ToPointF()
        {
            return new PointF((float)m_x, (float)m_y);
        }

        /// <summary>
        /// Square of the distance to another point.
        /// </summary>
        public double GetDistanceSq(Point2d point)
        {
            return (this - point).NormSquare;
        }

        public static Vector2d operator -(Point2d a, Point2d b)
        {
            return new Vector2d(a.m_x - b.m_x, a.m_y - b.m_y);
        }

        public static Point2d operator +(Point2d point, Vector2d vector)
        {
            return new Point2d(point.m_x + vector.X, point.m_y + vector.Y);
        }

        /// <summary>
        /// Applies a linear transform to the point (row vector times the transform).
        /// </summary>
        public static Point2d operator *(Point2d point, LinearTransform2d transform)
        {
            return transform.Transform(point);
        }

        public static bool operator ==(Point2d a, Point2d b)
        {
            return a.m_x == b.m_x && a.m_y == b.m_y;
        }

        public static bool operator !=(Point2d a, Point2d b)
        {
            return !(a == b);
        }

        public static explicit operator Vector2d(Point2d point)
        {
            return new Vector2d(point.m_x, point.m_y);
        }

        public override bool Equals(object obj)
        {
            return obj is Point2d && this == (Point2d)obj;
        }

        public override int GetHashCode()
        {
            return m_x.GetHashCode() ^ (m_y.GetHashCode() * 397);
        }

        public override string ToString()
        {
            return "{X=" + m_x.ToString("R", CultureInfo.InvariantCulture) + ",Y=" + m_y.ToString("R", CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>
        /// Reads the text written by ToString. Throws FormatException on any other text.
        /// </summary>
        public static Point2d Parse(string text)
        {
            var trimmed = text == null ? string.Empty : text.Trim();
            var yIndex = trimmed.IndexOf(",Y=", StringComparison.Ordinal);
            if (!trimmed.StartsWith("{X=", StringComparison.Ordinal) || !trimmed.EndsWith("}", StringComparison.Ordinal) || yIndex < 0)
                throw new FormatException("Invalid Point2d string: " + text);
            var x = double.Parse(trimmed.Substring(3, yIndex - 3), NumberStyles.Float, CultureInfo.InvariantCulture);
            var y = double.Parse(trimmed.Substring(yIndex + 3, trimmed.Length - yIndex - 4), NumberStyles.Float, CultureInfo.InvariantCulture);
            return new Point2d(x, y);
        }
    }
}
