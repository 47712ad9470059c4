using System.Numerics;
using MphRecomp.Assets;

namespace MphRecomp.Arenas;

public static partial class ArenaThumbnail
{
    /// The extra's ambient colour plus each light's diffuse term at the interpolated normal,
    /// clamped to 1. A light is direction (0..2) then colour (3..5).
    static Vector3 Light(Extra e, Bundle b, int v, Vector3 wt, Matrix4x4 model)
    {
        Vector3 n = Vector3.TransformNormal(b.Nrm(v) * wt.X + b.Nrm(v + 1) * wt.Y + b.Nrm(v + 2) * wt.Z, model);
        // A zero normal stays unnormalised, so only the ambient term contributes.
        if (n.LengthSquared() > 1e-12f)
            n = Vector3.Normalize(n);
        // Ambient needs at least three entries; Render passes only extras that have one.
        float[] a = e.Ambient!;
        Vector3 sum = new Vector3(a[0], a[1], a[2]);
        foreach (float[] slot in e.Lights ?? [])
            if (slot.Length >= 6)
                sum += new Vector3(slot[3], slot[4], slot[5]) * MathF.Max(0, Vector3.Dot(n, new Vector3(slot[0], slot[1], slot[2])));
        return Vector3.Min(sum, Vector3.One);
    }
}
