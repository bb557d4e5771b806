using System;

namespace QualaZo.Common.Utilities.Geometry
{
    /// <summary>
    /// A displacement of space in double precision.
    /// </summary>
    [Serializable]
    public struct Vector3d
    {
        private double m_x;
        private double m_y;
        private double m_z;

        public Vector3d(double x, double y, double z)
        {
            m_x = x;
            m_y = y;
            m_z = z;
        }

        public double X { get { return m_x; } set { m_x = value; } }

        public double Y { get { return m_y; } set { m_y = value; } }

        public double Z { get { return m_z; } set { m_z = value; } }

        public double NormSquare
        {
            get { return m_x * m_x + m_y * m_y + m_z * m_z; }
        }

        public double Norm
        {
            get { return Math.Sqrt(NormSquare); }
        }

        /// <summary>
        /// The point this vector reaches from the origin.
        /// </summary>
        public Point3d ToPoint()
        {
            return new Point3d(m_x, m_y, m_z);
        }

        public static double DotProduct(Vector3d a, Vector3d b)
        {
            return a.m_x * b.m_x + a.m_y * b.m_y + a.m_z * b.m_z;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.m_y * b.m_z - a.m_z * b.m_y, a.m_z * b.m_x - a.m_x * b.m_z, a.m_x * b.m_y - a.m_y * b.m_x);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.m_x + b.m_x, a.m_y + b.m_y, a.m_z + b.m_z);
        }

        public static Vector3d operator -(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.m_x - b.m_x, a.m_y - b.m_y, a.m_z - b.m_z);
        }

        public static Vector3d operator *(double factor, Vector3d vector)
        {
            return new Vector3d(factor * vector.m_x, factor * vector.m_y, factor * vector.m_z);
        }

        public static Vector3d operator *(Vector3d vector, double factor)
        {
            return factor * vector;
        }

        public static Vector3d operator /(Vector3d vector, double divisor)
        {
            return new Vector3d(vector.m_x / divisor, vector.m_y / divisor, vector.m_z / divisor);
        }

        public override string ToString()
        {
            return "{X=" + m_x + ",Y=" + m_y + ",Z=" + m_z + "}";
        }
    }
}
