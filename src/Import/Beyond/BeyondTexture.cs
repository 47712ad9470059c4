using System.Buffers.Binary;

namespace MphRecomp.Import.Beyond;

/// <summary>
/// A Beyond <c>TXTR</c> asset. The <c>HEAD</c> chunk names the shape, pixel format and dimensions of the full
/// texture; the surface itself lives in the asset's separate side data, whose placements record how to put it back
/// together. <see cref="DecodeRgba"/> takes the level-zero image in its block-linear form and resolves that form to
/// row-major RGBA. The formats this decodes are BC7, ASTC, BC1–BC5 and 8-bit RGBA; the BC6H (HDR) format is
/// located, not decoded.
/// </summary>
public sealed partial class BeyondTexture
{
    /// <summary>How a resident texture is decoded after its surface is resolved.</summary>
    public enum Kind { Rgba8, Astc, Bc7, Bc1To5, Bc6h }

    /// <summary>The asset's 16-byte identifier.</summary>
    public Guid Id;
    /// <summary>The asset's name in error messages.</summary>
    public string What = "";
    /// <summary>The texture shape — 1 is a flat two-dimensional texture, the only shape decoded here.</summary>
    public int Shape;
    /// <summary>The pixel format code.</summary>
    public int Format;
    /// <summary>The full texture's width in texels.</summary>
    public int Width;
    /// <summary>The full texture's height in texels.</summary>
    public int Height;
    /// <summary>The depth — 1 for a flat texture.</summary>
    public int Depth;
    /// <summary>How many mipmap levels the texture has.</summary>
    public int MipCount;
    /// <summary>The reassembled GPU surface.</summary>
    public byte[] Surface = [];

    /// <summary>Reads the texture asset <paramref name="id"/>, its <c>HEAD</c> chunk and its surface.</summary>
    public static BeyondTexture Read(BeyondArchive archive, Guid id)
    {
        BeyondTexture texture = Parse(archive.ReadAsset(id), archive.ReadSideData(id), $"TXTR {id}");
        texture.Id = id;
        return texture;
    }

    /// <summary>
    /// Parses a <c>TXTR</c> asset — its chunks for the <c>HEAD</c> and its side data for the surface.
    /// <paramref name="what"/> names the asset in error messages.
    /// </summary>
    public static BeyondTexture Parse(byte[] asset, byte[] sideData, string what)
    {
        BeyondForm.Expect(asset, "TXTR", what);
        BeyondTexture texture = new() { What = what };
        BeyondChunk head = BeyondForm.Find(BeyondForm.Chunks(asset, what), "HEAD", what);
        BeyondCursor c = new(asset, head.DataStart, head.End, $"{what} HEAD");
        // checked makes a value above int.MaxValue throw OverflowException instead of turning
        // negative.
        texture.Shape = checked((int)c.U32());
        texture.Format = checked((int)c.U32());
        texture.Width = checked((int)c.U32());
        texture.Height = checked((int)c.U32());
        texture.Depth = checked((int)c.U32());
        c.Skip(4);
        texture.MipCount = checked((int)c.U32());
        // This rejects a zero width or height; the checked casts already rule out negatives.
        if (texture.Width <= 0 || texture.Height <= 0)
        {
            throw new InvalidDataException($"{what}: size {texture.Width}x{texture.Height}");
        }
        texture.Surface = DecodeSurface(asset, sideData, what);
        return texture;
    }

    /// <summary>
    /// The block dimensions, bytes per block and decoding of a texture's <paramref name="format"/> code. Throws for
    /// a format that is neither uncompressed 8-bit RGBA nor compressed in a block format this decoder knows.
    /// </summary>
    public static (int BlockWidth, int BlockHeight, int BlockSize, Kind Kind) FormatInfo(int format, string what = "TXTR")
    {
        switch (format)
        {
            case 12:
            case 13:
                return (1, 1, 4, Kind.Rgba8);
        }
        if (format is >= 53 and <= 80)                   // ASTC LDR, the format codes ascending by block size
        {
            // Codes 53–66 and 67–80 are two runs of fourteen that share one block-size table, so
            // codes 56 and 70 both take entry 3.
            int[] block = AstcBlockDecoder.BlockSizes[format >= 67 ? format - 67 : format - 53];
            return (block[0], block[1], 16, Kind.Astc);
        }
        switch (format)
        {
            case 83:
            case 84:
                return (4, 4, 16, Kind.Bc7);
            // These four codes must stay ahead of the 20–29 range below, or BC1 and BC4 would get
            // sixteen-byte blocks.
            case 20 or 21 or 26 or 27:                   // BC1 and BC4 hold eight-byte blocks
                return (4, 4, 8, Kind.Bc1To5);
            case >= 20 and <= 29:
                return (4, 4, 16, Kind.Bc1To5);
            case 81:
            case 82:
                return (4, 4, 16, Kind.Bc6h);
        }
        throw new NotSupportedException($"{what}: pixel format {format} is not supported");
    }

