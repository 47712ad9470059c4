using System;
using System.Collections.Generic;
using MphRead;
using MphRead.Hud;

namespace MphRecomp.Frontend;

/// <summary>
/// Composes an enlarged hunter portrait for the minimap bottom screen: the hunter's HUD sprite is
/// linearized from its tiled 8x8 layout and its head region is filled with an area-averaged sample
/// of the hunter's head texture.
/// </summary>
public static class HudPortraits
{
    public const int Scale = 4;
    public const float Zoom = 0.78f;

    /// <summary>Converts 8x8-tiled character data into a linear, row-major pixel array.</summary>
    public static byte[] Linear(IReadOnlyList<byte> data, int width, int height)
    {
        var output = new byte[width * height];
        int texBlocksPerRow = width / 8;
        // Rows or columns past the last full tile stay 0, which means transparent.
        for (int y = 0; y < height / 8; y++)
        for (int x = 0; x < width / 8; x++)
        for (int yy = 0; yy < 8; yy++)
        for (int xx = 0; xx < 8; xx++)
        {
            // Each tile is 64 consecutive bytes, and tiles run in row-major order. At width 16,
            // pixel (10,3) reads index 64 + 3*8 + 2 = 90.
            output[(y * 8 + yy) * width + x * 8 + xx]
                = data[y * texBlocksPerRow * 64 + x * 64 + yy * 8 + xx];
        }
        return output;
    }

    /// <summary>Builds the scaled portrait sprite from the hunter's HUD sprite and an RGBA head texture.</summary>
    public static MphRead.Scene.HostHudSprite Compose(MphRead.Hunter hunter, byte[] head, int headW, int headH)
    {
        HudObject body = HudInfo.GetHudObject(HudElements.Hunters[(byte)hunter]);
        int bw = body.Width;
        int bh = body.Height;
        byte[] data = Linear(body.CharacterData, bw, bh);

        // Head region bounds - the pixels with values 2 and up (0/1 are transparent/black).
        int minX = bw;
        int minY = bh;
        int maxX = -1;
        int maxY = -1;
        for (int y = 0; y < bh; y++)
        for (int x = 0; x < bw; x++)
        {
            if (data[y * bw + x] >= 2)
            {
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }
        // With no pixel of 2 or above these come out non-positive, but then the sampling path is
        // never reached.
        int regionW = (maxX - minX + 1) * Scale;
        int regionH = (maxY - minY + 1) * Scale;

        // The head texture window: a centered square of the texture, shrunk by the zoom factor and
        // offset down by a sixth of the texture height, spread over the larger side of the head region.
        float quad = Math.Min(headW, headH);
        float top = headH * (1f / 6f);
        float winSize = quad * Zoom;
        float winTop = top + (quad - winSize) / 2f;
        float winLeft = (headW - winSize) / 2f;
        // One step per output pixel across the larger side keeps texels square. A 64x64 texture
        // gives winSize 49.92, so a 20x24 region steps 2.08.
        float winStep = winSize / Math.Max(regionW, regionH);
        int outW = bw * Scale;
        int outH = bh * Scale;
        var pixels = new ColorRgba[outW * outH];

        for (int y = 0; y < outH; y++)
        for (int x = 0; x < outW; x++)
        {
            // Integer division repeats each sprite pixel over a Scale x Scale block.
            byte sample = data[y / Scale * bw + x / Scale];
            // 0 = transparent, left untouched.
            if (sample == 0)
            {
                continue;
            }
            // 1 = outline, drawn with palette entry 1.
            if (sample == 1)
            {
                pixels[y * outW + x] = body.PaletteData[1];
                continue;
            }
            // 2 and up = head region: average the head texels covered by this output pixel.
            float u = winLeft + (x - minX * Scale) * winStep;
            float v = winTop + (y - minY * Scale) * winStep;
            float accR = 0,
                accG = 0,
                accB = 0,
                weight = 0,
                alpha = 0;
            int x0 = (int)u;
            int y0 = (int)v;
            // At least one texel is read per axis, so weight is never zero even when winStep is
            // below 1.
            int x1 = Math.Max(x0 + 1, (int)(u + winStep));
            int y1 = Math.Max(y0 + 1, (int)(v + winStep));
            for (int sy = y0; sy < y1; sy++)
            for (int sx = x0; sx < x1; sx++)
            {
                // Clamping repeats edge texels, because the window starts a sixth of the way down
                // and can run past the bottom of the texture.
                int cx = Math.Clamp(sx, 0, headW - 1);
                int pi = (Math.Clamp(sy, 0, headH - 1) * headW + cx) * 4;
                // Premultiply by coverage: fully transparent texels (0,0,0,0) must not bleed a black fringe.
                float a = head[pi + 3] / 255f;
                accR += head[pi] * a;
                accG += head[pi + 1] * a;
                accB += head[pi + 2] * a;
                weight += 1;
                alpha += a;
            }
            float norm = alpha > 0 ? alpha : weight;
            pixels[y * outW + x] = new ColorRgba(
                (byte)(accR / norm),
                (byte)(accG / norm),
                (byte)(accB / norm),
                255);
        }

        return new MphRead.Scene.HostHudSprite
        {
            Width = outW,
            Height = outH,
            Pixels = pixels
        };
    }
}
