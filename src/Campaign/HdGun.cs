using System.Text;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

/// <summary>
/// The runtime's own skinned model format (<c>body.bin</c>, a gun's <c>.bin</c>), as the importers write it,
/// little-endian: "MPHGUN2\0" (keys with scale, 10 floats a bone) or "MPHGUN1\0" (7 floats: rotation and
/// translation); the bone count, then per bone its parent (-1 for a root), 16 floats of inverse bind (row by row)
/// and a name (a length byte and Latin-1 bytes); the draw count, then per draw its palette (a count and bone
/// indices) and its vertices (a count, then 19 floats each: position, normal, uv, red, green, blue with alpha
/// folded in, four palette slots, four weights); the clip count, then per clip its name, length in seconds, time
/// step, key count, and per key per bone the bone's local rotation (x, y, z, w), translation and scale.
/// </summary>
public sealed class HdGun
{
    /// <summary>Floats a vertex takes.</summary>
    public const int VertexStride = 19;

    public int BoneCount => Parent.Length;
    public int[] Parent = [];
    public string[] Names = [];
    /// <summary>Each bone's inverse bind: takes a bind-pose vertex into the bone's frame.</summary>
    public Matrix4[] InvBind = [];
    /// <summary>Each bone's bind position in the model.</summary>
    public Vector3[] Bind = [];
    /// <summary>Every bone, each parent before its children.</summary>
    public int[] Order = [];
    /// <summary>Floats a bone takes in a key: 10 with scale, 7 without.</summary>
    public int KeyStride = 10;
    public Material[] Materials = [];
    public readonly Dictionary<string, Anim> Anims = new(StringComparer.Ordinal);

    // each bone's bind pose relative to its parent: what a clip with no keys plays
    private Quaternion[] _bindRot = [];
    private Vector3[] _bindTrans = [];

    /// <summary>One draw: the bones its vertices may name, and its vertices.</summary>
    public sealed class Material
    {
        public int[] Palette = [];
        public float[] Vertices = [];
        public int VertexCount => Vertices.Length / VertexStride;
    }

    /// <summary>A clip: Keys keys, Tick seconds apart, laid out key by key, then bone by bone, KeyStride floats each.</summary>
    public sealed class Anim
    {
        public string Name = "";
        public float Duration;
        public float Tick;
        public int Keys;
        public float[] Frames = [];
    }

    public static HdGun Load(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        var g = new HdGun();
        string magic = Encoding.ASCII.GetString(r.ReadBytes(8));
        g.KeyStride = magic switch
        {
            "MPHGUN2\0" => 10,
            "MPHGUN1\0" => 7,
            _ => throw new InvalidDataException($"{path}: not a body file"),
        };
        int n = r.ReadInt32();
        g.Parent = new int[n];
        g.Names = new string[n];
        g.InvBind = new Matrix4[n];
        for (int i = 0; i < n; i++)
        {
            g.Parent[i] = r.ReadInt32();
            if (g.Parent[i] < -1 || g.Parent[i] >= n || g.Parent[i] == i)
                throw new InvalidDataException($"{path}: bone {i} has parent {g.Parent[i]}");
            g.InvBind[i] = new Matrix4(Row(r), Row(r), Row(r), Row(r));
            g.Names[i] = Name(r);
        }
        g.Materials = new Material[r.ReadInt32()];
        for (int d = 0; d < g.Materials.Length; d++)
        {
            var m = g.Materials[d] = new Material { Palette = new int[r.ReadInt32()] };
            for (int i = 0; i < m.Palette.Length; i++)
                m.Palette[i] = r.ReadInt32();
            m.Vertices = Floats(r, r.ReadInt32() * VertexStride);
        }
        int clips = r.ReadInt32();
        for (int c = 0; c < clips; c++)
        {
            var a = new Anim { Name = Name(r), Duration = r.ReadSingle(), Tick = r.ReadSingle(), Keys = r.ReadInt32() };
            a.Frames = Floats(r, a.Keys * n * g.KeyStride);
            g.Anims[a.Name] = a;
        }
        g.Rig();
        return g;
    }

    private static Vector4 Row(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    private static string Name(BinaryReader r) => Encoding.Latin1.GetString(r.ReadBytes(r.ReadByte()));

    private static float[] Floats(BinaryReader r, int count)
    {
        byte[] bytes = r.ReadBytes(count * 4);
        if (bytes.Length != count * 4)
            throw new EndOfStreamException("the body file ends early");
        var f = new float[count];
        Buffer.BlockCopy(bytes, 0, f, 0, bytes.Length);
        return f;
    }

    /// <summary>The parents-first order and the bind pose, from the parents and inverse binds.</summary>
    private void Rig()
    {
        int n = BoneCount;
        var order = new List<int>(n);
        var placed = new bool[n];
        while (order.Count < n)
        {
            int before = order.Count;
            for (int i = 0; i < n; i++)
            {
                if (!placed[i] && (Parent[i] < 0 || placed[Parent[i]]))
                {
                    placed[i] = true;
                    order.Add(i);
                }
            }
            if (order.Count == before)
                throw new InvalidDataException("the body's bones loop");
        }
        Order = order.ToArray();
        Bind = new Vector3[n];
        _bindRot = new Quaternion[n];
        _bindTrans = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            Matrix4 world = InvBind[i].Inverted();
            Bind[i] = world.ExtractTranslation();
            Matrix4 local = Parent[i] >= 0 ? world * InvBind[Parent[i]] : world;
            _bindRot[i] = local.ExtractRotation();
            _bindTrans[i] = local.ExtractTranslation();
        }
    }

    public int BoneIndex(string name) => Array.IndexOf(Names, name);

    public void Sample(Anim a, float t, int bone, out Quaternion rotation, out Vector3 translation)
        => Sample(a, t, bone, out rotation, out translation, out _);

    /// <summary>
    /// One bone's local pose at t seconds: between the two keys around it, the rotation turned and the translation and
    /// scale moved the part of the way t lies between them; t is held to the clip. A clip with no keys gives the bind
    /// pose.
    /// </summary>
    public void Sample(Anim a, float t, int bone, out Quaternion rotation, out Vector3 translation, out Vector3 scale)
    {
        if (a.Keys <= 0 || a.Frames.Length < a.Keys * BoneCount * KeyStride)
        {
            (rotation, translation, scale) = (_bindRot[bone], _bindTrans[bone], Vector3.One);
            return;
        }
        float f = a.Tick > 0 ? Math.Clamp(t, 0, a.Duration) / a.Tick : 0;
        int k0 = Math.Min((int)f, a.Keys - 1);
        int k1 = Math.Min(k0 + 1, a.Keys - 1);
        float w = Math.Clamp(f - k0, 0, 1);
        int o0 = (k0 * BoneCount + bone) * KeyStride, o1 = (k1 * BoneCount + bone) * KeyStride;
        float[] d = a.Frames;
        rotation = Quaternion.Slerp(new Quaternion(d[o0], d[o0 + 1], d[o0 + 2], d[o0 + 3]),
            new Quaternion(d[o1], d[o1 + 1], d[o1 + 2], d[o1 + 3]), w);
        translation = Vector3.Lerp(new Vector3(d[o0 + 4], d[o0 + 5], d[o0 + 6]), new Vector3(d[o1 + 4], d[o1 + 5], d[o1 + 6]), w);
        scale = KeyStride >= 10
            ? Vector3.Lerp(new Vector3(d[o0 + 7], d[o0 + 8], d[o0 + 9]), new Vector3(d[o1 + 7], d[o1 + 8], d[o1 + 9]), w)
            : Vector3.One;
    }
}