    /// <summary>Assembles the surface from the side data's placements.</summary>
    private static byte[] DecodeSurface(byte[] asset, byte[] side, string what)
    {
        if (side.Length == 0)
        {
            throw new InvalidDataException($"{what}: no side data (the surface cannot be assembled)");
        }
        BeyondCursor s = new(side, 0, side.Length, $"{what} side data");
        s.Skip(20);
        long size = s.U32();
        // The 9 matches one region record: a flag byte and two 32-bit words.
        int regionCount = s.Count(9, "read-region");
        var regions = new (long Offset, long Size)[regionCount];
        for (int i = 0; i < regionCount; i++)
        {
            s.Skip(1);   // one flag byte, unused
            regions[i] = (s.U32(), s.U32());
        }
        // Words 0–3 are read for the first placement, and words 5, 6, 7, 9, 10 and 11 for the
        // second.
        long[] p = new long[12];
        for (int i = 0; i < 12; i++)
        {
            p[i] = s.U32();
        }
        // The surface takes the declared size, not the sum of the placements, so bytes that no
        // placement writes stay zero.
        byte[] surface = new byte[size];

        long Region(long r)
        {
            // r comes from an unsigned 32-bit read, so only the upper bound needs checking.
            if (r >= regions.Length)
            {
                throw new InvalidDataException($"{what}: a placement names read region {r} of {regions.Length}");
            }
            return regions[r].Offset;
        }
        ReadOnlySpan<byte> In(long at, long len)
        {
            // Offsets and lengths are longs, so the sum cannot overflow, and once inside the array
            // they fit the int casts.
            if (at < 0 || len < 0 || at + len > asset.Length)
            {
                throw new InvalidDataException($"{what}: placement read (0x{at:x}, {len} bytes) lies past the asset's end");
            }
            return new ReadOnlySpan<byte>(asset, (int)at, (int)len);
        }
        Span<byte> Out(long at, long len)
        {
            if (at < 0 || len < 0 || at + len > surface.Length)
            {
                throw new InvalidDataException($"{what}: placement write (0x{at:x}, {len} bytes) lies past the {surface.Length}-byte surface");
            }
            return new Span<byte>(surface, (int)at, (int)len);
        }
        // A zero length skips the placement, and the surface bytes it would cover stay zero.
        if (p[1] > 0)                                    // the first placement
        {
            ReadOnlySpan<byte> bytes = In(Region(p[0]), p[1]);
            // Equal packed and unpacked lengths mean the bytes are stored raw, without a packing
            // code; otherwise they start with one.
            if (p[1] == p[3])
            {
                bytes.CopyTo(Out(p[2], p[3]));
            }
            else
            {
                BeyondUnpack.Unpack(bytes, Out(p[2], p[3]), $"{what} first placement");
            }
        }
        // The source holds a raw head of skipped bytes, then a packed window, then a raw tail. The
        // output puts the unpacked window first, then the head, then the tail. With total 100,
        // skipped 10, window 30, unpacked 50 and stored 0, source 10..40 unpacks to 0..50, source
        // 0..10 lands at 50..60 and source 40..100 at 60..120.
        if (p[6] > 0)                                    // the second: three sub-pieces around a window
        {
            long source = Region(p[5]);
            long total = p[6], stored = p[7], unpacked = p[9], window = p[10], skipped = p[11];
            // When skipped reaches total, there is no window to unpack.
            if (skipped < total)
            {
                ReadOnlySpan<byte> bytes = In(source + skipped, window);
                // As in the first placement, equal lengths mean the window is stored raw.
                if (window == unpacked)
                {
                    bytes.CopyTo(Out(stored, unpacked));
                }
                else
                {
                    BeyondUnpack.Unpack(bytes, Out(stored, unpacked), $"{what} second placement");
                }
            }
            if (skipped > 0)
            {
                In(source, skipped).CopyTo(Out(stored + unpacked, skipped));
            }
            if (skipped + window < total)
            {
                In(source + skipped + window, total - (skipped + window)).CopyTo(Out(stored + skipped + unpacked, total - (skipped + window)));
            }
        }
        return surface;
    }

