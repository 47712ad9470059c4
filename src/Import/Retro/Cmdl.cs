namespace MphRecomp.Import.Retro;

// A Prime 1 or 2 model (CMDL, version 2 or 4):
//   u32 0xDEADBABE; u32 version; u32 flags (2: 16-bit normals, 4: a 16-bit texcoord list);
//   float[6] bounds; u32 section count; u32 material set count; u32 section sizes[]; pad to 32.
// Sections, each starting on 32: the material sets, positions, normals, colours, texcoords,
// the 16-bit texcoords (flag 4), the surface list, then one section per surface.
public sealed class Cmdl
{
    public int Version;
    public float[] Positions = [], Normals = [], Uv0 = [];
    /// <summary>Three corners a triangle.</summary>
    public Corner[] Triangles = [];
    /// <summary>Each triangle's index into Materials.</summary>
    public int[] TriangleMaterial = [];
    public int MaterialSets;
    /// <summary>The chosen material set's materials.</summary>
    public Material[] Materials = [];
    /// <summary>Per position, its bones and weights; null for a model loaded without a skin.</summary>
    public List<(uint Bone, float Weight)[]>? Skin;

    public int PositionCount => Positions.Length / 3;
    public int TriangleCount => TriangleMaterial.Length;

    /// <summary>A triangle corner: its position, normal and texcoord indices (-1 where absent);
    /// every texcoord indexes Uv0.</summary>
    public struct Corner
    {
        public int P, N, T0, T1, T2, T3;
    }

    public sealed class Material
    {
        public uint[] TexIds = [];
        public uint Flags;
        public byte[][] Konst = [];
        public uint[] Channels = [];
        public TevStage[] Stages = [];
        public TexGen[] TexGens = [];
        public UvAnim?[] UvAnims = [];
        public int BlendDst, BlendSrc;
        internal uint Attributes;
    }

    /// <summary>A TEV stage in GX's own numbers.</summary>
    public sealed class TevStage
    {
        public int[] ColorIn = new int[4], AlphaIn = new int[4];
        public TevOp ColorOp, AlphaOp;
        public int Tex, TexCoord, Ras, KColor, KAlpha;
    }

    public struct TevOp
    {
        public int Op, Bias, Scale, Clamp, Out;
    }

    /// <summary>A texcoord generator: its GX source and its matrix, counted from GX_TEXMTX0 (30
    /// is none).</summary>
    public struct TexGen
    {
        public int Src, Mtx;
    }

    public sealed class UvAnim
    {
        public int Mode;
        public float[] Params = [];
    }

    /// <summary>The model, its material set configSkin, and with skin given, that CSKR's weights.</summary>
    public static Cmdl Load(Func<uint, byte[]> res, uint id, uint? skin = null, int configSkin = 0)
    {
        Material[] mats = [];
        var m = Read(res(id), configSkin, false, (b, o, v) => (mats = MaterialSet(b, o, v)).Select(x => (x.Flags, x.Attributes)).ToArray());
        m.Materials = mats;
        if (skin is uint s) m.Skin = Cskr.Load(res(s));
        return m;
    }

