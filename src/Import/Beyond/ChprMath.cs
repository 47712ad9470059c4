/*
 * Provides double-precision quaternion and 4x4 matrix arithmetic on flat arrays. Quaternions are
 * (w, x, y, z) and matrices are 16-element row-major with translation in the last column. Q2M
 * feeds Trs, which builds a transform that MatMul can chain and Invert can undo. No method keeps
 * state, and each returns a new array.
 */
namespace MphRecomp.Import.Beyond;

/// <summary>
/// Tiny quaternion and 4x4 matrix helpers (Gauss-Jordan inverse).
/// </summary>
public static class ChprMath
{
    /// <summary>Quaternion Hamilton product, (w, x, y, z) order.</summary>
    public static double[] QMul(double[] a, double[] b)
    {
        // Both inputs need at least four elements. The product is not commutative: as a rotation,
        // QMul(a, b) applies b first and then a.
        double aw = a[0], ax = a[1], ay = a[2], az = a[3];
        double bw = b[0], bx = b[1], by = b[2], bz = b[3];
        return new[]
        {
            aw * bw - ax * bx - ay * by - az * bz,
            aw * bx + ax * bw + ay * bz - az * by,
            aw * by - ax * bz + ay * bw + az * bx,
            aw * bz + ax * by - ay * bx + az * bw,
        };
    }

    /// <summary>
    /// 3x3 rotation of a quaternion, normalized, in row-major order.
    /// </summary>
    public static double[] Q2M(double[] q)
    {
        // Every component is divided by the norm, so a non-unit input such as (2, 0, 0, 0) still
        // gives the identity. A zero quaternion gives NaN entries.
        double n = System.Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
        double w = q[0] / n, x = q[1] / n, y = q[2] / n, z = q[3] / n;
        return new[]
        {
            1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w),
            2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w),
            2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y),
        };
    }

    /// <summary>
    /// 4x4 translation * rotation * scale matrix (scale baked into the
    /// rotation's columns).
    /// </summary>
    public static double[] Trs(double[] q, double[] t, double[]? s = null)
    {
        double[] r = Q2M(q);
        var m = new double[16];
        for (int c = 0; c < 3; c++)
        {
            for (int k = 0; k < 3; k++)
            {
                // Row c, column k takes the rotation element times s[k], which scales column k and
                // equals R times diag(s). t[c] lands in column 3 of row c, and the bottom row
                // stays (0, 0, 0, 1).
                m[4 * c + k] = s == null ? r[3 * c + k] : r[3 * c + k] * s[k];
            }
            m[4 * c + 3] = t[c];
        }
        m[15] = 1.0;
        return m;
    }

    public static double[] MatMul(double[] a, double[] b)
    {
        var m = new double[16];
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                // The first term seeds the sum, and the other three are folded in with fused
                // multiply-add at one rounding each. Results can therefore differ in the last bits
                // from a plain sum.
                double s = a[4 * i] * b[j];
                for (int k = 1; k < 4; k++)
                {
                    s = System.Math.FusedMultiplyAdd(a[4 * i + k], b[4 * k + j], s);
                }
                m[4 * i + j] = s;
            }
        }
        return m;
    }

    /// <summary>
    /// Inverse of a general 4x4 matrix by Gauss-Jordan elimination on an
    /// augmented matrix (partial pivoting, exact-zero check).
    /// </summary>
    public static double[] Invert(double[] m)
    {
        // The clone keeps the caller's matrix unchanged. inv starts as the identity (indices 0, 5,
        // 10, 15 form the diagonal) and receives every row operation applied to a.
        var a = (double[])m.Clone();
        var inv = new double[16];
        for (int i = 0; i < 4; i++)
        {
            inv[5 * i] = 1.0;
        }
        for (int col = 0; col < 4; col++)
        {
            // partial pivot
            int piv = col;
            // The row with the largest absolute value in this column becomes the pivot. Only an
            // exact zero pivot throws, so a nearly singular matrix returns very large entries
            // instead.
            for (int r = col + 1; r < 4; r++)
            {
                if (System.Math.Abs(a[4 * r + col]) > System.Math.Abs(a[4 * piv + col]))
                {
                    piv = r;
                }
            }
            if (a[4 * piv + col] == 0.0)
            {
                throw new System.InvalidOperationException("singular matrix");
            }
            if (piv != col)
            {
                for (int k = 0; k < 4; k++)
                {
                    (a[4 * col + k], a[4 * piv + k]) = (a[4 * piv + k], a[4 * col + k]);
                    (inv[4 * col + k], inv[4 * piv + k]) = (inv[4 * piv + k], inv[4 * col + k]);
                }
            }
            // The pivot row is scaled to put a 1 on the diagonal, then that column is cleared in
            // every other row. For diag(2, 2, 2, 1) this yields diag(0.5, 0.5, 0.5, 1).
            double p = a[4 * col + col];
            for (int k = 0; k < 4; k++)
            {
                a[4 * col + k] /= p;
                inv[4 * col + k] /= p;
            }
            for (int r = 0; r < 4; r++)
            {
                if (r == col)
                {
                    continue;
                }
                double f = a[4 * r + col];
                if (f == 0.0)
                {
                    continue;
                }
                for (int k = 0; k < 4; k++)
                {
                    a[4 * r + k] -= f * a[4 * col + k];
                    inv[4 * r + k] -= f * inv[4 * col + k];
                }
            }
        }
        return inv;
    }
}
