using System.Text;

namespace MphRecomp.Import.Retro;

// An Echoes area (MREA, version 0x19):
//   u32 0xDEADBEEF; u32 version; float[12] transform; u32 mesh count; u32 script layer count;
//   u32 section count; u32 section numbers: geometry, script layers (one section a layer),
//   generated objects, collision, unknown, lights, empty, path, unknown, portal area, static
//   geometry map; u32 compressed block count; pad to 32; u32 section sizes[]; pad to 32;
//   block headers { u32 buffer size; u32 decompressed size; u32 compressed size (0: stored);
//   u32 section count }; pad to 32; the blocks, each compressed one padded at its front to a
//   multiple of 32 and in the paks' segmented format. The sections lie back to back in the
//   decompressed blocks.
// A script layer (or the generated layer): fourcc tag, u8 version, u32 object count, objects
//   { fourcc type; u16 size; u32 id; u16 connection count, { fourcc state; fourcc message;
//   u32 target }; the root property }. A property is u32 id, u16 size, then its data; a
//   structure's data is u16 count and that many properties. Without the objects' templates a
//   property is taken as a structure where its data reads exactly as one.
public sealed class Mrea
{
    public const uint Version = 0x19;
    private const uint EditorProperties = 0x255A4580, NameId = 0x494E414D, TransformId = 0x5846524D, ActiveId = 0x41435456;

    private byte[][] _sections = [];
    private int _layers, _scripts, _generated, _collision;

    public static Mrea Read(byte[] raw)
    {
        if (raw.Length < 0x80 || Be.U32(raw, 0) != 0xDEADBEEF || Be.U32(raw, 4) != Version)
            throw new InvalidDataException($"not an Echoes area (MREA {(raw.Length >= 8 ? Be.U32(raw, 4) : 0):x})");
        var a = new Mrea { _layers = Be.I32(raw, 0x3C), _scripts = Be.I32(raw, 0x48), _generated = Be.I32(raw, 0x4C), _collision = Be.I32(raw, 0x50) };
        int sections = Be.I32(raw, 0x40), blocks = Be.I32(raw, 0x70);
        int o = 0x80, headers = Align32(o + 4 * sections);
        o = Align32(headers + 16 * blocks);
        var data = new List<byte>();
        for (int i = 0; i < blocks; i++)
        {
            int length = Be.I32(raw, headers + 16 * i + 4), packed = Be.I32(raw, headers + 16 * i + 8);
            if (packed == 0)
            {
                data.AddRange(Be.Slice(raw, o, length));
                o += length;
            }
            else
            {
                o += (32 - packed % 32) % 32;
                data.AddRange(Pak.Segmented(raw, o, length));
                o += packed;
            }
        }
        byte[] flat = [.. data];
        a._sections = new byte[sections][];
        for (int i = 0, at = 0; i < sections; i++)
        {
            int size = Be.I32(raw, 0x80 + 4 * i);
            if (at + size > flat.Length) throw new InvalidDataException($"MREA: section {i} runs past the data ({at + size} > {flat.Length})");
            a._sections[i] = Be.Slice(flat, at, size);
            at += size;
        }
        return a;
    }

    private static int Align32(int v) => (v + 31) & ~31;

    /// <summary>The area's collision section.</summary>
    public byte[] CollisionSection => _sections[_collision];

    /// <summary>Every layer's objects, and with includeGenerated the generated layer's after them (layer -1).</summary>
    public List<ScriptObject> ReadScripts(bool includeGenerated = false)
    {
        var list = new List<ScriptObject>();
        for (int l = 0; l < _layers; l++) ReadLayer(_sections[_scripts + l], list, l);
        if (includeGenerated) ReadLayer(_sections[_generated], list, -1);
        return list;
    }

    /// <summary>One layer section's objects, added to into.</summary>
    public static void ReadLayer(byte[] b, List<ScriptObject> into, int layer = 0)
    {
        int n = Be.I32(b, 5), o = 9;
        for (int i = 0; i < n; i++)
        {
            int end = o + 6 + Be.U16(b, o + 4);
            if (end > b.Length) throw new InvalidDataException($"script layer {layer}: object {i} runs past the layer");
            var so = new ScriptObject { Type = Encoding.ASCII.GetString(b, o, 4), Id = Be.U32(b, o + 6), Layer = layer };
            int p = o + 12;
            for (int c = Be.U16(b, o + 10); c > 0; c--, p += 12)
                so.Connections.Add((Encoding.ASCII.GetString(b, p, 4), Encoding.ASCII.GetString(b, p + 4, 4), Be.U32(b, p + 8)));
            so.Root = Prop(b, p);
            into.Add(so);
            o = end;
        }
    }

    private static Property Prop(byte[] b, int o)
    {
        var data = Be.Slice(b, o + 6, Be.U16(b, o + 4));
        return new Property { Id = Be.U32(b, o), Data = data, Children = Struct(data) };
    }

    /// <summary>The data's properties when it reads exactly as a structure, else null.</summary>
    private static List<Property>? Struct(byte[] d)
    {
        if (d.Length < 2) return null;
        var list = new List<Property>();
        int o = 2;
        for (int n = Be.U16(d, 0); n > 0; n--)
        {
            if (o + 6 > d.Length || o + 6 + Be.U16(d, o + 4) > d.Length) return null;
            list.Add(Prop(d, o));
            o += 6 + Be.U16(d, o + 4);
        }
        return o == d.Length ? list : null;
    }

    public sealed class ScriptObject
    {
        public string Type = "";
        public uint Id;
        public int Layer;
        public Property Root = new();
        /// <summary>(state, message, target) of each connection.</summary>
        public readonly List<(string, string, uint)> Connections = new();

        private Property? Editor(uint id) => Root.Find(EditorProperties)?.Find(id);

        public string Name => Editor(NameId) is { } p ? Be.CString(p.Data, 0, out _) : "";

        /// <summary>Position, rotation in degrees and scale.</summary>
        public float[] Transform => Editor(TransformId) is { Data.Length: >= 36 } p
            ? Enumerable.Range(0, 9).Select(i => Be.F32(p.Data, 4 * i)).ToArray() : [0, 0, 0, 0, 0, 0, 1, 1, 1];

        /// <summary>The editor's active flag; objects without one are active.</summary>
        public bool Active => Editor(ActiveId) is not { Data.Length: >= 1 } p || p.Data[0] != 0;
    }

    public sealed class Property
    {
        public uint Id;
        public byte[] Data = [];
        /// <summary>A structure's properties; null for a value.</summary>
        public List<Property>? Children;

        public uint U32 => Be.U32(Data, 0);
        public float F32 => Be.F32(Data, 0);
        public bool Bool => Data[0] != 0;

        public Property? Find(uint id) => Children?.FirstOrDefault(c => c.Id == id);
    }

    public enum LightType { Ambient = 0, Directional = 1, Spot = 3 }

    public sealed class Light
    {
        public LightType Type;
        public float[] Color = new float[3], Position = new float[3], Direction = new float[3];
        public float Multiplier, SpotCutoff;
        public int Falloff;
        public bool CastShadows;
    }

    /// <summary>What a collision surface is made of.</summary>
    public enum Surface { Metal, Stone, Organic, Snow, Ice }

    /// <summary>Collision triangles: three vertex indices each into x, y, z triples.</summary>
    public sealed class Collision
    {
        public int[] Triangles = [];
        public float[] Vertices = [];
    }
}
