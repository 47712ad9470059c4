using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Numerics;
using System.Text;
using System.Text.Json;
using MphRecomp.Assets;
using MphRecomp.Import;
using MphRecomp.Import.Beyond;
using MphRecomp.Import.Brawl;
using MphRecomp.Import.Disc;
using MphRecomp.Import.Hd;
using MphRecomp.Import.Retro;
using MphRecomp.Import.Retro3;
using MphRecomp.Import.Switch;
using Xunit;

namespace MphRecomp.Tests;

/// <summary>A growing byte image with big- or little-endian writes, patches and a pool of length-prefixed names.</summary>
internal sealed class Bin(bool bigEndian = true)
{
    public readonly List<byte> B = [];
    private readonly List<(int At, int Base, string Name)> _names = [];
    public int Pos => B.Count;

    private void Put(Span<byte> v) { if (bigEndian != !BitConverter.IsLittleEndian) v.Reverse(); B.AddRange(v.ToArray()); }
    public Bin U8(int v) { B.Add((byte)v); return this; }
    public Bin U16(int v) { Put(BitConverter.GetBytes((ushort)v)); return this; }
    public Bin U32(uint v) { Put(BitConverter.GetBytes(v)); return this; }
    public Bin I32(int v) { Put(BitConverter.GetBytes(v)); return this; }
    public Bin U64(ulong v) { Put(BitConverter.GetBytes(v)); return this; }
    public Bin F32(float v) { Put(BitConverter.GetBytes(v)); return this; }
    public Bin Tag(string s) { B.AddRange(Encoding.Latin1.GetBytes(s)); return this; }
    public Bin Zero(int n) { B.AddRange(new byte[n]); return this; }
    public Bin Align(int n) { while (B.Count % n != 0) B.Add(0); return this; }
    public void SetI32(int at, int v)
    {
        byte[] b = BitConverter.GetBytes(v);
        if (bigEndian == BitConverter.IsLittleEndian) Array.Reverse(b);
        for (int i = 0; i < 4; i++) B[at + i] = b[i];
    }
    /// <summary>An i32 that will hold the offset from baseAt to the name, once the pool is written.</summary>
    public Bin NameRef(int baseAt, string name) { _names.Add((Pos, baseAt, name)); return I32(0); }

    /// <summary>A resource folder: the group header, a root entry and one entry per name; returns where each data offset goes.</summary>
    public (int At, int[] Data) Group(params string[] names)
    {
        int at = Pos;
        U32((uint)(8 + 16 * (names.Length + 1))).U32((uint)names.Length).Zero(16);
        var data = new int[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            U16(i + 1).U16(0).U16(0).U16(0).NameRef(at, names[i]);
            data[i] = Pos;
            I32(0);
        }
        return (at, data);
    }

    public byte[] Done()
    {
        var pool = new Dictionary<string, int>();
        foreach (var (_, _, name) in _names)
        {
            if (pool.ContainsKey(name)) continue;
            Align(4).U32((uint)name.Length);
            pool[name] = Pos;
            Tag(name).U8(0);
        }
        Align(4);
        foreach (var (at, baseAt, name) in _names) SetI32(at, pool[name] - baseAt);
        return [.. B];
    }
}

public class ImportTests
{
    // --- DS ROM ---

    private static byte[] NdsImage()
    {
        var b = new Bin(bigEndian: false).Zero(0x200);
        void At(int at, int v) => b.SetI32(at, v);
        for (int i = 0; i < 8; i++) b.B[i] = (byte)"TESTGAME"[i];
        for (int i = 0; i < 4; i++) b.B[0x0C + i] = (byte)"AMHE"[i];
        b.B[0x1E] = 1;
        // ARM9
        At(0x20, b.Pos); At(0x28, 0x02004000); At(0x2C, 8);
        b.U32(0xE1A00000).U32(0xDEADBEEF);
        // file table: root 0xF000 (files from id 1, a.bin and dir/), 0xF001 (files from id 2, b.bin)
        int fnt = b.Pos;
        At(0x40, fnt);
        b.I32(16).U16(1).U16(2).I32(0).U16(2).U16(0xF000);
        b.SetI32(fnt, b.Pos - fnt);
        b.U8(5).Tag("a.bin").U8(0x83).Tag("dir").U16(0xF001).U8(0);
        b.SetI32(fnt + 8, b.Pos - fnt);
        b.U8(5).Tag("b.bin").U8(0);
        b.Align(4);
        // data: overlay (id 0), a.bin (id 1), b.bin (id 2)
        int[] starts = new int[3];
        string[] contents = ["overlay!", "AAAA", "BBBBBB"];
        for (int i = 0; i < 3; i++) { starts[i] = b.Pos; b.Tag(contents[i]); }
        int end = b.Pos;
        int fat = b.Pos;
        At(0x48, fat); At(0x4C, 24);
        for (int i = 0; i < 3; i++) b.I32(starts[i]).I32(i < 2 ? starts[i + 1] : end);
        // overlay table: one entry, RAM address at +4, file id at +24
        At(0x50, b.Pos); At(0x54, 32);
        b.I32(0).I32(0x020C0000).Zero(16).I32(0).I32(0);
        return [.. b.B];
    }

    [Fact]
    public void DsRomGivesItsTitleFilesArm9AndOverlays()
    {
        var rom = new NdsRom(NdsImage());
        Assert.Equal("TESTGAME", rom.Title);
        Assert.Equal("AMHE", rom.GameCode);
        Assert.Equal(1, rom.Version);
        Assert.Equal(["a.bin", "dir/b.bin"], rom.Files.Order());
        Assert.Equal("AAAA"u8.ToArray(), rom.Get("a.bin"));
        Assert.Equal("BBBBBB"u8.ToArray(), rom.Get("\\DIR\\B.BIN"));
        Assert.Null(rom.Get("c.bin"));
        Assert.Equal(8, rom.Arm9().Length);
        Assert.Equal(0x02004000u, rom.Arm9RamAddress);
        var overlay = rom.Arm9Overlay(0)!.Value;
        Assert.Equal("overlay!"u8.ToArray(), overlay.Data);
        Assert.Equal(0x020C0000u, overlay.Address);
        Assert.Null(rom.Arm9Overlay(1));
    }

