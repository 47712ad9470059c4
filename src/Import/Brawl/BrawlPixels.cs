/*
 * Turns tiled GX texture bytes into plain row-major RGBA8 arrays. Decode rejects empty or
 * oversized dimensions, takes the tile shape and bits per texel from Tile, checks that ByteSize
 * bytes are present and slices the input to exactly that length. It then dispatches by format:
 * RGB565, RGB5A3 and CMPR are wrapped as a TXTR and passed to Retro's Txtr.Decode, RGBA8 goes to
 * Rgba8, and the intensity formats go to Small. Colour-table formats and unknown numbers throw
 * from Tile, and CanDecode lets callers test a format beforehand.
 */
using System;
using System.IO;
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Brawl;

// GX texture decoding into RGBA8.
//
// Only the intensity, direct-colour and CMPR formats are decoded; the colour-table
// formats (8, 9, 10) are not.
public static class BrawlPixels
{
    public const int I4 = 0;
    public const int I8 = 1;
    public const int IA4 = 2;
    public const int IA8 = 3;
    public const int RGB565 = 4;
    public const int RGB5A3 = 5;
    public const int RGBA8 = 6;
    public const int C4 = 8;
    public const int C8 = 9;
    public const int C14X2 = 10;
    public const int CMPR = 14;

    /// <summary>
    /// The uint cast turns a negative format into a large value, so only 0-6 and 14 pass.
    /// </summary>
    public static bool CanDecode(int format) => (uint)format <= RGBA8 || format == CMPR;

    /// <summary>
    /// Only I4 and I8 qualify, since the IA formats carry alpha.
    /// </summary>
    public static bool IntensityOnly(int format) => (uint)format <= I8;

    public static string FormatName(int format) =>
        format switch
        {
            I4 => "I4",
            I8 => "I8",
            IA4 => "IA4",
            IA8 => "IA8",
            RGB565 => "RGB565",
            RGB5A3 => "RGB5A3",
            RGBA8 => "RGBA8",
            C4 => "C4",
            C8 => "C8",
            C14X2 => "C14X2",
            CMPR => "CMPR",
            _ => $"format {format}",
        };

    /// <summary>
    /// The tuple is tile width, tile height and bits per texel, so each tile is 32 bytes, except
    /// RGBA8's, which is 64.
    /// </summary>
    private static (int width, int height, int depth) Tile(int format, string part) =>
        format switch
        {
            I4 => (8, 8, 4),
            I8 => (8, 4, 8),
            IA4 => (8, 4, 8),
            IA8 => (4, 4, 16),
            RGB565 => (4, 4, 16),
            RGB5A3 => (4, 4, 16),
            RGBA8 => (4, 4, 32),
            CMPR => (8, 8, 4),
            C4 or C8 or C14X2 =>
                throw new InvalidDataException(part + ": " + FormatName(format) + " uses a colour table, not supported"),
            _ => throw new InvalidDataException($"{part}: unknown pixel format {format}"),
        };

    public static long ByteSize(int format, int width, int height, string part = "texture")
    {
        var (tileW, tileH, depth) = Tile(format, part);
        // Both dimensions are padded to whole tiles. For example, I4 at 10 x 6 pads to 16 x 8,
        // giving 16 * 8 * 4 / 8 = 64 bytes.
        return BrawlBytes.RoundUp(width, tileW) * BrawlBytes.RoundUp(height, tileH) * depth / 8;
    }

    // Row-major RGBA, top-left first.
    public static byte[] Decode(ReadOnlySpan<byte> pixels, int format, int width, int height, string part = "texture")
    {
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException($"{part}: size {width} x {height}");
        }
        // The output is width*height*4 bytes: a size far past anything a real model uses
        // would overflow the array length.
        if ((long)width * height * 4 > Array.MaxLength)
        {
            throw new InvalidDataException($"{part}: size {width} x {height} too large");
        }
        var (tileW, tileH, _) = Tile(format, part);
        long expected = ByteSize(format, width, height, part);
        BrawlBytes.Need(pixels, 0, expected, part + " pixels");
        // Any bytes past the padded image are ignored.
        ReadOnlySpan<byte> data = pixels[..(int)expected];

