/*
 * Decodes ASTC-compressed 2D LDR textures into 8-bit RGBA. DecodeImage walks the 16-byte blocks in
 * raster order, decodes each one into a reusable tile, and copies the visible part of the tile
 * into the output, clipping at the right and bottom edges. DecodeBlock reads a block as two
 * little-endian 64-bit halves and hands them to TryDecode; any block that fails to decode becomes
 * solid magenta. The rest of the file supplies the decode steps: a bit reader over the 128 bits,
 * integer-sequence decoding with trit and quint tables built at type initialisation, colour and
 * weight unquantisation, per-format endpoint conversion, a hashed partition selector, and
 * ModeInfo, which turns an 11-bit block mode into a validated weight grid with precomputed infill.
 * The static tables are shared by every instance, while the texel count and the partition-map
 * cache belong to one decoder and its footprint.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace MphRecomp.Import.Beyond;

/// <summary>
/// Pure-managed ASTC block decoder for the 2D LDR footprints. ASTC block decode is
/// substantial but deterministic, so a from-scratch port keeps the import
/// dependency-free: no image library is needed.
/// </summary>
/// <remarks>
/// The bit-stream walk, the ISE trit/quint tables, the unquantisation and the weight
/// infill follow the published ASTC block-decode scheme. All fixed tables are derived
/// at startup rather than pasted, which keeps the file auditable as code.
/// </remarks>
public sealed partial class AstcBlockDecoder {
    /// <summary>The block footprints the decoder understands.</summary>
    public static readonly int[][] BlockSizes = {
        new[] { 4, 4 }, new[] { 5, 4 }, new[] { 5, 5 }, new[] { 6, 5 }, new[] { 6, 6 },
        new[] { 8, 5 }, new[] { 8, 6 }, new[] { 8, 8 }, new[] { 10, 5 }, new[] { 10, 6 },
        new[] { 10, 8 }, new[] { 10, 10 }, new[] { 12, 10 }, new[] { 12, 12 },
    };

    public readonly int BlockWidth;
    public readonly int BlockHeight;
    /// <summary>
    /// Texels per block, BlockWidth·BlockHeight; Fill and PartitionMap size their loops and maps
    /// from it, so it must match the footprint of the blocks being decoded.
    /// </summary>
    private readonly int texels;
    /// <summary>
    /// Index into ColorRanges; from index 4 onward every trit or quint range also carries at least
    /// one plain bit, which the comment in MakeColorUnquant relies on.
    /// </summary>
    private const int FirstColorRange = 4;
    /// <summary>
    /// One slot for every value of the 11-bit block mode that ModeInfo.Make decodes.
    /// </summary>
    private readonly ModeInfo[] modes = new ModeInfo[2048];

    public AstcBlockDecoder(int blockWidth, int blockHeight) {
        bool known = false;
        // The loop scans the whole list without stopping at a match; any pair that is not listed,
        // including a swapped one such as 4x5, is rejected.
        foreach (int[] s in BlockSizes) {
            known |= s[0] == blockWidth && s[1] == blockHeight;
        }
        if (!known) {
            throw new NotSupportedException($"ASTC block size {blockWidth}x{blockHeight} is not a 2D footprint");
        }
        BlockWidth = blockWidth;
        BlockHeight = blockHeight;
        texels = blockWidth * blockHeight;
    }

    /// <summary>Spec interpolation to 8 bits: (e0·(64−w) + e1·w + 32) >> 6 on 16-bit-expanded endpoints, 0xFFFF special.</summary>
    private static byte Result8(int e0, int e1, int w) {
        // Multiplying by 257 repeats the byte in both halves of 16 bits, so 255 becomes 0xFFFF and
        // 0 stays 0.
        int c0 = e0 * 257, c1 = e1 * 257;
        // w runs from 0 to 64, as the weight tables produce; with e0=0, e1=255, w=32:
        // (65535·32+32)>>6 = 32768, and the line below gives floor(127.5+0.5) = 128.
        int v = (c0 * (64 - w) + c1 * w + 32) >> 6;
        if (v == 0xFFFF) {
            return 255; // spec special case
        }
        // The spec's exact form: floor(0.5 + 255·(v/65536)), evaluated in double so ties
        // go the same way the reference implementation's does.
        return (byte)Math.Floor(255.0 * (v / 65536.0) + 0.5);
    }

    /// <summary>Void-extent colour: the fixed-point channel's high byte (exact, no rounding rule applies).</summary>
    private static byte VoidExtentResult8(int c16) => (byte)(c16 >> 8);

    /// <summary>Decode a whole 2D image. Blocks are laid out raster-order; edges clip.</summary>
    public static byte[] DecodeImage(ReadOnlySpan<byte> blocks, int width, int height, int blockWidth, int blockHeight) {
        AstcBlockDecoder decoder = new AstcBlockDecoder(blockWidth, blockHeight);
        // Ceiling division gives the blocks per row and column, e.g. width 10 with 4-wide blocks
        // gives (10+3)/4 = 3 blocks, the last covering only 2 columns.
        int blocksX = (width + blockWidth - 1) / blockWidth;
        int blocksY = (height + blockHeight - 1) / blockHeight;
        // The long cast keeps the byte count from overflowing int; extra trailing bytes are
        // allowed, too few are rejected before any decoding.
        if (blocks.Length < (long)blocksX * blocksY * 16) {
            throw new InvalidDataException($"ASTC image {width}x{height}: {blocks.Length} bytes for {blocksX * blocksY} blocks");
        }
        // Output is row-major RGBA with 4 bytes per pixel, sized from the image and not from the
        // padded block grid.
        byte[] rgba = new byte[(long)width * height * 4];
        // The tile is reused for every block; DecodeBlock overwrites all of its texels each time.
        byte[] tile = new byte[blockWidth * blockHeight * 4];
        for (int by = 0; by < blocksY; by++) {
            for (int bx = 0; bx < blocksX; bx++) {
                // Block n in raster order starts at byte 16·n.
                decoder.DecodeBlock(blocks.Slice((by * blocksX + bx) * 16, 16), tile);
                int px = bx * blockWidth, py = by * blockHeight;
                // w and h trim edge blocks; in the 10-wide example the third block has px=8 and
                // w=min(4, 2)=2.
                int w = Math.Min(blockWidth, width - px), h = Math.Min(blockHeight, height - py);
                for (int row = 0; row < h; row++) {
                    // Copies each tile row separately, since tile rows are blockWidth texels apart
                    // while image rows are width texels apart.
                    tile.AsSpan(row * blockWidth * 4, w * 4).CopyTo(rgba.AsSpan(((py + row) * width + px) * 4, w * 4));
                }
            }
        }
        return rgba;
    }

    /// <summary>Decode one 16-byte block to blockWidth·blockHeight RGBA texels.</summary>
    public void DecodeBlock(ReadOnlySpan<byte> block, Span<byte> rgba) {
        // Bits 0..63 go in l and 64..127 in h, the split that Bits expects; the span must hold at
        // least 16 bytes.
        ulong l = BinaryPrimitives.ReadUInt64LittleEndian(block);
        ulong h = BinaryPrimitives.ReadUInt64LittleEndian(block[8..]);
        // rgba must hold texels·4 bytes; a false result from TryDecode replaces the whole block
        // with magenta.
        if (!TryDecode(l, h, rgba)) {
            Fill(rgba, 255, 0, 255, 255); // magenta for undecodable blocks
        }
    }

    private void Fill(Span<byte> rgba, byte r, byte g, byte b, byte a) {
        // Writes exactly texels entries, so a larger destination keeps its extra bytes untouched.
        for (int i = 0; i < texels; i++) {
            rgba[i * 4] = r;
            rgba[i * 4 + 1] = g;
            rgba[i * 4 + 2] = b;
            rgba[i * 4 + 3] = a;
        }
    }

    /// <summary>LSB-first bit fetch over the 128-bit block; reads past the limit are zero.</summary>
    private static uint Bits(ulong lo, ulong hi, int pos, int n, int limit = 128) {
        // A zero-width read or one that starts at or past limit yields 0, which lets ISE decoding
        // run off the end of its field harmlessly.
        if (n == 0 || pos >= limit) {
            return 0;
        }
        // A read that crosses limit is shortened, so bits at and beyond limit come back as zeros.
        if (pos + n > limit) {
            n = limit - pos;
        }
        // pos == 0 needs its own branch because C# masks a ulong shift count to its low 6 bits, so
        // hi << 64 would act as hi << 0 and mix hi into the result.
        ulong v = pos >= 64 ? hi >> (pos - 64)
            : pos == 0 ? lo
            : (lo >> pos) | (hi << (64 - pos));
        // The mask needs n below 64; every call here asks for 16 bits or fewer.
        return (uint)(v & ((1UL << n) - 1));
    }

    /// <summary>One plane's texel weight: blend of the four surrounding grid weights.</summary>
    private static int Infill(ModeInfo m, Span<int> w, int t, int planes, int plane) {
        // Each texel owns four consecutive index/factor pairs built by ModeInfo.MakeInfill.
        int o = t * 4;
        int[] i = m.InfillIndex, f = m.InfillFactor;
        // w holds the planes interleaved, so grid point i of plane p sits at i·planes + p; the
        // four factors sum to 16, and +8 >>4 rounds, e.g. factors 16,0,0,0 return the weight
        // unchanged.
        return (w[i[o] * planes + plane] * f[o]
            + w[i[o + 1] * planes + plane] * f[o + 1]
            + w[i[o + 2] * planes + plane] * f[o + 2]
            + w[i[o + 3] * planes + plane] * f[o + 3] + 8) >> 4;
    }

    private static ulong ReverseBits(ulong v) {
        // These three steps swap adjacent bits, then bit pairs, then nibbles, reversing the bits
        // inside each byte.
        v = ((v >> 1) & 0x5555555555555555UL) | ((v & 0x5555555555555555UL) << 1);
        v = ((v >> 2) & 0x3333333333333333UL) | ((v & 0x3333333333333333UL) << 2);
        v = ((v >> 4) & 0x0F0F0F0F0F0F0F0FUL) | ((v & 0x0F0F0F0F0F0F0F0FUL) << 4);
        // Reversing the byte order then completes a full 64-bit bit reversal.
        return BinaryPrimitives.ReverseEndianness(v);
    }

    // =====================================================================================
    // Mode decoding. Field layout follows the ASTC spec's mode table; see
    // ModeInfo.Make for the per-block-size validation.

    /// <summary>Void extent: a constant-colour block.</summary>
    private bool VoidExtent(ulong lo, ulong hi, Span<byte> rgba) {
        // Bit 9 set marks the HDR form of the void extent, which this decoder reports as not
        // decoded.
        if (Bits(lo, hi, 9, 1) != 0) {
            return false; // HDR
        }
        // The two bits above it must both be set for a valid LDR void extent.
        if (Bits(lo, hi, 10, 2) != 3) {
            return false;
        }
        // Four 13-bit extent coordinates follow, the last ending at bit 63.
        uint s = Bits(lo, hi, 12, 13), t = Bits(lo, hi, 25, 13), p = Bits(lo, hi, 38, 13), q = Bits(lo, hi, 51, 13);
        // All coordinates at 0x1FFF means the block carries no extent, so the ordering test only
        // applies otherwise.
        if (!(s == 0x1FFF && t == 0x1FFF && p == 0x1FFF && q == 0x1FFF)) {
            if (s >= t || p >= q) {
                return false; // the two non-void coordinate pairs must be ordered
            }
        }
        // The colour fills the upper 64 bits as 16-bit R, G, B, A; only the high byte is kept,
        // e.g. 0x80FF becomes 128.
        Fill(rgba, VoidExtentResult8((int)Bits(lo, hi, 64, 16)), VoidExtentResult8((int)Bits(lo, hi, 80, 16)),
            VoidExtentResult8((int)Bits(lo, hi, 96, 16)), VoidExtentResult8((int)Bits(lo, hi, 112, 16)));
        return true;
    }

    /// <summary>
    /// One quantisation range: Levels equals 2^Bits times 3 when Trits is set or times 5 when
    /// Quints is set, e.g. (12, 1, 0, 2) is 3·4.
    /// </summary>
    private readonly struct Range {
        public readonly int Levels, Trits, Quints, Bits;

        public Range(int levels, int trits, int quints, int bits) {
            Levels = levels;
            Trits = trits;
            Quints = quints;
            Bits = bits;
        }
    }

    /// <summary>
    /// Indexed 0..11 by ModeInfo.WeightRange, ordered by increasing level count.
    /// </summary>
    private static readonly Range[] WeightRanges = {
        new Range(2, 0, 0, 1), new Range(3, 1, 0, 0), new Range(4, 0, 0, 2), new Range(5, 0, 1, 0),
        new Range(6, 1, 0, 1), new Range(8, 0, 0, 3), new Range(10, 0, 1, 1), new Range(12, 1, 0, 2),
        new Range(16, 0, 0, 4), new Range(20, 0, 1, 2), new Range(24, 1, 0, 3), new Range(32, 0, 0, 5),
    };

    /// <summary>
    /// Twenty-one colour ranges from 2 up to 256 levels; the unquantisation tables share this
    /// indexing.
    /// </summary>
    private static readonly Range[] ColorRanges = {
        new Range(2, 0, 0, 1), new Range(3, 1, 0, 0), new Range(4, 0, 0, 2), new Range(5, 0, 1, 0),
        new Range(6, 1, 0, 1), new Range(8, 0, 0, 3), new Range(10, 0, 1, 1), new Range(12, 1, 0, 2),
        new Range(16, 0, 0, 4), new Range(20, 0, 1, 2), new Range(24, 1, 0, 3), new Range(32, 0, 0, 5),
        new Range(40, 0, 1, 3), new Range(48, 1, 0, 4), new Range(64, 0, 0, 6), new Range(80, 0, 1, 4),
        new Range(96, 1, 0, 5), new Range(128, 0, 0, 7), new Range(160, 0, 1, 5), new Range(192, 1, 0, 6),
        new Range(256, 0, 0, 8),
    };

    /// <summary>Bits a block of count symbols occupies at this encoding range (spec's per-block count).</summary>
    private static int IseBits(int count, Range r) =>
        count * r.Bits + (r.Trits != 0 ? (8 * count + 4) / 5 : 0) + (r.Quints != 0 ? (7 * count + 2) / 3 : 0);

    /// <summary>
    /// Five trits for each 8-bit packed value, stored at t·5 + symbol position.
    /// </summary>
    private static readonly byte[] TritTable = MakeTrits();
    private static readonly byte[] QuintTable = MakeQuints();

    /// <summary>
    /// Splits the packed byte into a 5-bit c plus trits g and h, then splits c into trits d, e and
    /// f; d is the trit of the first symbol in a group of five.
    /// </summary>
    private static byte[] MakeTrits() {
        byte[] table = new byte[256 * 5];
        for (int t = 0; t < 256; t++) {
            int c, g, h;
            int bit(int i) => (t >> i) & 1;
            int c2(int i) => (c >> i) & 1;
            // Bits 2..4 all set is the escape case: c is rebuilt from bits 5..7 and bits 0..1, and
            // both top trits are 2.
            if (((t >> 2) & 7) == 7) {
                c = (((t >> 5) & 7) << 2) | (t & 3);
                h = 2;
                g = 2;
            } else {
                c = (t & 31);
                // Otherwise the top two bits equal to 3 mark h as 2, with g taken from bit 7.
                if (((t >> 5) & 3) == 3) {
                    h = 2;
                    g = bit(7);
                } else {
                    h = bit(7);
                    g = (t >> 5) & 3;
                }
            }
            int d, e, f;
            // The low two bits of c both set act as a second escape that forces f to 2.
            if ((c & 3) == 3) {
                f = 2;
                e = c2(4);
                // The & 1 is needed because ~ flips every bit of an int, so only the low bit of
                // the product is kept.
                d = (c2(3) << 1) | (c2(2) & ~c2(3) & 1);
            } else if (((c >> 2) & 3) == 3) {
                f = 2;
                e = 2;
                d = c & 3;
            } else {
                f = c2(4);
                e = (c >> 2) & 3;
                d = (c2(1) << 1) | (c2(0) & ~c2(1) & 1);
            }
            // Every computed trit is 0, 1 or 2, so each fits in a byte.
            table[t * 5] = (byte)d;
            table[t * 5 + 1] = (byte)e;
            table[t * 5 + 2] = (byte)f;
            table[t * 5 + 3] = (byte)g;
            table[t * 5 + 4] = (byte)h;
        }
        return table;
    }

    /// <summary>
    /// Three quints for each 7-bit packed value, stored at q·3 + symbol position in the order c, d,
    /// e.
    /// </summary>
    private static byte[] MakeQuints() {
        byte[] table = new byte[128 * 3];
        for (int q = 0; q < 128; q++) {
            int bit(int i) => (q >> i) & 1;
            int e, d, c;
            // Bits 1..2 both set with bits 5..6 clear is the escape case: the second and third
            // quints are 4 and the first is built from bits 0, 3 and 4.
            if (((q >> 1) & 3) == 3 && ((q >> 5) & 3) == 0) {
                e = (bit(0) << 2) | ((bit(4) & ~bit(0) & 1) << 1) | (bit(3) & ~bit(0) & 1);
                d = 4;
                c = 4;
            } else {
                int a, b;
                // Bits 1..2 both set alone make the third quint 4 and rebuild the 5-bit remainder
                // b from the other bits.
                if (((q >> 1) & 3) == 3) {
                    a = 4;
                    b = (((q >> 3) & 3) << 3) | (((~(q >> 5)) & 3) << 1) | bit(0);
                } else {
                    a = (q >> 5) & 3;
                    b = q & 31;
                }
                e = a;
                // A remainder whose low three bits are 5 forces the middle quint to 4.
                if ((b & 7) == 5) {
                    d = 4;
                    c = (b >> 3) & 3;
                } else {
                    d = (b >> 3) & 3;
                    c = b & 7;
                }
            }
            // Each stored value is 0..4.
            table[q * 3] = (byte)c;
            table[q * 3 + 1] = (byte)d;
            table[q * 3 + 2] = (byte)e;
        }
        return table;
    }

    /// <summary>Decode count symbols of encoding r starting at bit start; values are still quantised.</summary>
    private static void DecodeIse(ulong lo, ulong hi, int start, int limit, int count, Range r, Span<int> output) {
        // Writes count values to output, each still a quantised index packed as (trit or
        // quint)<<Bits | low bits; output must have room for count entries.
        int b = r.Bits;
        if (r.Trits != 0) {
            // A group of five trit symbols uses 5·b plain bits plus 8 packed trit bits, e.g. b=2
            // gives 18 bits per group.
            int block = 8 + 5 * b;
            for (int n = 0; 5 * n < count; n++) {
                int s = start + n * block;
                Span<uint> X = stackalloc uint[5];
                X[0] = Bits(lo, hi, s, b, limit);
                // The trit bits sit between the plain fields as 2, 2, 1, 2 and 1 bits; z
                // reassembles them low to high into a TritTable index.
                uint z = Bits(lo, hi, s + b, 2, limit);
                X[1] = Bits(lo, hi, s + b + 2, b, limit);
                z |= Bits(lo, hi, s + 2 * b + 2, 2, limit) << 2;
                X[2] = Bits(lo, hi, s + 2 * b + 4, b, limit);
                z |= Bits(lo, hi, s + 3 * b + 4, 1, limit) << 4;
                X[3] = Bits(lo, hi, s + 3 * b + 5, b, limit);
                z |= Bits(lo, hi, s + 4 * b + 5, 2, limit) << 5;
                X[4] = Bits(lo, hi, s + 4 * b + 7, b, limit);
                z |= Bits(lo, hi, s + 5 * b + 7, 1, limit) << 7;
                // The last group may be partial; its missing symbols are not written, and bits
                // past limit read as 0.
                for (int x = 0; x < 5 && 5 * n + x < count; x++) {
                    // With trit 2, b=2 and low bits 3 the value is (2<<2)+3 = 11, the top level of
                    // the 12-level range.
                    output[5 * n + x] = (TritTable[z * 5 + x] << b) + (int)X[x];
                }
            }
        } else if (r.Quints != 0) {
            // A group of three quint symbols uses 3·b plain bits plus 7 packed bits, placed 3, 2
            // and 2 after the first three plain fields.
            int block = 7 + 3 * b;
            for (int n = 0; 3 * n < count; n++) {
                int s = start + n * block;
                Span<uint> X = stackalloc uint[3];
                X[0] = Bits(lo, hi, s, b, limit);
                uint z = Bits(lo, hi, s + b, 3, limit);
                X[1] = Bits(lo, hi, s + b + 3, b, limit);
                z |= Bits(lo, hi, s + 2 * b + 3, 2, limit) << 3;
                X[2] = Bits(lo, hi, s + 2 * b + 5, b, limit);
                z |= Bits(lo, hi, s + 3 * b + 5, 2, limit) << 5;
                for (int x = 0; x < 3 && 3 * n + x < count; x++) {
                    output[3 * n + x] = (QuintTable[z * 3 + x] << b) + (int)X[x];
                }
            }
        } else {
            // Ranges without trits or quints are plain b-bit fields packed back to back.
            for (int n = 0; n < count; n++) {
                output[n] = (int)Bits(lo, hi, start + n * b, b, limit);
            }
        }
    }

    /// <summary>The spec's bit-replication from one width to another.</summary>
    private static int Replicate(int v, int from, int to) {
        // Repeats v until at least to bits are built, then drops the surplus low bits: v=5 from 3
        // to 8 builds 365 over 9 bits and returns 365>>1 = 182; from is at least 1 in every call
        // here.
        int tmp = 0, n = 0;
        for (; n < to; n += from) {
            tmp = (tmp << from) | v;
        }
        return tmp >> (n - to);
    }

    /// <summary>
    /// Colour unquantisation tables to 0..255: bit replication for plain binary ranges,
    /// the spec's trit/quint scramble otherwise.
    /// </summary>
    private static byte[][] MakeColorUnquant() {
        byte[][] tables = new byte[ColorRanges.Length][];
        for (int rangeIndex = 0; rangeIndex < ColorRanges.Length; rangeIndex++) {
            Range r = ColorRanges[rangeIndex];
            tables[rangeIndex] = new byte[r.Levels];
            for (int v = 0; v < r.Levels; v++) {
                // Plain binary ranges are bit-replicated to 8 bits, so the top level maps to 255.
                if (r.Trits == 0 && r.Quints == 0) {
                    tables[rangeIndex][v] = (byte)Replicate(v, r.Bits, 8);
                    continue;
                }
                if (r.Bits == 0) {
                    continue; // these ranges lie below FirstColorRange
                }
                // v is split in the same layout DecodeIse produces: the low Bits bits and, above
                // them, the trit or quint.
                int baData = v & ((1 << r.Bits) - 1);
                int cData = v >> r.Bits;
                // Bit 0 of the low bits picks whether the 9-bit intermediate is inverted with 511,
                // which mirrors the value into the upper half of the range.
                int b7 = (baData & 1) != 0 ? 511 : 0;
                int mul;
                int target;
                if (r.Trits != 0) {
                    switch (r.Bits) {
                        case 1: mul = 204; target = 0; break;
                        case 2:
                            int m2 = (baData >> 1) & 1;
                            target = (m2 << 8) | (m2 << 4) | (m2 << 2) | (m2 << 1);
                            mul = 93;
                            break;
                        case 3:
                            int m3 = (baData >> 1) & 3;
                            target = (m3 << 7) | (m3 << 2) | m3;
                            mul = 44;
                            break;
                        case 4:
                            int m4 = (baData >> 1) & 7;
                            target = (m4 << 6) | m4;
                            mul = 22;
                            break;
                        case 5:
                            int m5 = (baData >> 1) & 15;
                            target = (m5 << 5) | (m5 >> 2);
                            mul = 11;
                            break;
                        default:
                            int m6 = (baData >> 1) & 31;
                            target = (m6 << 4) | (m6 >> 4);
                            mul = 5;
                            break;
                    }
                } else {
                    switch (r.Bits) {
                        case 1: mul = 113; target = 0; break;
                        case 2:
                            int m2 = (baData >> 1) & 1;
                            target = (m2 << 8) | (m2 << 3) | (m2 << 2);
                            mul = 54;
                            break;
                        case 3:
                            int m3 = (baData >> 1) & 3;
                            target = (m3 << 7) | (m3 << 1) | (m3 >> 1);
                            mul = 26;
                            break;
                        case 4:
                            int m4 = (baData >> 1) & 7;
                            target = (m4 << 6) | (m4 >> 1);
                            mul = 13;
                            break;
                        default:
                            int m5 = (baData >> 1) & 15;
                            target = (m5 << 5) | (m5 >> 3);
                            mul = 6;
                            break;
                    }
                }
                // The switches above pick a multiplier for the trit or quint and a bit pattern
                // built from the remaining low bits.
                int x = cData * mul + target;
                x ^= b7;
                // Worked for the 6-level range (trit, 1 bit): v=0,1,2,3 give 0, 255, 51 and 204;
                // v=3 has x=204 ^ 511 = 307, giving 128 | 76 = 204.
                tables[rangeIndex][v] = (byte)((b7 & 0x80) | (x >> 2));
            }
        }
        return tables;
    }

    private static readonly byte[][] ColorUnquant = MakeColorUnquant();

    /// <summary>Weight unquantisation tables to 0..64, the same scheme at 6 bits.</summary>
    private static byte[][] MakeWeightUnquant() {
        // Same scheme as the colour tables, but on a 7-bit intermediate producing 6 bits, then
        // stretched to 0..64.
        byte[][] tables = new byte[WeightRanges.Length][];
        for (int rangeIndex = 0; rangeIndex < WeightRanges.Length; rangeIndex++) {
            Range r = WeightRanges[rangeIndex];
            tables[rangeIndex] = new byte[r.Levels];
            for (int v = 0; v < r.Levels; v++) {
                int x;
                if (r.Trits == 0 && r.Quints == 0) {
                    // Plain ranges replicate to 6 bits, e.g. 1-bit v=1 gives 63, later bumped to
                    // 64.
                    x = Replicate(v, r.Bits, 6);
                } else if (r.Bits == 0) {
                    // Pure trit and quint ranges take fixed level lists directly, since they have
                    // no low bits to split.
                    x = r.Trits != 0 ? new[] { 0, 32, 63 }[v] : new[] { 0, 16, 32, 47, 63 }[v];
                } else {
                    int ba = v & ((1 << r.Bits) - 1);
                    int aaData = v >> r.Bits;
                    // Bit 0 of the low bits picks inversion with 127 here, the 6-bit counterpart
                    // of 511.
                    int v6 = (ba & 1) != 0 ? 127 : 0;
                    int s;
                    int t;
                    if (r.Trits != 0) {
                        switch (r.Bits) {
                            case 1: t = 50; s = 0; break;
                            case 2:
                                int n2 = (ba >> 1) & 1;
                                s = (n2 << 6) | (n2 << 2) | n2;
                                t = 23;
                                break;
                            default:
                                int n3 = (ba >> 1) & 3;
                                s = (n3 << 5) | n3;
                                t = 11;
                                break;
                        }
                    } else {
                        if (r.Bits == 1) {
                            t = 28;
                            s = 0;
                        } else {
                            int n = (ba >> 1) & 1;
                            s = (n << 6) | (n << 1);
                            t = 13;
                        }
                    }
                    x = (aaData * t) + s;
                    x ^= v6;
                    // Worked for the 6-level weight range: v=2 gives 50>>2 = 12, and v=3 gives 50
                    // ^ 127 = 77, then 32 | 19 = 51.
                    x = (v6 & 32) | (x >> 2);
                }
                // Values above 32 move up by one so the top level reaches 64, matching the 64−w
                // blend in Result8: 51 becomes 52 and 63 becomes 64.
                if (x > 32) {
                    x += 1;
                }
                tables[rangeIndex][v] = (byte)x;
            }
        }
        return tables;
    }

    private static readonly byte[][] WeightUnquant = MakeWeightUnquant();

    /// <summary>
    /// Endpoint conversion to 8-bit RGBA: the spec's bit-transfer (BitTransferSigned)
    /// plus blue-contract and clamp, per endpoint colour format.
    /// Returns false for formats this decoder does not handle.
    /// </summary>
    private static bool Endpoints(int cem, Span<int> v, Span<int> e) {
        // Treats v as unquantised 8-bit values and writes e as endpoint 0 RGBA followed by
        // endpoint 1 RGBA; the number of v entries read depends on cem.
        switch (cem) {
            case 0: // LDR luminance direct: (L, L, L, A) with A = 255
                Set(e, v[0], v[0], v[0], 255, v[1], v[1], v[1], 255);
                return true;
            case 1: { // LDR luminance base+offset
                // Worked: v0=200, v1=0x45 gives l0 = 50 | 64 = 114 and l1 = 114 + 5 = 119, the
                // addition capped at 255.
                int l0 = v[0] >> 2 | (v[1] & 0xC0);
                int l1 = Math.Min(l0 + (v[1] & 0x3F), 255);
                Set(e, l0, l0, l0, 255, l1, l1, l1, 255);
                return true;
            }
            case 4: // LDR luminance+alpha direct
                Set(e, v[0], v[0], v[0], v[2], v[1], v[1], v[1], v[3]);
                return true;
            case 5: { // LDR luminance+alpha base+offset
                int l0 = v[0], o0 = v[1], a0 = v[2], oa = v[3];
                // After the bit transfer the offsets are signed 6-bit values and the bases have
                // gained a top bit, so the sums can leave 0..255 until Clamp.
                BitTransferSigned(ref o0, ref l0);
                BitTransferSigned(ref oa, ref a0);
                Set(e, l0, l0, l0, a0, l0 + o0, l0 + o0, l0 + o0, a0 + oa);
                Clamp(e);
                return true;
            }
            case 6: // LDR RGB base+scale
                // Endpoint 0 is endpoint 1 scaled by v[3]/256, e.g. v0=200 with scale 128 gives
                // 100.
                Set(e, v[0] * v[3] >> 8, v[1] * v[3] >> 8, v[2] * v[3] >> 8, 255, v[0], v[1], v[2], 255);
                return true;
            case 8: // LDR RGB direct
            case 12: { // LDR RGBA direct
                int a1 = cem == 12 ? v[6] : 255, a2 = cem == 12 ? v[7] : 255;
                // Comparing the summed odd and even values chooses the plain order or the
                // blue-contracted, swapped order.
                int sum = v[0] + v[2] + v[4], selector = v[1] + v[3] + v[5];
                if (selector >= sum) {
                    Set(e, v[0], v[2], v[4], a1, v[1], v[3], v[5], a2);
                } else {
                    // In the contracted case the endpoints swap: the odd values become endpoint 0.
                    BlueContract(e[..4], v[1], v[3], v[5], a2);
                    BlueContract(e[4..], v[0], v[2], v[4], a1);
                }
                return true;
            }
            case 9: // LDR RGB base+offset
            case 13: { // LDR RGBA base+offset
                int r0 = v[0], dr = v[1], g0 = v[2], dg = v[3], b0 = v[4], db = v[5];
                int a1 = cem == 13 ? v[6] : 255, da = cem == 13 ? v[7] : 0;
                // Each delta lends its top bit to its base and becomes a signed offset.
                BitTransferSigned(ref dr, ref r0);
                BitTransferSigned(ref dg, ref g0);
                BitTransferSigned(ref db, ref b0);
                if (cem == 13) {
                    BitTransferSigned(ref da, ref a1);
                }
                // a3 carries the alpha offset for cem 13 and stays 255 for cem 9.
                int a2 = a1, a3 = cem == 13 ? a1 + da : 255;
                // A negative total offset switches to blue contraction with the offset endpoint
                // placed first.
                if (dr + dg + db >= 0) {
                    Set(e, r0, g0, b0, a1, r0 + dr, g0 + dg, b0 + db, a3);
                } else {
                    BlueContract(e[..4], r0 + dr, g0 + dg, b0 + db, a3);
                    BlueContract(e[4..], r0, g0, b0, a2);
                }
                // Offsets and blue contraction can leave the byte range, so every channel is
                // clamped to 0..255.
                Clamp(e);
                return true;
            }
            case 10: // LDR RGB base+scale plus two alpha
                // Same scaling as cem 6, with the two alphas taken directly from v[4] and v[5].
                Set(e, v[0] * v[3] >> 8, v[1] * v[3] >> 8, v[2] * v[3] >> 8, v[4], v[0], v[1], v[2], v[5]);
                return true;
            default:
                // Any colour format without a case here returns false.
                return false; // HDR formats
        }
    }

    private static void Set(Span<int> e, int r0, int g0, int b0, int a0, int r1, int g1, int b1, int a1) {
        e[0] = r0; e[1] = g0; e[2] = b0; e[3] = a0;
        e[4] = r1; e[5] = g1; e[6] = b1; e[7] = a1;
    }

    /// <summary>
    /// Worked: a=197, b=100 gives b = 50 | 128 = 178 and a = 34, then 34 − 64 = −30 since bit 5 is
    /// set.
    /// </summary>
    private static void BitTransferSigned(ref int a, ref int b) {
        b >>= 1;
        b |= a & (1 << 7);
        a >>= 1;
        a &= 0x3F;
        if ((a & 0x20) != 0) {
            a -= 0x40;
        }
    }

    /// <summary>
    /// Red and green are averaged toward blue; blue and alpha pass through unchanged.
    /// </summary>
    private static void BlueContract(Span<int> e, int r, int g, int b, int a) {
        e[0] = (r + b) >> 1;
        e[1] = (g + b) >> 1;
        e[2] = b;
        e[3] = a;
    }

    private static void Clamp(Span<int> e) {
        for (int i = 0; i < 8; i++) {
            e[i] = Math.Clamp(e[i], 0, 255);
        }
    }

    /// <summary>
    /// Partition maps for 2, 3 and 4 subsets with 1024 seeds each; filled on first use and tied to
    /// this instance's footprint.
    /// </summary>
    private readonly byte[][] partitionMaps = new byte[3 * 1024][];

    /// <summary>Texel → subset map for a parts+seed combination, computed once per pair used.</summary>
    private byte[] PartitionMap(int parts, int seed) {
        // parts must be 2..4 and seed 0..1023 to land inside the array.
        int key = (parts - 2) * 1024 + seed;
        byte[]? cached = partitionMaps[key];
        if (cached != null) {
            return cached;
        }
        byte[] map = new byte[texels];
        // Footprints under 31 texels (4x4, 5x4, 5x5, 6x5) get doubled coordinates in
        // SelectPartition.
        bool small = texels < 31;
        for (int y = 0; y < BlockHeight; y++) {
            for (int x = 0; x < BlockWidth; x++) {
                // Each texel stores the subset index 0..parts−1 picked for its coordinates; z is
                // always 0 for these 2D blocks.
                map[y * BlockWidth + x] = (byte)SelectPartition(seed, x, y, 0, parts, small);
            }
        }
        // The assignment returns the new map, so the first caller receives the same array that
        // later calls get from the cache.
        return partitionMaps[key] = map;
    }

    /// <summary>The spec's 32-bit integer hash — part of the partition algorithm, not a library choice.</summary>
    private static uint Hash52(uint p) {
        // A fixed chain of shifts, adds and xors; it relies on uint arithmetic wrapping modulo
        // 2^32.
        p ^= p >> 15;
        p -= p << 17;
        p += p << 7;
        p += p << 4;
        p ^= p >> 5;
        p += p << 16;
        p ^= p >> 7;
        p ^= p >> 3;
        p ^= p << 6;
        p ^= p >> 17;
        return p;
    }

    /// <summary>Texel → subset (0..count-1) for a 2D block, per the ASTC partition selection.</summary>
    private static int SelectPartition(int seed, int x, int y, int z, int count, bool small) {
        if (small) {
            x <<= 1;
            y <<= 1;
            z <<= 1;
        }
        // Adding a multiple of 1024 leaves bits 0..9 untouched, so the later bit tests on seed
        // still see the caller's seed.
        seed += (count - 1) * 1024;
        uint rnum = Hash52((uint)seed);
        // The hash is cut into 4-bit fields; seed9 to seed11 overlap the upper fields at different
        // offsets.
        int seed1 = (int)(rnum & 0xF), seed2 = (int)((rnum >> 4) & 0xF), seed3 = (int)((rnum >> 8) & 0xF), seed4 = (int)((rnum >> 12) & 0xF);
        int seed5 = (int)((rnum >> 16) & 0xF), seed6 = (int)((rnum >> 20) & 0xF), seed7 = (int)((rnum >> 24) & 0xF), seed8 = (int)((rnum >> 28) & 0xF);
        // seed12 rotates the top two bits around to join the low two.
        int seed9 = (int)((rnum >> 18) & 0xF), seed10 = (int)((rnum >> 22) & 0xF), seed11 = (int)((rnum >> 26) & 0xF), seed12 = (int)(((rnum >> 30) | (rnum << 2)) & 0xF);
        // Squaring gives each field a value from 0 to 225 before the shifts below scale it down.
        seed1 *= seed1;
        seed2 *= seed2;
        seed3 *= seed3;
        seed4 *= seed4;
        seed5 *= seed5;
        seed6 *= seed6;
        seed7 *= seed7;
        seed8 *= seed8;
        seed9 *= seed9;
        seed10 *= seed10;
        seed11 *= seed11;
        seed12 *= seed12;
        int sh1, sh2;
        // Seed bits 0 and 1, and for three subsets the count, choose the shift amounts.
        if ((seed & 1) != 0) {
            sh1 = (seed & 2) != 0 ? 4 : 5;
            sh2 = count == 3 ? 6 : 5;
        } else {
            sh1 = count == 3 ? 6 : 5;
            sh2 = (seed & 2) != 0 ? 4 : 5;
        }
        // Bit 4 of the seed decides whether the z-related fields use sh1 or sh2.
        int sh3 = (seed & 0x10) != 0 ? sh1 : sh2;
        seed1 >>= sh1;
        seed2 >>= sh2;
        seed3 >>= sh1;
        seed4 >>= sh2;
        seed5 >>= sh1;
        seed6 >>= sh2;
        seed7 >>= sh1;
        seed8 >>= sh2;
        seed9 >>= sh3;
        seed10 >>= sh3;
        seed11 >>= sh3;
        seed12 >>= sh3;
        // + binds tighter than &, so 0x3F masks the whole sum to 0..63; with z fixed at 0 the z
        // terms add nothing.
        int a = seed1 * x + seed2 * y + seed11 * z + (int)(rnum >> 14) & 0x3F;
        int b = seed3 * x + seed4 * y + seed12 * z + (int)(rnum >> 10) & 0x3F;
        int c = seed5 * x + seed6 * y + seed9 * z + (int)(rnum >> 6) & 0x3F;
        int d = seed7 * x + seed8 * y + seed10 * z + (int)(rnum >> 2) & 0x3F;
        // Subsets the block does not use are forced to 0 so they only win a tie.
        if (count < 4) {
            d = 0;
        }
        if (count < 3) {
            c = 0;
        }
        // Ties resolve to the lower subset index, so the comparison order here fixes the result.
        if (a >= b && a >= c && a >= d) {
            return 0;
        }
        if (b >= c && b >= d) {
            return 1;
        }
        return c >= d ? 2 : 3;
    }

    /// <summary>Cached, pre-resolved per-mode block state (grid, weight range, infill weighting).</summary>
    private sealed class ModeInfo {
        /// <summary>
        /// False only on the shared Invalid instance, which also keeps the empty infill arrays.
        /// </summary>
        public bool Valid;
        public int GridWidth;
        public int GridHeight;
        public bool Dual;
        /// <summary>
        /// Index into WeightRanges, 0..11.
        /// </summary>
        public int WeightRange;
        /// <summary>
        /// Grid points times planes, at most 64 after validation.
        /// </summary>
        public int WeightCount;
        /// <summary>
        /// Total bits the weight ISE stream occupies, between 24 and 96 after validation.
        /// </summary>
        public int WeightBits;
        public int[] InfillIndex = Array.Empty<int>();
        public int[] InfillFactor = Array.Empty<int>();

        /// <summary>Decode an 11-bit block mode and validate it against the block footprint.</summary>
        public static ModeInfo Make(int mode, int bw, int bh) {
            int gridW, gridH, low;
            bool dual, d;
            int range, count, bits;
            // Low two mode bits not both zero select the first layout; both zero select the
            // 00-prefixed layout below.
            if ((mode & 3) != 0) {
                #region 2- and 3-bit mode numbering
                // The 3-bit range selector is gathered from mode bits 1, 0 and 4, with bit 4
                // lowest.
                low = ((mode >> 1) & 1) << 2 | ((mode >> 0) & 1) << 1 | ((mode >> 4) & 1);
                // Bits 2..3 choose which grid-shape formula applies, combining the 2-bit fields a
                // and b.
                int high = (mode >> 2) & 3;
                int a = (mode >> 5) & 3;
                int b = (mode >> 7) & 3;
                switch (high) {
                    case 0:
                        gridW = b + 4;
                        gridH = a + 2;
                        break;
                    case 1:
                        gridW = b + 8;
                        gridH = a + 2;
                        break;
                    case 2:
                        gridW = a + 2;
                        gridH = b + 8;
                        break;
                    default:
                        // Bit 8 splits the fourth case into a short-wide and a narrow-tall grid.
                        if (((mode >> 8) & 1) == 0) {
                            gridW = a + 2;
                            gridH = ((mode >> 7) & 1) + 6;
                        } else {
                            gridW = ((mode >> 7) & 1) + 2;
                            gridH = a + 2;
                        }
                        break;
                }
                // Bit 10 selects two weight planes and bit 9 selects the upper six weight ranges.
                dual = ((mode >> 10) & 1) == 1;
                d = ((mode >> 9) & 1) == 1;
                #endregion
            } else {
                // Low four bits all zero is reserved and rejected.
                if ((mode & 0xF) == 0) {
                    return Invalid; // reserved
                }
                #region 00-prefixed mode numbering
                // In this layout the range selector comes from bits 3, 2 and 4.
                low = ((mode >> 3) & 1) << 2 | ((mode >> 2) & 1) << 1 | ((mode >> 4) & 1);
                int a = (mode >> 5) & 3;
                dual = ((mode >> 10) & 1) == 1;
                d = ((mode >> 9) & 1) == 1;
                switch ((mode >> 7) & 3) {
                    case 0:
                        gridW = 12;
                        gridH = a + 2;
                        break;
                    case 1:
                        gridW = a + 2;
                        gridH = 12;
                        break;
                    case 2:
                        gridW = a + 6;
                        // This case uses bits 9..10 for the grid height, so it has neither dual
                        // planes nor the upper ranges.
                        gridH = ((mode >> 9) & 3) + 6;
                        dual = false;
                        d = false;
                        break;
                    default:
                        // Bit 6 set here belongs to the void-extent pattern, handled by
                        // VoidExtent.
                        if (((mode >> 6) & 1) == 1) {
                            return Invalid; // void extent is handled separately
                        }
                        if (((mode >> 5) & 1) == 0) {
                            gridW = 6;
                            gridH = 10;
                        } else {
                            gridW = 10;
                            gridH = 6;
                        }
                        break;
                }
                #endregion
            }
            // Selectors 0 and 1 are reserved, so valid ranges start at 2.
            if (low < 2) {
                return Invalid; // reserved weight range
            }
            // Worked: mode 66 gives low=4, a=2, b=0, high=0, so a 4x4 grid at range 2 (four
            // levels, 2 bits), 16 weights and 32 bits.
            range = (d ? 6 : 0) + low - 2;
            count = gridW * gridH * (dual ? 2 : 1);
            // The grid may not be larger than the block in either direction, nor hold more than 64
            // weights.
            if (gridW > bw || gridH > bh || count > 64) {
                return Invalid;
            }
            // IseBits counts plain bits plus ceil(8·count/5) trit bits or ceil(7·count/3) quint
            // bits, e.g. 16 weights at 12 levels need 32 + 26 = 58.
            bits = IseBits(count, WeightRanges[range]);
            // Fewer than 24 or more than 96 bits is rejected as not fitting the block.
            if (bits < 24 || bits > 96) {
                return Invalid; // weight grid does not fit in the block
            }
            ModeInfo info = new ModeInfo { Valid = true, GridWidth = gridW, GridHeight = gridH, Dual = dual, WeightRange = range, WeightCount = count, WeightBits = bits };
            // Infill depends on both the grid and the footprint, so each decoder builds its own.
            info.MakeInfill(bw, bh);
            return info;
        }

        /// <summary>Per-texel blend setup: four grid indices and their weights (sum 16, spec rule).</summary>
        private void MakeInfill(int bw, int bh) {
            // blockCount holds the last grid index, used to clamp neighbours that fall off the
            // grid.
            int texels = bw * bh, blockCount = GridWidth * GridHeight - 1;
            InfillIndex = new int[texels * 4];
            InfillFactor = new int[texels * 4];
            // Fixed-point step per texel; bw and bh are at least 4 for every listed footprint, so
            // the divisor is never zero.
            int dx = (1024 + bw / 2) / (bw - 1), dy = (1024 + bh / 2) / (bh - 1);
            for (int t = 0; t < bh; t++) {
                for (int s = 0; s < bw; s++) {
                    // Texel positions become grid positions with 4 fractional bits: for bw=4 and a
                    // 4-wide grid, dx=342 and s=3 give (3078+32)>>6 = 48, grid column 3 with
                    // fraction 0.
                    int gx = (dx * s * (GridWidth - 1) + 32) >> 6, gy = (dy * t * (GridHeight - 1) + 32) >> 6;
                    // The high bits pick the grid cell and the low four bits are the blend
                    // fractions in sixteenths.
                    int gs = gx >> 4, ws = gx & 15, gt = gy >> 4, wt = gy & 15;
                    int v0 = gs + gt * GridWidth, v1 = v0 + 1, v2 = v0 + GridWidth, v3 = v2 + 1;
                    // Bilinear factors in sixteenths that always sum to 16; with ws=0 the
                    // right-hand neighbours get weight 0.
                    int w11 = (ws * wt + 8) >> 4, w10 = wt - w11, w01 = ws - w11, w00 = 16 - ws - wt + w11;
                    int o = (t * bw + s) * 4;
                    // Clamping keeps indices inside the grid at the far edges, where the extra
                    // neighbours carry zero or small weight.
                    InfillIndex[o] = Math.Min(v0, blockCount);
                    InfillIndex[o + 1] = Math.Min(v1, blockCount);
                    InfillIndex[o + 2] = Math.Min(v2, blockCount);
                    InfillIndex[o + 3] = Math.Min(v3, blockCount);
                    InfillFactor[o] = w00;
                    InfillFactor[o + 1] = w01;
                    InfillFactor[o + 2] = w10;
                    InfillFactor[o + 3] = w11;
                }
            }
        }

        /// <summary>
        /// Shared rejection result returned for every invalid mode.
        /// </summary>
        private static readonly ModeInfo Invalid = new();
    }
}
