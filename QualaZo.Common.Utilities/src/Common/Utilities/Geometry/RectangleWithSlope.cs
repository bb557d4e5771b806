using System;
using System.Drawing;

namespace QualaZo.Common.Utilities.Geometry
{
    /// <summary>
    /// A rectangle of an image (a plate) turned about its center so that its horizontal sides
    /// have the given slope (dy/dx, image y pointing down).
    /// </summary>
    [Serializable]
    public struct RectangleWithSlope
    {
        public PointF Center;
        public SizeF Size;
        public float Slope;

        public RectangleWithSlope(PointF center, SizeF size, float slope)
        {
            Center = center;
            Size = size;
            Slope = slope;
        }

        /// <summary>
        /// The four corners, rounded to pixels, clockwise on screen from the top left one.
        /// </summary>
        public Point[] ToClockwiseCorners()
        {
            var norm = Math.Sqrt(1 + Slope * Slope);
            var cos = 1 / norm;
            var sin = Slope / norm;
            var halfWidth = Size.Width / 2.0;
            var halfHeight = Size.Height / 2.0;
            var offsets = new[] { new[] { -halfWidth, -halfHeight }, new[] { halfWidth, -halfHeight }, new[] { halfWidth, halfHeight }, new[] { -halfWidth, halfHeight } };
            var corners = new Point[4];
            for (int i = 0; i < 4; i++)
            {
                var dx = offsets[i][0];
                var dy = offsets[i][1];
                corners[i] = new Point((int)Math.Round(Center.X + dx * cos - dy * sin), (int)Math.Round(Center.Y + dx * sin + dy * cos));
            }
            return corners;
        }
    }
}