    [Fact]
    public void BrokenDsRomIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => new NdsRom(new byte[0x1FF]));
        Assert.Throws<InvalidDataException>(() => new NdsRom(new byte[0x200]));   // no file tables
        byte[] image = NdsImage();
        BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(0x2C), image.Length);
        Assert.Throws<InvalidDataException>(() => NdsRom.Read(new MemoryStream(image)).Arm9());
        image = NdsImage();
        BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(0x50)) + 24), 7);
        Assert.Throws<InvalidDataException>(() => new NdsRom(image).Arm9Overlay(0));
    }

    // --- small helpers ---

    [Fact]
    public void PngKeepsRgbaIncludingTransparentPixels()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "t.png");
        byte[] rgba = [255, 0, 0, 255, 0, 255, 0, 128, 10, 20, 30, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];
        PngOut.Write(path, rgba, 3, 2);
        Assert.Equal(rgba, PngOut.Read(path, out int w, out int h));
        Assert.Equal((3, 2), (w, h));
    }

    [Fact]
    public void ByteRangesMergeWhenTheyOverlapOrTouch()
    {
        var set = new RangeSet();
        set.Add(100, 100);
        set.Add(150, 100);   // runs on from the last
        set.Add(0, 10);
        set.Add(10, 10);     // touches
        set.Add(500, 0);     // nothing
        set.AddAll([(240, 300), (400, 410)]);
        var merged = set.Merged();
        Assert.Equal([(0L, 20L), (100L, 300L), (400L, 410L)], merged);
        Assert.Equal(20 + 200 + 10, RangeSet.Total(merged));
    }

    private static byte[] Bktr(out byte[] header, params long[] offsets)
    {
        var table = new byte[0x4000 * 2];
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt64LittleEndian(table.AsSpan(8), 0x8000);
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(0x4000 + 4), (uint)offsets.Length);
        for (int i = 0; i < offsets.Length; i++)
            BinaryPrimitives.WriteUInt64LittleEndian(table.AsSpan(0x4000 + 16 + 20 * i), (ulong)offsets[i]);
        header = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(header, BucketTree.Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), (uint)offsets.Length);
        return table;
    }

    [Fact]
    public void BucketTreeFindsTheEntryCoveringAnOffset()
    {
        byte[] table = Bktr(out byte[] header, 0, 0x1000, 0x5000);
        var tree = new BucketTree(table, header, 20);
        Assert.Equal(3, tree.Count);
        Assert.Equal(1, tree.Find(0x2000));
        Assert.Equal(2, tree.Find(0x5000));
        Assert.Equal(0x5000, tree.End(1));
        Assert.Equal(0x8000, tree.End(2));
        Assert.Throws<InvalidDataException>(() => tree.Find(0x8000));
    }

    [Fact]
    public void BadBucketTreeIsRefused()
    {
        byte[] table = Bktr(out byte[] header, 0, 0x5000, 0x1000);
        Assert.Throws<InvalidDataException>(() => new BucketTree(table, header, 20));   // out of order
        table = Bktr(out header, 0, 0x1000);
        header[8] = 3;
        Assert.Throws<InvalidDataException>(() => new BucketTree(table, header, 20));   // count disagrees
        header = new byte[16];
        Assert.Throws<InvalidDataException>(() => new BucketTree(table, header, 20));   // no magic
    }

    // --- Beyond ---

    [Fact]
    public void BlockLinearSurfaceDeswizzles()
    {
        // 128-byte rows, 20 rows: blocks of 2 GOBs (16 rows), two blocks down
        Assert.Equal(2, TegraBlockLinear.BlockHeightGroups(20));
        int size = (int)TegraBlockLinear.LevelSize(32, 20, 4);
        Assert.Equal(2 * 2 * 512 * 2, size);
        var surface = new byte[size];
        surface[3094] = 0xAB;   // byte 70 of row 17: second block, second GOB across, row 1 of its GOB
        surface[344] = 0xCD;    // byte 40 of row 3
        byte[] linear = TegraBlockLinear.Linearize(surface, 0, 32, 20, 4, "test");
        Assert.Equal(128 * 20, linear.Length);
        Assert.Equal(0xAB, linear[17 * 128 + 70]);
        Assert.Equal(0xCD, linear[3 * 128 + 40]);
        Assert.Equal(0xAB + 0xCD, linear.Sum(x => x));
        Assert.Throws<InvalidDataException>(() => TegraBlockLinear.Linearize(surface.AsSpan(0, 3072), 0, 32, 20, 4, "test"));
    }

    [Fact]
    public void BoneMatricesComposeAndInvert()
    {
        double s = Math.Sqrt(0.5);
        double[] quarter = [s, 0, 0, s];   // 90 degrees about z
        double[] half = ChprMath.QMul(quarter, quarter);
        Assert.Equal([0, 0, 0, 1], half.Select(x => Math.Round(x, 9)));
        double[] m = ChprMath.Trs(quarter, [1, 2, 3], [2, 2, 2]);
        // x goes to y, scaled by 2, then moved
        Assert.Equal([0, 2, 0], new[] { m[0], m[4], m[8] }.Select(x => Math.Round(x, 9)));
        Assert.Equal([1.0, 2, 3, 1], new[] { m[3], m[7], m[11], m[15] });
        double[] id = ChprMath.MatMul(m, ChprMath.Invert(m));
        for (int i = 0; i < 16; i++) Assert.Equal(i % 5 == 0 ? 1 : 0, id[i], 9);
        Assert.Throws<InvalidOperationException>(() => ChprMath.Invert(new double[16]));
    }

    [Fact]
    public void DrawCallBecomesAMeshOfFourInfluencesWithItsFirstLevel()
    {
        var call = new BeyondModelMesh { Number = 3, Levels = [2, 0], MaterialSlot = 5, Positions = [0, 0, 0, 1, 0, 0, 0, 1, 0], Indices = [0, 1, 2] };
        BeyondMesh mesh = call.ToBeyondMesh();
        Assert.Equal((3, 2, 5, 4, 3, 1), (mesh.Number, mesh.Lod, mesh.MaterialId, mesh.InfluencesPerVertex, mesh.VertexCount, mesh.TriangleCount));
        Assert.Equal(-1, new BeyondModelMesh().ToBeyondMesh().Lod);
    }

    // --- Brawl ---

    [Fact]
    public void ArchiveListsItsFilesAndFollowsRedirects()
    {
        var b = new Bin().Tag("ARC").U8(0).U16(1).U16(3).Zero(8).Tag("pack").Zero(44);
        void Entry(int kind, int size, int redirect, byte fill)
        {
            b.U16(kind).U16(0).U32((uint)size).U8(0).U8(0).U16(redirect).Zero(20);
            for (int i = 0; i < size; i++) b.U8(fill);
            b.Align(32);
        }
        Entry(BrawlArchive.KindModels, 5, 0xFFFF, 7);
        Entry(BrawlArchive.KindTextures, 0, 0, 0);
        Entry(BrawlArchive.KindMisc, 40, 0xFFFF, 9);
        var arc = BrawlArchive.Read([.. b.B]);
        Assert.Equal("pack", arc.Name);
        Assert.Equal(3, arc.Entries.Count);
        Assert.Equal(0xC0, arc.Entries[2].Offset);
        Assert.Equal(40, arc.Entries[2].Length);
        Assert.Equal(new byte[] { 7, 7, 7, 7, 7 }, arc.DataOf(arc.Entries[1]).ToArray());
    }

    [Fact]
    public void ArchiveWithBadMagicOrRunawayEntryOrRedirectLoopIsRefused()
    {
        byte[] Arc(int size, int redirect) => [.. new Bin().Tag("ARC").U8(0).U16(1).U16(1).Zero(56)
            .U16(1).U16(0).U32((uint)size).U8(0).U8(0).U16(redirect).Zero(20).Zero(8).B];
        Assert.Throws<InvalidDataException>(() => BrawlArchive.Read(Arc(9, 0xFFFF)));
        byte[] magic = Arc(8, 0xFFFF);
        magic[3] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => BrawlArchive.Read(magic));
        var loop = BrawlArchive.Read(Arc(8, 0));
        Assert.Throws<InvalidDataException>(() => loop.DataOf(loop.Entries[0]));
        var past = BrawlArchive.Read(Arc(8, 1));
        Assert.Throws<InvalidDataException>(() => past.DataOf(past.Entries[0]));
    }

    /// <summary>A resource file with one folder of blocks; each block is written at its place by the callback.</summary>
    internal static byte[] Bres(string folder, string[] names, Action<Bin, int>[] blocks)
    {
        var b = new Bin().Tag("bres").U16(0xFEFF).U16(0).U32(0).U16(0x10).U16(1);
        b.Tag("root").U32(0);
        var (root, rootData) = b.Group(folder);
        b.SetI32(rootData[0], b.Pos - root);
        var (g, data) = b.Group(names);
        for (int i = 0; i < names.Length; i++)
        {
            b.Align(16);
            b.SetI32(data[i], b.Pos - g);
            blocks[i](b, b.Pos);
        }
        byte[] file = b.Done();
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(8), (uint)file.Length);
        return file;
    }

    [Fact]
    public void ResourceFileListsItsFolders()
    {
        byte[] file = Bres("Textures(NW4R)", ["a", "b"], [(b, _) => b.Tag("TEX0"), (b, _) => b.Tag("TEX1")]);
        var res = BrawlResFile.Read([.. file, 1, 2, 3]);   // bytes past the declared size are not read
        Assert.Equal(file.Length, res.Data.Length);
        var items = res.Folder(BrawlResFile.Textures);
        Assert.Equal(["a", "b"], items.Select(i => i.Name));
        Assert.Equal("TEX1", Encoding.ASCII.GetString(file, items[1].Position, 4));
        Assert.Empty(res.Folder(BrawlResFile.Models));
        byte[] little = (byte[])file.Clone();
        little[4] = 0xFF; little[5] = 0xFE;
        Assert.Throws<InvalidDataException>(() => BrawlResFile.Read(little));
        Assert.Throws<InvalidDataException>(() => BrawlResFile.Read(file[..^4]));
    }

    internal static void Mdl0(Bin b, int p, int version = 9, int drawObject = 1, bool material = false)
    {
        b.Tag("MDL0").U32(0).U32((uint)version).U32(0);
        int sections = b.Pos;
        b.Zero(44).NameRef(p, "body").Zero(0x80 - 0x40);
        void Section(int i, int at) => b.SetI32(sections + 4 * i, at - p);
        int[] Folder(int section, params string[] names) { var (g, d) = b.Group(names); Section(section, g); return [g, .. d]; }
        void Place(int[] folder, int i) { b.Align(4); b.SetI32(folder[1 + i], b.Pos - folder[0]); }

        // two bones, the second a child of the first
        int[] bones = Folder(1, "root", "arm");
        int rootAt = 0;
        for (int i = 0; i < 2; i++)
        {
            Place(bones, i);
            int at = b.Pos;
            if (i == 0) rootAt = at;
            b.Zero(8).NameRef(at, i == 0 ? "root" : "arm").U32((uint)(10 + i)).U32((uint)i).Zero(4).U32(0).Zero(4);
            b.F32(1).F32(1).F32(1).F32(0).F32(0).F32(90 * i).F32(0).F32(i).F32(0);
            b.Zero(0x5C - 0x44).I32(i == 0 ? 0 : rootAt - at).Zero(0xD0 - 0x60);
        }
        // one position array: three int16 vertices with 8 fraction bits, stride 6
        int[] positions = Folder(2, "pos");
        Place(positions, 0);
        int arr = b.Pos;
        b.Zero(8).U32(0x20).NameRef(arr, "pos").U32(0).U32(1).U32(3).U8(8).U8(6).U16(3);
        foreach (short v in new short[] { 256, 0, 0, 0, 512, 0, 0, 0, -256 }) b.U16(v);
        int[] materials = Folder(6, "metal");
        if (!material) b.SetI32(materials[1], 0);
        else
        {
            // the material: one light channel (green), one stage, its layer "spark" on map 0, its display list at 0x440,
            // its shader at 0x4E0
            Place(materials, 0);
            void Bp(int reg, int v) => b.U8(0x61).U32((uint)(reg << 24 | v));
            b.Zero(0x15).U8(1).U8(1).Zero(0x28 - 0x17).I32(0x4E0).I32(1).I32(0x400).Zero(4).I32(0x440);
            b.Zero(0x3EC - 0x3C).U32(0).U8(0).U8(255).U8(0).U8(255).Zero(0x400 - 0x3F4);
            b.NameRef(b.Pos, "spark").Zero(0x3C);
            // additive blend; C0 (255, 64, 0, 128), then a konst colour at the same register
            Bp(0x41, 1 | 1 << 5 | 4 << 8); Bp(0xE2, 128 << 12 | 255); Bp(0xE3, 64 << 12); Bp(0xE2, 0x800000 | 7);
            b.Zero(0xA0 - 20);
            // stage 0: map 0; colour C0 · (1 - texture) + raster · texture; alpha A0 · texture alpha
            b.U32(0x30).Zero(0x1C); Bp(0x28, 0x40); Bp(0xC0, 2 << 12 | 10 << 8 | 8 << 4 | 15); Bp(0xC1, 7 << 13 | 1 << 10 | 4 << 7 | 7 << 4); b.U8(0);
        }
        // one object: one-byte position indices; a strip of 4, a triangle, then the end
        int[] objects = Folder(8, "shape");
        Place(objects, 0);
        int obj = b.Pos;
        byte[] draw = [0x98, 0, 4, 0, 1, 2, 0, 0x90, 0, 3, 2, 1, 0, 0];
        b.Zero(8).I32(5).U32(2 << 9).U32(0).Zero(0x24 - 0x14).U32((uint)draw.Length).Zero(4).U32(0x60 - 0x24)
            .Zero(8).NameRef(obj, "shape").U32(1).Zero(8).U16(0).U16(0xFFFF).Zero(4).U16(0xFFFF).Zero(0x60 - 0x52);
        foreach (byte x in draw) b.U8(x);
        // one draw step: material 0, object 1, bone 11
        int[] steps = Folder(0, "DrawOpa");
        Place(steps, 0);
        b.U8(4).U16(0).U16(drawObject).U16(11).U8(2).U8(1);
        b.Align(4);
        b.SetI32(p + 4, b.Pos - p);
    }

    [Fact]
    public void ModelGivesBonesVerticesTrianglesAndDrawSteps()
    {
        byte[] file = Bres(BrawlResFile.Models, ["body"], [(b, p) => Mdl0(b, p)]);
        BrawlMesh mesh = BrawlMesh.ReadAll(BrawlResFile.Read(file)).Single();
        Assert.Equal("body", mesh.Name);
        Assert.Equal(-1, mesh.BoneByName("root").Parent);
        Assert.Equal(10, mesh.BoneByName("arm").Parent);
        Assert.Equal(new Vector3(0, 1, 0), mesh.BoneByNumber(11).Translation);
        Assert.Equal([new Vector3(1, 0, 0), new Vector3(0, 2, 0), new Vector3(0, 0, -1)], mesh.PositionArrayByNumber(0).Values);
        BrawlMeshObject shape = mesh.ObjectByNumber(1);
        Assert.Equal([(0, 1, 2), (2, 1, 0), (2, 1, 0)], shape.Triangles.Select(t => (t.Item1.Position, t.Item2.Position, t.Item3.Position)));
        Assert.Equal(-1, shape.Triangles[0].Item1.Normal);
        BrawlDrawStep step = mesh.DrawSteps.Single();
        Assert.Equal(("metal", "shape", 11, 2, false), (step.MaterialName, step.ObjectName, step.Bone, step.Priority, step.SeeThrough));
    }

    [Fact]
    public void ModelOfAnotherVersionOrWithADanglingDrawStepIsRefused()
    {
        var e = Assert.Throws<InvalidDataException>(() =>
            BrawlMesh.ReadAll(BrawlResFile.Read(Bres(BrawlResFile.Models, ["body"], [(b, p) => Mdl0(b, p, version: 8)]))));
        Assert.Contains("mesh body: version 8", e.Message);
        Assert.Throws<InvalidDataException>(() =>
            BrawlMesh.ReadAll(BrawlResFile.Read(Bres(BrawlResFile.Models, ["body"], [(b, p) => Mdl0(b, p, drawObject: 7)]))));
    }

    private static void Chr0(Bin b, int p, int version = 4, float secondKeyFrame = 10)
    {
        b.Tag("CHR0").U32(0).U32((uint)version).U32(0).U32(0x28).NameRef(p, "wave").U32(0).U16(20).U16(0).U32(1).Zero(4);
        var (g, d) = b.Group("root");
        b.SetI32(p + 0x10, g - p);
        b.SetI32(d[0], b.Pos - g);
        int t = b.Pos;
        // rotation stored as kind 3 with x and z fixed; translation stored, isotropic, fixed
        uint flags = 1u << 23 | 3u << 27 | 1u << 16 | 1u << 18 | 1u << 24 | 1u << 6 | 1u << 19;
        b.U32(0).U32(flags).F32(90).I32(24).F32(0).F32(2);
        b.U16(2).Zero(6).F32(0).F32(0).F32(0).F32(secondKeyFrame).F32(10).F32(0);
        b.SetI32(p + 4, b.Pos - p);
    }

    [Fact]
    public void BoneAnimationEvaluatesFixedAndCurvedComponents()
    {
        var anim = BrawlMeshAnimation.ReadAll(BrawlResFile.Read(Bres(BrawlResFile.MeshAnimations, ["wave"], [(b, p) => Chr0(b, p)]))).Single();
        Assert.Equal(("wave", 20, true), (anim.Name, anim.FrameCount, anim.Loops));
        BrawlBonePose pose = anim.Evaluate("root", 5)!.Value;
        Assert.Equal(Vector3.One, pose.Scale);
        Assert.Equal(new Vector3(90, 5, 0), pose.Rotation);
        Assert.Equal(new Vector3(2, 2, 2), pose.Translation);
        Assert.Equal(10, anim.Evaluate("root", 50)!.Value.Rotation.Y);   // held past the last key
        Assert.Null(anim.Evaluate("leg", 5));
    }

    [Fact]
    public void BoneAnimationOfAnotherVersionOrWithUnorderedKeysIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => BrawlMeshAnimation.ReadAll(
            BrawlResFile.Read(Bres(BrawlResFile.MeshAnimations, ["wave"], [(b, p) => Chr0(b, p, version: 5)]))));
        Assert.Throws<InvalidDataException>(() => BrawlMeshAnimation.ReadAll(
            BrawlResFile.Read(Bres(BrawlResFile.MeshAnimations, ["wave"], [(b, p) => Chr0(b, p, secondKeyFrame: -1)]))));
    }

    [Fact]
    public void EffectListFindsEntriesByName()
    {
        var b = new Bin().Tag("EFLS").U16(3).U16(2).Zero(8);
        int names = 0x10 + 3 * 16;
        b.U16(0).U16(1).U32((uint)names).U32(0).U8(1).Zero(3);
        b.U16(0xFFFF).U16(0).U32((uint)names + 4).U32(0).U8(0).Zero(3);
        b.U16(1).U16(0).U32(0).U32(0).U8(0).Zero(3);
        b.Tag("fx1").U8(0).Tag("fx2").U8(0);
        var list = BrawlEffectList.Read([.. b.B]);
        Assert.Equal(3, list.EntryCount);
        Assert.Equal(-1, list.Find("fx2").ModelFile);
        Assert.Equal(1, list.Find("fx1").ModelFileRepeat);
        Assert.Null(list.Entries[2].Name);
        Assert.Null(list.Find("fx3"));
        Assert.Throws<InvalidDataException>(() => BrawlEffectList.Read([.. b.B.Take(b.Pos - 1)]));   // no terminating zero
        Assert.Throws<InvalidDataException>(() => BrawlEffectList.Read([.. b.B.Take(0x20)]));       // table past the end
    }

    internal static byte[] Reff(byte trackMagic = BrawlEffects.TrackMagic, int extra = 0, bool emits = false)
    {
        var effect = new Bin();
        effect.U32(0).U32(BrawlEffects.EmitterMinSize);
        int emitter = effect.Pos;
        effect.Zero(BrawlEffects.EmitterMinSize);
        effect.B[emitter + 9] = 60;   // emitter life
        var particle = new Bin().Zero(BrawlEffects.ParticleFixedSize);
        if (emits)
        {
            // one particle a frame, living 10 frames, from an emitter of unit scale; particles of unit size and scale
            effect.B[emitter + 11] = 10;
            foreach (int at in new[] { 0x10, 0x60, 0x64, 0x68 }) effect.SetI32(emitter + at, BitConverter.SingleToInt32Bits(1));
            foreach (int at in new[] { 0x10, 0x14, 0x18, 0x1C }) particle.SetI32(at, BitConverter.SingleToInt32Bits(1));
        }
        foreach (string tex in new[] { "spark", "", "glow" }) particle.U16(tex.Length).Tag(tex);
        effect.U32((uint)particle.Pos).B.AddRange(particle.B);
        // one particle track of two keys, three byte components; no emitter tracks
        effect.U16(1).U16(1).U32(0).U32(0x20 + 36).U16(0).U16(0);
        effect.U8(trackMagic).U8(3).U8(0).U8(7).U8(0).U8(0).U16(0).U16(30).U16(0).U32(36).Zero(16);
        effect.U16(2).U16(0);
        foreach (int frame in new[] { 0, 30 }) effect.U16(frame).U16(0).Zero(8).U8(frame).U8(1).U8(2).U8(0);
        effect.Zero(extra);

        var b = new Bin().Tag("REFF").U16(0xFEFF).U16(0).U32(0).U16(0x10).U16(0);
        b.Tag("REFF").Zero(4).U32(0).Zero(8).U16(4).U16(0).Tag("set1");
        b.Align(4);
        int directory = b.Pos;
        b.SetI32(0x18, directory - 0x18);
        b.Zero(4).U16(1).U16(0);
        b.U16(4).Tag("fire").U32(0).U32((uint)effect.Pos);
        b.SetI32(b.Pos - 8, b.Pos - directory);
        b.B.AddRange(effect.B);
        b.SetI32(8, b.Pos);
        return [.. b.B];
    }

    [Fact]
    public void EffectFileGivesEmittersParticlesAndTracks()
    {
        BrawlEffectFile file = BrawlEffects.Read(Reff());
        Assert.Equal("set1", file.SetName);
        BrawlEffect fire = file.Effects.Single();
        Assert.Equal("fire", fire.Name);
        Assert.Equal(60, fire.Emitter.EmitterLife);
        Assert.Equal(BrawlEffects.EmitterMinSize, fire.Emitter.Raw.Length);
        Assert.Equal(["spark", "", "glow"], fire.Particle.TextureNames);
        BrawlEffectTrack track = fire.ParticleTracks.Single();
        Assert.Equal(3, track.ComponentCount);
        Assert.Equal(16, track.KeySize);
        Assert.Equal([0, 30], track.Keys.Select(k => k.Frame));
        Assert.Equal([30, 1, 2], track.Keys[1].Bytes);
        Assert.Empty(fire.EmitterTracks);
    }

    [Fact]
    public void EffectWithBadTrackOrLeftoverBytesIsRefused()
    {
        Assert.Contains("expected 0xAC", Assert.Throws<InvalidDataException>(() => BrawlEffects.Read(Reff(trackMagic: 0xAB))).Message);
        Assert.Contains("animation tables end", Assert.Throws<InvalidDataException>(() => BrawlEffects.Read(Reff(extra: 4))).Message);
        byte[] bad = Reff();
        bad[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => BrawlEffects.Read(bad));
    }

    // --- Retro ---

    private static Bin Cnst(Bin b, float f) => b.Tag("CNST").F32(f);

    [Fact]
    public void ParticleGeneratorReadsItsElementsAndDependencies()
    {
        var b = new Bin().U32(Part.Magic);
        b.Tag("PSLT").Tag("CNST").I32(60);
        b.Tag("TEXR").Tag("CNST").Tag("CNST").U32(0x1234);
        Cnst(Cnst(Cnst(Cnst(b.Tag("COLR").Tag("CNST"), 1), 0.5f), 0.25f), 1);
        Cnst(Cnst(Cnst(Cnst(Cnst(b.Tag("EMTR").Tag("SPHE").Tag("CNST"), 0), 1), 2), 3), 4);
        b.Tag("ZBUF").Tag("CNST").U8(1);
        b.Tag("ICTS").Tag("CNST").U32(0x5678);
        b.Tag("SSWH").Tag("NONE");
        b.Tag("KSSM").Tag("CNST").U32(0).U32(0).I32(9).U32(0).I32(1).I32(3).I32(1).U32(0x9ABC).Zero(12);
        b.Tag("_END");
        Part part = Part.Load([.. b.B]);
        Assert.Equal(60, part["PSLT"].I);
        Assert.Equal(0.25f, part["COLR"].Kid(2).F);
        Assert.Equal("SPHE", part["EMTR"].Kind);
        Assert.Equal(2f, part["EMTR"].Kid(0).Kid(2).F);
        Assert.Equal(3f, part["EMTR"].Kid(1).F);
        Assert.True(part.Flag("ZBUF"));
        Assert.False(part.Flag("SORT"));
        Assert.Null(part["SSWH"]);
        Assert.Equal(9, part.SpawnEndFrame);
        Assert.Equal([new Part.Spawn(3, 0x9ABC)], part.Spawns);
        Assert.Equal([("TXTR", 0x1234u), ("PART", 0x5678u), ("PART", 0x9ABCu)], part.Dependencies().OrderBy(d => d.Id));
    }

    [Fact]
    public void UnknownParticleTagIsRefusedByTheFirstGameAndGuessedByTheLater()
    {
        byte[] file = [.. new Bin().U32(Part.Magic).Tag("XXXX").Tag("CNST").I32(5).Tag("_END").B];
        Assert.Throws<InvalidDataException>(() => Part.Load(file));
        Part later = Part.Load(file, echoes: true);
        Assert.Equal(Part.Cat.Int, later["XXXX"].Cat);
        Assert.Throws<InvalidDataException>(() => Part.Load([.. new Bin().U32(Wpsc.Magic).Tag("_END").B]));
        // the 64-bit build folds its chunk ids
        Part mp3 = Part.Load([.. new Bin().U32(Part.Magic).Tag("ICTS").Tag("CNST").U64(0x00000001_00000002).Tag("_END").B], mp3: true);
        Assert.Equal(3u, mp3["ICTS"].Id);
        Assert.Equal(uint.MaxValue, Part.Fold(ulong.MaxValue));
    }

    [Fact]
    public void DecalReadsBothQuadsAndTurnsOneIntoAGenerator()
    {
        var b = new Bin().U32(Part.Dpsc.Magic);
        b.Tag("1TEX").Tag("CNST").Tag("CNST").U32(0x44);
        Cnst(b.Tag("1SZE"), 0.5f);
        b.Tag("1LFT").Tag("CNST").I32(20);
        b.Tag("1ADD").Tag("CNST").U8(1);
        b.Tag("DMDL").Tag("CNST").U32(0x55);
        b.Tag("2TEX").Tag("NONE");
        b.Tag("_END");
        var decal = Part.Dpsc.Load([.. b.B]);
        Assert.Equal([("TXTR", 0x44u), ("CMDL", 0x55u)], decal.Dependencies());
        Part quad = decal.Quad(1);
        Assert.True(quad.Flag("PMAB"));
        Assert.Equal(0x44u, quad["TEXR"].Id);
        Assert.Equal(20, quad["LTME"].I);
        Part.Elem size = quad["PMSC"].Kid(0);
        Assert.Equal(("MULT", 0.5f, 2f), (size.Kind, size.Kid(0).F, size.Kid(1).F));
        Assert.Null(decal.Quad(2));   // no texture
        Assert.Throws<InvalidDataException>(() => Part.Dpsc.Load([.. new Bin().U32(Part.Dpsc.Magic).Tag("1XXX").Tag("CNST").I32(1).Tag("_END").B]));
    }

    [Fact]
    public void SwooshReadsItsTextureAndLaterTagsOnlyInThe64BitBuild()
    {
        var b = new Bin().U32(Part.Swoosh.Magic);
        b.Tag("TEXR").Tag("CNST").Tag("CNST").U32(9);
        b.Tag("CROS").Tag("CNST").U8(1);
        Cnst(b.Tag("YROT"), 45);
        b.Tag("_END");
        Assert.Throws<InvalidDataException>(() => Part.Swoosh.Load([.. b.B]));
        b.B.RemoveRange(b.Pos - 16, 12);
        byte[] mp3 = [.. new Bin().U32(Part.Swoosh.Magic).Tag("TEXR").Tag("CNST").Tag("CNST").U64(9).Tag("CROS").Tag("CNST").U8(1).Tag("YROT").Tag("CNST").F32(45).Tag("_END").B];
        Part.Swoosh swoosh = Part.Swoosh.Load(mp3, mp3: true);
        Assert.Equal(9u, swoosh.Texture);
        Assert.True(swoosh.Flag("CROS"));
        Assert.Equal(45f, swoosh["YROT"].F);
        Assert.Equal(9u, Part.Swoosh.Load([.. b.B]).Texture);
    }

    [Fact]
    public void ElectricEffectReadsItsPropertiesAndDependencies()
    {
        var b = new Bin().U32(Elsc.Magic);
        b.Tag("LIFE").Tag("CNST").I32(30);
        b.Tag("TEXR").Tag("CNST").Tag("CNST").U32(7);
        b.Tag("GPSM").Tag("CNST").U32(8);
        b.Tag("ZERY").Tag("CNST").U8(1);
        b.Tag("_END");
        Elsc e = Elsc.Load([.. b.B]);
        Assert.Equal(30, e["LIFE"]!.I);
        Assert.Equal(7u, e.Texture);
        Assert.True(e.Flag("ZERY"));
        Assert.Equal([("TXTR", 7u), ("PART", 8u)], e.Dependencies().OrderBy(d => d.Id));
        Assert.Throws<InvalidDataException>(() => Elsc.Load([.. new Bin().U32(Elsc.Magic).Tag("QQQQ").Tag("CNST").I32(1).Tag("_END").B]));
    }

    [Fact]
    public void WeaponShotReadsAssetsAndEchoesBeamParts()
    {
        var b = new Bin().U32(Wpsc.Magic);
        b.Tag("APSM").Tag("CNST").U32(0x11);
        b.Tag("COLR").Tag("CNST").U32(uint.MaxValue);
        Cnst(Cnst(Cnst(b.Tag("IVEC").Tag("CNST"), 1), 2), 3);
        b.Tag("B2TX").Tag("CNST").Tag("CNST").U32(0x22);
        b.Tag("_END");
        byte[] file = [.. b.B];
        Assert.Throws<InvalidDataException>(() => Wpsc.Load(file));   // a beam part outside Echoes
        Wpsc w = Wpsc.Load(file, echoes: true);
        Assert.Equal(0x11u, w.AssetId("APSM"));
        Assert.Equal(0u, w.AssetId("COLR"));   // all ones
        Assert.Equal(0u, w.AssetId("ASW1"));   // missing
        Assert.Equal(0x22u, w["B2TX"]!.Id);
        Assert.Equal(2f, w["IVEC"]!.Kid(1).F);
    }

    [Fact]
    public void CollisionResponseTableMapsClassesToIds()
    {
        byte[] table = [.. new Bin().Tag("CRSM").Tag("DEFS").Tag("CNST").U32(5).Tag("PLYR").Tag("NONE").Tag("DDCL").Tag("CNST").U32(6).Tag("_END").Tag("DSFX").B];
        Crsc c = Crsc.Load(table);
        Assert.Equal((5u, 6u, uint.MaxValue), (c.DefaultEffect, c.DefaultDecal, c.DefaultSound));
        Assert.False(c.Ids.ContainsKey("PLYR"));
        Crsc mp3 = Crsc.Load([.. new Bin().Tag("CRSM").Tag("DSFX").Tag("CNST").U64(0x10_00000001).Tag("_END").B], mp3: true);
        Assert.Equal(0x11u, mp3.DefaultSound);
        Assert.Throws<InvalidDataException>(() => Crsc.Load([.. new Bin().Tag("CRSC").B]));
    }

    [Fact]
    public void SkinGroupsRepeatByTheirShares()
    {
        var b = new Bin().U32(2);
        b.U32(2).U32(4).F32(0.75f).U32(9).F32(0.25f).U32(2);
        b.U32(1).U32(3).F32(1).U32(1);
        var groups = Cskr.Load([.. b.B]);
        Assert.Equal(3, groups.Count);
        Assert.Same(groups[0], groups[1]);
        Assert.Equal([(4u, 0.75f), (9u, 0.25f)], groups[0]);
        Assert.Equal([(3u, 1f)], groups[2]);
        Assert.Throws<InvalidDataException>(() => Cskr.Load([.. new Bin().U32(100).U32(0).B]));
        Assert.Throws<InvalidDataException>(() => Cskr.Load([.. new Bin().U32(1).U32(50).U32(0).B]));
    }

    private static byte[] PatternedProps()
    {
        var p = new Bin().Tag("Pirate").U8(0).Zero(3);
        int c = p.Pos;
        p.U32(36).F32(150).F32(1.5f).Zero(4).F32(40).Zero(56 - 20);
        p.U32(4).U32(2).F32(10).F32(1.25f).Zero(8);   // the contact damage
        p.U32(2).F32(300).F32(0.5f).U32(9);
        foreach (uint v in new uint[] { 1, 1, 2, 3, 0, 1, 4, 1, 7 }) p.U32(v);
        Assert.Equal(c + 132, p.Pos);
        return [.. p.B];
    }

    private static byte[] Area(int objectSizeExtra = 0)
    {
        byte[] props = PatternedProps();
        var layer = new Bin().U8(0).U32(2);
        layer.U8(0x24).U32((uint)(8 + 12 + 4 + props.Length + objectSizeExtra)).U32(0x00100001).U32(1).U32(0x00100002).U32(3).U32(4).U32(40);
        layer.B.AddRange(props);
        layer.U8(0x02).U32((uint)(8 + 4 + 5)).U32(0x00100002).U32(0).U32(1).Tag("Door").U8(0);
        var b = new Bin().U32(0xDEADBEEF).U32(Scly1.Prime1Version).Zero(52).U32(2).Zero(4).I32(1).Zero(24);
        b.U32(32).U32(0).Align(32).Zero(32);
        Assert.Equal(160, b.Pos);
        b.Tag("SCLY").U32(0).U32(1).U32((uint)layer.Pos);
        b.B.AddRange(layer.B);
        return [.. b.B];
    }

    [Fact]
    public void AreaScriptObjectsAreReadWithTheirConnections()
    {
        byte[] area = Area();
        Assert.True(Scly1.IsPrime1Area(area));
        Assert.Equal(160, Scly1.ScriptSectionOffset(area));
        var objects = Scly1.ReadScripts(area);
        Assert.Equal(2, objects.Count);
        Assert.Equal(((byte)0x24, 0x00100001u, "Pirate", 40), (objects[0].Type, objects[0].Id, objects[0].Name, objects[0].PropCount));
        Assert.Equal([(0x00100002u, 3u, 4u)], objects[0].Connections);
        Assert.Equal("Door", objects[1].Name);
        Scly1.Patterned stats = Scly1.FindPatterned(objects[0])!;
        Assert.Equal((36, 150f, 1.5f, 40f, 300f, 0.5f), (stats.PropCount, stats.Mass, stats.Speed, stats.DetectionRange, stats.Health, stats.KnockbackResist));
        Assert.Equal((2u, 10f, 1.25f), (stats.ContactWeapon, stats.ContactDamage, stats.ContactRadius));
        Assert.Equal(Scly1.Vuln.Deflect, stats.Vulns[2]);
        Assert.Equal(Scly1.Vuln.DirectImmune, stats.Vulns[8]);
        Assert.Null(Scly1.FindPatterned(objects[1]));
    }

    [Fact]
    public void AreaScriptObjectRunningPastItsLayerIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => Scly1.ReadScripts(Area(objectSizeExtra: 100)));
        byte[] other = Area();
        other[7] = 16;   // another game's version
        Assert.Throws<InvalidDataException>(() => Scly1.ReadScripts(other));
    }

    [Fact]
    public void CorruptionSoundListsItsWeightedEntries()
    {
        var b = new Bin().Tag("CAUD").Zero(4).Tag("shot").U8(0).U32(2).Tag("a").U8(0).Tag("bb").U8(0).Zero(16);
        b.U32(1).U32(2);
        b.U32(44).U64(0xAABB).Zero(20).F32(0.8f).Zero(4).I32(-3).I32(2);
        b.U32(32).U64(0xCCDD).Zero(20).F32(0.5f);
        Caud3 sound = Caud3.Load([.. b.B]);
        Assert.Equal("shot", sound.Name);
        Assert.True(sound.Loops);
        Assert.Equal([(0xAABBUL, 0.8f, -3, 2), (0xCCDDUL, 0.5f, 0, 0)], sound.Entries);
        b.B[b.Pos - 33] = 28;   // the second entry too short for its volume
        Assert.Throws<InvalidDataException>(() => Caud3.Load([.. b.B]));
        Assert.Throws<InvalidDataException>(() => Caud3.Load([.. "CAUX"u8.ToArray(), .. new byte[40]]));
    }

    // --- HD recolouring ---

    private static HdRecolor Recolor(string textures) =>
        HdRecolor.Parse(JsonDocument.Parse($$"""{ "textures": [ {{textures}} ] }""").RootElement);

    [Fact]
    public void RecolourTintsOnlyTheListedTextures()
    {
        HdRecolor r = Recolor("""{ "tex": "1A2B", "role": "tint", "boost": 1.5 }, { "tex": "FF", "role": "shell", "curve": [[0, 0, 0, 255], [255, 255, 0, 0]] }""");
        byte[] px = [128, 128, 128, 77, 0, 0, 0, 255];
        r.Apply(0x1A2B, px);
        Assert.Equal([192, 192, 192, 77, 0, 0, 0, 255], px);
        byte[] grey = [100, 100, 100, 9];
        r.Apply(0xFF, grey);   // a neutral pixel takes the curve's colour at its brightness
        Assert.Equal([100, 0, 155, 9], grey);
        byte[] other = [1, 2, 3, 4];
        r.Apply(0x99, other);
        Assert.Equal([1, 2, 3, 4], other);
    }

    [Fact]
    public void RecolourWithUnknownRoleOrShortCurveOrBadRampIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => Recolor("""{ "tex": "1", "role": "paint" }"""));
        Assert.Throws<InvalidDataException>(() => Recolor("""{ "tex": "1", "role": "shell", "curve": [[0, 1, 2, 3]] }"""));
        Assert.Throws<InvalidDataException>(() => HdRecolor.Parse(JsonDocument.Parse("""{ "ramp": [[1, 2, 3]], "textures": [] }""").RootElement));
    }

    // --- materials ---

    [Fact]
    public void MaterialBaseColourFallsBackFromRegisterToMaterialToGrey()
    {
        var m = new Mdl0Material();
        Assert.Equal(new Vector3(0.5f), m.BaseColor);
        m.MaterialColor = new Vector3(0.2f, 0.3f, 0.4f);
        m.Register[0] = new Vector3(0.01f);   // near black counts as unset
        Assert.Equal(m.MaterialColor.Value, m.BaseColor);
        m.Register[0] = new Vector3(1, 0, 0);
        Assert.Equal(new Vector3(1, 0, 0), m.BaseColor);
    }

    [Fact]
    public void TextureLayerScrollsAndStepsThroughItsStrip()
    {
        var layer = new GxLayer { Strip = [4, 2, 4, 0.25f, 0] };
        Assert.True(layer.Moves);
        Assert.Equal(new Vector2(0.5f, 0), layer.UvShift(1.3));
        layer = new GxLayer { ScrollPerSec = new Vector2(0.3f, 0), Strip = [1, 2, 4, 0.25f, 0] };
        Vector2 shift = layer.UvShift(10);
        Assert.Equal(0f, shift.X, 4);              // 3 whole turns wrap to 0
        Assert.Equal(0f, shift.Y, 4);
        Assert.False(new GxLayer().Moves);
    }
}