    /// <summary>
    /// The level-zero image resolved from its block-linear form — the first mipmap level's blocks in row-major
    /// order; <see cref="TegraBlockLinear"/> does the mapping.
    /// </summary>
    public byte[] TopLevelBlocks()
    {
        if (Shape != 1)
        {
            throw new NotSupportedException($"{What}: texture shape {Shape} (only 1, flat 2D, is supported)");
        }
        var (blockWidth, blockHeight, blockSize, _) = FormatInfo(Format, What);
        // The division rounds up to whole blocks, so width 100 with 6-texel blocks gives 17
        // blocks, the last one partly padding.
        int blocksWide = (Width + blockWidth - 1) / blockWidth;
        int blocksHigh = (Height + blockHeight - 1) / blockHeight;
        return TegraBlockLinear.Linearize(Surface, 0, blocksWide, blocksHigh, blockSize, What);
    }

    /// <summary>Resolves the level-zero image to row-major RGBA texels — four bytes per texel top-down, red first.</summary>
    public byte[] DecodeRgba()
    {
        (int blockWidth, int blockHeight, _, Kind kind) = FormatInfo(Format, What);
        // BC6H is rejected before the surface is de-swizzled.
        if (kind == Kind.Bc6h)
        {
            throw new NotSupportedException($"{What}: pixel format {Format} (BC6H) is not decoded");
        }
        byte[] blocks = TopLevelBlocks();
        return kind switch
        {
            Kind.Rgba8 => blocks,                        // 8-bit RGBA is already row-major RGBA once de-swizzled
            Kind.Astc => AstcBlockDecoder.DecodeImage(blocks, Width, Height, blockWidth, blockHeight),
            Kind.Bc1To5 => DecodeBcImage(blocks, Format, Width, Height),
            _ => Bc7BlockDecoder.DecodeImage(blocks, Width, Height),   // BC7, the only colour block format left
        };
    }

    /// <summary>
    /// Decodes one BC1–BC5 block to sixteen RGBA texels. The format code selects BC1's colour block, BC2's and
    /// BC3's alpha over a colour block, BC4's single channel or BC5's two channels.
    /// </summary>
    private static void DecodeBcBlock(ReadOnlySpan<byte> b, int format, Span<byte> rgba)
    {
        Span<int> values = stackalloc int[16];
        switch (format)
        {
            case 20 or 21:                               // BC1: four-colour palette, or three colours and transparent
                BcColour(b, rgba, allowThree: true);
                break;
            case 22 or 23:                               // BC2: explicit four-bit alpha over the four-colour palette
                // The alpha data fills the first eight bytes, so the colour block starts at byte
                // 8.
                BcColour(b[8..], rgba, allowThree: false);
                for (int i = 0; i < 16; i++)
                {
                    // Each byte holds two texels, the even texel in the low nibble. Multiplying by
                    // 17 maps 0..15 onto 0..255, with 15 giving 255.
                    rgba[i * 4 + 3] = (byte)((b[i >> 1] >> ((i & 1) * 4) & 0xF) * 17);
                }
                break;
            case 24 or 25:                               // BC3: interpolated eight-bit alpha over the four-colour palette
                BcColour(b[8..], rgba, allowThree: false);
                BcChannel(b, signed: false, values);
                for (int i = 0; i < 16; i++)
                {
                    rgba[i * 4 + 3] = (byte)values[i];
                }
                break;
            case 26 or 27:                               // BC4: one channel in red, green and blue, opaque alpha
                BcChannel(b, format == 27, values);
                for (int i = 0; i < 16; i++)
                {
                    rgba[i * 4 + 2] = rgba[i * 4 + 1] = rgba[i * 4] = (byte)values[i];
                    rgba[i * 4 + 3] = 255;
                }
                break;
            default:                                     // BC5: two channels, the second in green
                BcChannel(b, format == 29, values);
                for (int i = 0; i < 16; i++)
                {
                    rgba[i * 4] = (byte)values[i];
                }
                BcChannel(b[8..], format == 29, values);
                for (int i = 0; i < 16; i++)
                {
                    rgba[i * 4 + 1] = (byte)values[i];
                    // BC5 leaves blue at zero and alpha opaque.
                    rgba[i * 4 + 2] = 0;
                    rgba[i * 4 + 3] = 255;
                }
                break;
        }
    }

