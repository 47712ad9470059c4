using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Retro3;

// A Corruption character (CHAR). Its name is the first text in it; the resources it names and
// its animations are found by their ids, which the archives know:
//   every 64-bit id the archives hold, in the order they appear, with its type;
//   every animation: a name, then a meta-animation whose plays all name ANIMs. A meta-animation
//   is u32 kind: 0 play { u64 ANIM; u32 primitive id; char[] name; float; u32 }, 1 blend and
//   2 phase blend { meta; meta; float; u8 }, 3 random { u32 count, { meta; u32 } },
//   4 sequence { u32 count, meta[] }.
public static class Char3
{
    public sealed class MetaAnim
    {
        public string Kind = "";
        public ulong AnimId;
        public readonly List<MetaAnim> Children = new();
    }

    public static (string Name, List<(string Type, ulong Id)> Ids) CharIds(byte[] b, Func<ulong, string?> typeOf)
    {
        int at = Enumerable.Range(0, b.Length).FirstOrDefault(o => Text(b, o) is { Length: > 0 }, -1);
        if (at < 0) throw new InvalidDataException("CHAR: no name");
        var ids = new List<(string, ulong)>();
        for (int o = 0; o + 8 <= b.Length; o++)
            if (Part.U64(b, o) is var id and not (0 or ulong.MaxValue) && typeOf(id) is { } type) ids.Add((type, id));
        return (Text(b, at)!, ids);
    }

    /// <summary>The character's animations by name, in the order they appear.</summary>
    public static List<(string, MetaAnim)> Animations(byte[] b, Func<ulong, bool> isAnim)
    {
        var list = new List<(string, MetaAnim)>();
        for (int o = 0; o < b.Length; o++)
        {
            if (Text(b, o) is not { Length: > 0 } name) continue;
            int p = o + name.Length + 1;
            if (Meta(b, ref p, isAnim, 0) is { } meta) { list.Add((name, meta)); o = p - 1; }
        }
        return list;
    }

    /// <summary>The play leaves under a meta-animation, in order.</summary>
    public static List<MetaAnim> Prims(MetaAnim m) => m.Kind == "Play" ? [m] : m.Children.SelectMany(Prims).ToList();

    private static MetaAnim? Meta(byte[] b, ref int o, Func<ulong, bool> isAnim, int depth)
    {
        if (o + 4 > b.Length || depth > 64) return null;
        uint kind = Be.U32(b, o);
        if (kind > 4) return null;
        o += 4;
        var m = new MetaAnim { Kind = kind switch { 0 => "Play", 1 => "Blend", 2 => "PhaseBlend", 3 => "Random", _ => "Sequence" } };
        if (kind == 0)
        {
            if (o + 12 > b.Length || !isAnim(m.AnimId = Part.U64(b, o)) || Text(b, o + 12) is not { } name) return null;
            o += 12 + name.Length + 1 + 8;
            return o <= b.Length ? m : null;
        }
        int n = kind is 1 or 2 ? 2 : o + 4 <= b.Length ? Be.I32(b, o) : -1;
        if (kind is 3 or 4) o += 4;
        if (n is < 1 or > 0x1000) return null;
        for (; n > 0; n--)
        {
            if (Meta(b, ref o, isAnim, depth + 1) is not { } c) return null;
            m.Children.Add(c);
            if (kind == 3) o += 4;
        }
        if (kind is 1 or 2) o += 5;
        return o <= b.Length ? m : null;
    }

    /// <summary>The NUL-ended printable text at o, or null.</summary>
    private static string? Text(byte[] b, int o)
    {
        int end = o;
        while (end < b.Length && b[end] is >= 0x20 and <= 0x7E) end++;
        return end < b.Length && b[end] == 0 ? System.Text.Encoding.ASCII.GetString(b, o, end - o) : null;
    }
}
