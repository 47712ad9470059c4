namespace MphRecomp.Online.Voice;

/// <summary>
/// The chat's own mark: a small loudspeaker, generated here rather than shipped.
/// </summary>
public static class VoiceGlyph
{
    /// <summary>An n×n white RGBA image, its alpha the coverage of 4×4 samples per pixel.</summary>
    public static byte[] Render(int n)
    {
        // Four bytes per pixel, RGBA, row after row.
        var px = new byte[n * n * 4];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                int hit = 0;
                for (int sy = 0; sy < 4; sy++)
                {
                    for (int sx = 0; sx < 4; sx++)
                    {
                        // Samples sit at 1/8, 3/8, 5/8 and 7/8 of the pixel, as fractions of the
                        // whole image.
                        float fx = (x + (sx + 0.5f) / 4) / n;
                        float fy = (y + (sy + 0.5f) / 4) / n;
                        if (Inside(fx, fy))
                        {
                            hit++;
                        }
                    }
                }
                int i = (y * n + x) * 4;
                px[i] = px[i + 1] = px[i + 2] = 255;
                // 16 samples: all inside gives 255, half gives 127.
                px[i + 3] = (byte)(255 * hit / 16);
            }
        }
        return px;
    }

    public static bool Inside(float x, float y)
    {
        // The body: a box from 6 to 26 % across and 37 to 63 % down.
        if (x >= 0.06f && x <= 0.26f && y >= 0.37f && y <= 0.63f)
        {
            return true;
        }
        // The flare: half-height 13 % at the box, widening to 38 % at 48 %.
        if (x > 0.26f && x <= 0.48f)
        {
            // Example: half-height is 0.13 at x 0.26 and 0.13 + 0.25 = 0.38 at x 0.48.
            float half = 0.13f + (x - 0.26f) / 0.22f * 0.25f;
            if (MathF.Abs(y - 0.5f) <= half)
            {
                return true;
            }
        }
        // Two wave arcs about the mouth of the flare: radii 26 and 43 %, inside ±48° of its axis.
        float dx = x - 0.44f, dy = y - 0.5f;
        // Keeps the arcs to the right of their centre at x 0.44.
        if (dx > 0.02f)
        {
            float r = MathF.Sqrt(dx * dx + dy * dy);
            // 0.84 radians is about 48°. Each band is 0.035 either side of its radius, 7 % thick.
            if (MathF.Abs(MathF.Atan2(dy, dx)) <= 0.84f
                && (MathF.Abs(r - 0.26f) <= 0.035f || MathF.Abs(r - 0.43f) <= 0.035f))
            {
                return true;
            }
        }
        return false;
    }
}