    /// <summary>Decodes a BC1 colour sub-block to 16 RGBA texels; the mode is decided by the colour order, not declared.</summary>
    private static void BcColour(ReadOnlySpan<byte> b, Span<byte> rgba, bool allowThree)
    {
        int c0 = b[0] | b[1] << 8;
        int c1 = b[2] | b[3] << 8;
        Span<int> palette = stackalloc int[16];          // four RGBA entries at 0, 4, 8 and 12
        Expand565(c0, palette[..4]);
        Expand565(c1, palette[4..8]);
        // The mode comes from comparing the raw 16-bit endpoints, not the expanded colours. BC2
        // and BC3 pass allowThree false and always get four colours, even when c0 <= c1.
        bool fourColour = c0 > c1 || !allowThree;
        for (int k = 0; k < 3; k++)
        {
            int a = palette[k], bb = palette[4 + k];
            if (fourColour)
            {
                // Integer thirds truncate, so endpoints 255 and 0 give 170 and 85.
                palette[8 + k] = (2 * a + bb) / 3;
                palette[12 + k] = (a + 2 * bb) / 3;
            }
            else
            {
                palette[8 + k] = (a + bb) / 2;
                palette[12 + k] = 0;
            }
        }
        // Entry 2 is always opaque. Entry 3 is opaque only in four-colour mode; otherwise it is
        // transparent black, with all four channels zero.
        palette[11] = 255;
        palette[15] = fourColour ? 255 : 0;
        uint indices = b[4] | (uint)b[5] << 8 | (uint)b[6] << 16 | (uint)b[7] << 24;
        for (int i = 0; i < 16; i++)
        {
            // Each texel has two index bits, texel 0 in the lowest bits, read row by row across
            // the 4x4 block.
            int entry = (int)(indices >> (i * 2) & 3) * 4;
            for (int k = 0; k < 4; k++)
            {
                rgba[i * 4 + k] = (byte)palette[entry + k];
            }
        }
    }

    /// <summary>Expands a 5-6-5 colour to eight-bit red, green, blue and 255, replicating the high bits into the low.</summary>
    private static void Expand565(int c, Span<int> rgba)
    {
        int r = (c >> 11) & 31, g = (c >> 5) & 63, bb = c & 31;
        // Replicating the top bits spreads 0–31 over 0–255, so 31 becomes 255 and 16 becomes 132.
        rgba[0] = r << 3 | r >> 2;
        rgba[1] = g << 2 | g >> 4;
        rgba[2] = bb << 3 | bb >> 2;
        rgba[3] = 255;
    }

    /// <summary>Decodes a BC4 eight-byte block to sixteen values: two reference levels and sixteen three-bit indices.</summary>
    private static void BcChannel(ReadOnlySpan<byte> b, bool signed, Span<int> values)
    {
        // Signed endpoints clamp -128 to -127, so both stand for the same lowest level.
        int v0 = signed ? Math.Max((sbyte)b[0], (sbyte)-127) : b[0];
        int v1 = signed ? Math.Max((sbyte)b[1], (sbyte)-127) : b[1];
        Span<int> palette = stackalloc int[8];
        palette[0] = v0;
        palette[1] = v1;
        // When v0 > v1 there are six interpolated levels. Otherwise there are four interpolated
        // levels, plus the two extremes at indices 6 and 7.
        if (v0 > v1)
        {
            for (int i = 1; i <= 6; i++)
            {
                palette[1 + i] = Lerp(v0, v1, i, 7);
            }
        }
        else
        {
            for (int i = 1; i <= 4; i++)
            {
                palette[1 + i] = Lerp(v0, v1, i, 5);
            }
            palette[6] = signed ? -127 : 0;
            palette[7] = signed ? 127 : 255;
        }
        ulong indices = 0;
        for (int i = 0; i < 6; i++)
        {
            // Six bytes hold 48 bits, three per texel, with texel 0 in the lowest bits.
            indices |= (ulong)b[2 + i] << (i * 8);
        }
        for (int i = 0; i < 16; i++)
        {
            int v = palette[(int)(indices >> (i * 3) & 7)];
            // Signed levels -127..127 map onto 0..255 with rounding: -127 gives 0, 0 gives 128 and
            // 127 gives 255.
            values[i] = signed ? ((v + 127) * 255 + 127) / 254 : v;
        }
    }

    /// <summary>An interpolated palette level, rounded to nearest with halves away from zero.</summary>
    private static int Lerp(int a, int b, int i, int n)
    {
        int product = (n - i) * a + i * b;
        // Integer division truncates toward zero, so a negative product is rounded on its
        // magnitude and then negated. Product -11 with n 7 gives -2, just as 11 gives 2.
        return product < 0 ? -((-product + n / 2) / n) : (product + n / 2) / n;
    }
}

/// <summary>
/// Undoes the Beyond packing codes — stored data, three flag-byte LZ codes, three bit-coded LZ codes and zlib —
/// into a buffer of the unpacked length.
/// </summary>
public static class BeyondUnpack
{
    /// <summary>Undoes <paramref name="packed"/>'s packing to a buffer of <paramref name="unpackedLength"/> bytes.</summary>
    public static byte[] Unpack(ReadOnlySpan<byte> packed, int unpackedLength, string what)
    {
        var output = new byte[unpackedLength];
        Unpack(packed, output, what);
        return output;
    }

