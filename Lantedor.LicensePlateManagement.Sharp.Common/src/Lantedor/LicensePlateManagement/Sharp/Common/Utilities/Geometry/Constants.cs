/*
 * Angle constants and a unit selector for geometry code. Every constant is a compile-time
 * expression of Math.PI, so it is folded at build time rather than computed at run time.
 * Multiplying by RadianToDegree or DegreeToRadian converts between the units; for example, pi/2
 * radians times 180/pi gives 90 degrees. To four places, PiOver2 is 1.5708 and PiTimes2 is 6.2832.
 */
using System;
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry
{
    [Serializable()]
    public static class Constants
    {
        /// <summary>
        /// Allows you to specify the units that will be used.
        /// </summary>
        [Serializable()]
        public enum Units
        {
            /// <summary>
            /// The unit will be in radian.
            /// </summary>
            Radian,

            /// <summary>
            /// The unit will be outputed in degree.
            /// </summary>
            Degree,

            /// <summary>
            /// The unit will be outputed in degree in inverted refential.
            /// </summary>
            MapDegree
        }

        /// <summary>
        /// PI divided by two
        /// </summary>
        public const double PiOver2 = Math.PI / 2;

        /// <summary>
        /// PI times two
        /// </summary>
        public const double PiTimes2 = Math.PI * 2;

        /// <summary>
        /// Conversion from radian to degree
        /// </summary>
        public const double RadianToDegree = 180.0 / Math.PI;

        /// <summary>
        /// Conversion from degree to radian
        /// </summary>
        public const double DegreeToRadian = Math.PI / 180.0;

    }
}