public class SwitchImportTests
{
    // Switch game files: the test's own random keys, and a one-NCA NSP built and encrypted with them.
    static readonly byte[] HeaderKey = RandomNumberGenerator.GetBytes(32);
    static readonly byte[] AreaKey = RandomNumberGenerator.GetBytes(16);
    static readonly byte[] TitleKek = RandomNumberGenerator.GetBytes(16);
    const string Text = "hello from the romfs";

    [Fact]
    public void NspRomFsFileIsReadWithTheUsersKeys()
    {
        using var rom = SwitchGame.Open(Nsp(), Keys(), verify: true);
        Assert.Equal(Text, Encoding.ASCII.GetString(rom.ReadFile("sub/hello.txt")));
        using var s = rom.OpenRead("SUB/hello.txt");
        Assert.Equal(Text, new StreamReader(s).ReadToEnd());
    }

    [Fact]
    public void TicketTitleKeyDecryptsTheRomFs()
    {
        using var rom = SwitchGame.Open(Nsp(ticket: true), Keys(), verify: true);
        Assert.Equal(Text, Encoding.ASCII.GetString(rom.ReadFile("sub/hello.txt")));
    }

    [Fact]
    public void MissingKeyAreaKeyNamesTheSystemVersion()
    {
        var e = Assert.Throws<SwitchKeyRequiredException>(() => SwitchGame.Open(Nsp(), Keys(area: false)));
        Assert.Equal("1.0.0", e.Firmware);
    }

    [Fact]
    public void KeysWithoutHeaderKeyAreRefused()
    {
        var e = Assert.Throws<SwitchKeyRequiredException>(() => SwitchGame.Open(Nsp(), Keys(header: false)));
        Assert.Null(e.Firmware);
    }

    [Fact]
    public void WrongHeaderKeyDoesNotDecryptTheNca() =>
        Assert.Throws<SwitchKeyRequiredException>(() => SwitchGame.Open(Nsp(), Keys(headerKey: RandomNumberGenerator.GetBytes(32))));

    [Fact]
    public void FileWithoutPartitionMagicIsRefused()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "x.nsp");
        File.WriteAllBytes(path, new byte[1024]);
        Assert.Throws<InvalidDataException>(() => SwitchGame.Open(path, Keys()));
    }

    [Fact]
    public void DamagedRomFsBlockFailsVerification() =>
        Assert.Throws<InvalidDataException>(() => SwitchGame.Open(Nsp(ctr: false, damage: true), Keys(), verify: true).ReadFile("sub/hello.txt"));

    static SwitchKeys Keys(bool header = true, bool area = true, byte[] headerKey = null)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "prod.keys");
        File.WriteAllText(path, (header ? $"header_key = {Convert.ToHexStringLower(headerKey ?? HeaderKey)}\n" : "")
            + (area ? $"key_area_key_application_00 = {Convert.ToHexStringLower(AreaKey)}\n" : "")
            + $"titlekek_00 = {Convert.ToHexStringLower(TitleKek)}\n");
        return SwitchKeys.FromFile(path);
    }

    static void U32(byte[] b, int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o), v);
    static void U64(byte[] b, int o, ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(o), v);

    static byte[] Ecb(byte[] key, byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptEcb(data, PaddingMode.None);
    }

    // A RomFS: root -> "sub" -> "hello.txt".
    static byte[] RomFs()
    {
        var r = new byte[0x100 + Text.Length];
        U64(r, 0, 0x50);
        U64(r, 24, 0x50); U64(r, 32, 52);          // directory table
        U64(r, 56, 0x84); U64(r, 64, 44);          // file table
        U64(r, 72, 0x100);                         // file data
        foreach (int o in new[] { 0x54, 0x5C, 0x60, 0x6C, 0x70, 0x78, 0x88, 0x9C }) U32(r, o, 0xFFFFFFFF);
        U32(r, 0x58, 0x18);                        // root's first child directory
        U32(r, 0x7C, 3); "sub"u8.CopyTo(r.AsSpan(0x80));
        U32(r, 0x84, 0x18); U64(r, 0x8C, 0); U64(r, 0x94, (ulong)Text.Length);
        U32(r, 0xA0, 9); "hello.txt"u8.CopyTo(r.AsSpan(0xA4));
        Encoding.ASCII.GetBytes(Text).CopyTo(r, 0x100);
        return r;
    }

    // An NSP (PFS0) holding one program NCA whose RomFS section has a two-level IVFC tree.
    static string Nsp(bool ctr = true, bool ticket = false, bool damage = false)
    {
        byte[] romfs = RomFs();
        int blocks = (romfs.Length + 0x1FF) / 0x200;
        var section = new byte[0x200 + blocks * 0x200];
        romfs.CopyTo(section, 0x200);
        for (int b = 0; b < blocks; b++)
            SHA256.HashData(section.AsSpan(0x200 + b * 0x200, 0x200)).CopyTo(section, b * 32);
        if (damage) section[0x300] ^= 1;

        var h = new byte[0xC00];
        "NCA3"u8.CopyTo(h.AsSpan(0x200));
        U32(h, 0x240, 6); U32(h, 0x244, (uint)(6 + section.Length / 0x200));
        byte[] fs = new byte[0x200];
        fs[3] = 3; fs[4] = (byte)(ctr ? 3 : 1);    // HierarchicalIntegrity, AesCtr or None
        "IVFC"u8.CopyTo(fs.AsSpan(8)); U32(fs, 8 + 12, 3);
        U64(fs, 8 + 24, (ulong)blocks * 32); U32(fs, 8 + 32, 9);
        U64(fs, 8 + 40, 0x200); U64(fs, 8 + 48, (ulong)romfs.Length); U32(fs, 8 + 56, 9);
        SHA256.HashData(section.AsSpan(0, blocks * 32)).CopyTo(fs, 8 + 192);
        ulong upperIv = BinaryPrimitives.ReadUInt64LittleEndian(RandomNumberGenerator.GetBytes(8));
        U64(fs, 0x140, upperIv);
        fs.CopyTo(h, 0x400);
        SHA256.HashData(fs).CopyTo(h, 0x280);
        byte[] sectionKey = RandomNumberGenerator.GetBytes(16);
        var area = new byte[0x40];
        sectionKey.CopyTo(area, 0x20);
        Ecb(AreaKey, area).CopyTo(h, 0x300);
        byte[] rightsId = RandomNumberGenerator.GetBytes(16);
        if (ticket) rightsId.CopyTo(h, 0x230);
        XtsEncrypt(h);

        if (ctr)
            for (int b = 0; b < section.Length / 16; b++)
            {
                var counter = new byte[16];
                BinaryPrimitives.WriteUInt64BigEndian(counter, upperIv);
                BinaryPrimitives.WriteUInt64BigEndian(counter.AsSpan(8), (ulong)(0xC00 / 16 + b));
                byte[] ks = Ecb(sectionKey, counter);
                for (int i = 0; i < 16; i++) section[b * 16 + i] ^= ks[i];
            }

        var files = new List<(string, byte[])>();
        if (ticket)
        {
            var t = new byte[0x2C0];
            U32(t, 0, 0x010004);                   // RSA-2048 signed: the rights block starts at 0x140
            Ecb(TitleKek, sectionKey).CopyTo(t, 0x140 + 0x40);
            rightsId.CopyTo(t, 0x140 + 0x160);
            files.Add(("t.tik", t));
        }
        files.Add(("p.nca", [.. h, .. section]));
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "game.nsp");
        File.WriteAllBytes(path, Pfs0(files));
        return path;
    }

    // The Switch's AES-XTS: 0x200-byte sectors from 0, the sector number big-endian in the tweak.
    static void XtsEncrypt(byte[] data)
    {
        for (int sector = 0; sector < data.Length / 0x200; sector++)
        {
            var tweak = new byte[16];
            BinaryPrimitives.WriteInt64BigEndian(tweak.AsSpan(8), sector);
            var t = BinaryPrimitives.ReadUInt128LittleEndian(Ecb(HeaderKey[16..], tweak));
            for (int o = sector * 0x200; o < (sector + 1) * 0x200; o += 16)
            {
                var block = data[o..(o + 16)];
                var tb = new byte[16];
                BinaryPrimitives.WriteUInt128LittleEndian(tb, t);
                for (int i = 0; i < 16; i++) block[i] ^= tb[i];
                block = Ecb(HeaderKey[..16], block);
                for (int i = 0; i < 16; i++) data[o + i] = (byte)(block[i] ^ tb[i]);
                t = (t << 1) ^ ((t >> 127) * 0x87);
            }
        }
    }

    static byte[] Pfs0(List<(string Name, byte[] Data)> files)
    {
        var names = new MemoryStream();
        var table = new MemoryStream();
        var data = new MemoryStream();
        foreach (var (name, bytes) in files)
        {
            var e = new byte[0x18];
            U64(e, 0, (ulong)data.Length); U64(e, 8, (ulong)bytes.Length); U32(e, 0x10, (uint)names.Length);
            table.Write(e);
            names.Write(Encoding.ASCII.GetBytes(name + "\0"));
            data.Write(bytes);
        }
        var head = new byte[0x10];
        "PFS0"u8.CopyTo(head);
        U32(head, 4, (uint)files.Count); U32(head, 8, (uint)names.Length);
        return [.. head, .. table.ToArray(), .. names.ToArray(), .. data.ToArray()];
    }
}

public class DiscImportTests
{
    // Disc images: a GameCube disc or a Wii partition's data built with its FST, a Wii disc encrypted under the
    // test's own random common key, and the same discs in the WBFS and WIA containers.
    static readonly byte[] Song = RandomNumberGenerator.GetBytes(0x9000);
    static readonly byte[] Banner = Encoding.ASCII.GetBytes("BNR1 banner");
    static readonly (string, byte[])[] Files = [("opening.bnr", Banner), ("Audio/song.dsp", Song)];

    static void U32(byte[] b, long o, long v) => BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan((int)o), (uint)v);

    // The header (id, title, magic, the FST's place in words of 1 << shift), the FST at 0x440, the files from 0x2000.
    internal static byte[] Volume(string id, int magicAt, uint magic, int shift, params (string Path, byte[] Data)[] files)
    {
        long at = 0x2000;
        var placed = new List<(string Path, long At, byte[] Data)>();
        foreach (var (path, data) in files) { placed.Add((path, at, data)); at += (data.Length + 31) & ~31; }
        var rows = new List<(bool Dir, string Name, long A, long B)> { (true, "", 0, 0) };
        foreach (var g in placed.GroupBy(f => f.Path.Contains('/') ? f.Path[..f.Path.IndexOf('/')] : ""))
        {
            int dir = rows.Count;
            if (g.Key != "") rows.Add((true, g.Key, 0, 0));
            rows.AddRange(g.Select(f => (false, f.Path[(f.Path.IndexOf('/') + 1)..], f.At >> shift, (long)f.Data.Length)));
            if (g.Key != "") rows[dir] = (true, g.Key, 0, rows.Count);
        }
        rows[0] = (true, "", 0, rows.Count);
        var fst = new Bin();
        var names = new List<byte>();
        foreach (var (isDir, name, a, b) in rows)
        {
            fst.U8(isDir ? 1 : 0).U8(names.Count >> 16).U16(names.Count & 0xFFFF).U32((uint)a).U32((uint)b);
            names.AddRange(Encoding.ASCII.GetBytes(name + "\0"));
        }
        fst.B.AddRange(names);
        fst.Align(4);
        var image = new byte[at];
        Encoding.ASCII.GetBytes(id).CopyTo(image, 0);
        Encoding.ASCII.GetBytes("TEST GAME").CopyTo(image, 0x20);
        U32(image, magicAt, magic);
        U32(image, 0x424, 0x440 >> shift);
        U32(image, 0x428, fst.B.Count >> shift);
        fst.B.CopyTo(image, 0x440);
        foreach (var (_, fileAt, data) in placed) data.CopyTo(image, fileAt);
        return image;
    }

    static byte[] GameCube() => Volume("GTSE01", 0x1C, 0xC2339F3D, 0, Files);

    static byte[] Aes(byte[] key, byte[] iv, byte[] data)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = key;
        return aes.EncryptCbc(data, iv, PaddingMode.None);
    }

    // A Wii disc: its partition table at 0x40000, the game partition at 0x50000 (ticket, header) with its data from
    // 0x70000 in 0x8000-byte clusters: 0x400 bytes of (random) hashes whose bytes 0x3D0.. are the IV of the 0x7C00
    // bytes of data after them.
    static byte[] Wii(byte[] common)
    {
        byte[] plain = Volume("RTSE01", 0x18, 0x5D1C9EA3, 2, Files);
        Array.Resize(ref plain, (plain.Length + 0x7BFF) / 0x7C00 * 0x7C00);
        int clusters = plain.Length / 0x7C00;
        var disc = new byte[0x70000 + clusters * 0x8000];
        "RTSE01"u8.CopyTo(disc);
        U32(disc, 0x18, 0x5D1C9EA3);
        U32(disc, 0x40000, 1); U32(disc, 0x40004, 0x40020 >> 2);
        U32(disc, 0x40020, 0x50000 >> 2); U32(disc, 0x40024, 0);
        byte[] titleKey = RandomNumberGenerator.GetBytes(16), titleId = RandomNumberGenerator.GetBytes(8);
        titleId.CopyTo(disc, 0x50000 + 0x1DC);
        Aes(common, [.. titleId, .. new byte[8]], titleKey).CopyTo(disc, 0x50000 + 0x1BF);
        U32(disc, 0x50000 + 0x2B8, 0x20000 >> 2); U32(disc, 0x50000 + 0x2BC, clusters * 0x8000 >> 2);
        for (int c = 0; c < clusters; c++)
        {
            byte[] hashes = RandomNumberGenerator.GetBytes(0x400);
            hashes.CopyTo(disc, 0x70000 + c * 0x8000);
            Aes(titleKey, hashes[0x3D0..0x3E0], plain[(c * 0x7C00)..((c + 1) * 0x7C00)]).CopyTo(disc, 0x70000 + c * 0x8000 + 0x400);
        }
        return disc;
    }

    // The user's key file, as text, read back as ImportGames stores and loads it.
    static WiiCommonKeys KeyFile(byte[] common)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "common-key.txt");
        File.WriteAllText(path, Convert.ToHexStringLower(common) + "\n");
        return WiiCommonKeys.FromBytes(WiiCommonKeys.ParseKeyFile(File.ReadAllBytes(path)));
    }

    static void ReadsTheFiles(IFileSource disc, string id)
    {
        Assert.Equal(id, disc.GameId);
        Assert.Equal("TEST GAME", disc.Title);
        Assert.Equal(["opening.bnr", "Audio/song.dsp"], disc.Paths);
        Assert.Equal(Banner, disc.ReadFile("opening.bnr"));
        Assert.Equal(Song.Length, disc.Length("audio/SONG.dsp"));
        using var s = disc.OpenRead("Audio/song.dsp");
        s.Position = 0x7000;
        var part = new byte[0x1000];
        s.ReadExactly(part);
        Assert.Equal(Song[0x7000..0x8000], part);
        Assert.Throws<FileNotFoundException>(() => disc.ReadFile("Audio/none.dsp"));
    }

    [Fact]
    public void GameCubeDiscGivesTheFilesOfItsFileTable()
    {
        using var disc = DiscImage.Open(new MemoryStream(GameCube()), null, false);
        ReadsTheFiles(disc, "GTSE01");
    }

    [Fact]
    public void WiiPartitionIsDecryptedWithTheUsersCommonKey()
    {
        byte[] common = RandomNumberGenerator.GetBytes(16);
        using var disc = DiscImage.Open(new MemoryStream(Wii(common)), KeyFile(common), false);
        ReadsTheFiles(disc, "RTSE01");
    }

    [Fact]
    public void WiiDiscWithoutItsKeyAsksForIt()
    {
        byte[] common = RandomNumberGenerator.GetBytes(16);
        Assert.Throws<WiiKeyRequiredException>(() => DiscImage.Open(new MemoryStream(Wii(common)), null, false));
        Assert.Throws<WiiKeyRequiredException>(() => DiscImage.Open(new MemoryStream(Wii(common)), KeyFile(RandomNumberGenerator.GetBytes(16)), false));
    }

    [Fact]
    public void ImageOfNoDiscIsRefused() =>
        Assert.Throws<InvalidDataException>(() => DiscImage.Open(new MemoryStream(new byte[0x1000]), null, false));

    [Fact]
    public void WbfsDiscIsReadThroughItsSectorTable()
    {
        // 0x8000-byte WBFS sectors: the disc info (a header copy, then the table) from 0x200, the disc's sectors
        // stored backwards from sector 20.
        byte[] plain = GameCube();
        int sectors = (plain.Length + 0x7FFF) / 0x8000;
        var wbfs = new byte[(20 + sectors) * 0x8000];
        "WBFS"u8.CopyTo(wbfs);
        wbfs[8] = 9; wbfs[9] = 15; wbfs[12] = 1;
        for (int i = 0; i < sectors; i++)
        {
            int at = 20 + sectors - 1 - i;
            BinaryPrimitives.WriteUInt16BigEndian(wbfs.AsSpan(0x300 + i * 2), (ushort)at);
            plain.AsSpan(i * 0x8000, Math.Min(0x8000, plain.Length - i * 0x8000)).CopyTo(wbfs.AsSpan(at * 0x8000));
        }
        using var disc = DiscImage.Open(new MemoryStream(wbfs), null, false);
        ReadsTheFiles(disc, "GTSE01");
    }

    // A WIA (or RVZ) file of a GameCube disc: one raw data entry from 0x80, in groups of 0x8000 stored as they are.
    static byte[] Wia(string magic, int compression)
    {
        byte[] plain = GameCube();
        int groups = (plain.Length + 0x7FFF) / 0x8000;
        var h = new Bin();
        h.Tag(magic).U32(0x01000000).U32(0x01000000).U32(0xDC).Zero(20).U64((ulong)plain.Length).U64(0).Zero(20);
        h.U32(1).U32((uint)compression).I32(0).U32(0x8000);
        h.B.AddRange(plain[..0x80]);
        h.U32(0).U32(48).U64(0).Zero(20);
        h.U32(1).U64(0x48 + 0xDC).U32(24);
        h.U32((uint)groups).U64(0x48 + 0xDC + 24).U32((uint)groups * 8).U8(0).Zero(7);
        h.U64(0x80).U64((ulong)plain.Length - 0x80).U32(0).U32((uint)groups);
        int data = h.Pos + groups * 8;
        for (int g = 0; g < groups; g++) h.U32((uint)(data + g * 0x8000) / 4).U32((uint)Math.Min(0x8000, plain.Length - g * 0x8000));
        h.B.AddRange(plain);
        return h.B.ToArray();
    }

    [Fact]
    public void UncompressedWiaGivesTheDiscsFiles()
    {
        using var disc = DiscImage.Open(new MemoryStream(Wia("WIA\x01", 0)), null, false);
        ReadsTheFiles(disc, "GTSE01");
    }

    [Fact]
    public void RvzCompressedWithACodecTheBclLacksIsRefused()
    {
        var e = Assert.Throws<NotSupportedException>(() => DiscImage.Open(new MemoryStream(Wia("RVZ\x01", 5)), null, false));
        Assert.Contains("Zstandard", e.Message);
    }
}

