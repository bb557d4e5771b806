using System;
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

        /// <summary>
        /// A fix from the receiver: its time, position, heading, speed and the satellites it was computed from.
        /// </summary>
        public Gps(DateTime timeStamp, Point2d location, Heading heading, double speed, int satellites)
            : this(location)
        {
            TimeStamp = timeStamp;
            Heading = heading;
            Speed = speed;
            Satellites = satellites;
        }

        public Gps(Gps gps)
            : this(gps.TimeStamp, gps.Location, gps.Heading, gps.Speed, gps.Satellites)
        {
        }

        public Point2d Location { get; }

        public DateTime TimeStamp { get; }

        public Heading Heading { get; }

        public double Speed { get; }

        public int Satellites { get; }
    }
}
