/*
 * Native callers pass raw double buffers, which are copied into managed matrices, solved, inverted
 * or reduced to a determinant by Matrix, and then copied back. JPEG decode errors become managed
 * exceptions.
 */
using System;
using Matrix = QualaZo.Common.Utilities.MathUtilities.Matrix;

internal partial class Module1
{
    /// <summary>
    /// The cinfo argument is ignored, and the throw stops decoding.
    /// </summary>
    internal static unsafe void JpegErrorExit(jpeg_common_struct* cinfo)
    {
        throw new Exception("Error while decoding JPEG");
    }

    /// <summary>
    /// The matrix is read as rowCount by columnCount and the vector as rowCount values.
    /// </summary>
    internal static unsafe void SolveLinearSystem(double* matrix, double* vector, double* solution, int rowCount, int columnCount)
    {
        var coefficients = ConvertToManaged(matrix, rowCount, columnCount);
        var constants = ConvertVectorToManaged(vector, rowCount);
        ConvertVectorToUnmanaged(Matrix.SolveSystem(coefficients, constants), solution);
    }

    /// <summary>
    /// Both buffers are read or written as matrixSize by matrixSize.
    /// </summary>
    internal static unsafe void InvertMatrix(double* matrix, double* outInverseMatrix, int matrixSize)
    {
        ConvertToUnmanaged(Matrix.Inverse(ConvertToManaged(matrix, matrixSize, matrixSize)), outInverseMatrix);
    }

    /// <summary>
    /// The determinant is taken on a square managed copy.
    /// </summary>
    internal static unsafe double ComputeDeterminant(double* matrix, int matrixSize)
    {
        return ConvertToManaged(matrix, matrixSize, matrixSize).Determinant();
    }
}
