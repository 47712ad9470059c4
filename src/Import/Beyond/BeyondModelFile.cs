namespace MphRecomp.Import.Beyond;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

/// <summary>The model files', SMDL's, draw table, its meshes and its buffers.</summary>
/// <remarks>
/// <para>Four of an SMDL's chunks are read here. MESH holds one 16-byte record per draw call
/// (material slot, vertex layout, index buffer, first index, index count), plus the level-select
/// records that say which LODs each draw call belongs to. VBUF holds the vertex layouts, IBUF
/// the index formats, and MTRL the materials and their slot list.</para>
/// <para>The GPU buffers are found through the side data's read region table.</para>
/// <para>Everything is little-endian.</para>
/// </remarks>
public sealed partial class BeyondModelFile
{
    /// <summary>
    /// The label every error message starts with; Read sets it to "SMDL {id}".
    /// </summary>
    public string What = "";

    /// <summary>The model's material slots: the material each draw call's slot names ...</summary>
    public readonly List<Guid> MaterialSlots = new();

    /// <summary>... and the base material behind the same slot.</summary>
    public readonly List<Guid> BaseMaterials = new();

    /// <summary>The model's draw calls, one per renderable mesh part and material.</summary>
    public readonly List<DrawRecord> Records = new();

    /// <summary>The level-select table's record numbers.</summary>
    public int[] RecordList = Array.Empty<int>();

    /// <summary>Per level of detail: the draw calls it selects.</summary>
    public readonly List<int[]> LevelRecords = new();

    /// <summary>The vertex layouts.</summary>
    public readonly List<VertexAttribute[]> Layouts = new();

    /// <summary>The index formats: 1 for unsigned shorts, 2 for unsigned ints.</summary>
    public int[] IndexFormats = Array.Empty<int>();

    /// <summary>
    /// The decoded vertex buffers, two per layout: a layout's stream s is buffer 2 × layout + s.
    /// </summary>
    public byte[][] VertexBuffers = Array.Empty<byte[]>();

    /// <summary>The decoded index buffers, the indices' bytes.</summary>
    public byte[][] IndexBuffers = Array.Empty<byte[]>();

    /// <summary>
    /// Vertex value format codes as VBUF stores them. ValueSize knows only these, so Check rejects
    /// a layout that uses any other code.
    /// </summary>
    public const int FormatHalf2 = 20;
    public const int FormatUnorm8x4 = 21;
    public const int FormatUint8x4 = 22;
    public const int FormatUnorm16x4 = 30;
    public const int FormatHalf4 = 34;
    public const int FormatFloat3 = 37;
    public const int FormatFloat4 = 40;

    /// <summary>
    /// Attribute meaning codes as VBUF stores them.
    /// </summary>
    public const int MeaningPosition = 0;
    public const int MeaningNormal = 1;
    public const int MeaningTangent = 2;
    public const int MeaningUv01 = 5;
    public const int MeaningUv2 = 6;
    public const int MeaningColor = 9;
    public const int MeaningSkinSlots = 10;
    public const int MeaningSkinWeights = 11;

    /// <summary>
    /// Reads an SMDL asset and its side data from an archive.
    /// </summary>
    public static BeyondModelFile Read(BeyondArchive archive, Guid id) =>
        Parse(archive.ReadAsset(id), archive.ReadSideData(id), $"SMDL {id}");

    /// <summary>
    /// Reads an SMDL asset's bytes together with its side data.
    /// </summary>
    public static BeyondModelFile Parse(byte[] asset, byte[] sideData, string what)
    {
        BeyondForm.Expect(asset, "SMDL", what);
        var model = new BeyondModelFile { What = what };
        // The buffers come from the side data, not from the chunks, so they are read first.
        model.ReadBuffers(asset, sideData);
        var chunks = BeyondForm.Chunks(asset, what);
        model.ReadMaterials(asset, BeyondForm.Find(chunks, "MTRL", what));
        model.ReadMeshes(asset, BeyondForm.Find(chunks, "MESH", what));
        model.ReadLayouts(asset, BeyondForm.Find(chunks, "VBUF", what));
        model.ReadIndexFormats(asset, BeyondForm.Find(chunks, "IBUF", what));
        // Check must run last: it compares the draw records with the materials, layouts, index
        // formats and the decoded buffers.
        model.Check();
        return model;
    }

