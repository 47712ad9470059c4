using System;

namespace MphRecomp.Render;

/// <summary>
/// The spin of the double damage counter: two angles taken from the
/// frame count in integer arithmetic, turned into a row-major 3x3
/// matrix scaled to the texture width.
/// </summary>
public static class DoubleDamageLook
{
    /// <summary>
    /// The spin matrix for <paramref name="liveFrames"/>, written row-major
    /// into <paramref name="m9"/>; the frame counter is liveFrames / 2, and
    /// <paramref name="texWidth"/> sets the scale.
    /// </summary>
    public static void Matrix(ulong liveFrames, int texWidth, float[] m9)
    {
        // The counter ticks every second live frame, so live frames 0 and 1 give the same matrix.
        ulong q = liveFrames / 2;
        // The int cast and signed shift give -2048..2047 units of 45/512 degree, which is -180 up
        // to just under 180 degrees. At q = 0 both angles are 0.
        float x = ((int)(16UL * (((781874935307UL * (0xD000 * q)) >> 32) + 0x800)) >> 20)
            * (45f / 512) * MathF.PI / 180f;
        float a = ((int)(16UL * ((781874935307UL * (0x6800 * q) + (0x800UL << 32)) >> 32)) >> 20)
            * (45f / 512) * MathF.PI / 180f;
        float cx = MathF.Cos(x), sx = MathF.Sin(x);
        float ca = MathF.Cos(a), sa = MathF.Sin(a);
        // A zero or negative width scales by 32; width 64 gives 0.5.
        float e = 32f / Math.Max(texWidth, 1);
        float m00 = ca * cx, m01 = -ca * sx, m02 = sa;
        float m10 = sx, m11 = cx, m12 = 0;
        float m20 = -sa * cx, m21 = sa * sx, m22 = ca;
        // m9 holds m transposed and scaled by e, with its second and third columns negated. At q =
        // 0 and width 32 it is diag(1, -1, -1).
        m9[0] = e * m00; m9[1] = -e * m10; m9[2] = -e * m20;
        m9[3] = e * m01; m9[4] = -e * m11; m9[5] = -e * m21;
        m9[6] = e * m02; m9[7] = -e * m12; m9[8] = -e * m22;
    }
}
