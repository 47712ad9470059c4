namespace MphRecomp.Import.Retro;

// A Retro texture: u32 format, u16 width, u16 height, u32 mip count, then for the colour-table
// formats a table (u32 format: 0 IA8, 1 RGB565, 2 RGB5A3; u16 width, u16 height; 16-bit
// entries), then the first mip's texels in GX tiles. Decoded to RGBA8 rows, top row first.
public static class Txtr
{
    public static readonly string[] FormatNames =
        ["I4", "I8", "IA4", "IA8", "C4", "C8", "C14X2", "RGB565", "RGB5A3", "RGBA8", "CMPR"];

    public static (uint Format, int Width, int Height) Header(byte[] t) => (Be.U32(t, 0), Be.U16(t, 4), Be.U16(t, 6));

    /// <summary>The first mip as RGBA8, or null for a format this does not decode (RGBA8 and
    /// unknown ones).</summary>
    public static byte[]? Decode(byte[] t, out uint format, out int w, out int h)
    {
        (format, w, h) = Header(t);
        // tile width, tile height, bits per texel
        (int tw, int th, int bits) = format switch
        {
            0 or 4 or 10 => (8, 8, 4),
            1 or 2 or 5 => (8, 4, 8),
            3 or 6 or 7 or 8 => (4, 4, 16),
            _ => (0, 0, 0),
        };
        if (bits == 0) return null;
        int o = 12;
        int[] table = [];
        if (format is 4 or 5 or 6)
        {
            uint tf = Be.U32(t, o);
            table = new int[Be.U16(t, o + 4) * Be.U16(t, o + 6)];
            o += 8;
            for (int i = 0; i < table.Length; i++, o += 2) table[i] = Color(tf == 0 ? 3u : tf + 6, Be.U16(t, o));
        }
        int pw = (w + tw - 1) / tw * tw, ph = (h + th - 1) / th * th;
        if (o + (long)pw * ph * bits / 8 > t.Length)
            throw new InvalidDataException($"texture {w}x{h} {FormatNames[format]}: {t.Length - o} bytes of texels");
        var rgba = new byte[w * h * 4];
        for (int n = 0; n < pw * ph; n++)
        {
            // n walks the texels in storage order: tile by tile, row by row in a tile; CMPR
            // tiles hold four 4x4 blocks in the same order.
            int tile = n / (tw * th), k = n % (tw * th), x, y, c;
            if (format == 10)
            {
                int block = k / 16, q = k % 16;
                x = tile % (pw / 8) * 8 + block % 2 * 4 + q % 4;
                y = tile / (pw / 8) * 8 + block / 2 * 4 + q / 4;
                int at = o + n / 16 * 8;
                c = Cmpr(Be.U16(t, at), Be.U16(t, at + 2), (int)(Be.U32(t, at + 4) >> 30 - 2 * q) & 3);
            }
            else
            {
                x = tile % (pw / tw) * tw + k % tw;
                y = tile / (pw / tw) * th + k / tw;
                int v = bits == 4 ? t[o + n / 2] >> (n % 2 == 0 ? 4 : 0) & 0xF : bits == 8 ? t[o + n] : Be.U16(t, o + 2 * n);
                c = format is 4 or 5 or 6 ? table[format == 6 ? v & 0x3FFF : v] : Color(format, v);
            }
            if (x < w && y < h)
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(rgba.AsSpan((y * w + x) * 4), c);
        }
        return rgba;
    }

    /// <summary>One texel of a direct format as 0xRRGGBBAA.</summary>
    private static int Color(uint format, int v)
    {
        static int Rgba(int r, int g, int b, int a) => r << 24 | g << 16 | b << 8 | a;
        static int Five(int c) => c << 3 | c >> 2;
        return format switch
        {
            0 => Rgba(v * 17, v * 17, v * 17, 255),
            1 => Rgba(v, v, v, 255),
            2 => Rgba((v & 15) * 17, (v & 15) * 17, (v & 15) * 17, (v >> 4) * 17),
            3 => Rgba(v & 0xFF, v & 0xFF, v & 0xFF, v >> 8),
            7 => Rgba(Five(v >> 11), (v >> 5 & 63) << 2 | (v >> 5 & 63) >> 4, Five(v & 31), 255),
            // RGB5A3: opaque RGB555 with the top bit set, else A3 RGB444.
            _ => (v & 0x8000) != 0
                ? Rgba(Five(v >> 10 & 31), Five(v >> 5 & 31), Five(v & 31), 255)
                : Rgba((v >> 8 & 15) * 17, (v >> 4 & 15) * 17, (v & 15) * 17, (v >> 12 & 7) * 255 / 7),
        };
    }

    /// <summary>A CMPR texel: two RGB565 end colours and two between them, or one between them
    /// and transparent black when the first is not the greater.</summary>
    private static int Cmpr(int c0, int c1, int index)
    {
        int a = Color(7, c0), b = Color(7, c1);
        int Mix(int wa, int wb, int d) =>
            (((a >> 24 & 255) * wa + (b >> 24 & 255) * wb) / d) << 24 | (((a >> 16 & 255) * wa + (b >> 16 & 255) * wb) / d) << 16
            | (((a >> 8 & 255) * wa + (b >> 8 & 255) * wb) / d) << 8 | 255;
        return index switch
        {
            0 => a,
            1 => b,
            2 => c0 > c1 ? Mix(2, 1, 3) : Mix(1, 1, 2),
            _ => c0 > c1 ? Mix(1, 2, 3) : 0,
        };
    }

    /// <summary>The same texels with the rows in reverse order.</summary>
    public static byte[] FlipRows(byte[] rgba, int w, int h)
    {
        var o = new byte[rgba.Length];
        for (int y = 0; y < h; y++) rgba.AsSpan((h - 1 - y) * w * 4, w * 4).CopyTo(o.AsSpan(y * w * 4));
        return o;
    }
}