public class ImportServiceTests
{
    // An import kind of the test's own: it copies the files its recipe names into the item's folder.
    sealed class CopyKind : IImportKind
    {
        public string Kind => "copy";

        public IEnumerable<(string Name, string Sha1)> Sources(ImportRecipe recipe) =>
            recipe.Root.GetProperty("files").EnumerateArray().Select(f => (f.GetProperty("name").GetString(), f.GetProperty("sha1").GetString()));

        public void Run(ImportContext ctx, ImportRecipe recipe, string outDir, Action<float, string> progress, CancellationToken ct)
        {
            foreach (var (name, _) in Sources(recipe)) File.WriteAllBytes(Path.Combine(outDir, Path.GetFileName(name)), ctx.File(name));
        }
    }

    static readonly byte[] Song = RandomNumberGenerator.GetBytes(0x9000);

    static string Sha1(byte[] b) => Convert.ToHexStringLower(SHA1.HashData(b));

    static ImportRecipe Recipe(string name, string sha1, string extra = "") => new(JsonDocument.Parse(
        $$"""{"kind": "copy", "name": "{{name}}", "game": "mp1", "files": [{"name": "Audio/song.dsp", "sha1": "{{sha1}}"}]{{extra}}}""").RootElement);

    static ImportService Service(string root, params ImportRecipe[] recipes) => new(root, new RecipeStore(recipes), [new CopyKind()]);

    static Stream Disc() => new MemoryStream(DiscImportTests.Volume("GTSE01", 0x1C, 0xC2339F3D, 0, ("Audio/song.dsp", Song)));

    static ImportItemInfo Item(ImportService service, string id) => service.Games.Single(g => g.Id == "mp1").Items.Single(i => i.Id == id);

