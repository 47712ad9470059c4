/*
 * Parses a run of event sets starting at a byte offset. Each set is a version word and then four
 * counted lists read in a fixed order: loops, users, particles, sounds. Every record begins with
 * the same base fields parsed by Base, followed by its own fields. End records where parsing
 * stopped so the caller can carry on from there. For then picks a set for a meta-animation by prim
 * id.
 */
namespace MphRecomp.Import.Retro;

// echoes animation events section: a counted list of sets, each holding
// loop, user, particle and sound pois.
public sealed class EchoesEvents
{
    public sealed class Poi
    {
        public string Name = "";
        public ushort Type;
        public float Time;
        public uint State;
        public uint Index;
        public byte Unique;
        public float Weight;
        public uint Character;
        public uint Flags;
    }

    public sealed class Loop
    {
        public Poi Base = new();
        public byte Value;
    }

    public sealed class User
    {
        public Poi Base = new();
        public uint UserType;
        public string Bone = "";
    }

    public sealed class Particle
    {
        public Poi Base = new();
        public uint Frames;
        public uint Part;
        public uint Bone;
        public float Scale;
        public uint Mode;
    }

    public sealed class Sound
    {
        public Poi Base = new();
        public uint Id;
        public float Falloff;
        public float MaxDistance;
    }

    public sealed class Set
    {
        public readonly List<Loop> Loops = new();
        public readonly List<User> Users = new();
        public readonly List<Particle> Particles = new();
        public readonly List<Sound> Sounds = new();
        /// <summary>
        /// True only when all four lists are empty.
        /// </summary>
        public bool Empty => Loops.Count + Users.Count + Particles.Count + Sounds.Count == 0;
    }

    public readonly List<Set> Sets = new();
    public int End;

    public static EchoesEvents Read(byte[] b, int at)
    {
        var r = new EchoesEvents();
        int o = at;
        // These local helpers move the shared offset by ref, so each field read also advances past
        // that field; Str resumes one byte past the position Be.CString reports through e.
        static uint U32(byte[] b, ref int o) { var v = Be.U32(b, o); o += 4; return v; }
        static string Str(byte[] b, ref int o) { var s = Be.CString(b, o, out int e); o = e + 1; return s; }
        static Poi Base(byte[] b, ref int o)
        {
            // Two bytes ahead of the name are stepped over and not stored.
            o += 2; // skip
            var p = new Poi { Name = Str(b, ref o), Type = Be.U16(b, o) };
            o += 2;
            p.Time = Be.F32(b, o); o += 4;
            p.State = U32(b, ref o);
            p.Index = U32(b, ref o);
            p.Unique = b[o++];
            p.Weight = Be.F32(b, o); o += 4;
            p.Character = U32(b, ref o);
            p.Flags = U32(b, ref o);
            return p;
        }
        uint count = U32(b, ref o);
        // A cap of 0x1000 sets rejects a corrupt count before the loop starts walking the buffer.
        if (count > 0x1000) throw new System.IO.InvalidDataException($"ANCS events: {count} sets at {at}");
        for (uint s = 0; s < count; s++)
        {
            var set = new Set();
            uint ver = U32(b, ref o);
            // Only version 2 is accepted; the error reports the offset of the version word itself.
            if (ver != 2) throw new System.IO.InvalidDataException($"ANCS events: set {s} version {ver} at {o - 4}");
            {
                // Each list's count follows directly after the previous list's records, so the
                // four blocks must stay in this order.
                uint n = U32(b, ref o);
                for (uint i = 0; i < n; i++)
                    set.Loops.Add(new Loop { Base = Base(b, ref o), Value = b[o++] });
            }
            {
                uint n = U32(b, ref o);
                for (uint i = 0; i < n; i++)
                    set.Users.Add(new User { Base = Base(b, ref o), UserType = U32(b, ref o), Bone = Str(b, ref o) });
            }
            {
                uint n = U32(b, ref o);
                for (uint i = 0; i < n; i++)
                {
                    var p = new Particle { Base = Base(b, ref o), Frames = U32(b, ref o) };
                    // The tag sits between Frames and Part, and any other value aborts the parse.
                    uint tag = U32(b, ref o);
                    if (tag != 0x50415254) throw new System.IO.InvalidDataException($"ANCS events: set {s} particle {i} tag {tag:x8}");
                    p.Part = U32(b, ref o);
                    p.Bone = U32(b, ref o);
                    p.Scale = Be.F32(b, o); o += 4;
                    p.Mode = U32(b, ref o);
                    set.Particles.Add(p);
                }
            }
            {
                uint n = U32(b, ref o);
                for (uint i = 0; i < n; i++)
                {
                    var p = new Sound { Base = Base(b, ref o), Id = U32(b, ref o) };
                    p.Falloff = Be.F32(b, o); o += 4;
                    p.MaxDistance = Be.F32(b, o); o += 4;
                    // Twelve trailing bytes per sound are skipped so the offset lands on the next
                    // record.
                    o += 12; // unused
                    set.Sounds.Add(p);
                }
            }
            r.Sets.Add(set);
        }
        // End is the offset just past the last set.
        r.End = o;
        return r;
    }

    // which set goes with this meta-animation: the first prim whose id names
    // an existing set, or null when none does.
    public Set? For(Ancs.MetaAnim meta)
    {
        // For example, with three sets and prims whose ids are 7 and then 1, id 7 is skipped and
        // Sets[1] is returned.
        foreach (var p in Ancs.Prims(meta))
            if (p.PrimId < (uint)Sets.Count) return Sets[(int)p.PrimId];
        return null;
    }
}
