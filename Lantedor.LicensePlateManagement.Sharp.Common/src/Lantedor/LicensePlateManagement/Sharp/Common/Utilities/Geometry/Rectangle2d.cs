using QualaZo.Common.Utilities.Geometry;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry
{
    /// <summary>
    /// A rectangle given by two opposite corners.
    /// </summary>
    public class Rectangle2d
    {
        public Rectangle2d(Point2d p1, Point2d p2)
        {
            P1 = p1;
            P2 = p2;
        }

        public Point2d P1 { get; }

        public Point2d P2 { get; }

        /// <summary>
        /// The rectangle with both corners at the origin (no boundary).
        /// </summary>
        public static Rectangle2d Empty => new Rectangle2d(new Point2d(0, 0), new Point2d(0, 0));
    }
}