    /// <summary>
    /// The GPU buffers, decoded: after eight bytes the side data holds the read region table
    /// (size and offset of each region in the asset), then the vertex and the index buffer
    /// lists, each buffer unpacked from where it sits in its region.
    /// </summary>
    private void ReadBuffers(byte[] asset, byte[] side)
    {
        // Without side data the region table cannot be read at all.
        if (side.Length == 0)
            throw new InvalidDataException($"{What}: no side data (the GPU buffers cannot be found)");
        var table = new BeyondCursor(side, 0, side.Length, What + " side data");
        table.Skip(8);
        // Each region entry is 8 bytes: a u32 size, then a u32 offset.
        var regionCount = table.Count(8, "read-region");
        var regions = new (long Offset, long Size)[regionCount];
        for (var i = 0; i < regionCount; i++)
        {
            long size = table.U32();
            long offset = table.U32();
            // Two u32 values summed as longs cannot overflow. With offset 0x100 and size 0x40, the
            // asset must be at least 0x140 bytes long.
            if (offset + size > asset.Length)
                throw new InvalidDataException($"{What}: read region {i} (0x{offset:x} + {size}) lies past the asset's end");
            regions[i] = (offset, size);
        }
        // The index list follows the vertex list in the same table, so this order matches the
        // cursor's position.
        VertexBuffers = ReadBufferList(asset, table, regions, "vertex");
        IndexBuffers = ReadBufferList(asset, table, regions, "index");
    }

    private byte[][] ReadBufferList(byte[] asset, BeyondCursor c, (long Offset, long Size)[] regions,
        string kind)
    {
        // A 20-byte entry holds region, offset in region, packed size and unpacked size, then 4
        // skipped bytes.
        var count = c.Count(20, kind + " buffer");
        var buffers = new byte[count][];
        for (var i = 0; i < count; i++)
        {
            var region = c.U32();
            long offset = c.U32();  // inside the region
            long packedSize = c.U32();
            long unpackedSize = c.U32();
            c.Skip(4);
            if (region >= regions.Length)
                throw new InvalidDataException($"{What}: {kind} buffer {i} names read region {region} of {regions.Length}");
            var (regionOffset, regionSize) = regions[region];
            // The region lies inside the asset, and the buffer lies inside its region, so the int
            // casts below stay within the asset's length.
            if (offset + packedSize > regionSize)
                throw new InvalidDataException($"{What}: {kind} buffer {i} runs past its read region");
            var position = regionOffset + offset;
            // The checked cast throws OverflowException for an unpacked size above int.MaxValue.
            buffers[i] = BeyondUnpack.Unpack(
                asset.AsSpan((int)position, (int)packedSize), checked((int)unpackedSize),
                $"{What} {kind} buffer {i}");
        }
        return buffers;
    }

    /// <summary>
    /// Each slot is a material's identifier, the identifier of its base material, and six bytes
    /// more. The section opens with an MSHP tag, the slot count, a word and a list of words.
    /// </summary>
    private void ReadMaterials(byte[] a, BeyondChunk ch)
    {
        var c = new BeyondCursor(a, ch.DataStart, ch.End, What + " MTRL");
        var tag = c.Tag();
        if (tag != "MSHP")
            throw new InvalidDataException($"{What}: MTRL starts with {tag}, not MSHP");
        var slots = c.Count(0, "material slot");
        // One word after the slot count goes unread.
        c.Skip(4);
        var names = c.Count(4, "MTRL list");
        // The list's words are skipped, 4 bytes each.
        c.Skip(4 * names);
        // A slot is 38 bytes: two 16-byte GUIDs and 6 more bytes. The product is a long so it
        // cannot overflow; for example, 3 slots need 114 bytes.
        if (slots * 38L > c.Left)
            throw new InvalidDataException($"{What}: {slots} material slots do not fit in MTRL");
        for (var i = 0; i < slots; i++)
        {
            MaterialSlots.Add(c.Guid());
            BaseMaterials.Add(c.Guid());
            c.Skip(6);
        }
    }

