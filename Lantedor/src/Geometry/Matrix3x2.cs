/*
 * Holds a 2D affine transform as six doubles in row order: the first two rows scale, rotate and
 * shear, and the third row is the translation. Points are treated as row vectors [x y 1]
 * multiplied on the left. The two Transform overloads apply this to WPF points and to coordinates,
 * using longitude as x and latitude as y. Multiply folds a 3x3 matrix in front of the current one
 * and changes this instance in place, while Clone returns an independent copy.
 */
using System;
using System.Windows;

namespace Lantedor.Geometry
{
    /// <summary>
    /// A 3x2 matrix.
    /// </summary>
    /// <remarks>
    /// Matrix named by convention Mij where i is the row and j is the column number.
    /// </remarks>
    public class Matrix3x2 : ICloneable
    {
        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public Matrix3x2()
        {
            // All six coefficients start at zero, so a default matrix maps every point to (0, 0)
            // until coefficients are set; it is not the identity.
            m_coeffs = new double[6];
        }

        /// <summary>
        /// Constructor with coefficents.
        /// </summary>
        /// <param name="coefficients">Matrix coefficients</param>
        public Matrix3x2(double[] coefficients)
        {
            // -> Verify size of array.
            if (coefficients.GetLength(0) != 6)
            {
                // Exactly six values are required. The array itself is then kept rather than
                // copied, so later changes the caller makes to it show up in this matrix.
                throw new Exception("The number of coefficients passed in to the constructor must be 6");
            }
            // -> Keep the coefficients array ref.
            m_coeffs = coefficients;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="m11">M11 coefficient.</param>
        /// <param name="m12">M12 coefficient.</param>
        /// <param name="m21">M21 coefficient.</param>
        /// <param name="m22">M22 coefficient.</param>
        /// <param name="m31">M31 coefficient.</param>
        /// <param name="m32">M32 coefficient.</param>
        public Matrix3x2(
            double m11, double m12,
            double m21, double m22,
            double m31, double m32)
        {
            // -> Assign values to array
            m_coeffs = new[]{
                                m11, m12, 
                                m21, m22,
                                m31, m32,
                            };
        }

        #endregion

        #region Properties ...

        /// <summary>
        /// M11 - Row 1 column 1.
        /// </summary>
        public double M11
        {
            get
            {
                return m_coeffs[_M11];
            }
            set
            {
                m_coeffs[_M11] = value;
            }
        }

        /// <summary>
        /// M12 - Row 1 column 2.
        /// </summary>
        public double M12
        {
            get
            {
                return m_coeffs[_M12];
            }
            set
            {
                m_coeffs[_M12] = value;
            }
        }

        /// <summary>
        ///  M21 - Row 2 column 1.
        /// </summary>
        public double M21
        {
            get
            {
                return m_coeffs[_M21];
            }
            set
            {
                m_coeffs[_M21] = value;
            }
        }

        /// <summary>
        /// M22 Row 2 column 2
        /// </summary>
        public double M22
        {
            get
            {
                return m_coeffs[_M22];
            }
            set
            {
                m_coeffs[_M22] = value;
            }
        }

        /// <summary>
        /// M31 - Offset X.
        /// </summary>
        public double M31
        {
            get
            {
                return m_coeffs[_M31];
            }
            set
            {
                m_coeffs[_M31] = value;
            }
        }

        /// <summary>
        /// M32 - Offset Y.
        /// </summary>
        public double M32
        {
            get
            {
                return m_coeffs[_M32];
            }
            set
            {
                m_coeffs[_M32] = value;
            }
        }

        /// <summary>
        /// Same as M31.
        /// </summary>
        public double OffsetX
        {
            // Alias of M31, so writing OffsetX changes M31 and the other way round; OffsetY
            // relates to M32 in the same way.
            get
            {
                return m_coeffs[_M31];
            }
            set
            {
                m_coeffs[_M31] = value;
            }
        }

        /// <summary>
        /// Same as M32.
        /// </summary>
        public double OffsetY
        {
            get
            {
                return m_coeffs[_M32];
            }
            set
            {
                m_coeffs[_M32] = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        ///  Transforms a point using a 2D affine matrix.
        /// </summary>
        /// <param name="coordinate">Point to transform</param>
        /// <returns>The transformed point.</returns>
        public Coordinate Transform(Coordinate coordinate)
        {
            // Longitude plays the role of x and latitude of y. With M11 = M22 = 1, M31 = 10 and
            // M32 = 20, longitude 2 and latitude 3 become longitude 12 and latitude 23.
            double longitude = coordinate.Longitude * m_coeffs[_M11] +
                          coordinate.Latitude * m_coeffs[_M21] +
                          m_coeffs[_M31];
            double latitude = coordinate.Longitude * m_coeffs[_M12] +
                          coordinate.Latitude * m_coeffs[_M22] +
                          m_coeffs[_M32];

            // The Coordinate constructor receives latitude first, then longitude.
            return new Coordinate(latitude, longitude);
        }

        /// <summary>
        ///  Transforms a point using a 2D affine matrix.
        /// </summary>
        /// <param name="location">Point to transform</param>
        /// <returns>The transformed point.</returns>
        public Point Transform(Point location)
        {
            // Example: a rotation by 90 degrees has M11 = 0, M12 = 1, M21 = -1 and M22 = 0, so the
            // point (1, 0) maps to (0, 1).
            var x = location.X * m_coeffs[_M11] + location.Y * m_coeffs[_M21] + m_coeffs[_M31];
            var y = location.X * m_coeffs[_M12] + location.Y * m_coeffs[_M22] + m_coeffs[_M32];

            return new Point(x, y);
        }

        /// <summary>
        /// Multiplies (prepends) a 3x3 matrix to the current matrix.
        /// </summary>
        /// <param name="lhs">The matrix to multiply.</param>
        public void Multiply(Matrix3x3 lhs)
        {
            // All old values are copied to locals first because the results overwrite m_coeffs in
            // place, and every new coefficient still needs the old ones.
            double l_m11 = lhs.M11;
            double l_m12 = lhs.M12;
            double l_m13 = lhs.M13;

            double l_m21 = lhs.M21;
            double l_m22 = lhs.M22;
            double l_m23 = lhs.M23;

            double l_m31 = lhs.M31;
            double l_m32 = lhs.M32;
            double l_m33 = lhs.M33;

            double r_m11 = m_coeffs[_M11];
            double r_m12 = m_coeffs[_M12];

            double r_m21 = m_coeffs[_M21];
            double r_m22 = m_coeffs[_M22];

            double r_m31 = m_coeffs[_M31];
            double r_m32 = m_coeffs[_M32];

            // Computes lhs times the current matrix extended to 3x3 with a third column of (0, 0,
            // 1), keeping only the first two columns; with row vectors, lhs acts on a point before
            // the current transform does. Example: lhs scaling by 2 (M11 = M22 = 2, M33 = 1) in
            // front of a translation by (10, 20) gives M11 = M22 = 2, M31 = 10 and M32 = 20, which
            // maps (1, 1) to (12, 22).
            m_coeffs[_M11] = l_m11 * r_m11 + l_m12 * r_m21 + l_m13 * r_m31;
            m_coeffs[_M12] = l_m11 * r_m12 + l_m12 * r_m22 + l_m13 * r_m32;

            m_coeffs[_M21] = l_m21 * r_m11 + l_m22 * r_m21 + l_m23 * r_m31;
            m_coeffs[_M22] = l_m21 * r_m12 + l_m22 * r_m22 + l_m23 * r_m32;

            // The new translation row combines lhs's third row with the old rows, and lhs.M33
            // weights the old translation.
            m_coeffs[_M31] = l_m31 * r_m11 + l_m32 * r_m21 + l_m33 * r_m31;
            m_coeffs[_M32] = l_m31 * r_m12 + l_m32 * r_m22 + l_m33 * r_m32;
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// Clone the object.
        /// </summary>
        /// <returns>The clone.</returns>
        public object Clone()
        {
            //-> Clone the matrix implem
            var newImpl = (double[]) m_coeffs.Clone();

            //-> Create the clone
            return new Matrix3x2(newImpl);
        }

        #endregion

        #region Protected Attributes...

        // Coefficients.
        private readonly double[] m_coeffs;

        /// <summary>
        /// Index of specific coefficient in array.
        /// </summary>
        private const int _M11 = 0;

        /// <summary>
        /// Indices follow row-major order: row 1 is at 0 and 1, row 2 at 2 and 3, and the
        /// translation row at 4 and 5, matching the constructor's argument order.
        /// </summary>
        private const int _M12 = 1;
        private const int _M21 = 2;
        private const int _M22 = 3;
        private const int _M31 = 4;
        private const int _M32 = 5;

        #endregion
    }
}
