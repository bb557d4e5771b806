using System;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.Common.Utilities.MathUtilities
{
    /// <summary>
    /// Matrix products, transpose, determinant and the 3D rotation builders. Rotations are
    /// right-handed and act on column vectors (v' = R * v), the convention
    /// ComputeRotationAngleZyx reads back.
    /// </summary>
    public partial class Matrix
    {
        /// <summary>
        /// Mutiplication operator, between two matrices.
        /// </summary>
        public static Matrix operator *(Matrix leftMatrix, Matrix rightMatrix)
        {
            if (leftMatrix.ColumnCount != rightMatrix.RowCount)
            {
                throw new MatrixException("Multiplication not possible because leftMatrix.ColumnCount != rightMatrix.RowCount");
            }
            var result = new Matrix(leftMatrix.RowCount, rightMatrix.ColumnCount);
            for (int i = 0; i < result.RowCount; i++)
            {
                for (int j = 0; j < result.ColumnCount; j++)
                {
                    double value = 0;
                    for (int k = 0; k < leftMatrix.ColumnCount; k++)
                    {
                        value += leftMatrix[i, k] * rightMatrix[k, j];
                    }
                    result[i, j] = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Mutiplication operator, between a 3x3 matrix and a vector.
        /// </summary>
        public static Vector3d operator *(Matrix matrix, Vector3d vector)
        {
            if (matrix.RowCount != 3 || matrix.ColumnCount != 3)
            {
                throw new MatrixException("vector can only be multiplied by a 3x3 matrix");
            }

            return new Vector3d(
                matrix[0, 0] * vector.X + matrix[0, 1] * vector.Y + matrix[0, 2] * vector.Z,
                matrix[1, 0] * vector.X + matrix[1, 1] * vector.Y + matrix[1, 2] * vector.Z,
                matrix[2, 0] * vector.X + matrix[2, 1] * vector.Y + matrix[2, 2] * vector.Z);
        }

        /// <summary>
        /// Returns a new matrix, the transpose of the given one.
        /// </summary>
        public static Matrix Transpose(Matrix matrix)
        {
            var result = new Matrix(matrix.ColumnCount, matrix.RowCount);
            for (int i = 0; i < matrix.RowCount; i++)
            {
                for (int j = 0; j < matrix.ColumnCount; j++)
                {
                    result[j, i] = matrix[i, j];
                }
            }
            return result;
        }

        /// <summary>
        /// Determinant of a square matrix, by Gaussian elimination with partial pivoting on a copy.
        /// </summary>
        public double Determinant()
        {
            if (RowCount != ColumnCount)
            {
                throw new MatrixException("Determinant of a non-square matrix");
            }

            var copy = Clone();
            double determinant = 1;
            for (int i = 0; i < RowCount; i++)
            {
                var p = copy.Pivot(i);
                if (p == -1)
                {
                    return 0;
                }
                if (p != 0)
                {
                    determinant = -determinant;
                }
                determinant *= copy.m_elements[i, i];
                for (int j = i + 1; j < RowCount; j++)
                {
                    var factor = copy.m_elements[j, i] / copy.m_elements[i, i];
                    for (int k = i; k < ColumnCount; k++)
                    {
                        copy.m_elements[j, k] -= factor * copy.m_elements[i, k];
                    }
                }
            }
            return determinant;
        }

        /// <summary>
        /// Rotation of 'angle' radians about the X axis.
        /// </summary>
        public static Matrix BuildRotationMatrixX(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Matrix(new double[,] { { 1, 0, 0 }, { 0, c, -s }, { 0, s, c } });
        }

        /// <summary>
        /// Rotation of 'angle' radians about the Y axis.
        /// </summary>
        public static Matrix BuildRotationMatrixY(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Matrix(new double[,] { { c, 0, s }, { 0, 1, 0 }, { -s, 0, c } });
        }

        /// <summary>
        /// Rotation of 'angle' radians about the Z axis.
        /// </summary>
        public static Matrix BuildRotationMatrixZ(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Matrix(new double[,] { { c, -s, 0 }, { s, c, 0 }, { 0, 0, 1 } });
        }

        /// <summary>
        /// Fills the 3x3 'result' with the rotation of 'rotationAngle' radians about the unit
        /// axis 'rotationAxis', from the quaternion (cos(a/2), sin(a/2) * axis).
        /// </summary>
        public static void BuildRotationMatrixAxisAngle(Vector3d rotationAxis, double rotationAngle, Matrix result)
        {
            var halfSin = Math.Sin(rotationAngle / 2);
            double w = Math.Cos(rotationAngle / 2), x = rotationAxis.X * halfSin, y = rotationAxis.Y * halfSin, z = rotationAxis.Z * halfSin;

            result[0, 0] = 1 - 2 * (y * y + z * z);
            result[0, 1] = 2 * (x * y - z * w);
            result[0, 2] = 2 * (x * z + y * w);
            result[1, 0] = 2 * (x * y + z * w);
            result[1, 1] = 1 - 2 * (x * x + z * z);
            result[1, 2] = 2 * (y * z - x * w);
            result[2, 0] = 2 * (x * z - y * w);
            result[2, 1] = 2 * (y * z + x * w);
            result[2, 2] = 1 - 2 * (x * x + y * y);
        }
    }
}