    [Fact]
    public void ImportWritesTheItemUnderTheRootAndRecordsIt()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        var report = Service(root, Recipe("Song", Sha1(Song))).Import("mp1", Disc(), null, CancellationToken.None, null);
        Assert.Equal("GTSE01", report.DiscId);
        Assert.Equal(ItemImportStatus.Complete, Assert.Single(report.Items).Status);
        Assert.Null(report.KeepError);
        Assert.Equal(Song, File.ReadAllBytes(Path.Combine(root, "copy", "Song", "song.dsp")));
        Assert.True(ImportedContent.Usable(root, "copy", "Song"));
        Assert.Equal(ItemImportStatus.Complete, Item(Service(root, Recipe("Song", Sha1(Song))), "copy/Song").Status);
    }

    [Fact]
    public void OtherFilesOrAnotherGamesDiscAreAHashMismatch()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        var report = Service(root, Recipe("Other", Sha1([1, 2, 3])), Recipe("Trilogy", "", """, "discId": "R3ME01" """))
            .Import("mp1", Disc(), null, CancellationToken.None, null);
        Assert.All(report.Items, i => Assert.Equal(ItemImportStatus.HashMismatch, i.Status));
        Assert.Contains("isn't made from GTSE01", report.Items[1].Message);
        Assert.False(Directory.Exists(Path.Combine(root, "copy", "Other")));
        Assert.False(ImportedContent.Usable(root, "copy", "Other"));
    }

    [Fact]
    public void ChangedRecipeMakesItsItemStaleAndAnAddedOneNew()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        Service(root, Recipe("Song", Sha1(Song))).Import("mp1", Disc(), null, CancellationToken.None, null);
        var later = Service(root, Recipe("Song", Sha1(Song), """, "gain": 2"""), Recipe("Added", Sha1(Song)));
        Assert.Equal(ItemImportStatus.Stale, Item(later, "copy/Song").Status);
        Assert.True(Item(later, "copy/Added").New);
    }

    [Fact]
    public void KeptCopiesImportWithoutTheDiscUntilDeleted()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        var service = Service(root, Recipe("Song", Sha1(Song)));
        service.KeepSources = true;
        Assert.Equal("", service.Import("mp1", Disc(), null, CancellationToken.None, null).KeepError);
        Assert.Equal(Song.Length, service.KeptBytes("mp1"));
        Assert.Empty(service.KeptLacks("mp1"));
        Assert.Equal(ItemImportStatus.Complete, service.Import("mp1", "", null, CancellationToken.None, null).Items[0].Status);
        service.DeleteKept("mp1");
        var item = service.Import("mp1", "", null, CancellationToken.None, null).Items[0];
        Assert.Equal(ItemImportStatus.Failed, item.Status);
        Assert.StartsWith("needs the disc again", item.Message);
    }

    [Fact]
    public void RemovedItemLosesItsFilesAndGoesBackToImport()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        var service = Service(root, Recipe("Song", Sha1(Song)));
        service.Import("mp1", Disc(), null, CancellationToken.None, null);
        service.Remove("mp1", ["copy/Song"], "cleared");
        Assert.False(Directory.Exists(Path.Combine(root, "copy", "Song")));
        Assert.Equal(ItemImportStatus.Missing, Item(service, "copy/Song").Status);
        Assert.False(ImportedContent.Usable(root, "copy", "Song"));
    }

    [Fact]
    public void ImportScreenListsTheGamesAndImportsAnItemFromTheDiscThePlayerPicks()
    {
        string root = Directory.CreateTempSubdirectory().FullName, disc = Path.Combine(root, "Game.iso");
        using (Stream s = Disc(), f = File.Create(disc)) s.CopyTo(f);
        var screen = new MphRecomp.Frontend.ImportGames(root) { Popup = new MphRecomp.Frontend.MenuPopup() };
        // the program carries no recipes: the screen's service is given the test's
        typeof(MphRecomp.Frontend.ImportGames).GetField("_service", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(screen, Service(root, Recipe("Song", Sha1(Song))));
        Assert.Equal(["mp1", "mp2", "mp3", "mp4"], screen.Service.Games.Select(g => g.Id));
        var pick = MphRecomp.Frontend.ImportHost.Pick;
        MphRecomp.Frontend.ImportHost.Pick = (request, picked) => picked(new MphRecomp.Frontend.ImportPicked(disc, "Game.iso"));
        try
        {
            screen.ImportOne("mp1", screen.Game("mp1").Items.Single());
            screen.Tick();   // the picked disc, then the question
            Assert.Equal("import song from game.iso?", screen.Popup.Text);
            screen.Popup.Press(MphRecomp.Frontend.MenuKeys.A);
            screen.Popup.Press(MphRecomp.Frontend.MenuKeys.B);   // no copies of the disc's files
            while (screen.Busy) { Thread.Sleep(1); screen.Tick(); }
            Assert.Equal("song imported.", screen.Popup.Text);
            Assert.Equal(Song, File.ReadAllBytes(Path.Combine(root, "copy", "Song", "song.dsp")));
        }
        finally
        {
            MphRecomp.Frontend.ImportHost.Pick = pick;
        }
    }

    // The import screen from the start, its service given the test's recipe, on the typed input; what it printed.
    static (int Code, string[] Printed) RunImportScreen(string root, string input)
    {
        var screen = new MphRecomp.Frontend.ImportGames(root) { Popup = new MphRecomp.Frontend.MenuPopup() };
        typeof(MphRecomp.Frontend.ImportGames).GetField("_service", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(screen, Service(root, Recipe("Song", Sha1(Song))));
        var printed = new StringWriter();
        int code = Program.RunImport(screen, new Stubs.HeadlessWindow(new StringReader(input), printed), printed);
        return (code, printed.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray());
    }

    [Fact]
    public void ImportScreenFromTheStartImportsTheGameFromAPathTypedOnTheInput()
    {
        string root = Directory.CreateTempSubdirectory().FullName, disc = Path.Combine(root, "My Game.iso");
        using (Stream s = Disc(), f = File.Create(disc)) s.CopyTo(f);
        (int code, string[] printed) = RunImportScreen(root, $"A\n{disc}\nB\n");   // the game's row, the disc, no copies
        Assert.Equal(0, code);
        Assert.Equal(["import | focus: METROID PRIME", "pick metroid prime (.iso, .wbfs, .rvz, .wia): type its path"], printed[..2]);
        Assert.StartsWith("import | focus: METROID PRIME | popup: you can also make a copy", printed[2]);
        Assert.Equal("import | focus: METROID PRIME | popup: game successfully imported. [OK]", printed[^1]);
        Assert.Equal(Song, File.ReadAllBytes(Path.Combine(root, "copy", "Song", "song.dsp")));
        Assert.True(ImportedContent.Usable(root, "copy", "Song"));
    }

    [Fact]
    public void ImportScreenFromTheStartRefusesATypedPathThatIsNoDisc()
    {
        string root = Directory.CreateTempSubdirectory().FullName, junk = Path.Combine(root, "notes.iso");
        File.WriteAllBytes(junk, new byte[0x1000]);
        (int code, string[] printed) = RunImportScreen(root, $"A\n{junk}\nB\n");
        Assert.Equal(0, code);
        Assert.Equal("import | focus: METROID PRIME | popup: it isn't a gamecube or wii disc image. [OK]", printed[^1]);
        Assert.False(ImportedContent.Usable(root, "copy", "Song"));
        Assert.DoesNotContain("notes.iso", File.ReadAllText(Path.Combine(root, "import", "sources.json")));
    }

    [Fact]
    public void PyJsonWritesAsPythonsJsonDumps()
    {
        var o = new PyJson.Obj { { "a", 1 }, { "b", new List<object> { 1.0, 0.1f, 1e-05, 1e16, 12345.678, "\u00e9\n" } }, { "c", new PyJson.Obj() }, { "d", true }, { "e", null } };
        Assert.Equal("{\r\n \"a\": 1,\r\n \"b\": [\r\n  1.0,\r\n  0.10000000149011612,\r\n  1e-05,\r\n  1e+16,\r\n  12345.678,\r\n  \"\\u00e9\\n\"\r\n ],\r\n" +
            " \"c\": {},\r\n \"d\": true,\r\n \"e\": null\r\n}", PyJson.Dump(o, 1, "\r\n"));
    }
}

internal static class BinBytes
{
    public static Bin Add(this Bin b, byte[] data) { b.B.AddRange(data); return b; }
}

/// <summary>The Retro and Retro3 readers on small files written here.</summary>
public class RetroReaderTests
{
    private static readonly byte[] Ramp = [0x00, .. Enumerable.Repeat((byte)0x11, 7)];   // with a first coefficient of 1.0: +1 a sample

    private static Bin Coefs(Bin b) => b.U16(2048).Zero(30);

    // --- archives ---

    internal static byte[] Archive(params (string Type, uint Id, bool Packed, byte[] Data)[] res)
    {
        var b = new Bin().U16(3).U16(5).U32(0).U32(0).U32((uint)res.Length);
        int at = b.Pos + 20 * res.Length;
        foreach (var r in res) { b.U32(r.Packed ? 1u : 0).Tag(r.Type).U32(r.Id).U32((uint)r.Data.Length).U32((uint)at); at += r.Data.Length; }
        foreach (var r in res) b.B.AddRange(r.Data);
        return [.. b.B];
    }

    [Fact]
    public void ArchiveGivesStoredZlibAndSegmentedResources()
    {
        byte[] plain = "abcabcabcxyz"u8.ToArray();
        var z = new MemoryStream();
        using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) zs.Write(plain);
        // an LZO segment (three literals, a 6-byte match 3 back, the end marker), then 3 stored bytes
        byte[] lzo = [0x00, 0x09, 0x14, .. "abc"u8, 0xA8, 0x00, 0x11, 0x00, 0x00, 0xFF, 0xFD, .. "xyz"u8];
        var pak = new Pak(Archive(("TXTR", 0x100, false, plain), ("CMDL", 0x101, true, [0, 0, 0, 12, .. z.ToArray()]),
            ("ANCS", 0x102, true, [0, 0, 0, 12, .. lzo])));
        Assert.Equal([0x100u, 0x101u, 0x102u], pak.Order);
        Assert.All(pak.Order, id => Assert.Equal(plain, pak.Get(id)));
        Assert.Equal(("TXTR", "ANCS"), (pak.TypeOf(0x100), pak.TypeOf(0x102)));
        Assert.False(pak.Contains(0x103));
        Assert.Null(pak.TypeOf(0x103));
    }

    [Fact]
    public void ArchiveOfAnotherVersionOrWithAResourcePastItsEndIsRefused()
    {
        byte[] good = Archive(("TXTR", 1, false, [1, 2, 3]));
        byte[] other = [.. good];
        other[3] = 4;
        Assert.Throws<InvalidDataException>(() => new Pak(other));
        Assert.Throws<InvalidDataException>(() => new Pak(good[..^1]));
    }

    [Fact]
    public void CorruptionArchiveReadsItsTableAndCompressedBlocks()
    {
        byte[] cmpd = [.. new Bin().Tag("CMPD").U32(2).U32(0x4000005).U32(5).U32(5).U32(3).Tag("world").U16(0xFFFD).Tag("!!!").B];
        var rshd = new Bin().U32(2).U32(0).Tag("TXTR").U64(0xA1).U32(5).U32(0).U32(1).Tag("CMDL").U64(0xA2).U32((uint)cmpd.Length).U32(5);
        var b = new Bin().U32(2).U32(0x40).Zero(56).U32(3).Tag("STRG").U32(4).Tag("RSHD").U32((uint)rshd.Pos).Tag("DATA").U32((uint)(5 + cmpd.Length)).Align(0x80);
        b.U32(0).B.AddRange(rshd.B);
        b.Tag("hello").B.AddRange(cmpd);
        var pak = new Pak3([.. b.B], "test.pak");
        var set = new Pak3Set([pak]);
        Assert.Equal([0xA1UL, 0xA2UL], pak.Order);
        Assert.Equal(0x80 + 4 + rshd.Pos, pak.DataOffset);
        Assert.Equal("world!!!"u8.ToArray(), set.Get(0xA2));
        Assert.Equal("hello"u8.ToArray(), set.Get(0xA1));
        Assert.Equal("TXTR", set.TypeOf(0xA1));
        Assert.Null(set.TypeOf(0xA3));
        b.B[3] = 3;
        Assert.Throws<InvalidDataException>(() => new Pak3([.. b.B], "other.pak"));
        Assert.Throws<InvalidDataException>(() => new Pak3([.. b.B[..0x40]], "short.pak"));
    }

    // --- textures ---

    [Fact]
    public void TextureDecodesItsTilesColourTablesAndColourFormats()
    {
        // CMPR 8x8: four 4x4 blocks, each all its first colour
        var t = new Bin().U32(10).U16(8).U16(8).U32(1);
        foreach (int c in new[] { 0xF800, 0x07E0, 0x001F, 0xFFFF }) t.U16(c).U16(0).U32(0);
        byte[] rgba = Txtr.Decode([.. t.B], out uint f, out int w, out int h)!;
        Assert.Equal((10u, 8, 8), (f, w, h));
        Assert.Equal([255, 0, 0, 255], rgba[..4]);
        Assert.Equal([0, 255, 0, 255], rgba[16..20]);
        Assert.Equal([0, 0, 255, 255], rgba[128..132]);
        Assert.Equal([255, 255, 255, 255], rgba[^4..]);
        // C4 through an RGB5A3 table: every texel entry 1, opaque red
        var c4 = new Bin().U32(4).U16(8).U16(8).U32(1).U32(2).U16(16).U16(1).U16(0).U16(0xFC00).Zero(28);
        c4.B.AddRange(Enumerable.Repeat((byte)0x11, 32));
        Assert.Equal([255, 0, 0, 255], Txtr.Decode([.. c4.B], out _, out _, out _)![^4..]);
        // RGB565 as the Brawl decoder hands it over
        byte[] px = new byte[32];
        px[0] = 0xF8; px[31] = 0x1F;
        byte[] brawl = BrawlPixels.Decode(px, BrawlPixels.RGB565, 4, 4);
        Assert.Equal([255, 0, 0, 255], brawl[..4]);
        Assert.Equal([0, 0, 255, 255], brawl[^4..]);
        Assert.Null(Txtr.Decode([.. new Bin().U32(9).U16(4).U16(4).U32(1).Zero(64).B], out _, out _, out _));
        Assert.Throws<InvalidDataException>(() => Txtr.Decode([.. new Bin().U32(7).U16(8).U16(8).U32(1).Zero(16).B], out _, out _, out _));
    }

    // --- models and skeletons ---

    /// <summary>A four-position quad as one strip, its normal, its texcoords, one material set.</summary>
    internal static byte[] Model(int version, byte[] materialSet)
    {
        var sections = new List<byte[]> { new Bin().Add(materialSet).Align(32).B.ToArray() };
        Bin Sec() => new();
        var pos = Sec();
        foreach (var (x, y) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) }) pos.F32(x).F32(y).F32(0);
        var uv = Sec();
        for (int i = 0; i < 4; i++) uv.F32(i).F32(-i);
        var surface = Sec().Zero(12).U32(0).U16(0x8000).U16(0).Zero(12).Zero(12).Zero(version >= 4 ? 4 : 0).Align(32);
        surface.U8(0x98).U16(4);
        for (int i = 0; i < 4; i++) surface.U16(i).U16(0).U16(i);
        surface.U8(0);
        foreach (var s in new[] { pos, Sec().F32(0).F32(0).F32(1), Sec(), uv, Sec().U32(1).U32(32), surface }) sections.Add([.. s.Align(32).B]);
        var b = new Bin().U32(0xDEADBABE).U32((uint)version).U32(0).Zero(24).U32((uint)sections.Count).U32(1);
        foreach (var s in sections) b.U32((uint)s.Length);
        b.Align(32);
        foreach (var s in sections) b.B.AddRange(s);
        return [.. b.B];
    }

    internal static byte[] RetroMaterialSet()
    {
        var m = new Bin().U32(8).U32(1).U32(0).U32(0x30F).U32(0).U32(1).U8(1).U8(2).U8(3).U8(4).U16(0).U16(1).U32(1).U32(1).U32(1);
        m.U32(15 | 8 << 5 | 10 << 10 | 15 << 15).U32(7 | 4 << 5 | 5 << 10 | 7 << 15).U32(0x100 | 2 << 9).U32(0x100).U8(0).U8(0x1C).U8(0x0C).U8(4);
        m.U16(0).U8(0).U8(0).U32(1).U32(4 << 4 | 30 << 9).U32(24).U32(1).U32(2).F32(0).F32(0).F32(0.5f).F32(0.25f);
        return [.. new Bin().U32(1).U32(0xAABBCCDD).U32(1).U32((uint)m.Pos).B, .. m.B];
    }

    [Fact]
    public void ModelGivesPositionsStripTrianglesMaterialsAndSkin()
    {
        var files = new Dictionary<uint, byte[]>
        {
            [1] = Model(2, RetroMaterialSet()),
            [2] = [.. new Bin().U32(1).U32(1).U32(5).F32(1).U32(4).B],
        };
        Cmdl m = Cmdl.Load(id => files[id], 1, 2);
        Assert.Equal((4, 2, 1), (m.PositionCount, m.TriangleCount, m.MaterialSets));
        Assert.Equal([1f, 1f, 0f], m.Positions[9..]);
        // the strip's second triangle is turned: 2, 1, 3
        Assert.Equal([0, 1, 2, 2, 1, 3], m.Triangles.Select(c => c.P));
        Assert.Equal([3f, -3f], m.Uv0[(m.Triangles[5].T0 * 2)..][..2]);
        Assert.Equal(-1, m.Triangles[0].T1);
        Cmdl.Material mat = m.Materials[0];
        Assert.Equal([0xAABBCCDDu], mat.TexIds);
        Assert.Equal([1, 2, 3, 4], mat.Konst[0]);
        Assert.Equal([15, 8, 10, 15], mat.Stages[0].ColorIn);
        Assert.Equal((1, 2, 4, 0x0C), (mat.Stages[0].ColorOp.Clamp, mat.Stages[0].ColorOp.Out, mat.Stages[0].Ras, mat.Stages[0].KColor));
        Assert.Equal((4, 30, 0.25f), (mat.TexGens[0].Src, mat.TexGens[0].Mtx, mat.UvAnims[0]!.Params[3]));
        Assert.Equal((1, 0), (mat.BlendSrc, mat.BlendDst));
        Assert.Equal([(5u, 1f)], m.Skin![3]);
    }

    [Fact]
    public void ModelWithBadMagicOrOfAnotherVersionOrWithoutTheMaterialSetIsRefused()
    {
        byte[] good = Model(2, RetroMaterialSet());
        Assert.Throws<InvalidDataException>(() => Cmdl.Load(_ => good, 1, null, 1));
        Assert.Throws<InvalidDataException>(() => Cmdl.Load(_ => Model(5, RetroMaterialSet()), 1));
        good[0] = 0;
        Assert.Throws<InvalidDataException>(() => Cmdl.Load(_ => good, 1));
    }

    internal static byte[] Skeleton(bool echoes)
    {
        var b = new Bin().U32(2);
        foreach (var (id, parent, z, link) in new[] { (3u, 3u, 1f, 4u), (4u, 3u, 2f, 3u) })
        {
            b.U32(id).U32(parent).F32(0).F32(0).F32(z);
            if (echoes) b.Zero(12).F32(1).Zero(12).F32(1);
            b.U32(1).U32(link);
        }
        b.U32(2).U32(3).U32(4).U32(2).Tag("root").U8(0).U32(3).Tag("head").U8(0).U32(4);
        return [.. b.B];
    }

    [Fact]
    public void SkeletonGivesBonesWithParentsPositionsAndNamesInBothLayouts()
    {
        foreach (bool echoes in new[] { false, true })
        {
            Cinf c = Cinf.Load(Skeleton(echoes));
            Assert.Equal([3u, 4u], c.SortedIds());
            Assert.Equal((3u, "head", 2.0), (c.Bones[4].Parent, c.Bones[4].Name, c.Bones[4].Z));
        }
        Assert.Throws<InvalidDataException>(() => Cinf.Load(Skeleton(false)[..40]));
    }

    [Fact]
    public void CorruptionModelTurnsItsPassesIntoAGxProgramAndReadsItsSkin()
    {
        var mat = new Bin().U32(0).Zero(8).U32(0x30F).Zero(12).Tag("PASS").U32(24).Tag("CLR ").U32(0).U64(0x1111).U32(0).U32(0);
        mat.Tag("INT ").Tag("OPAC").U32(128).Tag("END ");
        byte[] set = [.. new Bin().U32(1).U32((uint)mat.Pos).B, .. mat.B];
        Cmdl3 m = Cmdl3.Load(Model(5, set));
        Assert.Equal((4, 2), (m.PositionCount, m.TriangleCount));
        GxMaterial3 gx = Material3Gx.ToGx(m.Materials[0]);
        Assert.Equal([0x1111UL], gx.TexIds);
        Assert.Equal([15, 8, 10, 15], gx.Stages[0].ColorIn);
        Assert.Equal((4, 30), (gx.TexGens[0].Src, gx.TexGens[0].Mtx));
        Assert.Equal((4, 5), (gx.BlendSrc, gx.BlendDst));
        var skin = Skin3.Load([.. new Bin().Tag("SKIN").U32(1).U32(1).U32(1).U32(2).F32(1).U32(4).B], m.PositionCount, m.SkinOrder, m.TrianglePositions());
        Assert.All(skin, e => Assert.Equal([(2u, 1f)], e));
        Assert.Throws<InvalidDataException>(() => Skin3.Load([.. new Bin().Tag("SKIN").U32(1).U32(1).U32(1).U32(2).F32(1).U32(2).B], 4, m.SkinOrder, m.TrianglePositions()));
        Assert.Throws<InvalidDataException>(() => Cmdl3.Load(Model(2, RetroMaterialSet())));
    }

    // --- animation ---

    /// <summary>One channel (bone 7), three keys of which the middle one is left out: a turn
    /// about z from 60 to 120 degrees and a move along x from 1 to 2.</summary>
    internal static byte[] Animation(uint version, bool echoes)
    {
        var b = new Bin().U32(version).U32(0);
        if (echoes) b.U16(0); else b.U32(0x1234).U32(0);
        b.F32(2 / 30f).F32(1 / 30f).U32(0).U32(0).U32(90).F32(0.5f);
        if (echoes) b.F32(1);
        b.U32(1).U32(0).U32(3).U32(0b101).U32(0);
        if (!echoes) b.U32(1);
        if (echoes) b.U8(7); else b.U32(7);
        b.U16(3).U16(0).U8(0).U16(0).U8(0).U16(30).U8(8);   // rotation: z 30 (sin 30 degrees), 8-bit deltas
        b.U16(3).U16(2).U8(4).U16(0).U8(4).U16(0).U8(4);    // translation: x 2 (times 0.5), 4-bit deltas
        if (echoes) b.U16(0);
        // the last key: w sign 0, z + 30, x + 2
        return [.. b.U32(30 << 1 | 2 << 9).Zero(16).B];
    }

    [Fact]
    public void CompressedAnimationDecodesItsKeysAndFillsTheMissingOne()
    {
        foreach (var a in new[] { Import.Retro.Anim.Load(Animation(2, false)), Import.Retro.Anim.Load(Animation(2, true), echoesEndian: true), Anim3.Load(Animation(3, true)) })
        {
            Assert.Equal((3, 1 / 30.0), (a.Keys, a.Tick), new Tolerance());
            Assert.Equal([0, 0, 0.5, Math.Sqrt(0.75)], a.Rot[7][0], new Tolerance());
            Assert.Equal([0, 0, Math.Sqrt(0.5), Math.Sqrt(0.5)], a.Rot[7][1], new Tolerance());
            Assert.Equal([1.5, 0, 0], a.Trans[7][1], new Tolerance());
            a.Sample(1.5 / 30, out var rot, out var trans);
            Assert.Equal(1.75, trans[7][0], 1e-6);
            Assert.Equal(Math.Sin(52.5 * Math.PI / 180), rot[7][2], 1e-2);
        }
        Assert.Throws<InvalidDataException>(() => Import.Retro.Anim.Load(Animation(5, false)));
        Assert.Throws<InvalidDataException>(() => Import.Retro.Anim.Load(Animation(2, false)[..40]));
        Assert.Throws<InvalidDataException>(() => Anim3.Load(Animation(2, true)));
    }

    private sealed class Tolerance : IEqualityComparer<double>, IEqualityComparer<(int, double)>
    {
        public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-5;
        public int GetHashCode(double d) => 0;
        public bool Equals((int, double) x, (int, double) y) => x.Item1 == y.Item1 && Equals(x.Item2, y.Item2);
        public int GetHashCode((int, double) d) => 0;
    }

    /// <summary>One character, then (past bytes left unread) the animation set.</summary>
    internal static byte[] CharacterSet(int version)
    {
        var b = new Bin().U16(1).U16(1).U32(1);
        b.U32(0).U16(version).Tag("Pirate").U8(0).U32(0xC1).U32(0xC2).U32(0xC3).U32(0).Tag("PAS4").Zero(40);
        b.U16(4).U32(2);
        b.Tag("idle").U8(0).U32(0).U32(0xA1).U32(0).Tag("idle").U8(0).F32(1).U32(0);
        b.Tag("walk").U8(0).U32(4).U32(2);
        foreach (uint id in new uint[] { 0xA2, 0xA3 }) b.U32(0).U32(id).U32(id - 0xA1).Tag("step").U8(0).F32(1).U32(0);
        b.U32(0).U32(3).U32(0).F32(0).F32(0).U32(0);
        return [.. b.U32(1).U32(0xA1).U32(0xE1).B];
    }

    [Fact]
    public void CharacterSetFindsItsCharactersClipsAndEventResources()
    {
        byte[] ancs = CharacterSet(6);
        Assert.Equal((0xC1u, 0xC2u, 0xC3u), Ancs.FindCharacter(ancs, "Pirate"));
        Ancs.AnimSet set = Ancs.Parse(ancs).Set!;
        Assert.Equal(["idle", "walk"], set.Anims.Select(a => a.Item1));
        Assert.Equal([0xA2u, 0xA3u], Ancs.Prims(set.Anims[1].Item2).Select(p => p.AnimId));
        Assert.Equal(("Sequence", 2u), (set.Anims[1].Item2.Kind, Ancs.Prims(set.Anims[1].Item2)[1].PrimId));
        Assert.Equal([(0xA1u, 0xE1u)], set.Resources);
        Assert.Equal(-1, set.EventsAt);
        // an Echoes character's set is followed by its event sets
        byte[] echoes = CharacterSet(10);
        Assert.Equal(echoes.Length - 12, Ancs.Parse(echoes).Set!.EventsAt);
        Assert.Throws<InvalidDataException>(() => Ancs.FindCharacter(ancs, "Trooper"));
    }

    [Fact]
    public void CorruptionCharacterNamesItsResourcesAndAnimationsByTheirIds()
    {
        var types = new Dictionary<ulong, string> { [0x1111222233334444] = "CMDL", [0x1111222233335555] = "CINF", [0x1111222233336666] = "ANIM" };
        var b = new Bin().U8(0).Tag("Chozo").U8(0).U64(0x1111222233334444).U32(0).U64(0x1111222233335555).U32(1);
        b.Tag("run").U8(0).U32(0).U64(0x1111222233336666).U32(0).Tag("run").U8(0).F32(1).U32(0);
        var (name, ids) = Char3.CharIds([.. b.B], id => types.GetValueOrDefault(id));
        Assert.Equal("Chozo", name);
        Assert.Equal([("CMDL", 0x1111222233334444UL), ("CINF", 0x1111222233335555UL), ("ANIM", 0x1111222233336666UL)], ids);
        var anims = Char3.Animations([.. b.B], id => types.GetValueOrDefault(id) == "ANIM");
        Assert.Equal("run", Assert.Single(anims).Item1);
        Assert.Equal(0x1111222233336666UL, Char3.Prims(anims[0].Item2)[0].AnimId);
        Assert.Throws<InvalidDataException>(() => Char3.CharIds([0, 1, 2], _ => null));
    }

    // --- areas and state machines ---

    /// <summary>An Echoes area of one ACTR object, its root holding the editor fields, a leaf and the more property given.</summary>
    internal static byte[] Area(int objectSizeExtra = 0, byte[]? more = null)
    {
        Bin Prop(uint id, byte[] data) => new Bin().U32(id).U16(data.Length).Add(data);
        var xfrm = new Bin();
        foreach (float v in new[] { 1f, 2, 3, 0, 0, 90, 1, 1, 1 }) xfrm.F32(v);
        byte[] editor = [.. new Bin().U16(3).Add([.. Prop(0x494E414D, "crate\0"u8.ToArray()).B]).Add([.. Prop(0x5846524D, [.. xfrm.B]).B])
            .Add([.. Prop(0x41435456, [0]).B]).B];
        byte[] root = [.. new Bin().U16(more == null ? 2 : 3).Add([.. Prop(0x255A4580, editor).B]).Add([.. Prop(0x12345678, [0xAA, 0xBB, 0xCC, 0xDD]).B]).Add(more ?? []).B];
        var obj = new Bin().U32(0x00100005).U16(1).Tag("ZERO").Tag("ACTV").U32(0x00100006).Add([.. Prop(0xFFFFFFFF, root).B]);
        byte[] scly = [.. new Bin().Tag("SCLY").U8(1).U32(1).Tag("ACTR").U16(obj.Pos + objectSizeExtra).Add([.. obj.B]).B];
        byte[] scgn = [.. new Bin().Tag("SCGN").U8(1).U32(0).B];
        byte[] packed = [.. new Bin().U16(-(scly.Length + scgn.Length)).Add(scly).Add(scgn).B];
        var b = new Bin().U32(0xDEADBEEF).U32(Mrea.Version).Zero(48).U32(0).U32(1).U32(2).U32(0).U32(0).U32(1).Zero(32).U32(1).Align(32);
        b.U32((uint)scly.Length).U32((uint)scgn.Length).Align(32);
        b.U32(0).U32((uint)(scly.Length + scgn.Length)).U32((uint)packed.Length).U32(2).Align(32);
        return [.. b.Zero((32 - packed.Length % 32) % 32).Add(packed).B];
    }

    [Fact]
    public void EchoesAreaGivesItsScriptObjectsPropertyTreesAndEditorFields()
    {
        Mrea area = Mrea.Read(Area());
        Mrea.ScriptObject o = Assert.Single(area.ReadScripts(includeGenerated: true));
        Assert.Equal(("ACTR", 0x00100005u, "crate", false, 0), (o.Type, o.Id, o.Name, o.Active, o.Layer));
        Assert.Equal([1f, 2, 3, 0, 0, 90, 1, 1, 1], o.Transform);
        Assert.Equal([("ZERO", "ACTV", 0x00100006u)], o.Connections);
        Mrea.Property leaf = o.Root.Find(0x12345678)!;
        Assert.Equal(0xAABBCCDDu, leaf.U32);
        Assert.Null(leaf.Children);
        Assert.Equal(3, o.Root.Find(0x255A4580)!.Children!.Count);
    }

    [Fact]
    public void AreaOfAnotherGameOrWithAnObjectPastItsLayerIsRefused()
    {
        byte[] prime = Area();
        prime[7] = 0x0F;
        Assert.Throws<InvalidDataException>(() => Mrea.Read(prime));
        Assert.Throws<InvalidDataException>(() => Mrea.Read(Area(objectSizeExtra: 50)).ReadScripts());
    }

    [Fact]
    public void StateMachineRunsFromStartThroughATimedTransition()
    {
        var b = new Bin().Tag("FSM2").U32(1).U32(2).U32(1).U32(0);
        b.Tag("Start").U8(0).U32(1).U32(1).U32(0).Tag("Pursue").U8(0).U32(0);
        b.Tag("Delay").U8(0).F32(1).U8(0).U32(1).U32(0).U32(1);
        Fsm fsm = Fsm.Load([.. b.B]);
        var run = new Campaign.Retro.Fsm2Runner(fsm);
        run.Condition = (name, arg) => name == "Delay" && run.TimeInState >= arg;
        run.Start();
        run.Tick(0.5f);
        Assert.Equal("Start", run.StateName);
        run.Tick(0.6f);
        Assert.Equal("Pursue", run.StateName);
        Assert.Throws<InvalidDataException>(() => Fsm.Load([.. new Bin().Tag("AFSM").Zero(16).B]));
    }

    // --- sound ---

    [Fact]
    public void DspFrameDecodesToKnownSamples()
    {
        short[] coefs = [2048, 0, .. new short[14]];
        var st = new DspAdpcm.ChannelState();
        var output = new short[14];
        DspAdpcm.DecodeFrame(Ramp, coefs, ref st, output);
        Assert.Equal(Enumerable.Range(1, 14).Select(i => (short)i), output);
        // shift 4, every delta -1: 16 down each sample
        DspAdpcm.DecodeFrame([0x04, .. Enumerable.Repeat((byte)0xFF, 7)], coefs, ref st, output);
        Assert.Equal((short)-2, output[0]);
        Assert.Equal(((short)-210, 14 - 16 * 14), (st.Held, st.Hist1));
    }

    private static byte[] Rs03(int samples)
    {
        var b = new Bin().U32(0x52530003).U32(1).U32((uint)samples).U32(32000).U32(16).U16(1).U16(0).U32(18).U32(31);
        return [.. Coefs(b).Zero(0x20).Add(Ramp).Add(Ramp).B];
    }

    [Fact]
    public void Rs03StreamPlaysThroughItsLoop()
    {
        byte[] file = Rs03(28);
        Assert.True(PrimeMusic.MusicFormats.Looks("rs03", file));
        var music = PrimeMusic.MusicFormats.Open("rs03", [file]);
        Assert.Equal((1, 32000, 28, true, 14, 28), (music.Channels, music.SampleRate, music.SampleCount, music.Loops, music.LoopStart, music.LoopEnd));
        var reader = music.OpenReader();
        var pcm = new short[30];
        Assert.Equal(30, reader.Read(pcm, 30));
        Assert.Equal([.. Enumerable.Range(1, 28), 15, 16], pcm.Select(s => (int)s));
        Assert.False(reader.Finished);
        Assert.Throws<InvalidDataException>(() => new RetroStream(Rs03(100)));
        Assert.False(RetroStream.IsRetroStream(Rs03(28)[..0x40]));
    }

    /// <summary>A sound group: sound 5 plays macro 7, which starts sample 3 (looping over its second half
    /// or not) at its root key and waits for its end.</summary>
    private static byte[] SoundGroup(bool loops = false)
    {
        byte[] macro = [.. new Bin().U32(4).U32(32).U16(7).U16(0).U32(3 << 8 | 0x10).U32(0).U32(1 << 24 | 7).U32(0).U32(0).U32(0).U32(0xFFFFFFFF).B];
        byte[] sounds = [.. new Bin().U32(0).U16(0).U16(1).Zero(20).U32(32).U16(1).U16(0).U16(5).U16(7).U8(0).U8(1).U8(127).U8(64).U8(60).U8(0).B];
        byte[] table = [.. Coefs(new Bin().U16(3).U16(0).U32(0).Zero(4).U8(60).U8(0).U16(16000).U32(28).U32(loops ? 14u : 0).U32(loops ? 14u : 0).U32(64).U16(0xFFFF).Zero(38)).B];
        byte[][] blobs = [macro, sounds, table, [.. Ramp, .. Ramp]];
        var b = new Bin().U32(1).Tag("grp").U8(0).U16(0);
        foreach (byte[] blob in blobs) b.U32((uint)blob.Length);
        foreach (byte[] blob in blobs) b.Add(blob);
        return [.. b.B];
    }

    [Fact]
    public void SoundLookupAndGroupRenderASoundToAWave()
    {
        short[] lookup = MusyX.Lookup([.. new Bin().U32(3).U16(0xFFFF).U16(5).U16(2).B]);
        Assert.Equal((5, -1, -1), (MusyX.Translate(lookup, 1), MusyX.Translate(lookup, 0), MusyX.Translate(lookup, 9)));
        Agsc group = Agsc.Parse(SoundGroup());
        Agsc.Rendered r = group.Render((ushort)MusyX.Translate(lookup, 1))!;
        Assert.Equal(16000, r.Rate);
        Assert.Equal(Enumerable.Range(1, 28).Select(i => (short)i), r.Pcm);
        Assert.Equal(["start sample 3 at key 60", "wait 28", "end"], r.Steps);
        Assert.Empty(r.Loop);
        Assert.Null(group.Render(6));
        // a looping sample waited on plays forever: its loop comes apart
        Agsc.Rendered loop = Agsc.Parse(SoundGroup(loops: true)).Render(5)!;
        Assert.Equal((0, "wait forever"), (loop.Pcm.Length, loop.Steps[1]));
        Assert.Equal(Enumerable.Range(15, 14).Select(i => (short)i), loop.Loop);
        string wav = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.wav");
        MusyX.WriteWav(wav, r.Pcm, r.Rate);
        byte[] w = File.ReadAllBytes(wav);
        Assert.Equal((44 + 56, "RIFF", 16000, (short)28), (w.Length, Encoding.ASCII.GetString(w, 0, 4), BitConverter.ToInt32(w, 24), BitConverter.ToInt16(w, 98)));
        Assert.Throws<InvalidDataException>(() => MusyX.Lookup([.. new Bin().U32(3).U16(1).B]));
    }

    [Fact]
    public void CorruptionClipDecodesItsDspData()
    {
        var b = new Bin().Tag("CSMP").U32(1).Tag("INFO").U32(4).U32(0).Tag("DATA").U32(0x68);
        b.U32(14).U32(16).U32(22050).U16(1).U16(0).Zero(12);
        Coefs(b).U16(3).Zero(0x22).Add(Ramp);
        var (pcm, rate, loops, mult) = Caud3.Decode([.. b.B]);
        Assert.Equal((22050, true, 3), (rate, loops, mult));
        Assert.Equal(Enumerable.Range(1, 14).Select(i => (short)i), pcm);
        Assert.Throws<InvalidDataException>(() => Caud3.Decode([.. "CAUD"u8, .. b.B[4..]]));
        Assert.Throws<InvalidDataException>(() => Caud3.Decode([.. b.B[..40]]));
    }
}