        // RGB565, RGB5A3 and CMPR go through Retro's TXTR decoders, whose format numbers
        // are 7, 8 and 10.
        if (format == RGB565)
        {
            return ViaTxtr(data, 7, width, height, part);
        }
        if (format == RGB5A3)
        {
            return ViaTxtr(data, 8, width, height, part);
        }
        if (format == CMPR)
        {
            return ViaTxtr(data, 10, width, height, part);
        }
        if (format == RGBA8)
        {
            return Rgba8(data, width, height);
        }
        return Small(data, format, tileW, tileH, width, height);
    }

    // I4, I8, IA4 and IA8: tiles in raster order, texels in raster order within a tile.
    private static byte[] Small(ReadOnlySpan<byte> s, int format, int tw, int th, int w, int h)
    {
        var output = new byte[w * h * 4];
        int paddedW = (int)BrawlBytes.RoundUp(w, tw);
        int paddedH = (int)BrawlBytes.RoundUp(h, th);
        int tilesPerRow = paddedW / tw;
        int perTile = tw * th;
        long total = paddedW * (long)paddedH;
        // n walks texels of the padded image in storage order, so its byte offset follows directly
        // from n and the format's size.
        for (long n = 0; n < total; n++)
        {
            long tile = n / perTile;
            int within = (int)(n % perTile);
            // For I8 (8 x 4 tiles) at width 10, tilesPerRow is 2; n = 33 is tile 1, texel 1, so i
            // = 9 and j = 0. Padding texels past w or h are skipped.
            int i = (int)(tile % tilesPerRow) * tw + within % tw;
            int j = (int)(tile / tilesPerRow) * th + within / tw;
            if (i >= w || j >= h)
            {
                continue;
            }
            int intensity, alpha;
            switch (format)
            {
                case I4:
                {
                    int b = s[(int)(n >> 1)];
                    // The high nibble is the even texel. Multiplying by 17 stretches 0-15 to
                    // 0-255, since 15 * 17 = 255.
                    intensity = ((n & 1) == 0 ? b >> 4 : b & 0xF) * 17;
                    alpha = 0xFF;
                    break;
                }
                case I8:
                {
                    intensity = s[(int)n];
                    alpha = 0xFF;
                    break;
                }
                case IA4:
                {
                    int b = s[(int)n];
                    alpha = (b >> 4) * 17;
                    intensity = (b & 0xF) * 17;
                    break;
                }
                default:
                {
                    // IA8 stores alpha first, then intensity.
                    alpha = s[(int)(2 * n)];
                    intensity = s[(int)(2 * n + 1)];
                    break;
                }
            }
            int at = (j * w + i) * 4;
            output[at] = (byte)intensity;
            output[at + 1] = (byte)intensity;
            output[at + 2] = (byte)intensity;
            output[at + 3] = (byte)alpha;
        }
        return output;
    }

    // RGBA8: each 4x4 block is 32 bytes of alpha+red pairs, then 32 of green+blue pairs.
    private static byte[] Rgba8(ReadOnlySpan<byte> s, int w, int h)
    {
        var output = new byte[w * h * 4];
        int tilesPerRow = (int)BrawlBytes.RoundUp(w, 4) / 4;
        int tilesPerColumn = (int)BrawlBytes.RoundUp(h, 4) / 4;
        for (int ty = 0; ty < tilesPerColumn; ty++)
        {
            for (int tx = 0; tx < tilesPerRow; tx++)
            {
                // Each 4 x 4 block is 64 bytes, and blocks run left to right, then top to bottom.
                int at = (ty * tilesPerRow + tx) * 64;
                for (int k = 0; k < 16; k++)
                {
                    int i = tx * 4 + (k & 3);
                    int j = ty * 4 + (k >> 2);
                    if (i >= w || j >= h)
                    {
                        continue;
                    }
                    int p = (j * w + i) * 4;
                    // Within an alpha-red pair the even byte is alpha and the odd byte red; green
                    // and blue pairs sit 32 bytes later.
                    output[p] = s[at + 2 * k + 1];
                    output[p + 1] = s[at + 32 + 2 * k];
                    output[p + 2] = s[at + 32 + 2 * k + 1];
                    output[p + 3] = s[at + 2 * k];
                }
            }
        }
        return output;
    }

    // RGB565, RGB5A3 and CMPR: Retro's own decoders. A TXTR is the format word, width,
    // height and a mip count of one, then the payload.
    private static byte[] ViaTxtr(ReadOnlySpan<byte> s, int txtrFormat, int w, int h, string part)
    {
        // The header is big-endian: the format word at 0-3, 16-bit width and height at 4-7, and a
        // mip count of 1 in bytes 8-11.
        byte[] envelope = new byte[12 + s.Length];
        envelope[0] = (byte)(txtrFormat >> 24);
        envelope[1] = (byte)(txtrFormat >> 16);
        envelope[2] = (byte)(txtrFormat >> 8);
        envelope[3] = (byte)txtrFormat;
        envelope[4] = (byte)(w >> 8);
        envelope[5] = (byte)w;
        envelope[6] = (byte)(h >> 8);
        envelope[7] = (byte)h;
        envelope[11] = 1;
        s.CopyTo(envelope.AsSpan(12));
        // A null result from the Retro decoder becomes an exception naming the format.
        return Txtr.Decode(envelope, out _, out _, out _)
               ?? throw new InvalidDataException($"{part}: the Retro decoder left format {txtrFormat} undecoded");
    }
}
