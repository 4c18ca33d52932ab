/*
 * Converts a Unity Matrix4x4 into a flat 16-float array and multiplies and inverts such arrays.
 * All three functions share the same column-major indexing, so arrays from MatrixToArray can go
 * straight into matMul and matInv. Both matMul and matInv write into a caller-owned array of at
 * least 16 elements rather than allocating a result.
 */
using UnityEngine;

namespace Galdatec.RalbeTorNexus
{
    /// <summary>
    /// 4x4 matrix helpers on flat float[16] arrays in column-major order (element (row r, column c)
    /// at index c * 4 + r), the layout the traversal uses for its view and frustum math.
    /// </summary>
    public static class RalbeTorMathUtils
    {
        public static float[] MatrixToArray(Matrix4x4 m)
        {
            float[] a = new float[16];
            // A translation matrix keeps its x offset at m[0, 3], which lands at index 3 * 4 + 0 =
            // 12.
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                    a[c * 4 + r] = m[r, c];
            return a;
        }

        // r = a * b
        public static void matMul(float[] a, float[] b, ref float[] r)
        {
            // Results go to a temporary first, so r may be the same array as a or b without its
            // inputs being overwritten mid-product.
            float[] res = new float[16];
            for (int c = 0; c < 4; c++)
            {
                for (int row = 0; row < 4; row++)
                {
                    float s = 0;
                    // Sums row `row` of a (index k * 4 + row) times column c of b (index c * 4 +
                    // k).
                    for (int k = 0; k < 4; k++)
                        s += a[k * 4 + row] * b[c * 4 + k];
                    res[c * 4 + row] = s;
                }
            }
            // r must already hold at least 16 elements; only its contents are replaced.
            System.Array.Copy(res, r, 16);
        }

        // r = inverse(a); a singular matrix leaves r unchanged.
        public static void matInv(float[] a, ref float[] r)
        {
            float[] inv = new float[16];
            // Each inv entry is one cofactor of the adjugate in the same column-major order; all
            // sixteen are computed before r is touched, so r may alias a.
            inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];

            // Expands the determinant along the first column of a (indices 0 to 3) against the
            // matching adjugate entries. Only an exact zero counts as singular, so a nearly
            // singular matrix still gets inverted.
            float det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
            if (det == 0)
                return;
            det = 1.0f / det;
            for (int i = 0; i < 16; i++)
                r[i] = inv[i] * det;
        }
    }
}