    /// <summary>Undoes <paramref name="packed"/>'s packing into <paramref name="output"/>, whose length is the unpacked length.</summary>
    public static void Unpack(ReadOnlySpan<byte> packed, Span<byte> output, string what)
    {
        if (packed.Length < 4)
        {
            throw new InvalidDataException($"{what}: packed buffer of {packed.Length} bytes has no packing code");
        }
        uint code = BinaryPrimitives.ReadUInt32LittleEndian(packed);
        // The first four bytes, little-endian, are the packing code, and the rest is that code's
        // data.
        ReadOnlySpan<byte> data = packed[4..];
        switch (code)
        {
            case 0:                                  // stored unchanged
                if (data.Length < output.Length)
                {
                    throw Damaged(what, code, "stored data is shorter than the unpacked length");
                }
                // Stored data longer than the output is cut to the output's length.
                data[..output.Length].CopyTo(output);
                break;
            case 1 or 2 or 3:
                // Codes 1–3 and 12–14 give g 0–2, which means groups of 1, 2 and 4 bytes.
                Flagged(data, output, (int)code - 1, what, code);
                break;
            case 12 or 13 or 14:
                BitCoded(data, output, (int)code - 12, what, code);
                break;
            case 15:                                 // zlib
                Zlib(data, output, what, code);
                break;
            default:
                throw new NotSupportedException($"{what}: packing code {code} is not supported");
        }
    }

    private static InvalidDataException Damaged(string what, uint code, string why) =>
        new($"{what}: damaged packed buffer (code {code}): {why}");

    /// <summary>
    /// The LZ77 byte codes with <c>g</c> the group-size exponent: each of a flag byte's 8 flags, highest first, does
    /// a literal run of one group for a clear bit and a back copy for a set one. The final copy may run past the
    /// buffer's end; it is capped there.
    /// </summary>
    private static void Flagged(ReadOnlySpan<byte> data, Span<byte> output, int g, string what, uint code)
    {
        int t = 1 << g;
        int ip = 0, op = 0, unpacked = output.Length;
        int flags = 0, flagCount = 0;
        while (op < unpacked)
        {
            if (flagCount == 0)
            {
                if (ip >= data.Length)
                {
                    throw Damaged(what, code, $"data ends after {op} of {unpacked} bytes");
                }
                flags = data[ip++];
                flagCount = 8;
            }
            bool literal = (flags & 0x80) == 0;
            // Masking to eight bits keeps the next flag in bit 7.
            flags = (flags << 1) & 0xFF;
            flagCount--;
            if (literal)
            {
                int run = Math.Min(t, unpacked - op);
                if (ip + run > data.Length)
                {
                    throw Damaged(what, code, $"literal runs past the data at output {op}");
                }
                data.Slice(ip, run).CopyTo(output[op..]);
                // The input always holds a whole group, even when the run is capped at the
                // buffer's end, so the read position moves on by t.
                ip += t;
                op += run;
            }
            else
            {
                if (ip + 2 > data.Length)
                {
                    throw Damaged(what, code, $"copy runs past the data at output {op}");
                }
                byte b1 = data[ip], b2 = data[ip + 1];
                ip += 2;
                // The high nibble sets the length and the low twelve bits the distance, both
                // counted in groups of t bytes. With g 0, b1 0x21 and b2 0x05 give length 5 and
                // distance 261.
                int length = ((b1 >> 4) + 3 - g) * t;
                int distance = ((b1 & 0x0F) * 256 + b2) * t;
                CopyBack(output, ref op, distance, length, what, code);
            }
        }
    }

    /// <summary>
    /// A copy back from <paramref name="dist"/> earlier bytes, capped at the buffer's end; overlapping copies go
    /// byte by byte.
    /// </summary>
    private static void CopyBack(Span<byte> output, ref int op, int dist, int len, string what, uint code)
    {
        // With distance 0, the copy would read the very byte being written.
        if (dist == 0)
        {
            throw Damaged(what, code, $"copy of distance 0 at output {op}");
        }
        int from = op - dist;
        if (from < 0)
        {
            throw Damaged(what, code, $"copy from {dist} bytes back at output {op} starts before the output");
        }
        // A copy is capped at the buffer's end, and the rest of its length is dropped.
        int until = Math.Min(op + len, output.Length);
        // The source and destination cannot overlap only when the distance is at least the length,
        // so then one block copy gives the byte-by-byte result. Copies of 16 bytes or fewer still
        // go byte by byte.
        if (dist >= len && until - op > 16)
        {
            output.Slice(from, until - op).CopyTo(output[op..]);
            op = until;
            return;
        }
        // An overlapping copy must read bytes it has just written. Distance 1 with length 5
        // repeats the previous byte five times, which a single block move would not do.
        while (op < until)                           // overlapping or short back copies: byte by byte
        {
            output[op++] = output[from++];
        }
    }

