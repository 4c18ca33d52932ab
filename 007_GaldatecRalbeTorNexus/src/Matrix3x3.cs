/*
 * Holds a 3x3 float block copied from a Matrix4x4 and builds new instances through transpose and
 * inverse, each returning a fresh matrix and leaving its argument untouched. The product with a
 * Vector3 treats the vector as a column.
 */
using UnityEngine;

namespace Galdatec.RalbeTorNexus
{
    /// <summary>
    /// 3x3 matrix (row-major m[row, column]) for moving normals: the upper-left block of a
    /// Matrix4x4, with transpose, inverse and matrix * vector.
    /// </summary>
    public class Matrix3x3
    {
        /// <summary>
        /// Indexed [row, column]; a new instance starts as all zeros.
        /// </summary>
        readonly float[,] m = new float[3, 3];

        /// <summary>
        /// Private, so only Transpose and Inverse create empty instances, and both fill every
        /// element.
        /// </summary>
        Matrix3x3() { }

        public Matrix3x3(Matrix4x4 mat)
        {
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] = mat[r, c];
        }

        public static Matrix3x3 Transpose(Matrix3x3 a)
        {
            Matrix3x3 t = new Matrix3x3();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    t.m[r, c] = a.m[c, r];
            return t;
        }

        // A singular matrix gives the zero matrix.
        public static Matrix3x3 Inverse(Matrix3x3 a)
        {
            float[,] x = a.m;
            Matrix3x3 inv = new Matrix3x3();
            // Fills inv with the adjugate, the transposed cofactors, so inv.m[1, 0] is the
            // cofactor of element (0, 1).
            inv.m[0, 0] = x[1, 1] * x[2, 2] - x[1, 2] * x[2, 1];
            inv.m[0, 1] = x[0, 2] * x[2, 1] - x[0, 1] * x[2, 2];
            inv.m[0, 2] = x[0, 1] * x[1, 2] - x[0, 2] * x[1, 1];
            inv.m[1, 0] = x[1, 2] * x[2, 0] - x[1, 0] * x[2, 2];
            inv.m[1, 1] = x[0, 0] * x[2, 2] - x[0, 2] * x[2, 0];
            inv.m[1, 2] = x[0, 2] * x[1, 0] - x[0, 0] * x[1, 2];
            inv.m[2, 0] = x[1, 0] * x[2, 1] - x[1, 1] * x[2, 0];
            inv.m[2, 1] = x[0, 1] * x[2, 0] - x[0, 0] * x[2, 1];
            inv.m[2, 2] = x[0, 0] * x[1, 1] - x[0, 1] * x[1, 0];
            // Expands the determinant along row 0 with those cofactors. For diag(2, 4, 1) the
            // adjugate is diag(4, 2, 8), det is 8 and the scaled result is diag(0.5, 0.25, 0.125).
            float det = x[0, 0] * inv.m[0, 0] + x[0, 1] * inv.m[1, 0] + x[0, 2] * inv.m[2, 0];
            float s = det == 0 ? 0 : 1.0f / det;
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    inv.m[r, c] *= s;
            return inv;
        }

        public static Vector3 operator *(Matrix3x3 a, Vector3 v)
        {
            // Row r of the result is the dot product of matrix row r with v.
            return new Vector3(
                a.m[0, 0] * v.x + a.m[0, 1] * v.y + a.m[0, 2] * v.z,
                a.m[1, 0] * v.x + a.m[1, 1] * v.y + a.m[1, 2] * v.z,
                a.m[2, 0] * v.x + a.m[2, 1] * v.y + a.m[2, 2] * v.z);
        }
    }
}