    private void ReadMeshes(byte[] a, BeyondChunk ch)
    {
        var c = new BeyondCursor(a, ch.DataStart, ch.End, What + " MESH");
        // A 16-byte record: u16 material slot, u8 layout, u8 index buffer, u32 first index, u32
        // index count, then 4 skipped bytes.
        var draws = c.Count(16, "draw record");
        for (var i = 0; i < draws; i++)
        {
            // Object initializers evaluate in written order, so the reads follow the file's field
            // order.
            Records.Add(new DrawRecord
            {
                Number = i,
                MaterialSlot = c.U16(),
                Layout = c.U8(),
                IndexBuffer = c.U8(),
                FirstIndex = c.U32(),
                IndexCount = c.U32(),
            });
            c.Skip(4);
        }
        // Skips (draws + 3) / 4 bytes, then (draws + 7) / 8 bytes. For 10 draws that is 3 + 2 = 5
        // bytes.
        c.Skip((draws + 3) / 4 + (draws + 7) / 8);
        var entries = c.Count(2, "record list");
        RecordList = new int[entries];
        for (var i = 0; i < entries; i++)
            RecordList[i] = c.U16();
        // The level count is one byte, so there are at most 255 levels.
        var levels = c.U8();
        var draws2 = new List<int>?[draws];
        for (var l = 0; l < levels; l++)
        {
            var recs = new List<int>();
            var seen = new HashSet<int>();
            // Every level has exactly five (offset, count) ranges into RecordList.
            for (var p = 0; p < 5; p++)
            {
                long offset = c.U32();
                long count = c.U32();
                // A long sum of two u32 values cannot overflow. Offset 4 with count 3 needs at
                // least 7 entries.
                if (offset + count > entries)
                    throw new InvalidDataException($"{What}: level {l} range {p} ({offset}, {count}) runs past the {entries}-entry record list");
                for (var j = offset; j < offset + count; j++)
                {
                    var rec = RecordList[j];
                    if (rec >= draws)
                        throw new InvalidDataException($"{What}: level {l} lists draw record {rec} of {draws}");
                    // A record named twice in one level is kept once, at its first position.
                    if (seen.Add(rec))
                        recs.Add(rec);
                }
            }
            LevelRecords.Add(recs.ToArray());
            foreach (var rec in recs)
                (draws2[rec] ??= new List<int>()).Add(l);
        }
        // A record no level of detail selects gets an empty level list
        for (var i = 0; i < draws; i++)
            Records[i].Levels = draws2[i]?.ToArray() ?? Array.Empty<int>();
    }

    /// <summary>
    /// Each layout is its attribute list - stream, offset, stride, value format and meaning,
    /// 20 bytes per attribute - followed by five more bytes.
    /// </summary>
    private void ReadLayouts(byte[] a, BeyondChunk ch)
    {
        var c = new BeyondCursor(a, ch.DataStart, ch.End, What + " VBUF");
        var layouts = c.Count(9, "vertex layout");
        for (var i = 0; i < layouts; i++)
        {
            var attrs = c.Count(20, $"layout {i} attribute");
            var layout = new VertexAttribute[attrs];
            for (var j = 0; j < attrs; j++)
            {
                layout[j] = new VertexAttribute
                {
                    Stream = checked((int)c.U32()),
                    Offset = checked((int)c.U32()),
                    Stride = checked((int)c.U32()),
                    Format = checked((int)c.U32()),
                    Meaning = checked((int)c.U32()),
                };
            }
            c.Skip(5);
            Layouts.Add(layout);
        }
    }

    private void ReadIndexFormats(byte[] a, BeyondChunk ch)
    {
        var c = new BeyondCursor(a, ch.DataStart, ch.End, What + " IBUF");
        var buffers = c.Count(4, "index format");
        IndexFormats = new int[buffers];
        for (var i = 0; i < buffers; i++)
        {
            var format = c.U32();
            // Only 1 and 2 pass, which lets Check size an index as 2 or 4 bytes.
            if (format != 1 && format != 2)
                throw new InvalidDataException($"{What}: index buffer {i} has index format {format} (1 = u16, 2 = u32 known)");
            IndexFormats[i] = (int)format;
        }
    }

