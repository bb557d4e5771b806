using System;
using System.Collections.Generic;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.Common.Utilities.MathUtilities
{
    /// <summary>
    /// A matrix class. Can be used to generate and solve systems.
    /// </summary>
    public partial class Matrix
    {
        /// <summary>
        /// Get/Set an element of the matrix. 
        /// </summary>
        public double this[int rowIndex, int columnIndex]
        {
            get
            {
                return m_elements[rowIndex, columnIndex];
            }
            set
            {
                m_elements[rowIndex, columnIndex] = value;
            }
        }

        /// <summary>
        /// Number of columns of the matrix.
        /// </summary>
        public readonly int ColumnCount;

        /// <summary>
        /// Number of rows of the matrix.
        /// </summary>
        public readonly int RowCount;

        //Internal data:
        private readonly double[,] m_elements;

        /// <summary>
        /// Constructor. Create a null matrix of size rowCount x columnCount
        /// </summary>    
        public Matrix(int rowCount, int columnCount)
        {
            RowCount = rowCount;
            ColumnCount = columnCount;
            m_elements = new double[rowCount, columnCount];
        }

        /// <summary>
        /// Constructor. Create a matrix of size rowCount x columnCount, with a list given as values.
        /// The values list MUST contain (rowCount x columnCount) elements.
        /// </summary>
        public Matrix(IList<double> values, int rowCount, int columnCount)
        {
            RowCount = rowCount;
            ColumnCount = columnCount;

            m_elements = new double[rowCount, columnCount];

            int currentIndex = 0;
            for (int i = 0; i < RowCount; i++)
            {
                for (int j = 0; j < ColumnCount; j++)
                {
                    m_elements[i, j] = values[currentIndex];
                    currentIndex++;
                }
            }
        }

        /// <summary>
        /// Constructor. Create a matrix from an array.
        /// </summary>    
        public Matrix(double[,] values)
        {
            RowCount = values.GetLength(0);
            ColumnCount = values.GetLength(1);

            m_elements = new double[RowCount, ColumnCount];

            for (int i = 0; i < RowCount; i++)
            {
                for (int j = 0; j < ColumnCount; j++)
                {
                    m_elements[i, j] = values[i, j];
                }
            }
        }

        /// <summary>
        ///  Substraction operator, between two matrices.
        /// </summary>    
        public static Matrix operator -(Matrix a, Matrix b)
        {
            var c = new Matrix(a.RowCount, a.ColumnCount);
            for (int i = 0; i < a.RowCount; i++)
            {
                for (int j = 0; j < a.ColumnCount; j++)
                {
                    c[i, j] = a[i, j] - b[i, j];
                }
            }

            return c;
        }

        /// <summary>
        /// Mutiplication operator, between a double and a matrix.
        /// </summary>    
        public static Matrix operator *(double factor, Matrix matrix)
        {
            var matrixTemp = new Matrix(matrix.RowCount, matrix.ColumnCount);
            for (int i = 0; i < matrix.RowCount; i++)
            {
                for (int j = 0; j < matrix.ColumnCount; j++)
                {
                    matrixTemp[i, j] = matrix[i, j]*factor;
                }
            }
            return matrixTemp;
        }

        /// <summary>
        /// Mutiplication operator, between a matrix and a double.
        /// </summary>    
        public static Matrix operator *(Matrix matrix, double factor)
        {
            return factor * matrix;
        }

        /// <summary>
        /// Mutiplication operator, between a matrix and a column vector.
        /// </summary>    
        public static List<double> operator *(Matrix matrix, IList<double> vector)
        {
            if (matrix.ColumnCount != vector.Count)
            {
                throw new MatrixException("Multiplication not possible because leftMatrix.ColumnCount != vector.Count");
            }
            var result = new List<double>();
            for (int i = 0; i < matrix.RowCount; i++)
            {
                double value = 0;
                for (int j = 0; j < matrix.ColumnCount; j++)
                {
                    value += matrix[i, j] * vector[j];
                }
                result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Mutiplication operator, between a matrix and a column vector.
        /// </summary>    
        public static double[] operator *(Matrix matrix, double[] vector)
        {
            if (matrix.ColumnCount != vector.Length)
            {
                throw new MatrixException("Multiplication not possible because leftMatrix.ColumnCount != vector.Length");
            }
            var result = new double[matrix.RowCount];
            for (int i = 0; i < matrix.RowCount; i++)
            {
                double value = 0;
                for (int j = 0; j < matrix.ColumnCount; j++)
                {
                    value += matrix[i, j] * vector[j];
                }
                result[i] = value;
            }
            return result;
        }

        /// <summary>
        /// Mutiplication operator, between the transposed of a matrix and a vector.
        /// </summary>    
        public static Vector3d MultiplyByTransposedMatrix(Matrix matrix, Vector3d vector)
        {
            if (matrix.RowCount != 3 || matrix.ColumnCount != 3)
            {
                throw new MatrixException("vector can only be multiplied by a 3x3 matrix");
            }

            return new Vector3d(
                matrix[0, 0]*vector.X + matrix[1, 0]*vector.Y + matrix[2, 0]*vector.Z,
                matrix[0, 1]*vector.X + matrix[1, 1]*vector.Y + matrix[2, 1]*vector.Z,
                matrix[0, 2]*vector.X + matrix[1, 2]*vector.Y + matrix[2, 2]*vector.Z);
        }

        /// <summary>
        ///  Addition operator, between two matrices.
        /// </summary>    
        public static Matrix operator +(Matrix matrix1, Matrix matrix2)
        {
            var result = new Matrix(matrix1.RowCount, matrix1.ColumnCount);
            for (int i = 0; i < result.RowCount; i++)
            {
                for (int j = 0; j < result.ColumnCount; j++)
                {
                    result[i, j] = matrix1[i, j] + matrix2[i, j];
                }
            }

            return result;
        }

        /// <summary>
        /// Make this matrix a null matrix.
        /// </summary>
        public void Null()
        {
            for (int i = 0; i < RowCount; i++)
            {
                for (int j = 0; j < ColumnCount; j++)
                {
                    m_elements[i, j] = 0.0;
                }
            }
        }

        /// <summary>
        /// Clone the current matrix.
        /// </summary>
        public Matrix Clone()
        {
            var clonedMatrix = new Matrix(RowCount, ColumnCount);

            for (int i = 0; i < RowCount; i++)
            {
                for (int j = 0; j < ColumnCount; j++)
                {
                    clonedMatrix.m_elements[i, j] = m_elements[i, j];
                }
            }

            return clonedMatrix;
        }

        /// <summary>
        /// Returns a new matrix of the invert of this matrix.
        /// </summary>
        public static Matrix Inverse(Matrix matrix)
        {
            return matrix.Clone().InverseUtility();
        }

        /// <summary>
        /// Make the current matrix a unit matrix.
        ///  -> Diagonal of the matrix are at '1'
        ///  -> Anything that is not a diagonal is at '0'
        /// </summary>
        public void Unit()
        {
            if (RowCount != ColumnCount)
            {
                throw new MatrixException("Cannot make a non-square matrix unit.");
            }

            for (int i = 0; i < RowCount; i++)
            {
                for (int j = 0; j < ColumnCount; j++)
                {
                    m_elements[i, j] = i == j ? 1 : 0;
                }
            }
        }

        /// <summary>
        /// Solve the system [Matrix]*[x] = [bVector], 
        /// where the only unknown is [x], and it does so through the overdetermined least squares analysis:
        /// inverse(transpose(Matrix)*Matrix)*transpose(Matrix)*[bVector]
        /// </summary> 
        public static List<double> SolveSystem(Matrix matrix, IList<double> bVector)
        {              
            return Inverse(Transpose(matrix) * matrix) * Transpose(matrix) * bVector;
        }

        /// <summary>
        /// Build a 3D rotation matrix with a rotation order of Z(axis=3)-Y(axis=2)-X(axis=1)-Z(axis=3). 
        /// Based on Hearn-Baker page 281.
        /// </summary>
        public static Matrix BuildRotationMatrixZyx(double angleX, double angleY, double angleZ)
        {
            var rotX = BuildRotationMatrixX(angleX);
            var rotY = BuildRotationMatrixY(angleY);
            var rotZ = BuildRotationMatrixZ(angleZ);

            //Matrix.Inverse(rotX * rotY * rotZ) is the rotation matrix to rotate in object space.
            //We apply it from the other way (rotX * rotY * rotZ) to work in camera space.
            return rotX * rotY * rotZ;
        }

        /// <summary>
        /// From a 3x3 rotation matrix, compute the corresponding rotation angles 
        /// if the rotation order is Z(axis=3)-Y(axis=2)-X(axis=1)-Z(axis=3). 
        /// </summary>
        public static void ComputeRotationAngleZyx(Matrix matrix, out double angleX, out double angleY, out double angleZ)
        {
            if (!matrix.Is3DRotation())
            {
                throw new ArgumentException("matrix is not a rotation matrix.");
            }

            //Elements used to compute angle x.
            double element12ToUse = matrix[1, 2];
            double element22ToUse = matrix[2, 2];

            //Make sure that it's not a gimbal lock situation where all rotations are on the same axis.
            //Fortunately, this case is not very likely to happen...
            if (element12ToUse * element12ToUse + element22ToUse * element22ToUse < 0.001)
            {
                throw new Exception("Cannot compute the rotation angles on a matrix at gimbal lock. Code need to be done to handle this case.");
            }

            angleX = Math.Atan2(-element12ToUse, element22ToUse);
            angleZ = Math.Atan2(-matrix[0, 1], matrix[0, 0]);
            angleY = Math.Asin(matrix[0, 2]); 
        }

        /// <summary>
        /// From a 3x3 rotation matrix, compute the corresponding rotation angles 
        /// if the rotation order is X(axis=1)-Y(axis=2)-X(axis=1). 
        /// </summary>
        public static void ComputeRotationAngleXyx(Matrix matrix, out double angleX1, out double angleY, out double angleX2)
        {
            if (!matrix.Is3DRotation())
            {
                throw new ArgumentException("matrix is not a rotation matrix.");
            }

            // Gimbal lock case: we apply default first rotation and rotate everything on the second.
            double element00 = matrix[0, 0];
            if (Math.Abs(element00) > 0.999)
            {  
                angleY = element00 > 0 ? 0 : Math.PI;
                angleX1 = 0;
                double cosX = matrix[1, 1];
                double sinX = matrix[2, 1];
                angleX2 = Math.Atan2(sinX, cosX);

                return;
            }

            double element01 = matrix[0, 1];
            double element02 = matrix[0, 2];
            double element10 = matrix[1, 0];
            double element20 = -matrix[2, 0]; // invert the sign because we want to rotate on the other way.

            angleX1 = Math.Atan2(element01, element02);
            angleX2 = Math.Atan2(element10, element20);

            double sinY;
            if (Math.Abs(element01) > Math.Abs(element02))
            {
                // We trust element01.
                double sinX1 = Math.Sin(angleX1);
                sinY = element01 / sinX1;
            }
            else
            {
                // We trust element02.
                double cosX1 = Math.Cos(angleX1);
                sinY = element02 / cosX1;
            }

            angleY = Math.Atan2(sinY, element00);  
        }

        /// <summary>
        /// Build a 3D rotation matrix of angle 'rotationAngle' around the axis 'rotationAxis', using a quaternion.
        /// The rotationAxis has to be of unit length.
        /// </summary>
        public static Matrix BuildRotationMatrixAxisAngle(Vector3d rotationAxis, double rotationAngle)
        {
            var result = new Matrix(3, 3);
            BuildRotationMatrixAxisAngle(rotationAxis, rotationAngle, result);
            return result;
        }

        /// <summary>
        /// Check if the current matix is a 3D rotation matrix. Small numerical errors (up to 0.0001) are tolerated.
        /// </summary>
        public bool Is3DRotation()
        {
            if (RowCount != 3 || ColumnCount != 3)
            {
                return false; // 3D matrix are 3x3.
            }
                
            var axis1 = new Vector3d(m_elements[0, 0], m_elements[1, 0], m_elements[2, 0]);
            var axis2 = new Vector3d(m_elements[0, 1], m_elements[1, 1], m_elements[2, 1]);
            var axis3 = new Vector3d(m_elements[0, 2], m_elements[1, 2], m_elements[2, 2]);

            // Check that it has an unity norm.
            if (Math.Abs(axis1.NormSquare - 1) > 0.0001 || Math.Abs(axis2.NormSquare - 1) > 0.0001 || Math.Abs(axis3.NormSquare - 1) > 0.0001)
            {
                return false; // 3D rotation matrix have normalized axis.
            }

            // Check that axis are perpendicular.
            if (Math.Abs(Vector3d.DotProduct(axis1, axis2)) > 0.0001 || Math.Abs(Vector3d.DotProduct(axis1, axis3)) > 0.0001 || Math.Abs(Vector3d.DotProduct(axis2, axis3)) > 0.0001)
            {
                return false;
            }

            // Check that determinant is one. Ensure we don't have any reflexion in the matrix that would just flip the directions.
            if (Math.Abs(Determinant() - 1) > 0.0001)
            {
                return false;
            }

            return true;
        }

        private int Pivot(int row)
        {
            var major = row;
            var temp = -1.0;
            for (var j = row; j < RowCount; j++)
            {
                var d = Math.Abs(m_elements[j, row]);
                if (d > temp && d != 0)
                {
                    temp = d;
                    major = j;
                }
            }

            if (m_elements[major, row] == 0)
            {
                return -1;
            }

            if (major != row)
            {
                for (var k = 0; k < ColumnCount; k++)
                {
                    var tmp = m_elements[major, k];
                    m_elements[major, k] = m_elements[row, k];
                    m_elements[row, k] = tmp;
                }
                return major;
            }

            return 0;
        }

        private Matrix InverseUtility()
        {
            if (RowCount != ColumnCount)
            {
                throw new MatrixException("Matrix::operator!: Inversion of a non-square matrix");
            }

            var temp = new Matrix(RowCount, ColumnCount);
            temp.Unit();

            for (var i = 0; i < RowCount; i++)
            {
                var p = Pivot(i);
                if (p == -1)
                {
                    throw new MatrixException("Matrix::operator!: Inversion of a singular matrix");
                }

                if (p != 0)
                {
                    for (var k = 0; k < ColumnCount; k++)
                    {
                        var indexTemp = temp.m_elements[i, k];
                        temp.m_elements[i, k] = temp.m_elements[p, k];
                        temp.m_elements[p, k] = indexTemp;
                    }
                }

                var ti = m_elements[i, i];
                for (var k = 0; k < RowCount; k++)
                {
                    m_elements[i, k] /= ti;
                    temp.m_elements[i, k] /= ti;
                }

                for (var j = 0; j < RowCount; j++)
                {
                    if (j != i)
                    {
                        var t = m_elements[j, i];
                        for (var k = 0; k < RowCount; k++)
                        {
                            m_elements[j, k] -= t * m_elements[i, k];
                            temp.m_elements[j, k] -= t * temp.m_elements[i, k];
                        }
                    }
                }
            }

            return temp;
        }
    }

    /// <summary>
    /// Exception specific to the Matrix class.
    /// </summary>
    public class MatrixException : Exception
    {
        /// <summary>
        /// Default constructors.
        /// </summary>
        public MatrixException()
        {
        }

        /// <summary>
        /// Default constructors.
        /// </summary>
        public MatrixException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Default constructors.
        /// </summary>
        public MatrixException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