    // The length and distance codes as canonical prefix codes: the symbols at each bit length, shortest code first.
    private static readonly PrefixCode LengthCode = new(Lengths(18,
        (1, [0]), (2, [1]), (4, [2]), (5, [3, 4, 5]), (6, [6, 7, 9]), (7, [8, 255]), (8, [10]), (9, [11, 12, 13, 14, 15]),
        (10, [16, 17, 19]), (11, [18, 20, 21, 22, 30, 31, 47, 63, 71]), (12, [23, 24, 25, 27, 32, 33, 35, 38, 39, 51, 62]),
        (13, [26, 28, 29, 34, 36, 37, 40, 41, 43, 46, 48, 54, 55, 64, 65, 70, 72, 94, 95, 103, 123, 126, 127, 131]),
        (14, [42, 44, 45, 49, 50, 52, 53, 56, 57, 59, 61, 66, 67, 69, 73, 74, 78, 79, 83, 86, 87, 96, 97, 102, 111, 142, 143, 159, 199, 247]),
        (15, [58, 60, 68, 75, 76, 77, 80, 81, 82, 88, 91, 93, 98, 99, 104, 105, 106, 107, 110, 118, 119, 125, 128, 129, 130, 134, 135, 144, 147, 163, 165, 175, 176, 179, 183, 185, 189, 190, 191, 239, 243, 246, 249, 251, 252, 253]),
        (16, [84, 85, 89, 90, 92, 100, 101, 108, 109, 112, 113, 115, 117, 120, 121, 122, 124, 132, 133, 136, 137, 139, 141, 145, 146, 148, 149, 150, 151, 155, 158, 160, 164, 166, 167, 171, 172, 173, 174, 177, 180, 181, 182, 184, 186, 187, 195, 198, 201, 203, 206, 207, 211, 215, 219, 222, 223, 227, 229, 230, 231, 235, 238, 240, 241, 244, 245, 248, 250, 254]),
        (17, [114, 116, 138, 140, 152, 153, 154, 156, 157, 161, 162, 168, 169, 170, 178, 188, 192, 193, 194, 196, 197, 200, 202, 204, 205, 208, 209, 210, 212, 213, 214, 216, 220, 221, 224, 225, 228, 232, 233, 236, 237, 242]),
        (18, [217, 218, 226, 234])));

    private static readonly PrefixCode LowDistanceCode = new(Lengths(12,
        (5, [0, 8, 16, 24, 32]),
        (6, [4, 12, 18, 36, 40, 48, 56, 64, 72, 80, 88, 96, 104, 112, 120, 128, 136, 144, 152, 160, 168, 176, 184, 192, 200, 208, 216, 224, 232, 240, 248]),
        (7, [1, 20, 28, 44, 52, 60, 68, 76, 84, 92, 100, 108, 116, 124, 132, 140, 156, 164, 172, 180, 188, 196, 204, 212, 228, 244, 252]),
        (8, [2, 6, 14, 54, 148, 220, 236]), (9, [3, 9, 10, 22, 30, 42, 66, 90, 126, 162, 198]),
        (10, [5, 7, 11, 15, 23, 26, 34, 38, 46, 50, 58, 62, 70, 74, 78, 82, 86, 94, 98, 102, 106, 110, 114, 118, 122, 130, 134, 138, 142, 146, 150, 154, 158, 166, 170, 174, 178, 182, 186, 190, 194, 202, 206, 210, 214, 218, 222, 226, 230, 234, 238, 242, 246, 250, 254, 255]),
        (11, [13, 17, 21, 25, 27, 31, 33, 39, 41, 45, 47, 49, 55, 57, 63, 65, 69, 71, 73, 79, 81, 87, 89, 95, 97, 103, 105, 107, 109, 111, 113, 119, 121, 127, 129, 135, 137, 143, 145, 151, 153, 159, 161, 167, 169, 175, 177, 183, 185, 191, 193, 199, 201, 207, 209, 215, 217, 223, 225, 231, 233, 239, 241, 247, 249]),
        (12, [19, 29, 35, 37, 43, 51, 53, 59, 61, 67, 75, 77, 83, 85, 91, 93, 99, 101, 115, 117, 123, 125, 131, 133, 139, 141, 147, 149, 155, 157, 163, 165, 171, 173, 179, 181, 187, 189, 195, 197, 203, 205, 211, 213, 219, 221, 227, 229, 235, 237, 243, 245, 251, 253])));

