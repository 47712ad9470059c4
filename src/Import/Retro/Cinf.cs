namespace MphRecomp.Import.Retro;

// A skeleton (CINF):
//   u32 bone count, { u32 id; u32 parent; float x, y, z; [Echoes on: float[4] rotation,
//   float[4] local rotation]; u32 linked count; u32 linked[] };
//   u32 build order count, u32 ids[]; u32 name count, { char[] name; u32 id }.
// The Echoes layout is told apart by where the bone list ends: only the right one is followed by
// a build order of as many ids as there are bones.
public sealed class Cinf
{
    public readonly Dictionary<uint, Bone> Bones = new();

    public sealed class Bone
    {
        public uint Id, Parent;
        public string? Name;
        public double X, Y, Z;
    }

    public static Cinf Load(byte[] b)
    {
        int n = Be.I32(b, 0);
        bool echoes = BonesEnd(b, n, 32) is int e && e + 4 <= b.Length && Be.I32(b, e) == n;
        int o = BonesEnd(b, n, echoes ? 32 : 0) ?? throw new InvalidDataException($"skeleton: {n} bones run past its {b.Length} bytes");
        if (o + 4 > b.Length || Be.I32(b, o) != n) throw new InvalidDataException("skeleton: the build order does not list every bone");
        var c = new Cinf();
        for (int i = 0, p = 4; i < n; i++)
        {
            var bone = new Bone { Id = Be.U32(b, p), Parent = Be.U32(b, p + 4), X = Be.F32(b, p + 8), Y = Be.F32(b, p + 12), Z = Be.F32(b, p + 16) };
            c.Bones[bone.Id] = bone;
            p += (echoes ? 56 : 24) + 4 * Be.I32(b, p + (echoes ? 52 : 20));
        }
        o += 4 + 4 * n;
        int names = Be.I32(b, o);
        for (o += 4; names-- > 0; )
        {
            string name = Be.CString(b, o, out o);
            if (c.Bones.TryGetValue(Be.U32(b, o + 1), out var bone)) bone.Name = name;
            o += 5;
        }
        return c;
    }

    /// <summary>Where the bone list ends when each bone carries extra bytes after its position,
    /// or null when it would run past the data.</summary>
    private static int? BonesEnd(byte[] b, int n, int extra)
    {
        long o = 4;
        for (int i = 0; i < n && o >= 0; i++)
        {
            if (o + 24 + extra > b.Length) return null;
            o += 24 + extra + 4L * Be.U32(b, (int)o + 20 + extra);
        }
        return n >= 0 && o <= b.Length ? (int)o : null;
    }

    /// <summary>The bone ids in ascending order.</summary>
    public IEnumerable<uint> SortedIds() => Bones.Keys.Order();
}
