using System;

namespace QualaZo.Common.Utilities.Geometry
{
    /// <summary>
    /// A displacement of the plane in double precision.
    /// </summary>
    [Serializable]
    public struct Vector2d
    {
        private double m_x;
        private double m_y;

        public Vector2d(double x, double y)
        {
            m_x = x;
            m_y = y;
        }

        public double X { get { return m_x; } set { m_x = value; } }

        public double Y { get { return m_y; } set { m_y = value; } }

        public double NormSquare
        {
            get { return m_x * m_x + m_y * m_y; }
        }

        public double Norm
        {
            get { return Math.Sqrt(NormSquare); }
        }

        public static Vector2d operator +(Vector2d a, Vector2d b)
        {
            return new Vector2d(a.m_x + b.m_x, a.m_y + b.m_y);
        }

        public static Vector2d operator *(Vector2d vector, double factor)
        {
            return new Vector2d(vector.m_x * factor, vector.m_y * factor);
        }

        public static Vector2d operator *(double factor, Vector2d vector)
        {
            return vector * factor;
        }

        public override string ToString()
        {
            return "{X=" + m_x + ",Y=" + m_y + "}";
        }
    }
}