    private static readonly PrefixCode HighDistanceCode = new(Lengths(10,
        (2, [0]), (5, [1, 2, 7]), (6, [3, 4, 5, 6, 8, 14, 15, 16]),
        (7, [9, 10, 11, 12, 13, 17, 18, 19, 20, 23, 24, 28, 30, 31, 32, 48]),
        (8, [21, 22, 25, 26, 27, 29, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 49, 50, 51, 53, 54, 55, 56, 62, 63, 64, 65, 79, 80, 88, 95, 96, 176]),
        (9, [52, 57, 58, 59, 60, 61, 66, 67, 68, 69, 70, 71, 72, 73, 74, 75, 76, 77, 78, 81, 82, 83, 84, 85, 86, 87, 89, 90, 91, 92, 93, 94, 97, 98, 99, 100, 101, 102, 103, 104, 105, 106, 107, 108, 109, 110, 111, 112, 113, 114, 115, 116, 118, 119, 120, 121, 125, 126, 127, 128, 129, 130, 134, 135, 136, 137, 143, 144, 159, 160, 168, 175, 177, 192]),
        (10, [117, 122, 123, 124, 131, 132, 133, 138, 139, 140, 141, 142, 145, 146, 147, 148, 149, 150, 151, 152, 153, 154, 155, 156, 157, 158, 161, 162, 163, 164, 165, 166, 167, 169, 170, 171, 172, 173, 174, 178, 179, 180, 181, 182, 183, 184, 185, 186, 187, 188, 189, 190, 191, 193, 194, 195, 196, 197, 198, 199, 200, 201, 202, 203, 204, 205, 206, 207, 208, 209, 210, 211, 212, 213, 214, 215, 216, 217, 218, 219, 220, 221, 222, 223, 224, 225, 226, 227, 228, 229, 230, 231, 232, 233, 234, 235, 236, 237, 238, 239, 240, 241, 242, 243, 244, 245, 246, 247, 248, 249, 250, 251, 252, 253, 254, 255])));

    /// <summary>A canonical prefix code's symbols spelled out one bit length at a time, shortest codes first.</summary>
    private static int[][] Lengths(int max, params (int Length, int[] Symbols)[] rows)
    {
        var by = new int[max + 1][];
        foreach ((int length, int[] symbols) in rows)
        {
            by[length] = symbols;
        }
        return by;
    }

    /// <summary>A canonical prefix code: each bit length's first code, symbol count and offset into the symbols.</summary>
    private sealed class PrefixCode
    {
        public readonly int MaxLength;
        public readonly int[] First, Count, Offset;
        public readonly byte[] Symbols;

        public PrefixCode(int[][] byLength)
        {
            // byLength has max + 1 rows because Lengths sizes it by max, and row 0 is never read.
            MaxLength = byLength.Length - 1;
            First = new int[MaxLength + 1];
            Count = new int[MaxLength + 1];
            Offset = new int[MaxLength + 1];
            var symbols = new List<byte>();
            int code = 0;
            long sum = 0;
            for (int length = 1; length <= MaxLength; length++)
            {
                // A length with no codes adds no symbols but still doubles the next first code.
                var row = byLength[length] ?? [];
                First[length] = code;
                Count[length] = row.Length;
                Offset[length] = symbols.Count;
                foreach (int symbol in row)
                {
                    symbols.Add((byte)symbol);
                }
                // This is the Kraft total scaled by 2^MaxLength. Equality with 2^MaxLength means
                // every MaxLength-bit pattern decodes to some symbol.
                sum += (long)row.Length << (MaxLength - length);
                // Each length's first code is the previous first code plus that length's count,
                // shifted left by one. For LengthCode this gives 0 for symbol 0, 10 for symbol 1
                // and 1100 for symbol 2.
                code = (code + row.Length) << 1;
            }
            Symbols = [.. symbols];
            // The tables are static initializers, so a failure here makes the first use of
            // BeyondUnpack throw TypeInitializationException.
            if (Symbols.Length != 256 || sum != 1L << MaxLength)
            {
                throw new InvalidOperationException("Beyond unpack: a prefix-code table is not complete");
            }
        }
    }