    /// <summary>Every cross-reference between the chunks, so building the geometry cannot point off the table.</summary>
    private void Check()
    {
        foreach (var rec in Records)
        {
            var r = $"{What}: draw record {rec.Number}";
            if (rec.MaterialSlot >= MaterialSlots.Count)
                throw new InvalidDataException($"{r} uses material slot {rec.MaterialSlot} of {MaterialSlots.Count}");
            if (rec.Layout >= Layouts.Count)
                throw new InvalidDataException($"{r} uses vertex layout {rec.Layout} of {Layouts.Count}");
            // The buffers come from the side data and the formats from IBUF, so the two lengths
            // can differ.
            if (rec.IndexBuffer >= IndexBuffers.Length || rec.IndexBuffer >= IndexFormats.Length)
                throw new InvalidDataException($"{r} uses index buffer {rec.IndexBuffer} of {Math.Min(IndexBuffers.Length, IndexFormats.Length)}");
            if (rec.IndexCount % 3 != 0)
                throw new InvalidDataException($"{r} has {rec.IndexCount} indices, not a triangle list");
            // The long fields keep this from overflowing. FirstIndex 6 with IndexCount 3 in u16
            // format needs 18 bytes.
            var need = (rec.FirstIndex + rec.IndexCount) * (IndexFormats[rec.IndexBuffer] == 1 ? 2 : 4);
            if (need > IndexBuffers[rec.IndexBuffer].Length)
                throw new InvalidDataException($"{r}: indices {rec.FirstIndex}..+{rec.IndexCount} run past index buffer {rec.IndexBuffer}");
            foreach (var attr in Layouts[rec.Layout])
            {
                // Layout 3, stream 1 needs vertex buffer 7.
                if (2 * rec.Layout + attr.Stream >= VertexBuffers.Length)
                    throw new InvalidDataException($"{r}: layout {rec.Layout} stream {attr.Stream} needs vertex buffer {2 * rec.Layout + attr.Stream} of {VertexBuffers.Length}");
                // Called only for its throw: it rejects an unknown value format before any
                // geometry is decoded.
                ValueSize(attr.Format, r);
            }
        }
    }

    /// <summary>A draw call's mesh name: Mesh{N}_LOD{levels joined by _, or None}_MatID{slot}.</summary>
    public static string MeshName(int number, int[] levels, int slot) =>
        $"Mesh{number}_LOD{(levels.Length != 0 ? string.Join("_", levels) : "None")}_MatID{slot}";

    /// <summary>
    /// One draw call: its number, material slot, vertex layout and the part of the index buffer drawn.
    /// </summary>
    public sealed class DrawRecord
    {
        public int Number;
        public int MaterialSlot;
        public int Layout;
        public int IndexBuffer;
        public long FirstIndex;
        public long IndexCount;
        /// <summary>The draw call's levels of detail.</summary>
        public int[] Levels = Array.Empty<int>();
    }

    public sealed class VertexAttribute
    {
        public int Stream;
        public int Offset;
        public int Stride;
        public int Format;
        public int Meaning;
    }

    /// <summary>Compares vertices by their raw words, a fixed number of words per vertex.</summary>
    private sealed class RawVertexComparer : IEqualityComparer<int>
    {
        private readonly uint[] bits;
        private readonly int width;

        public RawVertexComparer(uint[] bits, int width)
        {
            this.bits = bits;
            this.width = width;
        }

        /// <summary>
        /// Vertex a occupies words a × width up to a × width + width - 1. Equal vertices hash alike
        /// because the hash uses the same words.
        /// </summary>
        public bool Equals(int a, int b) =>
            bits.AsSpan(a * width, width).SequenceEqual(bits.AsSpan(b * width, width));

        public int GetHashCode(int a)
        {
            var hash = new HashCode();
            foreach (var word in bits.AsSpan(a * width, width))
                hash.Add(word);
            return hash.ToHashCode();
        }
    }

    /// <summary>Which draw calls BuildMeshes produces geometry for.</summary>
    public enum Selection
    {
        /// <summary>The draw calls of the model's first level of detail, once each.</summary>
        TopLevel,
        /// <summary>Every draw call.</summary>
        EveryRecord,
    }

    private static BeyondModelMesh EmptyGeometry(BeyondModelMesh m)
    {
        m.Positions = Array.Empty<float>();
        m.Normals = Array.Empty<float>();
        m.Colors = Array.Empty<float>();
        m.Indices = Array.Empty<int>();
        return m;
    }

