/*
 * Represents a rigid transform as a dual quaternion and blends several of them for point and
 * normal transforms. FromMatrix builds one from a matrix's rotation and translation. Blend sums
 * weighted components with their signs aligned and normalizes by the real part. TransformPoint and
 * TransformNormal apply the result.
 */
using System;
using OpenTK.Mathematics;

namespace MphRecomp.Anim;

/// <summary>
/// Unit dual quaternion (rigid transform): real carries rotation, dual carries translation.
/// </summary>
public readonly struct DualQuat
{
    public readonly Quaternion Real;
    public readonly Quaternion Dual;

    public DualQuat(Quaternion real, Quaternion dual) { Real = real; Dual = dual; }

    /// <summary>Rotation and translation of the matrix</summary>
    public static DualQuat FromMatrix(Matrix4 m)
    {
        Quaternion r = m.ExtractRotation(true).Normalized();
        Vector3 t = m.ExtractTranslation();
        // The dual part is half the translation, as a pure quaternion, times the rotation.
        Quaternion d = new Quaternion(t, 0.0f) * r;
        return new DualQuat(r, new Quaternion(d.X * 0.5f, d.Y * 0.5f, d.Z * 0.5f, d.W * 0.5f));
    }

    /// <summary>Weighted blend; components are sign-aligned to the first entry</summary>
    public static DualQuat Blend(ReadOnlySpan<DualQuat> dq, ReadOnlySpan<float> w)
    {
        Vector4 sr = Vector4.Zero;
        Vector4 sd = Vector4.Zero;
        Quaternion pivot = dq[0].Real;
        for (int i = 0; i < dq.Length; i++)
        {
            if (w[i] == 0.0f)
                continue;
            // q and -q are the same rotation, so flipping entries against the first one keeps them
            // from cancelling. The pivot is dq[0] even when its weight is zero.
            float sign = Vector4.Dot(V(dq[i].Real), V(pivot)) < 0.0f ? -w[i] : w[i];
            sr += V(dq[i].Real) * sign;
            sd += V(dq[i].Dual) * sign;
        }
        float n = sr.Length;
        // A near-zero real sum falls back to identity.
        if (n < 1e-12f)
            return new DualQuat(Quaternion.Identity, new Quaternion(0.0f, 0.0f, 0.0f, 0.0f));
        // Dividing both parts by the real norm keeps the real part at unit length.
        sr /= n;
        sd /= n;
        return new DualQuat(new Quaternion(sr.X, sr.Y, sr.Z, sr.W), new Quaternion(sd.X, sd.Y, sd.Z, sd.W));
    }

    /// <summary>Rotates the point and adds the translation</summary>
    public Vector3 TransformPoint(Vector3 p)
    {
        // The translation is recovered as twice dual times the conjugate of real.
        Quaternion d = Dual * Quaternion.Conjugate(Real);
        return Vector3.Transform(p, Real) + new Vector3(d.X, d.Y, d.Z) * 2.0f;
    }

    /// <summary>
    /// Normals are only rotated.
    /// </summary>
    public Vector3 TransformNormal(Vector3 n)
        => Vector3.Transform(n, Real);

    static Vector4 V(Quaternion q) => new Vector4(q.X, q.Y, q.Z, q.W);
}
