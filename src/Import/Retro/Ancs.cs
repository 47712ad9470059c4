namespace MphRecomp.Import.Retro;

// An animation character set (ANCS): u16 version, then the character set, then the animation set.
//   character set: u16 version; u32 count; each character starts u32 id, u16 version, char[] name,
//     u32 model (CMDL), u32 skin (CSKR), u32 skeleton (CINF), then its names, state database,
//     effects and frozen models. Only the start is read: the next character is the next place
//     that starts with the following id and the same version and a name.
//   animation set: u16 version; u32 count, { char[] name; meta-animation }; u32 transition count,
//     { u32; u32 from; u32 to; meta-transition }; the default meta-transition; [version 2 on:
//     u32 additive count, { u32 id; float in, out }, float in, out]; [version 3 on: u32 half
//     transition count, { u32 id; meta-transition }]; then in Prime 1 u32 resource count,
//     { u32 ANIM; u32 EVNT }, in Echoes (characters of version 10 on) the event sets. It is
//     found as the first place after the last character's start where all of that reads.
//   meta-animation: u32 kind: 0 play { u32 ANIM; u32 primitive id; char[] name; float; u32 },
//     1 blend and 2 phase blend { meta; meta; float; u8 }, 3 random { u32 count, { meta; u32 } },
//     4 sequence { u32 count, meta[] }.
//   meta-transition: u32 kind: 0 { meta-animation }, 1 and 2 { float; u32; u8; u8; u32 }, 3 none.
public sealed class Ancs
{
    public readonly List<Character> Characters = new();
    public AnimSet? Set;

    public sealed class Character
    {
        public string Name = "";
        public uint Cmdl, Cskr, Cinf;
    }

    public sealed class AnimSet
    {
        public readonly List<(string, MetaAnim)> Anims = new();
        /// <summary>Prime 1's (ANIM, EVNT) pairs.</summary>
        public readonly List<(uint, uint)> Resources = new();
        /// <summary>Where Echoes' event sets start, or -1.</summary>
        public int EventsAt = -1;
    }

    public sealed class MetaAnim
    {
        public string Kind = "";
        public uint AnimId, PrimId;
        public readonly List<MetaAnim> Children = new();
    }

    private sealed class Bad : Exception;

    public static Ancs Parse(byte[] b)
    {
        var a = new Ancs();
        int n = Be.I32(b, 4), o = 8, first = 0, version = 0;
        for (int i = 0; i < n; i++)
        {
            if (i == 0) (first, version) = ((int)Be.U32(b, o), Be.U16(b, o + 4));
            else
                while (Be.I32(b, o) != first + i || Be.U16(b, o + 4) != version || !Name(b, o + 6, out string nm) || nm.Length == 0)
                    if (++o + 12 > b.Length) throw new InvalidDataException($"ANCS: character {i} of {n} not found");
            int p = o + 6;
            var c = new Character { Name = Be.CString(b, p, out p) };
            c.Cmdl = Be.U32(b, p + 1); c.Cskr = Be.U32(b, p + 5); c.Cinf = Be.U32(b, p + 9);
            a.Characters.Add(c);
            o = p + 13;
        }
        for (; o + 6 <= b.Length && a.Set == null; o++)
        {
            if (Be.U16(b, o) is < 1 or > 4) continue;
            try { a.Set = ReadSet(b, o, version >= 10); }
            catch (Exception e) when (e is Bad or ArgumentOutOfRangeException or IndexOutOfRangeException) { }
        }
        return a;
    }

    /// <summary>The named character's model, skin and skeleton ids.</summary>
    public static (uint cmdl, uint cskr, uint cinf) FindCharacter(byte[] b, string name) =>
        Parse(b).Characters.FirstOrDefault(c => c.Name == name) is { } c
            ? (c.Cmdl, c.Cskr, c.Cinf) : throw new InvalidDataException($"ANCS: no character '{name}'");

    /// <summary>The play leaves under a meta-animation, in order.</summary>
    public static List<MetaAnim> Prims(MetaAnim m) =>
        m.Kind == "Play" ? [m] : m.Children.SelectMany(Prims).ToList();

    private static AnimSet ReadSet(byte[] b, int o, bool echoes)
    {
        int version = Be.U16(b, o);
        o += 2;
        var s = new AnimSet();
        for (int n = Count(b, ref o); n > 0; n--)
        {
            if (!Name(b, o, out string name) || name.Length == 0) throw new Bad();
            o += name.Length + 1;
            s.Anims.Add((name, Meta(b, ref o, 0)));
        }
        if (s.Anims.Count == 0) throw new Bad();
        for (int n = Count(b, ref o); n > 0; n--) { o += 12; Trans(b, ref o); }
        Trans(b, ref o);
        if (version >= 2) { int additive = Count(b, ref o); o += 12 * additive + 8; }
        if (version >= 3) for (int n = Count(b, ref o); n > 0; n--) { o += 4; Trans(b, ref o); }
        if (echoes) s.EventsAt = o;
        else for (int n = Count(b, ref o); n > 0; n--, o += 8) s.Resources.Add((Be.U32(b, o), Be.U32(b, o + 4)));
        if (o > b.Length) throw new Bad();
        return s;
    }

    private static int Count(byte[] b, ref int o)
    {
        int n = Be.I32(b, o);
        o += 4;
        return n is >= 0 and <= 0x10000 ? n : throw new Bad();
    }

    private static MetaAnim Meta(byte[] b, ref int o, int depth)
    {
        uint kind = Be.U32(b, o);
        if (kind > 4 || depth > 64) throw new Bad();
        o += 4;
        var m = new MetaAnim { Kind = kind switch { 0 => "Play", 1 => "Blend", 2 => "PhaseBlend", 3 => "Random", _ => "Sequence" } };
        if (kind == 0)
        {
            m.AnimId = Be.U32(b, o);
            m.PrimId = Be.U32(b, o + 4);
            if (!Name(b, o + 8, out string name)) throw new Bad();
            o += 8 + name.Length + 1 + 8;
        }
        else if (kind is 1 or 2)
        {
            m.Children.Add(Meta(b, ref o, depth + 1));
            m.Children.Add(Meta(b, ref o, depth + 1));
            o += 5;
        }
        else
            for (int n = Count(b, ref o); n > 0; n--)
            {
                m.Children.Add(Meta(b, ref o, depth + 1));
                if (kind == 3) o += 4;
            }
        return m;
    }

    private static void Trans(byte[] b, ref int o)
    {
        uint kind = Be.U32(b, o);
        o += 4;
        if (kind == 0) Meta(b, ref o, 0);
        else if (kind is 1 or 2) o += 14;
        else if (kind != 3) throw new Bad();
    }

    /// <summary>Whether a NUL-ended run of printable characters starts at o.</summary>
    private static bool Name(byte[] b, int o, out string name)
    {
        name = "";
        int end = Array.IndexOf(b, (byte)0, o);
        if (end < 0) return false;
        for (int i = o; i < end; i++) if (b[i] is < 0x20 or > 0x7E) return false;
        name = System.Text.Encoding.ASCII.GetString(b, o, end - o);
        return true;
    }
}
