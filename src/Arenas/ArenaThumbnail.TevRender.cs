/*
 * Shades one rasterised pixel by blending vertex attributes with the perspective-correct weights.
 * GxTev.Evaluate receives the rasterised colour and a texture callback that picks each unit's
 * coordinates, applies its UV matrix and samples bilinearly with per-axis wrapping. Blend then
 * combines the result with the framebuffer colour.
 */
using System.Numerics;
using MphRecomp.Assets;

namespace MphRecomp.Arenas;

public static partial class ArenaThumbnail
{
    /// One pixel's colour: the material's TEV stages fed the rasterised colour and the textures
    /// each unit samples at its interpolated, matrix-transformed coordinates.
    static Vector4 Shade(Bundle b, Mat m, int v, Vector3 wt, Matrix4x4 rot, Vector3 rasc)
    {
        Vector2 uv0 = b.Uv0(v) * wt.X + b.Uv0(v + 1) * wt.Y + b.Uv0(v + 2) * wt.Z;
        Vector2 uv1 = b.Uv1(v) * wt.X + b.Uv1(v + 1) * wt.Y + b.Uv1(v + 2) * wt.Z;
        Vector3 normal = b.Nrm(v) * wt.X + b.Nrm(v + 1) * wt.Y + b.Nrm(v + 2) * wt.Z;
        // rot is the view rotation, so ne is the view-space normal. The sphere map reads it as
        // (0.5 + 0.5x, 0.5 - 0.5y), so a normal facing the camera samples (0.5, 0.5).
        Vector3 ne = Vector3.TransformNormal(normal, rot);
        if (ne.LengthSquared() > 1e-12f)
            ne = Vector3.Normalize(ne);
        var inputs = new GxTev.Inputs
        {
            Rasc = rasc,
            Rasa = 1f,
            Tex = unit =>
            {
                Tex? t = unit >= 0 && unit < 8 ? m.Units[unit] : null;
                if (t == null)
                    return Vector4.One;
                int tc = m.Tc[unit];
                Vector2 p = m.Mode[tc] == 1 ? new Vector2(0.5f + 0.5f * ne.X, 0.5f - 0.5f * ne.Y) : m.Mode[tc] == 2 ? uv1 : uv0;
                float[] s = m.Mtx[tc];
                return Sample(t, s[0] * p.X + s[3] * p.Y + s[6], s[1] * p.X + s[4] * p.Y + s[7], m.WrapS[unit], m.WrapT[unit]);
            },
        };
        return GxTev.Evaluate(m.Gx, in inputs);
    }

    /// Bilinear, with each axis' wrap mode.
    static Vector4 Sample(Tex t, float u, float v, int wrapS, int wrapT)
    {
        // The -0.5 puts texel centres on whole numbers. For example, u = 0.5 on a 4-wide texture
        // gives fu = 1.5, an even mix of texels 1 and 2.
        float fu = u * t.W - 0.5f, fv = v * t.H - 0.5f;
        int x0 = (int)MathF.Floor(fu), y0 = (int)MathF.Floor(fv);
        float tu = fu - x0, tv = fv - y0;
        Vector4 Texel(int px, int py)
        {
            px = Wrap(px, t.W, wrapS);
            py = Wrap(py, t.H, wrapT);
            int i = (py * t.W + px) * 4;
            return new Vector4(t.Px[i], t.Px[i + 1], t.Px[i + 2], t.Px[i + 3]) / 255;
        }
        return Vector4.Lerp(Vector4.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), tu), Vector4.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tu), tv);
    }

    // 0 clamps, 2 mirrors, anything else repeats.
    static int Wrap(int i, int n, int mode)
    {
        if (mode == 0)
            return Math.Clamp(i, 0, n - 1);
        if (mode == 2)
        {
            // Mirroring repeats over a period of 2n. With n = 4, i = 4 maps to 3 and i = -1 maps
            // to 0, while repeat mode maps -1 to 3.
            int a = (i % (2 * n) + 2 * n) % (2 * n);
            return a >= n ? 2 * n - 1 - a : a;
        }
        return ((i % n) + n) % n;
    }

    /// Source and destination blend factors: 0 zero, 1 one, 2 the other colour, 3 one minus it,
    /// 4/5 source alpha and its inverse, 6/7 destination alpha and its inverse.
    static Vector4 Blend(Vector4 src, Vector4 dst, int sf, int df)
    {
        // Factors apply per channel, alpha included. Any other id, such as 7, gives one minus
        // destination alpha.
        Vector4 Fac(int f, bool source) => f switch
        {
            0 => Vector4.Zero,
            1 => Vector4.One,
            2 => source ? dst : src,
            3 => Vector4.One - (source ? dst : src),
            4 => new Vector4(src.W),
            5 => new Vector4(1 - src.W),
            6 => new Vector4(dst.W),
            _ => new Vector4(1 - dst.W),
        };
        return src * Fac(sf, true) + dst * Fac(df, false);
    }
}
