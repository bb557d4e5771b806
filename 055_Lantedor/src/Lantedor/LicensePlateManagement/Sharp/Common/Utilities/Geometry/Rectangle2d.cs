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
    }
}