    /// <summary>
    /// The geometry of a model of Prime 1 or 2 (or with corruption, of Corruption, version 5);
    /// set reads the chosen material set at its offset and gives each material's flags and
    /// vertex attributes (two bits each: position, normal, two colours, eight texcoords; then a
    /// bit for each matrix index).
    /// </summary>
    internal static Cmdl Read(byte[] b, int configSkin, bool corruption, Func<byte[], int, int, (uint Flags, uint Attributes)[]> set)
    {
        if (b.Length < 0x2C || Be.U32(b, 0) != 0xDEAD_BABE) throw new InvalidDataException("not a model (CMDL)");
        var m = new Cmdl { Version = Be.I32(b, 4) };
        if (corruption ? m.Version != 5 : m.Version is not (2 or 4))
            throw new InvalidDataException($"CMDL version {m.Version} is not {(corruption ? "Corruption's" : "Prime 1 or 2's")}");
        uint flags = Be.U32(b, 8);
        int count = Be.I32(b, 0x24);
        m.MaterialSets = Be.I32(b, 0x28);
        if (configSkin < 0 || configSkin >= m.MaterialSets) throw new InvalidDataException($"CMDL: no material set {configSkin} of {m.MaterialSets}");
        var at = new int[count + 1];
        at[0] = (0x2C + 4 * count + 31) & ~31;
        for (int i = 0; i < count; i++) at[i + 1] = at[i] + Be.I32(b, 0x2C + 4 * i);
        if (at[count] > b.Length) throw new InvalidDataException($"CMDL: sections end at {at[count]}, past its {b.Length} bytes");
        int sec = m.MaterialSets;
        float[] Floats(int section, int size, float scale) =>
            Enumerable.Range(0, (at[section + 1] - at[section]) / size)
                .Select(i => size == 4 ? Be.F32(b, at[section] + 4 * i) : Be.I16(b, at[section] + 2 * i) * scale).ToArray();
        m.Positions = Floats(sec++, 4, 0);
        m.Normals = Floats(sec++, (flags & 2) != 0 ? 2 : 4, 1 / 32768f);
        sec++;   // colours
        float[] uv = Floats(sec++, 4, 0);
        float[] shortUv = (flags & 4) != 0 ? Floats(sec++, 2, 1 / 32768f) : [];
        m.Uv0 = [.. uv, .. shortUv];
        var mats = set(b, at[configSkin], m.Version);
        int surfaces = Be.I32(b, at[sec++]);
        var corners = new List<Corner>();
        var tmat = new List<int>();
        for (int s = 0; s < surfaces; s++, sec++)
        {
            int o = at[sec], end = at[sec + 1];
            int mi = Be.I32(b, o + 0xC);
            var mat = mats[mi];
            o = (o + 0x2C + (m.Version >= 4 ? 4 : 0) + Be.I32(b, o + 0x1C) + 31) & ~31;
            // A material with flag 0x2000 reads its first texcoord from the 16-bit list.
            int t0 = (mat.Flags & 0x2000) != 0 && shortUv.Length > 0 ? uv.Length / 2 : 0;
            while (o + 3 <= end && b[o] != 0)
            {
                int kind = b[o] & 0xF8, n = Be.U16(b, o + 1);
                o += 3;
                var v = new Corner[n];
                for (int i = 0; i < n; i++)
                {
                    // The matrix indices come first, one byte each, then every other attribute
                    // as a 16-bit index: position, normal, two colours, eight texcoords.
                    o += System.Numerics.BitOperations.PopCount(mat.Attributes >> 24);
                    int[] ix = new int[12];
                    for (int a = 0; a < 12; a++)
                    {
                        ix[a] = (mat.Attributes >> 2 * a & 3) != 0 ? Be.U16(b, o) : -1;
                        if (ix[a] >= 0) o += 2;
                    }
                    v[i] = new Corner { P = ix[0], N = ix[1], T0 = ix[4] >= 0 ? ix[4] + t0 : -1, T1 = ix[5], T2 = ix[6], T3 = ix[7] };
                }
                // Triangle lists, strips (every other one turned) and fans.
                for (int i = 0; i + 2 < n; i += kind == 0x90 ? 3 : 1)
                {
                    (Corner a, Corner c1, Corner c2) = kind switch
                    {
                        0x98 => i % 2 == 0 ? (v[i], v[i + 1], v[i + 2]) : (v[i + 1], v[i], v[i + 2]),
                        0xA0 => (v[0], v[i + 1], v[i + 2]),
                        _ => (v[i], v[i + 1], v[i + 2]),
                    };
                    corners.AddRange([a, c1, c2]);
                    tmat.Add(mi);
                }
            }
        }
        m.Triangles = [.. corners];
        m.TriangleMaterial = [.. tmat];
        // The position section is padded to 32 bytes: positions past the last one a triangle
        // uses are that padding.
        m.Positions = m.Positions[..(3 * (corners.Count == 0 ? 0 : corners.Max(static c => c.P) + 1))];
        return m;
    }

