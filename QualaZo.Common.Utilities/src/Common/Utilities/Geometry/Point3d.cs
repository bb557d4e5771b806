using System;

namespace QualaZo.Common.Utilities.Geometry
{
    /// <summary>
    /// A point of space in double precision.
    /// </summary>
    [Serializable]
    public struct Point3d
    {
        private double m_x;
        private double m_y;
        private double m_z;

        public Point3d(double x, double y, double z)
        {
            m_x = x;
            m_y = y;
            m_z = z;
        }

        public double X { get { return m_x; } set { m_x = value; } }

        public double Y { get { return m_y; } set { m_y = value; } }

        public double Z { get { return m_z; } set { m_z = value; } }

        /// <summary>
        /// The vector from the origin to this point.
        /// </summary>
        public Vector3d ToVector()
        {
            return new Vector3d(m_x, m_y, m_z);
        }

        public static Vector3d operator -(Point3d a, Point3d b)
        {
            return new Vector3d(a.m_x - b.m_x, a.m_y - b.m_y, a.m_z - b.m_z);
        }

        public static Point3d operator -(Point3d point, Vector3d vector)
        {
            return new Point3d(point.m_x - vector.X, point.m_y - vector.Y, point.m_z - vector.Z);
        }

        public static Point3d operator +(Point3d point, Vector3d vector)
        {
            return new Point3d(point.m_x + vector.X, point.m_y + vector.Y, point.m_z + vector.Z);
        }

        public override string ToString()
        {
            return "{X=" + m_x + ",Y=" + m_y + ",Z=" + m_z + "}";
        }
    }
}
