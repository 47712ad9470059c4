using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Retro3;

// A Corruption model (CMDL version 5): the same sections as Prime 1 and 2's (see Cmdl), with
// Corruption's materials (see Material3).
public sealed class Cmdl3
{
    public float[] Positions = [], Normals = [], Uv0 = [];
    public Cmdl.Corner[] Triangles = [];
    public int[] TriangleMaterial = [];
    public int MaterialSets;
    public Material3[] Materials = [];

    public int PositionCount => Positions.Length / 3;
    public int TriangleCount => TriangleMaterial.Length;

    /// <summary>The positions in the order the triangles first use them: the order the skin
    /// lists its weights in.</summary>
    public int[] SkinOrder => TrianglePositions().Distinct().ToArray();

    /// <summary>Each triangle corner's position.</summary>
    public int[] TrianglePositions() => Triangles.Select(static c => c.P).ToArray();

    public static Cmdl3 Load(byte[] b, int configSkin = 0)
    {
        Material3[] mats = [];
        var g = Cmdl.Read(b, configSkin, true, (d, o, _) => (mats = Material3.ReadSet(d, o)).Select(x => (x.Flags, x.Attributes)).ToArray());
        return new Cmdl3
        {
            Positions = g.Positions, Normals = g.Normals, Uv0 = g.Uv0, Triangles = g.Triangles,
            TriangleMaterial = g.TriangleMaterial, MaterialSets = g.MaterialSets, Materials = mats,
        };
    }
}

// A Corruption material: u32 flags; u32; u32; u32 vertex attributes; u32; u32; u32; then tagged
// records until "END ": "PASS" { u32 size; fourcc kind; u32 flags; u64 texture; u32 texcoord
// source; u32 animation size; [u16; u16; u32 mode; its floats] }, "CLR " { fourcc kind; u8[4]
// colour }, "INT " { fourcc kind; u32 value }. A material set is u32 count, { u32 size; material }.
public sealed class Material3
{
    public uint Flags, Attributes;
    public readonly List<Pass> Passes = new();
    public readonly List<(string Kind, byte[] Rgba)> Colors = new();
    public readonly List<(string Kind, int Value)> Ints = new();

    public sealed record Pass(string Kind, uint Flags, ulong Texture, int Source, Cmdl.UvAnim? Anim);

    internal static Material3[] ReadSet(byte[] b, int o)
    {
        var mats = new Material3[Be.I32(b, o)];
        o += 4;
        for (int i = 0; i < mats.Length; i++)
        {
            int next = o + 4 + Be.I32(b, o);
            var m = mats[i] = new Material3 { Flags = Be.U32(b, o + 4), Attributes = Be.U32(b, o + 16) };
            string Tag(int at) => System.Text.Encoding.ASCII.GetString(b, at, 4);
            for (int p = o + 32; ;)
            {
                string tag = Tag(p);
                if (tag == "END ") break;
                if (tag == "PASS")
                {
                    int end = p + 8 + Be.I32(b, p + 4), animSize = Be.I32(b, p + 28);
                    Cmdl.UvAnim? anim = null;
                    if (animSize > 0)
                    {
                        int mode = Be.I32(b, p + 36);
                        anim = new Cmdl.UvAnim
                        {
                            Mode = mode,
                            Params = Enumerable.Range(0, mode switch { 2 or 4 or 5 => 4, 3 or 7 => 2, 8 => 9, _ => 0 }).Select(k => Be.F32(b, p + 40 + 4 * k)).ToArray(),
                        };
                    }
                    m.Passes.Add(new Pass(Tag(p + 8), Be.U32(b, p + 12), Part.U64(b, p + 16), Be.I32(b, p + 24), anim));
                    p = end;
                }
                else if (tag == "CLR ") { m.Colors.Add((Tag(p + 4), Be.Slice(b, p + 8, 4))); p += 12; }
                else if (tag == "INT ") { m.Ints.Add((Tag(p + 4), Be.I32(b, p + 8))); p += 12; }
                else throw new InvalidDataException($"Corruption material {i}: record '{tag}' is not known");
            }
            o = next;
        }
        return mats;
    }
}