    /// <summary>
    /// A material set: u32 texture count, u32 texture ids[]; u32 material count, u32 end
    /// offsets[]; then each material:
    ///   u32 flags; u32 texture count, u32 texture indices[]; u32 vertex attributes;
    ///   [Echoes: u32, u32]; u32 group; [flag 8: u32 konst count, u8[4] konst[]];
    ///   u16 blend destination, u16 blend source; [flag 0x400: u32 indirect texture];
    ///   u32 channel count, u32 channels[]; u32 stage count, stages of five words
    ///   (colour inputs, alpha inputs, colour op, alpha op, bytes pad/konst alpha/konst colour/
    ///   raster); per stage u16 pad, u8 texture, u8 texcoord; u32 texgen count, u32 texgens[];
    ///   u32 animation size, u32 animation count, animations (u32 mode, its floats).
    /// </summary>
    private static Material[] MaterialSet(byte[] b, int o, int version)
    {
        int texCount = Be.I32(b, o);
        uint[] tex = Enumerable.Range(0, texCount).Select(i => Be.U32(b, o + 4 + 4 * i)).ToArray();
        o += 4 + 4 * texCount;
        int count = Be.I32(b, o), start = o + 4 + 4 * count;
        var mats = new Material[count];
        for (int i = 0; i < count; i++)
        {
            o = start + (i == 0 ? 0 : Be.I32(b, start - 4 * count + 4 * (i - 1)));
            int U() { int v = Be.I32(b, o); o += 4; return v; }
            var mat = mats[i] = new Material { Flags = (uint)U() };
            mat.TexIds = Enumerable.Range(0, U()).Select(_ => tex[U()]).ToArray();
            mat.Attributes = (uint)U();
            o += version >= 4 ? 12 : 4;
            if ((mat.Flags & 8) != 0) mat.Konst = Enumerable.Range(0, U()).Select(_ => Be.Slice(b, (o += 4) - 4, 4)).ToArray();
            mat.BlendDst = Be.U16(b, o);
            mat.BlendSrc = Be.U16(b, o + 2);
            o += 4;
            if ((mat.Flags & 0x400) != 0) o += 4;
            mat.Channels = Enumerable.Range(0, U()).Select(_ => (uint)U()).ToArray();
            mat.Stages = new TevStage[U()];
            for (int s = 0; s < mat.Stages.Length; s++)
            {
                int ci = U(), ai = U(), co = U(), ao = U();
                mat.Stages[s] = new TevStage
                {
                    ColorIn = [ci & 31, ci >> 5 & 31, ci >> 10 & 31, ci >> 15 & 31],
                    AlphaIn = [ai & 31, ai >> 5 & 31, ai >> 10 & 31, ai >> 15 & 31],
                    ColorOp = Op(co), AlphaOp = Op(ao),
                    KAlpha = b[o + 1], KColor = b[o + 2], Ras = b[o + 3],
                };
                o += 4;
            }
            foreach (var st in mat.Stages) { st.Tex = b[o + 2]; st.TexCoord = b[o + 3]; o += 4; }
            mat.TexGens = Enumerable.Range(0, U()).Select(_ => U()).Select(g => new TexGen { Src = g >> 4 & 31, Mtx = g >> 9 & 31 }).ToArray();
            o += 4;   // the animations' size
            mat.UvAnims = new UvAnim?[U()];
            for (int a = 0; a < mat.UvAnims.Length; a++)
            {
                int mode = U();
                mat.UvAnims[a] = new UvAnim
                {
                    Mode = mode,
                    Params = Enumerable.Range(0, mode switch { 2 or 4 or 5 => 4, 3 or 7 => 2, 8 => 9, _ => 0 }).Select(_ => BitConverter.Int32BitsToSingle(U())).ToArray(),
                };
            }
        }
        return mats;
    }

    /// <summary>A TEV op word: op bits 0-3, bias 4-5, scale 6-7, clamp 8, output register 9-10.</summary>
    private static TevOp Op(int v) => new() { Op = v & 15, Bias = v >> 4 & 3, Scale = v >> 6 & 3, Clamp = v >> 8 & 1, Out = v >> 9 & 3 };
}
