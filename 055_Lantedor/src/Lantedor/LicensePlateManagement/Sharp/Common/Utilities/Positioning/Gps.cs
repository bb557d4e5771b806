using QualaZo.Common.Utilities.Geometry;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning
{
    /// <summary>
    /// A GPS position: X is the longitude, Y the latitude.
    /// </summary>
    public class Gps
    {
        public Gps(Point2d location)
        {
            Location = location;
        }

        public Gps(Gps gps)
            : this(gps.Location)
        {
        }

        public Point2d Location { get; }
    }
}
