/*
 * Conversion factors between degrees and radians, plus half and full turns in radians;
 * RadianToDegree is derived as the inverse, about 57.3.
 */
namespace Lantedor.Geometry
{
    public class Constants
    {
        public const double DegreeToRadian = (System.Math.PI / 180);
        public const double RadianToDegree = (1 / DegreeToRadian);
        public const double PiOver2 = (System.Math.PI / 2);
        public const double PiTimes2 = (System.Math.PI * 2);
    }
}
