/*
 * A 3x3 matrix of coefficients M11..M33 (row, column), the left operand of Matrix3x2.Multiply.
 */
namespace Lantedor.Geometry
{
    public struct Matrix3x3
    {
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }
    }
}