    /// <summary>
    /// A bit reader — bytes stacked MSB-first into a 64-bit buffer, padded with zero bytes past the input's end.
    /// Each consume reports whether the stream's logical end has not yet been passed; a symbol is decoded by one
    /// peek at the code's maximum length and a range test per length against the canonical code.
    /// </summary>
    private ref struct BitReader
    {
        private readonly ReadOnlySpan<byte> data;
        private ulong buf;
        private int have, next;
        private long consumed, total;

        public BitReader(ReadOnlySpan<byte> d)
        {
            data = d;
            buf = 0;
            have = 0;
            next = 0;
            consumed = 0;
            total = (long)d.Length * 8;
        }

        private void Fill()
        {
            // Fill stops with 57 to 64 buffered bits, enough for a peek at the 18-bit longest
            // code.
            while (have <= 56)
            {
                ulong b = next < data.Length ? data[next] : 0UL;   // a byte past the input's end is a zero byte
                next++;
                buf |= b << (56 - have);
                have += 8;
            }
        }

        public uint Peek(int n)
        {
            if (have < n)
            {
                Fill();
            }
            return (uint)(buf >> (64 - n));
        }

        /// <summary>Consumes <paramref name="n"/> bits; true while the stream's logical end is not passed.</summary>
        public bool Consume(int n)
        {
            buf <<= n;
            have -= n;
            consumed += n;
            // Zero padding lets a peek run past the end. The overrun only shows once the consumed
            // count exceeds the real bit count; reaching it exactly still counts as inside.
            return consumed <= total;
        }

        public bool Bit(out int bit)
        {
            bit = (int)Peek(1);
            return Consume(1);
        }

        /// <summary>Decodes one symbol of <paramref name="c"/>'s code; false when the stream's end was passed.</summary>
        public bool Decode(PrefixCode c, out int symbol)
        {
            uint top = Peek(c.MaxLength);
            for (int length = 1; length <= c.MaxLength; length++)
            {
                // The top `length` bits minus that length's first code give the symbol's index
                // among codes of that length. A negative or too-large index means the code is
                // longer.
                int code = (int)(top >> (c.MaxLength - length)) - c.First[length];
                if (code >= 0 && code < c.Count[length])
                {
                    symbol = c.Symbols[c.Offset[length] + code];
                    return Consume(length);
                }
            }
            symbol = 0;
            return false;
        }
    }

    /// <summary>
    /// The bit-coded LZ codes: the first bit picks the token kind — a literal run of one group of eight-bit
    /// literals, or a back copy whose length and two distance bytes come from the prefix codes above. Every loop is
    /// bounded by the buffer and the stream's logical end.
    /// </summary>
    private static void BitCoded(ReadOnlySpan<byte> data, Span<byte> output, int g, string what, uint code)
    {
        int t = 1 << g;
        int op = 0, unpacked = output.Length;
        var bits = new BitReader(data);
        while (op < unpacked)
        {
            if (!bits.Bit(out int bit))
            {
                throw Damaged(what, code, $"bit stream ends after {op} of {unpacked} bytes");
            }
            if (bit == 0)                            // a literal run of 1 << g bytes
            {
                for (int k = 0; k < t; k++)
                {
                    int literal = (int)bits.Peek(8);
                    if (!bits.Consume(8))            // the run ran past the stream's end
                    {
                        throw Damaged(what, code, $"literal runs past the data at output {op}");
                    }
                    // Literals past the buffer's end are still consumed from the stream but are
                    // dropped.
                    if (op < unpacked)               // a run may cover the buffer's last bytes
                    {
                        output[op++] = (byte)literal;
                    }
                }
            }
            else
            {
                if (!bits.Decode(LengthCode, out int v7) || !bits.Decode(LowDistanceCode, out int d0)
                    || !bits.Decode(HighDistanceCode, out int d1))
                {
                    throw Damaged(what, code, $"copy runs past the data at output {op}");
                }
                // d1 is the high distance byte, so d1 1, d0 4 and g 0 give distance 260.
                int distance = (d1 * 256 + d0) * t;
                // v7 runs 0..255, so lengths run 3..258 with g 0 and 4..1024 in steps of 4 with g
                // 2.
                int length = (v7 + 3 - g) * t;
                CopyBack(output, ref op, distance, length, what, code);
            }
        }
    }

    /// <summary>The zlib code: a zlib stream read until the output is full.</summary>
    private static void Zlib(ReadOnlySpan<byte> data, Span<byte> output, string what, uint code)
    {
        try
        {
            // ZLibStream needs a stream, so the span is copied to an array. The data is read as a
            // zlib-wrapped stream, not as raw deflate.
            using var stream = new System.IO.Compression.ZLibStream(new MemoryStream(data.ToArray(), writable: false),
                System.IO.Compression.CompressionMode.Decompress);
            int p = 0;
            while (p < output.Length)
            {
                // Read may return fewer bytes than asked, so it loops until the output is full; 0
                // means the stream ended early. Bytes past the output length are never read.
                int n = stream.Read(output[p..]);
                if (n <= 0)
                {
                    throw Damaged(what, code, $"zlib stream ends after {p} of {output.Length} bytes");
                }
                p += n;
            }
        }
        catch (InvalidDataException e) when (!e.Message.Contains("damaged packed buffer"))
        {
            // The filter lets the Damaged exception thrown inside the try pass through unchanged.
            // An InvalidDataException from ZLibStream is rewrapped with the asset name and code.
            throw Damaged(what, code, e.Message);
        }
    }
}