/// <summary>The Beyond readers on small files written here: forms, archives, textures, models and character files.</summary>
public class BeyondReaderTests
{
    // --- writers for the forms the readers take ---

    internal static byte[] Form(string type, params (string Tag, byte[] Data)[] chunks)
    {
        var body = new Bin(false);
        foreach (var (tag, data) in chunks) body.Tag(tag).U64((ulong)data.Length).Zero(12).Add(data);
        return [.. new Bin(false).Tag("RFRM").U64((ulong)body.Pos).U64(0).Tag(type).U32(0).U32(0).Add([.. body.B]).B];
    }

    internal static byte[] Pack(params (string Type, Guid Id, byte[] Asset, byte[]? Side)[] assets)
    {
        int sides = assets.Count(a => a.Side != null);
        long at = 32 + (24 + 4 + 36 * assets.Length) + (24 + 4 + 32 * sides) + 24;
        Bin dir = new Bin(false).U32((uint)assets.Length), meta = new Bin(false).U32((uint)sides), data = new(false);
        foreach (var (type, id, asset, side) in assets)
        {
            dir.Tag(type).Add(id.ToByteArray()).U64((ulong)at).U64((ulong)asset.Length);
            data.Add(asset);
            at += asset.Length;
            if (side == null) continue;
            meta.Add(id.ToByteArray()).U64((ulong)at).U64((ulong)side.Length);
            data.Add(side);
            at += side.Length;
        }
        return Form("PACK", ("ADIR", [.. dir.B]), ("META", [.. meta.B]), ("DATA", [.. data.B]));
    }

    private static Bin Str(Bin b, string s) => b.U32((uint)Encoding.UTF8.GetByteCount(s)).Add(Encoding.UTF8.GetBytes(s));

    /// <summary>A character file: nodes (id, parent, name, rest translation), one render context's bone ids, and clips.</summary>
    internal static byte[] Character((uint Id, int Parent, string Name, float[] T)[] nodes, ushort[] bones, params (string Name, int Frames, byte[] Data)[] clips)
    {
        var node = new Bin(false).U32((uint)nodes.Length);
        foreach (var n in nodes) Str(node.U32(n.Id).I32(n.Parent).F32(1).F32(0).F32(0).F32(0).F32(n.T[0]).F32(n.T[1]).F32(n.T[2]), n.Name);
        var ctx = new Bin(false).U32(1).U32((uint)bones.Length);
        foreach (ushort b in bones) ctx.U16(b);
        var anim = new Bin(false).U32((uint)clips.Length);
        foreach (var c in clips) Str(anim, c.Name).U32(0).F32(1).U32((uint)c.Frames).U32((uint)c.Data.Length).Add(c.Data);
        return Form("CHPR", ("NODE", [.. node.B]), ("RCTX", [.. ctx.B]), ("ANIM", [.. anim.B]));
    }

    /// <summary>A TXTR of one 4x4 block whose surface is stored raw after the form.</summary>
    private static (byte[] Asset, byte[] Side) Texture(int format, byte[] block)
    {
        byte[] form = Form("TXTR", ("HEAD", [.. new Bin(false).U32(1).U32((uint)format).U32(4).U32(4).U32(1).U32(0).U32(1).B]));
        var side = new Bin(false).Zero(20).U32(512).U32(1).U8(0).U32((uint)form.Length).U32((uint)block.Length)
            .U32(0).U32((uint)block.Length).U32(0).U32((uint)block.Length).Zero(32);
        return ([.. form, .. block], [.. side.B]);
    }

    private static readonly byte[] Bc1 = [0x00, 0xF8, 0x1F, 0x00, 0x24, 0, 0, 0];   // red, blue; texel 1 blue, texel 2 two thirds red

    private static byte[] Texel(byte[] rgba, int i) => rgba[(4 * i)..(4 * i + 4)];

    // --- archives and forms ---

    [Fact]
    public void ArchiveGivesAnAssetAndItsSideDataToTheTextureReader()
    {
        var id = Guid.NewGuid();
        var (asset, side) = Texture(20, Bc1);
        using var pak = new BeyondArchive(new MemoryStream(Pack(("TXTR", id, asset, side))), "test.pak");
        Assert.True(pak.Contains(id) && pak.GetEntry(id).HasSideData);
        Assert.Equal(side, pak.ReadSideData(id));
        byte[] rgba = BeyondTexture.Read(pak, id).DecodeRgba();
        Assert.Equal(64, rgba.Length);
        Assert.Equal([255, 0, 0, 255], Texel(rgba, 0));
        Assert.Equal([0, 0, 255, 255], Texel(rgba, 1));
        Assert.Equal([170, 0, 85, 255], Texel(rgba, 2));
        Assert.Throws<KeyNotFoundException>(() => pak.ReadAsset(Guid.NewGuid()));
    }

    [Fact]
    public void ArchiveRefusesAnotherFormAShortFileAndAMissingDirectory()
    {
        Assert.Throws<InvalidDataException>(() => new BeyondArchive(new MemoryStream(Form("PAKX", ("ADIR", [0, 0, 0, 0]))), "x"));
        Assert.Throws<InvalidDataException>(() => new BeyondArchive(new MemoryStream(new byte[10]), "x"));
        Assert.Throws<InvalidDataException>(() => new BeyondArchive(new MemoryStream(Form("PACK")), "x"));
    }

    [Fact]
    public void FormRefusesAChunkRunningPastItsEnd()
    {
        byte[] form = Form("TXTR", ("HEAD", new byte[28]));
        form[32 + 4] = 200;   // the chunk's size
        Assert.Throws<InvalidDataException>(() => BeyondForm.Chunks(form, "t"));
        Assert.Throws<InvalidDataException>(() => BeyondForm.Find(BeyondForm.Chunks(Form("TXTR"), "t"), "HEAD", "t"));
    }

    // --- block decoders ---

    private static void SetBits(byte[] block, int at, int count, int value)
    {
        for (int k = 0; k < count; k++)
            if ((value >> k & 1) != 0) block[(at + k) / 8] |= (byte)(1 << (at + k) % 8);
    }

    [Fact]
    public void Bc7BlockDecodesToItsEndpoints()
    {
        var block = new byte[16];
        SetBits(block, 0, 7, 0x40);         // mode 6
        SetBits(block, 7, 7, 127);          // red 0
        SetBits(block, 7 + 6 * 7, 7, 127);  // alpha 0
        SetBits(block, 63, 1, 1);           // endpoint 0's p-bit
        SetBits(block, 65 + 3, 4, 15);      // texel 1 takes endpoint 1
        byte[] rgba = Bc7BlockDecoder.DecodeImage(block, 4, 4);
        Assert.Equal([255, 1, 1, 255], Texel(rgba, 0));      // the p-bit is every channel's low bit
        Assert.Equal([0, 0, 0, 0], Texel(rgba, 1));
        Assert.Equal([255, 1, 1, 255], Texel(rgba, 15));
        Assert.Throws<InvalidDataException>(() => Bc7BlockDecoder.DecodeImage(new byte[8], 4, 4));
    }

    [Fact]
    public void AstcBlockDecodesItsWeightGridAndAReservedBlockIsMagenta()
    {
        var block = new byte[16];
        SetBits(block, 0, 11, 0x42);        // a 4x4 grid of 2-bit weights, one plane
        SetBits(block, 13, 4, 8);           // one partition, RGB direct
        for (int i = 0; i < 3; i++) SetBits(block, 17 + 16 * i + 8, 8, 255);   // every second endpoint white
        for (int n = 1; n < 16; n++) { SetBits(block, 127 - 2 * n - 1, 1, 1); SetBits(block, 127 - 2 * n, 1, 1); }   // weights 3, stored from the top down
        byte[] rgba = AstcBlockDecoder.DecodeImage(block, 4, 4, 4, 4);
        Assert.Equal([0, 0, 0, 255], Texel(rgba, 0));
        Assert.Equal([255, 255, 255, 255], Texel(rgba, 1));
        Assert.Equal([255, 0, 255, 255], Texel(AstcBlockDecoder.DecodeImage(new byte[16], 4, 4, 4, 4), 5));
        Assert.Throws<InvalidDataException>(() => AstcBlockDecoder.DecodeImage(new byte[8], 4, 4, 4, 4));
    }

    // --- character files ---

    private static byte[] Track(params (uint Node, int Slot, (int Frame, float[] V)[] Keys)[] channels)
    {
        var b = new Bin(false).U32((uint)channels.Length);
        foreach (var (node, slot, keys) in channels)
        {
            b.U32(node).U8(slot).U8(keys[0].V.Length).U32((uint)keys.Length);
            foreach (var (frame, v) in keys) { b.U16(frame); foreach (float f in v) b.F32(f); }
        }
        b.U32(1).U32(1).U8(0).U8(4).F32(2).F32(0).F32(0).F32(0);   // a constant rotation on node 1
        Str(b.U32(1), "gun_vis").U8(1);
        return [.. b.B];
    }

    private static readonly (uint, int, string, float[])[] Nodes = [(7, -1, "root", [0, 1, 0]), (9, 0, "arm", [2, 0, 0])];

    [Fact]
    public void CharacterDecodesAClipOntoItsRestPose()
    {
        byte[] chpr = Character(Nodes, [9, 7, 3],
            ("walk", 3, Track((0, 1, [(0, [0, 0, 0]), (2, [0, 1, 0])]))),
            ("bad", 3, Track((0, 1, [(2, [0, 0, 0]), (1, [0, 1, 0])]))));
        var ch = ChprCharacter.Load(chpr);
        Assert.Equal([1.0, 0, 0, 2, 0, 1, 0, 1, 0, 0, 1, 0, 0, 0, 0, 1], ch.Skeleton.RestWorld[1]);
        var r = ch.Decode(ch.FindAnim("walk"));
        Assert.True(r.Ok);
        ChprAnimation a = r.Animation!;
        Assert.Equal(["arm", "root"], a.Joints);
        Assert.Equal(["root", ""], a.Parents);
        Assert.Equal([0f, 1.5f, 0f], a.Trans[9..12]);        // frame 1, root: rest plus half the key
        Assert.Equal([0f, 0f, 0f, 1f], a.RotXyzw[0..4]);     // the constant, normalised
        Assert.Equal((30.0, 2 / 30.0), (a.FpsAssumed, a.DurationAssumed));
        Assert.Equal([true], a.VisValues);
        var bad = ch.Decode(ch.FindAnim("bad"));
        Assert.False(bad.Ok);
        Assert.Equal("damaged", bad.Status);
        Assert.Equal(-1, ch.FindAnim("run"));
        var skin = BeyondSkinTable.FromChpr(chpr);
        Assert.Equal(["arm", "root", "?"], skin.Names);
        Assert.Equal([2], skin.Unmatched);
    }

    [Fact]
    public void CharacterRefusesAnotherFormAShortFileAndAParentOffTheList()
    {
        Assert.Throws<InvalidDataException>(() => Chpr.Parse(Form("CHAR")));
        Assert.Throws<InvalidDataException>(() => Chpr.Parse(new byte[12]));
        Assert.Throws<InvalidDataException>(() => Chpr.Parse(Character([(7, 5, "root", [0, 0, 0])], [7])));
    }

    // --- models ---

    /// <summary>An SMDL of one draw call (six u16 indices, a layout of float3 positions and byte skin slots and weights) with its buffers stored raw.</summary>
    internal static (byte[] Asset, byte[] Side) Model(float[][] positions, (int[] Slots, int[] Weights)[] skin, ushort[] indices, int? count = null)
    {
        var mtrl = new Bin(false).Tag("MSHP").U32(1).U32(0).U32(0).Add(Guid.NewGuid().ToByteArray()).Add(Guid.NewGuid().ToByteArray()).Zero(6);
        var mesh = new Bin(false).U32(1).U16(0).U8(0).U8(0).U32(0).U32((uint)(count ?? indices.Length)).Zero(4).Zero(2).U32(1).U16(0).U8(1).U32(0).U32(1).Zero(32);
        var vbuf = new Bin(false).U32(1).U32(3).U32(0).U32(0).U32(12).U32(37).U32(0)
            .U32(1).U32(0).U32(8).U32(22).U32(10).U32(1).U32(4).U32(8).U32(21).U32(11).Zero(5);
        var ibuf = new Bin(false).U32(1).U32(1);
        byte[] form = Form("SMDL", ("MTRL", [.. mtrl.B]), ("MESH", [.. mesh.B]), ("VBUF", [.. vbuf.B]), ("IBUF", [.. ibuf.B]));
        var pos = new Bin(false).U32(0);
        foreach (var p in positions) pos.F32(p[0]).F32(p[1]).F32(p[2]);
        var sk = new Bin(false).U32(0);
        foreach (var (s, w) in skin) { foreach (int x in s) sk.U8(x); foreach (int x in w) sk.U8(x); }
        var ix = new Bin(false).U32(0);
        foreach (ushort i in indices) ix.U16(i);
        byte[][] buffers = [[.. pos.B], [.. sk.B], [.. ix.B]];
        var side = new Bin(false).Zero(8).U32(1).U32((uint)buffers.Sum(b => b.Length)).U32((uint)form.Length).U32(2);
        int at = 0;
        for (int i = 0; i < 3; i++)
        {
            if (i == 2) side.U32(1);
            side.U32(0).U32((uint)at).U32((uint)buffers[i].Length).U32((uint)buffers[i].Length - 4).Zero(4);
            at += buffers[i].Length;
        }
        return ([.. form, .. buffers.SelectMany(b => b)], [.. side.B]);
    }

    [Fact]
    public void ModelSourceBuildsSkinnedMeshesWithEqualVerticesMerged()
    {
        Guid model = Guid.NewGuid(), character = Guid.NewGuid();
        var (asset, side) = Model([[0, 0, 0], [1, 0, 0], [1, 1, 0], [0, 1, 0], [0, 0, 0]],
            [([1, 0, 0, 0], [255, 0, 0, 0]), ([0, 1, 0, 0], [128, 127, 0, 0]), ([0, 0, 0, 0], [255, 0, 0, 0]), ([1, 0, 0, 0], [255, 0, 0, 0]), ([1, 0, 0, 0], [255, 0, 0, 0])],
            [0, 1, 2, 4, 2, 3]);
        using var pak = new BeyondArchive(new MemoryStream(Pack(("SMDL", model, asset, side), ("CHPR", character, Character(Nodes, [9, 7]), null))), "test.pak");
        var source = new BeyondPakModelSource([pak], model, character);
        BeyondModelMesh m = Assert.Single(source.ModelMeshes);
        Assert.Equal("Mesh0_LOD0_MatID0", m.Name);
        Assert.Equal(4, m.VertexCount);
        Assert.Equal([0, 1, 2, 0, 2, 3], m.Indices);
        Assert.Equal([0, 1, 0, 0], m.Joints[4..8]);
        Assert.Equal([0.5f, 0.5f, 0f, 0f], m.Weights[4..8]);
        Assert.Equal(["arm", "root"], m.JointNames);
        Assert.Equal(0, Assert.Single(source.Meshes).Lod);
    }

    [Fact]
    public void ModelRefusesADrawCallOffItsIndexBuffer()
    {
        var (asset, side) = Model([[0, 0, 0]], [([0, 0, 0, 0], [255, 0, 0, 0])], [0, 0, 0], count: 6);
        Assert.Throws<InvalidDataException>(() => BeyondModelFile.Parse(asset, side, "t"));
        Assert.Throws<InvalidDataException>(() => BeyondModelFile.Parse(asset, [], "t"));
    }
}

/// <summary>SourceFamily's closure over Beyond archives, and the import kinds the Beyond readers bring in.</summary>
public class BeyondImportTests
{
    internal sealed class DictSource(Dictionary<string, byte[]> files) : IFileSource
    {
        public string GameId => "TEST01";
        public string Title => "test";
        public IEnumerable<string> Paths => files.Keys;
        public bool Contains(string path) => files.ContainsKey(path);
        public long Length(string path) => files[path].Length;
        public byte[] ReadFile(string path) => files[path];
        public Stream OpenRead(string path) => new MemoryStream(files[path], false);
        public void Dispose() { }
    }

    [Fact]
    public void SourceFamilyTakesTheAssetsAReadAssetNames()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        byte[] pak = BeyondReaderTests.Pack(("SMDL", a, [1, 2, .. b.ToByteArray(), 3], null), ("TXTR", b, new byte[40], [9, 9, 9]), ("TXTR", c, new byte[50], null));
        var source = new DictSource(new() { ["Packs/a.pak"] = pak });
        using var archive = new BeyondArchive(new MemoryStream(pak), "a.pak");
        var read = new RangeSet();
        read.Add(archive.Entries[a].Offset + 1, 2);
        bool was = SourceFamily.CloseBeyondArchives;
        try
        {
            SourceFamily.CloseBeyondArchives = true;
            var st = SourceFamily.Expand(source, new() { ["Packs/a.pak"] = read }, [], CancellationToken.None);
            Assert.Equal((2, 1), (st.Resources, st.Linked));
            Assert.Equal(archive.DataOffset + 19 + 40 + 3, st.FamilyBytes);
            Assert.Equal(pak.Length, st.WholeBytes);
        }
        finally { SourceFamily.CloseBeyondArchives = was; }
    }

    [Fact]
    public void MusicKindCopiesItsStreamsAndRefusesAnotherFile()
    {
        byte[] stream = [.. new Bin().U32(0x5253_0003).U32(1).U32(0).U32(32000).Zero(0x60 - 16).B];
        string root = Directory.CreateTempSubdirectory().FullName;
        ImportRecipe Recipe(string name, byte[] file) => new(JsonDocument.Parse(
            $$"""{"kind": "music", "name": "{{name}}", "game": "mp1", "format": "rs03", "files": [{"name": "Audio/{{name}}.rsf", "sha1": "{{Convert.ToHexStringLower(SHA1.HashData(file))}}"}]}""").RootElement);
        var service = new ImportService(root, new RecipeStore([Recipe("song", stream), Recipe("junk", new byte[0x70])]), [new MphRecomp.Import.Echoes.MusicImportKind()]);
        var disc = new MemoryStream(DiscImportTests.Volume("GTSE01", 0x1C, 0xC2339F3D, 0, ("Audio/song.rsf", stream), ("Audio/junk.rsf", new byte[0x70])));
        var report = service.Import("mp1", disc, null, CancellationToken.None, null);
        Assert.Equal(ItemImportStatus.Complete, report.Items.Single(i => i.Id == "music/song").Status);
        Assert.Equal(stream, File.ReadAllBytes(Path.Combine(root, "music", "song", "song.rsf")));
        var junk = report.Items.Single(i => i.Id == "music/junk");
        Assert.Equal(ItemImportStatus.Failed, junk.Status);
        Assert.Contains("not an RS03 stream", junk.Message);
    }
}

