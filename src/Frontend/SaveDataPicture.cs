/*
 * Draws the button picture procedurally by taking 8×8 samples per pixel. Inside the disc, a
 * sample's colour scales from black to orange as its radius goes from Black out to Rim, and the
 * two arrows force full orange. The alpha is the share of samples inside the Outer radius.
 */
using System;

namespace MphRecomp.Frontend;

// the save-data button's picture, drawn rather than loaded: an orange ring around two
// opposed arrows, supersampled for smooth edges
internal static class SaveDataPicture
{
    public const string Key = "save data button";
    public const int Size = 32;
    private const int Samples = 8;
    // the disc's outer edge, where the ring reaches full strength, and the radius inside
    // which it fades out
    private const float CX = 16, CY = 16, Outer = 13, Rim = 12, Black = 11.3f;
    /// <summary>
    /// The arrowhead spans the first 5 units from the tip and widens to a half-width of 4, so at
    /// 2.5 units it is 2. The shaft after it has a half-width of 1. dir −1 grows downward from the
    /// tip, and dir 1 grows upward.
    /// </summary>
    private static bool InArrow(float x, float y, float cx, float tip, float tail, int dir)
    {
        float from = (y - tip) * -dir, total = MathF.Abs(tail - tip);
        if (from < 0 || from > total) return false;
        return from <= 5 ? MathF.Abs(x - cx) <= 4 * from / 5 : MathF.Abs(x - cx) <= 1;
    }
    public static (int Width, int Height, byte[] Pixels) Draw()
    {
        var px = new byte[Size * Size * 4];
        for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
        {
            float r = 0, g = 0, b = 0, n = 0;
            for (int sy = 0; sy < Samples; sy++) for (int sx = 0; sx < Samples; sx++)
            {
                float fx = x + (sx + 0.5f) / Samples, fy = y + (sy + 0.5f) / Samples;
                var radius = MathF.Sqrt((fx - CX) * (fx - CX) + (fy - CY) * (fy - CY));
                if (radius > Outer) continue;
                float cov = Math.Clamp((radius - Black) / (Rim - Black), 0, 1);
                if (InArrow(fx, fy, 11, 9, 23, -1) || InArrow(fx, fy, 21, 23, 9, 1)) cov = 1;
                r += Orange.R * cov; g += Orange.G * cov; b += Orange.B * cov; n++;
            }
            int o = (y * Size + x) * 4;
            // Pixels with no sample inside the disc keep the orange RGB with zero alpha, so
            // filtering toward them blends in orange rather than black.
            if (n == 0) { px[o + 0] = Orange.R; px[o + 1] = Orange.G; px[o + 2] = Orange.B; px[o + 3] = 0; continue; }
            px[o + 0] = (byte)MathF.Round(r / n); px[o + 1] = (byte)MathF.Round(g / n); px[o + 2] = (byte)MathF.Round(b / n);
            // The colour is averaged only over samples inside the disc, while the alpha is their
            // share of all 64 samples, so the outer edge is anti-aliased through alpha alone.
            px[o + 3] = (byte)MathF.Round(255 * n / (Samples * Samples));
        }
        return (Size, Size, px);
    }
    private static readonly (byte R, byte G, byte B) Orange = (0xE6, 0x63, 0x08);
}
