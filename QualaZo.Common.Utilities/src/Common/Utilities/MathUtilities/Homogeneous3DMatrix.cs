using System;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.Common.Utilities.MathUtilities
{
    /// <summary>
    /// A rigid 3D transform in homogeneous form [R t; 0 1]: a point p becomes R * p + t.
    /// </summary>
    [Serializable]
    public class Homogeneous3DMatrix
    {
        private readonly Matrix m_rotation;
        private readonly Vector3d m_translation;

        /// <summary>
        /// The identity transform.
        /// </summary>
        public Homogeneous3DMatrix()
        {
            m_rotation = new Matrix(3, 3);
            m_rotation.Unit();
        }

        public Homogeneous3DMatrix(Matrix rotation, Vector3d translation)
        {
            m_rotation = rotation.Clone();
            m_translation = translation;
        }

        public void GetMatrixAndVector(out Matrix rotation, out Vector3d translation)
        {
            rotation = m_rotation.Clone();
            translation = m_translation;
        }

        public Homogeneous3DMatrix Clone()
        {
            return new Homogeneous3DMatrix(m_rotation, m_translation);
        }

        /// <summary>
        /// The inverse transform [R^T  -R^T t].
        /// </summary>
        public static Homogeneous3DMatrix Inverse(Homogeneous3DMatrix matrix)
        {
            var transposed = Matrix.Transpose(matrix.m_rotation);
            return new Homogeneous3DMatrix(transposed, -1.0 * (transposed * matrix.m_translation));
        }

        /// <summary>
        /// Applies the inverse transform to a point: R^T (p - t).
        /// </summary>
        public static Point3d InverseMultiply(Homogeneous3DMatrix matrix, Point3d point)
        {
            return Matrix.MultiplyByTransposedMatrix(matrix.m_rotation, point.ToVector() - matrix.m_translation).ToPoint();
        }

        /// <summary>
        /// Applies the rotation part only to a vector.
        /// </summary>
        public static Vector3d Rotate(Homogeneous3DMatrix matrix, Vector3d vector)
        {
            return matrix.m_rotation * vector;
        }

        /// <summary>
        /// Applies the inverse rotation part only to a vector.
        /// </summary>
        public static Vector3d InverseRotate(Homogeneous3DMatrix matrix, Vector3d vector)
        {
            return Matrix.MultiplyByTransposedMatrix(matrix.m_rotation, vector);
        }

        /// <summary>
        /// Composition: (a * b) applied to p is a applied to (b applied to p).
        /// </summary>
        public static Homogeneous3DMatrix operator *(Homogeneous3DMatrix a, Homogeneous3DMatrix b)
        {
            return new Homogeneous3DMatrix(a.m_rotation * b.m_rotation, a.m_rotation * b.m_translation + a.m_translation);
        }

        public static Point3d operator *(Homogeneous3DMatrix matrix, Point3d point)
        {
            return (matrix.m_rotation * point.ToVector() + matrix.m_translation).ToPoint();
        }
    }
}