/// <summary>The gun writer's files, from a Prime gun and a Prime 4 gun built here.</summary>
public class GunImportTests
{
    /// <summary>The .bin's bone names and parents, draws' palettes and vertex counts, and clips' names, frames and data.</summary>
    private static (List<(int Parent, string Name)> Bones, List<(int[] Palette, int Vertices)> Draws, List<(string Name, int Frames, float[] Data)> Clips) ReadBin(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        Assert.Equal("MPHGUN2\0", Encoding.ASCII.GetString(r.ReadBytes(8)));
        string Name() => Encoding.Latin1.GetString(r.ReadBytes(r.ReadByte()));
        var bones = new List<(int, string)>();
        for (uint i = 0, n = r.ReadUInt32(); i < n; i++) { int p = r.ReadInt32(); r.ReadBytes(64); bones.Add((p, Name())); }
        var draws = new List<(int[], int)>();
        for (uint i = 0, n = r.ReadUInt32(); i < n; i++)
        {
            int[] pal = Enumerable.Range(0, (int)r.ReadUInt32()).Select(_ => r.ReadInt32()).ToArray();
            int v = (int)r.ReadUInt32();
            r.ReadBytes(v * 19 * 4);
            draws.Add((pal, v));
        }
        var clips = new List<(string, int, float[])>();
        for (uint i = 0, n = r.ReadUInt32(); i < n; i++)
        {
            string name = Name();
            r.ReadSingle(); r.ReadSingle();
            int frames = (int)r.ReadUInt32();
            clips.Add((name, frames, Enumerable.Range(0, frames * bones.Count * 10).Select(_ => r.ReadSingle()).ToArray()));
        }
        return (bones, draws, clips);
    }

    private static Dictionary<uint, byte[]> PrimeGun(uint skinBone) => new()
    {
        [0xB0] = RetroReaderTests.CharacterSet(6),
        [0xC1] = RetroReaderTests.Model(2, RetroReaderTests.RetroMaterialSet()),
        [0xC2] = [.. new Bin().U32(1).U32(1).U32(skinBone).F32(1).U32(4).B],
        [0xC3] = RetroReaderTests.Skeleton(false),
        [0xA1] = RetroReaderTests.Animation(2, false),
        [0xAABBCCDD] = [.. new Bin().U32(7).U16(4).U16(4).U32(1).Add([.. Enumerable.Repeat<byte>(0xF8, 32)]).B],
    };

    [Fact]
    public void PrimeGunIsWrittenWithItsSkeletonDrawsClipsAndTextures()
    {
        var files = PrimeGun(4);
        string dir = Directory.CreateTempSubdirectory().FullName;
        var result = MphRecomp.Import.Guns.GunImporter.Export(id => files[id], new MphRecomp.Import.Guns.GunRecipe { Game = "mp1", Ancs = 0xB0, Char = "Pirate" }, dir);
        Assert.Equal((2, 1, 1, 1), (result.Bones, result.Materials, result.Animations, result.Textures));
        var (bones, draws, clips) = ReadBin(Path.Combine(dir, "gun.bin"));
        Assert.Equal([(-1, "root"), (0, "head")], bones);
        Assert.Equal([1], draws[0].Palette);
        Assert.Equal(6, draws[0].Vertices);
        var (name, frames, data) = Assert.Single(clips);
        Assert.Equal(("idle", 3), (name, frames));
        Assert.Equal([0f, 0f, 0f, 1f, 0f, 0f, 1f, 1f, 1f, 1f], data[10..20]);   // the head keeps its bind offset from the root
        Assert.Contains("\"aabbccdd\"", File.ReadAllText(Path.Combine(dir, "gun.gx.json")));
        PngOut.Read(Path.Combine(dir, "aabbccdd.png"), out int width, out _);
        Assert.Equal(4, width);
    }

    [Fact]
    public void PrimeGunWhoseSkinNamesABoneOffTheSkeletonIsRefused()
    {
        var files = PrimeGun(5);
        Assert.Throws<InvalidDataException>(() => MphRecomp.Import.Guns.GunImporter.Export(id => files[id],
            new MphRecomp.Import.Guns.GunRecipe { Game = "mp1", Ancs = 0xB0, Char = "Pirate" }, Directory.CreateTempSubdirectory().FullName));
    }

    /// <summary>A Corruption archive of uncompressed resources.</summary>
    private static Pak3Set Pak3Of(params (string Type, ulong Id, byte[] Data)[] res)
    {
        var rshd = new Bin().U32((uint)res.Length);
        int at = 0;
        foreach (var (type, id, data) in res) { rshd.U32(0).Tag(type).U64(id).U32((uint)data.Length).U32((uint)at); at += data.Length; }
        var b = new Bin().U32(2).U32(0x40).Zero(56).U32(3).Tag("STRG").U32(4).Tag("RSHD").U32((uint)rshd.Pos).Tag("DATA").U32((uint)at).Align(0x80);
        b.U32(0).Add([.. rshd.B]);
        foreach (var r in res) b.Add(r.Data);
        return new Pak3Set([new Pak3([.. b.B], "test.pak")]);
    }

    [Fact]
    public void CorruptionGunIsWrittenFromItsCharacter()
    {
        const ulong Char = 0x1000000000000010, Model = Char + 1, Skin = Char + 2, Skel = Char + 3, Clip = Char + 4;
        var character = new Bin().U8(0).Tag("Chozo").U8(0).U64(Model).U32(0).U64(Skin).U32(0).U64(Skel).U32(1);
        character.Tag("fire").U8(0).U32(0).U64(Clip).U32(0).Tag("fire").U8(0).F32(1).U32(0);
        var mat = new Bin().U32(0).Zero(8).U32(0x30F).Zero(12).Tag("PASS").U32(24).Tag("CLR ").U32(0).U64(0x1111).U32(0).U32(0).Tag("END ");
        var res = Pak3Of(("CHAR", Char, [.. character.B]), ("CMDL", Model, RetroReaderTests.Model(5, [.. new Bin().U32(1).U32((uint)mat.Pos).B, .. mat.B])),
            ("CSKR", Skin, [.. new Bin().Tag("SKIN").U32(1).U32(1).U32(1).U32(4).F32(1).U32(4).B]), ("CINF", Skel, RetroReaderTests.Skeleton(false)),
            ("ANIM", Clip, RetroReaderTests.Animation(3, true)), ("TXTR", 0x1111, [.. new Bin().U32(7).U16(4).U16(4).U32(1).Zero(32).B]));
        string dir = Directory.CreateTempSubdirectory().FullName;
        var result = MphRecomp.Import.Guns.Gun3Importer.Export(res, new MphRecomp.Import.Guns.Gun3Recipe { Char = Char }, dir);
        Assert.Equal((2, 1, 1, 1), (result.Bones, result.Materials, result.Animations, result.Textures));
        var (bones, draws, clips) = ReadBin(Path.Combine(dir, "gun.bin"));
        Assert.Equal([1], draws[0].Palette);
        Assert.Equal(("fire", 3), (clips[0].Name, clips[0].Frames));
        Assert.True(File.Exists(Path.Combine(dir, "00001111.png")));
        Assert.Throws<InvalidDataException>(() => MphRecomp.Import.Guns.Gun3Importer.Export(res, new MphRecomp.Import.Guns.Gun3Recipe { Char = Clip }, dir));
    }

    [Fact]
    public void Prime4GunTakesItsLookAndItsCharactersClips()
    {
        Guid model = Guid.NewGuid(), character = Guid.NewGuid();
        var (asset, side) = BeyondReaderTests.Model([[0, 0, 0], [1, 0, 0], [1, 1, 0]],
            [([0, 0, 0, 0], [255, 0, 0, 0]), ([1, 0, 0, 0], [255, 0, 0, 0]), ([0, 0, 0, 0], [255, 0, 0, 0])], [0, 1, 2]);
        var track = new Bin(false).U32(1).U32(0).U8(1).U8(3).U32(2).U16(0).F32(0).F32(0).F32(0).U16(2).F32(0).F32(1).F32(0).U32(0).U32(0);
        byte[] chpr = BeyondReaderTests.Character([(7, -1, "root", [0, 1, 0]), (9, 0, "arm", [2, 0, 0])], [9, 7], ("walk", 3, [.. track.B]));
        using var pak = new BeyondArchive(new MemoryStream(BeyondReaderTests.Pack(("SMDL", model, asset, side), ("CHPR", character, chpr, null))), "test.pak");
        string look = Directory.CreateTempSubdirectory().FullName, dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(look, "Sylux.gx.json"), """{"materials": [{"name": "Sylux_mat0", "layers": [{"name": "tex0"}]}]}""");
        PngOut.Write(Path.Combine(look, "tex0.png"), new byte[16], 2, 2);
        var r = new MphRecomp.Import.Guns.Gun4Recipe { Name = "Sylux", Character = "Sylux" };
        var result = MphRecomp.Import.Guns.Gun4Builder.Build(new BeyondPakModelSource([pak], model, character),
            MphRecomp.Import.Guns.Gun4Look.Load(look, "Sylux"), ChprCharacter.Load(chpr), r, dir);
        Assert.Equal((2, 1, 1, 1), (result.Bones, result.Materials, result.Animations, result.Textures));
        var (bones, draws, clips) = ReadBin(Path.Combine(dir, "gun.bin"));
        Assert.Equal([(-1, "root"), (0, "arm")], bones);
        Assert.Equal([0, 1], draws[0].Palette);
        Assert.Equal(3, draws[0].Vertices);
        Assert.Equal([0f, 1.5f, 0f], Assert.Single(clips).Data[24..27]);   // frame 1, the root: rest plus half the key
        Assert.True(File.Exists(Path.Combine(dir, "tex0.png")));
        Assert.Contains("Sylux_mat0", File.ReadAllText(Path.Combine(dir, "gun.gx.json")));
        r.Clips = ["run"];
        Assert.Throws<InvalidDataException>(() => MphRecomp.Import.Guns.Gun4Builder.Build(new BeyondPakModelSource([pak], model, character),
            MphRecomp.Import.Guns.Gun4Look.Load(look, "Sylux"), ChprCharacter.Load(chpr), r, dir));
    }
}

/// <summary>The hd recipe's veins, and the bodies, guns and enemies kinds run through the import service on Retro files built here.</summary>
public class RetroKindImportTests
{
    /// <summary>A white 4x4 RGB565 texture.</summary>
    private static readonly byte[] White = [.. new Bin().U32(7).U16(4).U16(4).U32(1).Add([.. Enumerable.Repeat<byte>(0xFF, 32)]).B];

    /// <summary>A Prime model of these positions (normal +z), one triangle list a surface, surface i on material i, which samples texture i.</summary>
    private static byte[] Model(float[][] positions, uint[] textures, params int[][] surfaces)
    {
        var set = new Bin().U32((uint)textures.Length);
        foreach (uint t in textures) set.U32(t);
        set.U32((uint)textures.Length);
        var mats = Enumerable.Range(0, textures.Length).Select(i => new Bin().U32(0).U32(1).U32((uint)i).U32(0x30F).U32(0).U16(0).U16(1).U32(0).U32(1)
            .U32(15 | 8 << 5 | 10 << 10 | 15 << 15).U32(7 | 4 << 5 | 5 << 10 | 7 << 15).U32(0x100).U32(0x100).U32(0).U32(0).U32(0).U32(0).U32(0).B).ToList();
        int end = 0;
        foreach (var m in mats) set.U32((uint)(end += m.Count));
        foreach (var m in mats) set.B.AddRange(m);
        Bin pos = new(), uv = new();
        foreach (var p in positions) { pos.F32(p[0]).F32(p[1]).F32(p[2]); uv.F32(p[0]).F32(p[1]); }
        var sections = new List<Bin> { set, pos, new Bin().F32(0).F32(0).F32(1), new(), uv, new Bin().U32((uint)surfaces.Length) };
        for (int s = 0; s < surfaces.Length; s++)
        {
            var b = new Bin().Zero(12).U32((uint)s).Zero(28).Align(32).U8(0x90).U16(surfaces[s].Length);
            foreach (int p in surfaces[s]) b.U16(p).U16(0).U16(p);
            sections.Add(b.U8(0));
        }
        var cmdl = new Bin().U32(0xDEADBABE).U32(2).U32(0).Zero(24).U32((uint)sections.Count).U32(1);
        foreach (var s in sections) cmdl.U32((uint)s.Align(32).Pos);
        cmdl.Align(32);
        foreach (var s in sections) cmdl.B.AddRange(s.B);
        return [.. cmdl.B];
    }

    /// <summary>Every position on one bone.</summary>
    private static byte[] Skin(uint bone, int positions) => [.. new Bin().U32(1).U32(1).U32(bone).F32(1).U32((uint)positions).B];

    /// <summary>A plain clip of one key: the head (bone 4) turned a quarter about x at its bind offset.</summary>
    private static byte[] Turn() => [.. new Bin().U32(0).F32(0).U32(0).F32(1 / 30f).U32(0).U32(1).U32(0).U32(5).Add([0xFF, 0xFF, 0xFF, 0xFF, 0])
        .U32(1).U8(0).U32(1).U8(0).U32(1).F32(MathF.Sqrt(0.5f)).F32(MathF.Sqrt(0.5f)).F32(0).F32(0).U32(1).F32(0).F32(0).F32(1).B];

    /// <summary>A standing character: the ANCS's "Pirate" (model c1, skin c2, skeleton c3, clip "idle" a1).</summary>
    private static Dictionary<uint, byte[]> Character(bool echoes, float height = 2) => new()
    {
        [0xB0] = echoes ? [.. RetroReaderTests.CharacterSet(10)[..^12], 0, 0, 0, 0] : RetroReaderTests.CharacterSet(6),   // Echoes: no event sets
        [0xC1] = Model([[0, 0, 0], [1, 0, 0], [0, 0, height]], [0xE1], [0, 1, 2]),
        [0xC2] = Skin(4, 3),
        [0xC3] = RetroReaderTests.Skeleton(echoes),
        [0xA1] = RetroReaderTests.Animation(2, echoes),
        [0xE1] = White,
    };

    private static ImportRecipe Recipe(string json) => new(JsonDocument.Parse(json).RootElement);

    private static string Sha1(byte[] b) => Convert.ToHexStringLower(SHA1.HashData(b));

    private static byte[] Pak(Dictionary<uint, byte[]> files) => RetroReaderTests.Archive([.. files.Select(f => ("RSRC", f.Key, false, f.Value))]);

    /// <summary>The recipes of game run by the kind on a disc of these files.</summary>
    private static ImportReport Import(string root, string game, IImportKind kind, (string, byte[])[] files, params string[] recipes) =>
        new ImportService(root, new RecipeStore(recipes.Select(Recipe)), [kind])
            .Import(game, new MemoryStream(DiscImportTests.Volume("GTSE01", 0x1C, 0xC2339F3D, 0, files)), null, CancellationToken.None, null);

    private static byte[] Rgba(string png) => PngOut.Read(png, out _, out _)[..4];

    /// <summary>A static ball (model d1) with the Pirate's model as its veins: material 0 the shell, 1 red and the vent, 2 blue and the middle.</summary>
    private static HdRecipe Ball(string veins = """ "pose": "idle", "shell": 0, "red": 1, "blue": [2], "vent": 1, "middle": [2] """,
        string model = """ "cmdl": "d1", "static": true """) =>
        HdRecipe.From(Recipe($$"""
            {"kind": "hd", "name": "Ball", "game": "mp1", {{model}}, "scale": 1,
             "paks": [{"name": "Ball.pak", "sha1": "{{new string('0', 40)}}"}], "veins": {"ancs": "b0", "char": "Pirate", {{veins}} } }
            """));

    private static readonly Dictionary<uint, byte[]> BallFiles = new()
    {
        [0xD1] = Model([[0, 0, 0], [1, 0, 0], [0, 0, 2]], [0xE1], [0, 1, 2]),
        [0xB0] = RetroReaderTests.CharacterSet(6),
        [0xC1] = Model([[0, 0, 2], [1, 0, 2], [0, 1, 2], [1, 1, 2]], [0xE2, 0xE3, 0xE4], [0, 1, 2], [1, 2, 3], [3, 2, 1]),
        [0xC2] = Skin(4, 4),
        [0xC3] = RetroReaderTests.Skeleton(false),
        [0xA1] = Turn(),
        [0xE1] = White, [0xE2] = White, [0xE3] = White, [0xE4] = White,
    };