    /// <summary>The draw calls a selection chooses.</summary>
    public List<DrawRecord> Select(Selection selection)
    {
        if (selection == Selection.EveryRecord)
            return new List<DrawRecord>(Records);
        var selected = new List<DrawRecord>();
        // A model without levels selects nothing under TopLevel; this is not an error.
        if (LevelRecords.Count > 0)
            foreach (var number in LevelRecords[0])
                selected.Add(Records[number]);
        return selected;
    }

    /// <summary>
    /// The model's geometry: one mesh per selected draw call, built with the skin table.
    /// </summary>
    public List<BeyondModelMesh> BuildMeshes(Selection selection, BeyondSkinTable skin)
    {
        var meshes = new List<BeyondModelMesh>();
        var records = Select(selection);
        for (var i = 0; i < records.Count; i++)
            meshes.Add(BuildMesh(records[i], i, skin));
        return meshes;
    }

    private static int ValueSize(int format, string what) => format switch
    {
        FormatHalf2 => 4,
        FormatUnorm8x4 or FormatUint8x4 => 4,
        FormatUnorm16x4 or FormatHalf4 => 8,
        FormatFloat3 => 12,
        FormatFloat4 => 16,
        _ => throw new NotSupportedException($"{what}: vertex value format {format} is not known"),
    };

    /// <summary>Formats 21, 22, 30, 34, 40 give an attribute its four values; the rest give fewer.</summary>
    private static bool HasFourValues(int format) =>
        format is FormatUnorm8x4 or FormatUint8x4 or FormatUnorm16x4 or FormatHalf4 or FormatFloat4;

    /// <summary>
    /// One value, decoded to four floats: halves and floats as they are, unorms to 0..1,
    /// unsigned bytes raw, missing components zero.
    /// </summary>
    private static void DecodeValue(ReadOnlySpan<byte> b, int format, Span<float> v)
    {
        switch (format)
        {
            case FormatHalf2:
                v[0] = (float)BinaryPrimitives.ReadHalfLittleEndian(b);
                v[1] = (float)BinaryPrimitives.ReadHalfLittleEndian(b[2..]);
                v[2] = 0;
                v[3] = 0;
                return;
            case FormatUnorm8x4:
                // Byte 255 decodes to 1.0 and byte 128 to about 0.502.
                for (var k = 0; k < 4; k++)
                    v[k] = b[k] / 255f;
                return;
            case FormatUint8x4:
                for (var k = 0; k < 4; k++)
                    v[k] = b[k];
                return;
            case FormatUnorm16x4:
                for (var k = 0; k < 4; k++)
                    v[k] = BinaryPrimitives.ReadUInt16LittleEndian(b[(2 * k)..]) / 65535f;
                return;
            case FormatHalf4:
                for (var k = 0; k < 4; k++)
                    v[k] = (float)BinaryPrimitives.ReadHalfLittleEndian(b[(2 * k)..]);
                return;
            case FormatFloat3:
                for (var k = 0; k < 3; k++)
                    v[k] = BinaryPrimitives.ReadSingleLittleEndian(b[(4 * k)..]);
                v[3] = 0;
                return;
            case FormatFloat4:
                for (var k = 0; k < 4; k++)
                    v[k] = BinaryPrimitives.ReadSingleLittleEndian(b[(4 * k)..]);
                return;
        }
    }

    /// <summary>
    /// Rounds one vertex's weights to hundredths: the last weight takes what the others leave,
    /// so the result sums to 1.0.
    /// </summary>
    private static void SkinWeights(Span<float> w)
    {
        var n = w.Length;
        // Returning here keeps the n - 1 index below from becoming -1.
        if (n == 0)
            return;
        var sum = 0;
        Span<int> permille = stackalloc int[4];
        for (var i = 0; i < n - 1; i++)
        {
            var p = w[i] * 100f;
            // Midpoints round to even: a weight of 0.125 gives 12.5, which rounds to 12.
            permille[i] = (int)MathF.Round(p, MidpointRounding.ToEven);
            sum += permille[i];
        }
        // With weights 0.333, 0.333, 0.334, the first two round to 33 each and the last gets 100 -
        // 66 = 34.
        permille[n - 1] = 100 - sum;
        for (var i = 0; i < n; i++)
            w[i] = permille[i] * 0.01f;
    }
}
