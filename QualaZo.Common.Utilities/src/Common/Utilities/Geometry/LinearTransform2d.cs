using System;

namespace QualaZo.Common.Utilities.Geometry
{
    /// <summary>
    /// A linear transform of the plane plus a translation, in row-vector form: a point P becomes
    /// P.X * Row1 + P.Y * Row2 + Translation (see Point2d * LinearTransform2d).
    /// </summary>
    [Serializable]
    public class LinearTransform2d
    {
        private readonly Vector2d m_row1;
        private readonly Vector2d m_row2;
        private readonly Vector2d m_translation;

        public LinearTransform2d(Vector2d row1, Vector2d row2, Vector2d translation)
        {
            m_row1 = row1;
            m_row2 = row2;
            m_translation = translation;
        }

        public LinearTransform2d(LinearTransform2d transform)
            : this(transform.m_row1, transform.m_row2, transform.m_translation)
        {
        }

        internal Point2d Transform(Point2d point)
        {
            return new Point2d(
                point.X * m_row1.X + point.Y * m_row2.X + m_translation.X,
                point.X * m_row1.Y + point.Y * m_row2.Y + m_translation.Y);
        }
    }
}