    [Fact]
    public void VeinsRebuildTheBallWithThePosedVeinsInTheirColours()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var result = RetroTrophy.Convert(id => BallFiles[id], Ball(), dir);
        // the vein at (1, 1, 2), one up the head's y, turns up over the head (0, 0, 2): (1, 0, 3), in trophy axes (-1, 3, 0)
        Assert.Equal([-1.0, 3, 0], result.Parts[1].P[9..12]);
        string dae = File.ReadAllText(Path.Combine(dir, "DolBall.dae"));
        Assert.Contains("DolBall_mat0", dae);
        Assert.Contains("DolBall_vein_mat1", dae);
        Assert.Contains("DolBall_vein_mat2", dae);
        Assert.DoesNotContain("DolBall_vein_mat0", dae);   // the shell is the ball's own
        Assert.Equal([255, 255, 255, 255], Rgba(Path.Combine(dir, "000000e1.png")));
        Assert.Equal([255, 0, 0, 255], Rgba(Path.Combine(dir, "000000e3.png")));
        Assert.Equal([0, 0, 255, 255], Rgba(Path.Combine(dir, "000000e4.png")));
        Assert.Contains("\"static\": true", File.ReadAllText(Path.Combine(dir, "DolBall.convert.json")));
    }

    [Fact]
    public void VeinsOnAMovingModelOrWithoutTheirClipOrMaterialAreRefused()
    {
        Assert.Contains("static ball", Assert.Throws<InvalidDataException>(() => Ball(model: """ "ancs": "b0", "char": "Pirate" """)).Message);
        string dir = Directory.CreateTempSubdirectory().FullName;
        Assert.Throws<InvalidDataException>(() => RetroTrophy.Convert(id => BallFiles[id], Ball(""" "pose": "run", "shell": 0, "red": 1, "blue": [2], "vent": 1, "middle": [2] """), dir));
        Assert.Throws<InvalidDataException>(() => RetroTrophy.Convert(id => BallFiles[id], Ball(""" "pose": "idle", "shell": 0, "red": 1, "blue": [3], "vent": 1, "middle": [2] """), dir));
    }

    [Fact]
    public void GunKindImportsAPrimeGunFromTheDisc()
    {
        byte[] pak = Pak(Character(false));
        string root = Directory.CreateTempSubdirectory().FullName;
        var report = Import(root, "mp1", new MphRecomp.Import.Guns.GunImportKind(), [("Guns.pak", pak)],
            $$"""{"kind": "guns", "name": "Cannon", "game": "mp1", "pak": "Guns.pak", "sha1": "{{Sha1(pak)}}", "ancs": "b0", "char": "Pirate"}""");
        Assert.Equal(ItemImportStatus.Complete, Assert.Single(report.Items).Status);
        Assert.True(File.Exists(Path.Combine(root, "guns", "Cannon", "gun.bin")));
        Assert.True(File.Exists(Path.Combine(root, "guns", "Cannon", "000000e1.png")));
    }

    [Fact]
    public void BodyKindExportsTheCharacterAndRefusesAFlatOne()
    {
        byte[] body = Pak(Character(false)), flat = Pak(Character(false, height: 0));
        string root = Directory.CreateTempSubdirectory().FullName;
        string Body(string name, byte[] pak) =>
            $$"""{"kind": "bodies", "name": "{{name}}", "game": "mp1", "ancs": "b0", "char": "Pirate", "paks": [{"name": "{{name}}.pak", "sha1": "{{Sha1(pak)}}"}]}""";
        var report = Import(root, "mp1", new MphRecomp.Import.Bodies.BodyImportKind(), [("Pirate.pak", body), ("Flat.pak", flat)],
            Body("Pirate", body), Body("Flat", flat));
        Assert.Equal(ItemImportStatus.Complete, report.Items[0].Status);
        string dir = Path.Combine(root, "bodies", "Pirate");
        Assert.True(File.Exists(Path.Combine(dir, "body.bin")));
        Assert.StartsWith("height 2.0000\nfeet 0.0000\n", File.ReadAllText(Path.Combine(dir, "body.cfg")));
        Assert.Equal(ItemImportStatus.Failed, report.Items[1].Status);
        Assert.Contains("no height", report.Items[1].Message);
    }

    [Fact]
    public void HdKindWritesTheTrophyAndRigsItOnTheHuntersSkeletonReadFromItsDae()
    {
        byte[] pak = Pak(Character(false));
        string root = Directory.CreateTempSubdirectory().FullName;
        // Guardian's DS skeleton: a root and a pelvis one up
        var nodes = new[] { ("Skeleton_Root", 0), ("Pelvis", 4096) }.Select((n, i) => new MphRead.RawNode { Name = n.Item1, ParentIndex = (short)(i - 1),
            ChildIndex = (short)(1 - i), NextIndex = -1, Enabled = 1, Scale = new(4096, 4096, 4096), Position = new(0, n.Item2, 0) }).ToList();
        var skeleton = new MphRead.Model("Guardian_lod0", false, new MphRead.Header { Scale = 4096 }, nodes, [], [], [], [], new MphRead.AnimationResults(), [], [], [], [], [], [], []);
        Func<string, MphRead.Model?>? previous = MphRead.Read.HostBuildModel;
        MphRead.Read.HostBuildModel = name => name == "Guardian_lod0" ? skeleton : previous?.Invoke(name);
        try
        {
            var report = Import(root, "mp1", new HdImportKind(), [("Guardian.pak", pak)],
                $$"""{"kind": "hd", "name": "GuardianHd", "game": "mp1", "ancs": "b0", "char": "Pirate", "paks": [{"name": "Guardian.pak", "sha1": "{{Sha1(pak)}}"}]}""");
            Assert.Equal(ItemImportStatus.Complete, Assert.Single(report.Items).Status);
            string dae = Path.Combine(root, "hd", "GuardianHd", "DolGuardianHd.dae");
            DaeMesh mesh = Assert.Single(DaeModel.Load(dae).Meshes);
            Assert.Equal((3, "000000e1.png"), (mesh.Positions.Count, mesh.TextureFile));
            var rig = MphRecomp.Anim.TrophyRigIO.Load(MphRecomp.Anim.TrophyRigIO.PathFor(dae, MphRecomp.Anim.TrophyRigIO.Variants[0]));
            Assert.Equal(mesh.Positions, rig.Vertices.Select(v => new Vector3(v.X, v.Y, v.Z)));   // the rig is fitted on the dae's own corners
            Assert.True(File.Exists(MphRecomp.Anim.TrophyRigIO.LayoutPathFor(dae, MphRecomp.Anim.TrophyRigIO.Variants[0])));
        }
        finally
        {
            MphRead.Read.HostBuildModel = previous;
        }
    }

    [Fact]
    public void EnemyKindWritesItsNumbersStateMachineAndBody()
    {
        var fsm = new Bin().Tag("FSM2").U32(1).U32(2).U32(1).U32(0);
        fsm.Tag("Start").U8(0).U32(1).U32(1).U32(0).Tag("Pursue").U8(0).U32(0).Tag("Delay").U8(0).F32(1).U8(0).U32(1).U32(0).U32(1);
        var files = Character(true);
        files[0xF5] = [.. fsm.B];
        // the Patterned struct naming the state machine
        files[0xA0] = RetroReaderTests.Area(more: [.. new Bin().U32(0xB3774750).U16(12).U16(1).U32(0xC1C7E255).U16(4).U32(0xF5).B]);
        byte[] pak = Pak(files);
        string root = Directory.CreateTempSubdirectory().FullName;
        string Enemy(string name, string instance) => $$"""
            {"kind": "enemies", "name": "{{name}}", "game": "mp2", "ancs": "b0", "char": "Pirate", "area": "a0", "instance": "{{instance}}", "type": "ACTR",
             "paks": [{"name": "Enemy.pak", "sha1": "{{Sha1(pak)}}"}]}
            """;
        var report = Import(root, "mp2", new MphRecomp.Import.Enemies.EnemyImportKind(), [("Enemy.pak", pak)], Enemy("Crate", "00100005"), Enemy("Ghost", "00100009"));
        Assert.Equal(ItemImportStatus.Complete, report.Items[0].Status);
        string dir = Path.Combine(root, "enemies", "Crate");
        string cfg = File.ReadAllText(Path.Combine(dir, "enemy.cfg"));
        Assert.Contains("fsm 000000f5\n", cfg);
        Assert.Contains("p 12345678 aabbccdd\n", cfg);
        Assert.Equal(files[0xF5], File.ReadAllBytes(Path.Combine(dir, "state.fsm2")));
        Assert.True(File.Exists(Path.Combine(dir, "body", "body.bin")));
        Assert.True(File.Exists(Path.Combine(dir, "body", "fx", "fx.cfg")));
        Assert.Equal(ItemImportStatus.Failed, report.Items[1].Status);
        Assert.Contains("no ACTR 00100009", report.Items[1].Message);
    }

    [Fact]
    public void Prime4GunsAndBodiesRefuseAnArchiveTheFilesLack()
    {
        string root = Directory.CreateTempSubdirectory().FullName, id = Guid.NewGuid().ToString();
        var service = new ImportService(root, new RecipeStore([
            Recipe($$"""{"kind": "guns", "name": "Sylux", "game": "mp4", "paks": ["Packs/a.pak"], "model": "{{id}}", "chpr": "{{id}}", "character": "Sylux"}"""),
            Recipe($$"""{"kind": "bodies", "name": "Sylux", "game": "mp4", "smdl": "{{id}}", "chpr": "{{id}}", "assetsSha1": "{{new string('0', 40)}}", "char": "Sylux", "paks": [{"name": "Packs/a.pak"}]}""")]),
            [new MphRecomp.Import.Guns.GunImportKind(), new MphRecomp.Import.Bodies.BodyImportKind()]);
        var report = service.Import("mp4", new BeyondImportTests.DictSource([]), null, CancellationToken.None, null);
        Assert.All(report.Items, i => Assert.Equal((ItemImportStatus.Failed, "Packs/a.pak is not in these files"), (i.Status, i.Message)));
    }
}

/// <summary>The brawl kind run through the import service on effect, texture and sound archives built here, and what reads its output.</summary>
public class BrawlFxImportTests
{
    /// <summary>An archive of these files.</summary>
    private static byte[] Pac(params byte[][] files)
    {
        var b = new Bin().Tag("ARC").U8(0).U16(1).U16(files.Length).Zero(8).Tag("pack").Zero(44);
        foreach (byte[] f in files) b.U16(BrawlArchive.KindMisc).U16(0).U32((uint)f.Length).U8(0).U8(0).U16(0xFFFF).Zero(20).Add(f).Align(32);
        return [.. b.B];
    }

    /// <summary>A particle texture file of one white 8x4 I8 texture.</summary>
    private static byte[] Reft(string name)
    {
        var b = new Bin().Tag("REFT").U16(0xFEFF).U16(0).U32(0).U16(0x10).U16(1);
        b.Tag("REFT").U32(0).U32(0x20).Zero(8).U16(4).U16(0).Tag("fx01").Zero(0x0C);
        int dir = b.Pos;
        b.U32(0).U16(1).U16(0).U16(name.Length).Tag(name);
        int entry = b.Pos;
        b.U32(0).U32(32).Align(16);
        b.SetI32(entry, b.Pos - dir);
        b.Zero(4).U16(8).U16(4).Zero(4).U8(BrawlPixels.I8).Zero(19).Add([.. Enumerable.Repeat<byte>(0xFF, 32)]);
        b.SetI32(8, b.Pos);
        return [.. b.B];
    }

    /// <summary>A sound archive of one sample sound: 14 silent samples, mono, 32000 Hz, volume 100.</summary>
    private static byte[] Rsar(string name)
    {
        static Bin Link(Bin b, int at, int baseAt = 8) => b.U8(1).Zero(3).U32((uint)(at - baseAt));
        var rwsd = new Bin().Tag("RWSD").U16(0xFEFF).U16(0).U32(188).U16(32).U16(2).U32(32).U32(60).U32(96).U32(92);
        Link(rwsd.Tag("DATA").U32(60).U32(1), 52, 40);              // 40: the sound table
        Link(rwsd.Zero(16), 76, 40);                                 // 52: the sound, its notes at 76
        Link(rwsd.U32(1), 88, 40).U32(0).Zero(4);                    // 76: the notes; 88: sample 0
        rwsd.Tag("WAVE").U32(92).U32(1).U32(16);                     // 96: the samples, sample 0 at 112
        rwsd.U8(2).U8(0).U8(1).U8(0).U16(32000).U16(0).U32(2).U32(0x10).U32(24).U32(0);   // DSP-ADPCM, one channel, to sample 14
        rwsd.U32(28).U32(0).U32(36).Zero(40);                        // 136: the channel, its data and decoder settings
        const int file = 0x1A0, audio = 0x260;
        var info = new Bin().Tag("INFO").U32(248);
        Link(info, 48).Zero(16); Link(info, 100); Link(info, 160);   // the sound, file and group lists
        Link(info.U32(1), 60);                                       // 48: the sounds
        Link(info.U32(0).U32(0).Zero(12).U8(100).U8(0).U8(3).U8(0), 92).U32(0).Zero(4);   // 60: name 0, file 0, a sample; 92: its detail
        Link(info.U32(1), 112);                                      // 100: the files
        Link(info.Zero(20), 140);                                    // 112: file 0, its placements at 140
        Link(info.U32(1), 152).U32(0).U32(0);                        // 140: group 0, item 0
        Link(info.U32(1), 172);                                      // 160: the groups
        Link(info.Zero(16).U32(file).Zero(4).U32(audio).Zero(4), 212);   // 172: group 0
        Link(info.U32(1), 224).U32(0).U32(0).U32(188).U32(0).Zero(8);    // 212: its items; 224: file 0
        var r = new Bin().Tag("RSAR").U16(0xFEFF).U16(0).U32(audio + 8).U16(0x40).U16(3).U32(0x40).U32(0x40).U32(0x80).U32(248).U32(0x180).U32(0xE8).Zero(24);
        r.Tag("SYMB").U32(0x40).U32(4).U32(1).U32(12).Tag(name).U8(0).Align(0x40).Add([.. info.B]).Align(0x20);
        r.Tag("FILE").U32(0xE8).Align(0x20).Add([.. rwsd.B]).Align(0x20).Zero(8);
        return [.. r.B];
    }

    private static readonly byte[] Model = ImportTests.Bres(BrawlResFile.Models, ["body"], [(b, p) => ImportTests.Mdl0(b, p, material: true)]);

    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["fx/ef_samus.pac"] = Pac(ImportTests.Reff(emits: true), Model),
        ["fx/ef_common.pac"] = Pac(Reft("spark")),
        ["sound/smashbros_sound.brsar"] = Rsar("jump"),
    };

    private static string Effects(string name, string effects, string textures) => $$"""
        {"kind": "brawl", "name": "{{name}}", "game": "ssbb", "files": [{"name": "fx/ef_samus.pac", "sha1": ""}, {"name": "fx/ef_common.pac", "sha1": ""}],
         "archive": "fx/ef_samus.pac", "effects": [{{effects}}], "commonArchive": "fx/ef_common.pac", "commonTextures": [{{textures}}]}
        """;

    private static string Sounds(string name, string sounds) => $$"""
        {"kind": "brawl", "name": "{{name}}", "game": "ssbb", "files": [{"name": "sound/smashbros_sound.brsar", "sha1": ""}],
         "soundArchive": "sound/smashbros_sound.brsar", "sounds": [{{sounds}}]}
        """;

    private static ImportReport Import(string root, params string[] recipes) =>
        new ImportService(root, new RecipeStore(recipes.Select(r => new ImportRecipe(JsonDocument.Parse(r).RootElement))), [new MphRecomp.Import.BrawlFx.BrawlFxImportKind()])
            .Import("ssbb", new BeyondImportTests.DictSource(Files), null, CancellationToken.None, null);

    /// <summary>The effects item imported under a new root: its folder.</summary>
    private static string Imported()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(ItemImportStatus.Complete, Assert.Single(Import(root, Effects("Samus", "\"fire\"", "\"spark\"")).Items).Status);
        return Path.Combine(root, "brawl", "Samus");
    }

    [Fact]
    public void EffectsImportCopyTheArchiveItsModelsAndTheCommonTextures()
    {
        string dir = Imported();
        Assert.Equal(Files["fx/ef_samus.pac"], File.ReadAllBytes(Path.Combine(dir, "ef_samus.pac")));
        Assert.Equal(Model, File.ReadAllBytes(Path.Combine(dir, "models", "0.brres")));
        Assert.Equal([255, 255, 255, 255], PngOut.Read(Path.Combine(dir, "common", "spark.I8.png"), out int w, out int h)[..4]);
        Assert.Equal((8, 4), (w, h));
    }

    [Fact]
    public void SoundsImportDecodeEachNamedSoundToAWaveWithItsLine()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(ItemImportStatus.Complete, Import(root, Sounds("SamusSounds", "\"jump\"")).Items.Single().Status);
        string dir = Path.Combine(root, "brawl", "SamusSounds");
        Assert.Equal(["jump 32000 100 -1"], File.ReadAllLines(Path.Combine(dir, "sounds.txt")));
        Assert.Equal(44 + 2 * 14, new FileInfo(Path.Combine(dir, "sounds", "jump.wav")).Length);
    }

    [Fact]
    public void AnEffectTextureOrSoundTheArchivesLackFailsItsItemAndWritesNothing()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        var report = Import(root, Effects("Smoke", "\"fire\", \"smoke\", \"ash\"", ""), Effects("Glow", "", "\"glow\""), Sounds("Land", "\"jump\", \"land\""));
        Assert.All(report.Items, i => Assert.Equal(ItemImportStatus.Failed, i.Status));
        Assert.Equal(["fx/ef_samus.pac lacks effects smoke, ash", "fx/ef_common.pac lacks texture glow", "sound/smashbros_sound.brsar lacks sound land"],
            report.Items.Select(i => i.Message));
        Assert.False(Directory.Exists(Path.Combine(root, "brawl")) && Directory.EnumerateFileSystemEntries(Path.Combine(root, "brawl")).Any());
    }

    [Fact]
    public void ImportedEffectModelDrawsWithItsMaterialsTextureBlendAndColours()
    {
        var lib = MphRecomp.Import.BrawlFx.BrawlFxLibrary.Load(Imported());
        Assert.True(lib.Textures["spark"].IntensityAlpha);
        var draws = new List<MphRecomp.Import.BrawlFx.BrawlFxDraw>();
        MphRecomp.Import.BrawlFx.BrawlFxMeshes.Collect(lib.Models.Single(), 0, Matrix4x4.Identity, new Vector3(0, 0, 5), draws);
        var draw = Assert.Single(draws);
        Assert.Equal(("spark", true, 9), (draw.Texture, draw.Additive, draw.Verts.Count));
        Assert.Equal(new Vector4(0, 1, 0, 128 / 255f), draw.Verts[0].Primary);   // raster (the light channel's green), alpha from A0
        Assert.Equal(new Vector3(1, 64 / 255f, 0), draw.Verts[0].Secondary);      // C0, not the konst colour written after it
    }

    [Fact]
    public void ImportedEffectEmitsAQuadAParticleUntilStoppedAndSpent()
    {
        var fx = new MphRecomp.Import.BrawlFx.BrawlFxSystem(MphRecomp.Import.BrawlFx.BrawlFxLibrary.Load(Imported()), "fire", Matrix4x4.Identity, 1);
        for (int i = 0; i < 3; i++) fx.Step();
        var draws = new List<MphRecomp.Import.BrawlFx.BrawlFxDraw>();
        fx.Collect(draws, new Vector3(0, 0, 5), Vector3.UnitX, Vector3.UnitY);
        Assert.Equal(("spark", 18), (Assert.Single(draws).Texture, draws[0].Verts.Count));
        fx.Stop();
        for (int i = 0; i < 8; i++) fx.Step();
        Assert.False(fx.Done);   // the last particle, one frame old at the stop, lives ten
        fx.Step();
        Assert.True(fx.Done);
    }
}

/// <summary>The Brawl body writer on a small skeleton built here: hips and two feet, the left one walking.</summary>
public class BrawlBodyExportTests
{
    private static MphRecomp.Import.BrawlBody.BrawlBodyCorner Corner(float y, params (int, float)[] skin) =>
        new() { Position = new(0, y, 0), Skin = skin };

    private static MphRecomp.Import.BrawlBody.BrawlBodySource Walker(params (int, float)[] skin)
    {
        var one = OpenTK.Mathematics.Vector3.One;
        var src = new MphRecomp.Import.BrawlBody.BrawlBodySource
        {
            Names = ["HipN", "LFootJ", "RFootJ"], Parent = [-1, 0, 0], Scale = [one, one, one], Rotation = new OpenTK.Mathematics.Vector3[3],
            Translation = [new(0, 1, 0), new(0, -1, 0), new(0, 0, 0)],
        };
        var part = new MphRecomp.Import.BrawlBody.BrawlBodyPart { Material = "skin" };
        part.Corners.AddRange([Corner(0, (1, 1)), Corner(2, (0, 3), (1, 1)), Corner(0, skin)]);
        src.Parts.Add(part);
        // the left foot, lower, steps 0.1 a frame; its last key differs from its first, so the loop gains a wrap frame
        var walk = new MphRecomp.Import.BrawlBody.BrawlBodyClip
        {
            Name = "walk", Frames = 3, Loop = true, Has = [false, true, true],
            S = new OpenTK.Mathematics.Vector3[3, 3], R = new OpenTK.Mathematics.Vector3[3, 3], T = new OpenTK.Mathematics.Vector3[3, 3],
        };
        for (int f = 0; f < 3; f++)
        {
            walk.S[f, 1] = walk.S[f, 2] = one;
            walk.T[f, 1] = new(0.1f * f, -1, 0);
        }
        src.Clips.Add(walk);
        return src;
    }

    [Fact]
    public void BodyExportWritesTheBonesTrianglesWrappedClipAndSettings()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var result = MphRecomp.Import.BrawlBody.BrawlBodyWriter.Write(Walker((2, 1)), dir);
        Assert.Equal((1, 3), (result.Materials, result.Vertices));
        Assert.Equal(["height 2", "feet 0", "root HipN", "game ssbb", "speed walk 6", "material 0 skin"], File.ReadAllLines(Path.Combine(dir, "body.cfg")));
        byte[] bin = File.ReadAllBytes(Path.Combine(dir, "body.bin"));
        Assert.Equal("MPHGUN2\0"u8.ToArray(), bin[..8]);
        // bones, one group of three bones and three corners, then the clip's header and its four frames of three bones
        int bones = 4 + 3 * (4 + 64 + 1) + "HipN".Length + "LFootJ".Length + "RFootJ".Length;
        int groups = 4 + 4 + 3 * 4 + 4 + 3 * 19 * 4;
        Assert.Equal(8 + bones + groups + 4 + 1 + 4 + 12 + 4 * 3 * 40, bin.Length);
    }

    [Fact]
    public void BodyExportRefusesATriangleOfMoreThan32Bones()
    {
        var skin = Enumerable.Range(0, 33).Select(b => (b, 1f)).ToArray();
        Assert.Contains("uses 33 bones", Assert.Throws<InvalidDataException>(() =>
            MphRecomp.Import.BrawlBody.BrawlBodyWriter.Write(Walker(skin), Directory.CreateTempSubdirectory().FullName)).Message);
    }
}
