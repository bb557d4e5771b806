/*
 * Angle units; Radian is first, so default(AngleUnit) is Radian.
 */
namespace Lantedor.Geometry
{
    public enum AngleUnit
    {
        Radian,
        Degree,
        MapDegree
    }
}
