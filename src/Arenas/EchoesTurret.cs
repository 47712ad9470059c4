using MphRead;
using MphRead.Entities;
using MphRecomp.Import;
using MphRecomp.Import.Retro;
using MphRecomp.Multiplayer;
using OpenTK.Mathematics;
using static MphRecomp.Import.Retro.Mrea;
using static MphRecomp.Import.Hd.VeinBall;

namespace MphRecomp.Arenas;

/// <summary>
/// The arenas' turret: its spot per room, added in multiplayer as the turret (and its rising base) with the bots'
/// errands started on it; and the helpers the import and the arena pieces share: collision meshes, bone poses, keyed
/// matrices, debris pieces and the turret's shot.
/// </summary>
public static class EchoesTurret
{
    /// <summary>On a guest, the host's state drives the turret.</summary>
    public static bool Mirror { get; set; }

    /// <summary>A player pushed off the seat passes through the turret while inside its footprint, not only its reach.</summary>
    public static bool LeaverFootprint { get; set; }

    public static bool Enabled { get; set; }

    /// <summary>A match with no turret setting has the turret on.</summary>
    public static bool For(MatchSettings settings) => settings.EchoesTurret ?? true;

    private static readonly Dictionary<int, TurretSpot> _rooms = new();

    internal static void SetRoom(int roomId, EchoesArena.Info? info)
    {
        lock (_rooms)
        {
            if (info?.Turret is { } t)
                _rooms[roomId] = t;
            else
                _rooms.Remove(roomId);
        }
    }

    /// <summary>The room's turret, and its base where the spot has one, in multiplayer while enabled.</summary>
    public static IReadOnlyList<EntityBase> Extra(Scene scene, int roomId, IReadOnlyList<EntityBase> entities)
    {
        TurretSpot? spot;
        lock (_rooms)
        {
            if (!Enabled || !GameState.Multiplayer || !_rooms.TryGetValue(roomId, out spot))
                return entities;
        }
        var list = new List<EntityBase>(entities);
        // New ids start above every existing id, or at 0 for an empty room; the base takes the next one.
        int id = entities.Count == 0 ? 0 : entities.Max(e => e.Id) + 1;
        var turret = new EchoesTurretEntity(id, spot, scene);
        list.Add(turret);
        if (spot.BaseMin is { Length: 3 } && spot.BaseMax is { Length: 3 })
            list.Add(new EchoesTurretBaseEntity(id + 1, spot, turret, scene));
        EchoesTurretBots.Start(turret);
        scene.LoadEffect(EchoesTurretEntity.ExplodeEffect, false);
        return list;
    }

    /// <summary>The shell the turret fires: its damage, speed, range and splash.</summary>
    internal static WeaponInfo ShotWeapon(TurretSpot t) => new()
    {
        Beam = BeamType.Missile, Damage = t.Damage, Speed = t.ShotSpeed, Range = t.ShotRange,
        SplashRadius = t.SplashRadius, SplashDamage = t.SplashDamage,
    };

    /// <summary>
    /// A keyed matrix at a fraction of its clip: keys hold 16 floats a matrix (in Matrix4's M11..M44 order), evenly
    /// spaced over 0..1, and t falls between two of them. Fewer than 16 floats give the identity.
    /// </summary>
    public static Matrix4 PieceMatrix(float[] keys, float t)
    {
        int n = keys.Length / 16;
        if (n == 0)
            return Matrix4.Identity;
        float x = Math.Clamp(t, 0f, 1f) * (n - 1);
        int i = Math.Min((int)x, Math.Max(n - 2, 0));
        float u = n == 1 ? 0 : x - i;
        var m = new float[16];
        for (int k = 0; k < 16; k++)
            m[k] = keys[16 * i + k] + (n == 1 ? 0 : (keys[16 * (i + 1) + k] - keys[16 * i + k]) * u);
        return MiningPlazaCrates.M(m);
    }

    /// <summary>
    /// Each bone's pose at a time of a clip, in model space: its rotation (x, y, z, w) and where it stands. A bone
    /// turns by its parent's rotation and its own, and stands at its parent's place plus its translation (from the
    /// parent, in the parent's frame); a bone the clip doesn't move keeps its bind offset from its parent.
    /// </summary>
    public static IEnumerable<(uint, (double[], double[]))> Pose(Cinf skel, Import.Retro.Anim anim, float time)
    {
        anim.Sample(time, out Dictionary<uint, double[]> rot, out Dictionary<uint, double[]> trans);
        var done = new Dictionary<uint, (double[] Rot, double[] At)>();
        (double[] Rot, double[] At) Of(uint id)
        {
            if (done.TryGetValue(id, out var known))
                return known;
            Cinf.Bone b = skel.Bones[id];
            double[] local = rot.TryGetValue(id, out double[]? r) ? r : [0, 0, 0, 1];
            if (!skel.Bones.TryGetValue(b.Parent, out Cinf.Bone? p) || b.Parent == id)
                return done[id] = (local, trans.TryGetValue(id, out double[]? t0) ? t0 : [b.X, b.Y, b.Z]);
            var (pr, pa) = Of(p.Id);
            double[] off = trans.TryGetValue(id, out double[]? t) ? Turn(pr, t) : [b.X - p.X, b.Y - p.Y, b.Z - p.Z];
            return done[id] = (Mul(pr, local), [pa[0] + off[0], pa[1] + off[1], pa[2] + off[2]]);
        }
        foreach (uint id in skel.SortedIds())
            yield return (id, Of(id));
    }

    /// <summary>
    /// A collision mesh (DCLN) as vertices (x, y, z) and triangles (three vertex indices), all its meshes together;
    /// null when it doesn't read. Each mesh: 0xDEAFBABE, version, the size of what follows, a word; the materials (32 bits in Prime 1,
    /// 64 after); the vertex, edge and triangle material indices (a byte each); the edges (two u16 vertices); the
    /// triangles (three u16 edges); the vertices; then its bounding tree, which is walked past to the next mesh.
    /// </summary>
    public static (float[], int[])? ReadDcln(byte[] b, bool prime1)
    {
        try
        {
            int meshes = Be.I32(b, 0), o = 4;
            var verts = new List<float>();
            var tris = new List<int>();
            for (int m = 0; m < meshes; m++)
            {
                if (Be.U32(b, o) != 0xDEAFBABE)
                    return null;
                int end = o + 12 + Be.I32(b, o + 8);
                if (!IndexData(b, o + 16, prime1, verts, tris))
                    return null;
                o = end;
            }
            return (verts.ToArray(), tris.ToArray());
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Collision index data at o: the materials (32 bits each in Prime 1, 64 after); the vertex, edge and triangle
    /// material indices (a byte each); the edges (two u16 vertices); the triangles (three u16 edges); the vertices
    /// (three floats). Its vertices and triangles are added to the lists; false when a triangle names a vertex that
    /// isn't there. Reads past the end throw.
    /// </summary>
    internal static bool IndexData(byte[] b, int o, bool prime1, List<float> verts, List<int> tris)
    {
        o += 4 + Be.I32(b, o) * (prime1 ? 4 : 8);
        for (int k = 0; k < 3; k++)
            o += 4 + Be.I32(b, o);
        int edges = Be.I32(b, o);
        int edgeAt = o + 4;
        o = edgeAt + 4 * edges;
        int triEdges = Be.I32(b, o);
        int triAt = o + 4;
        o = triAt + 2 * triEdges;
        int count = Be.I32(b, o);
        int first = verts.Count / 3;
        for (int v = 0; v < 3 * count; v++)
            verts.Add(Be.F32(b, o + 4 + 4 * v));
        for (int t = 0; t + 2 < triEdges; t += 3)
        {
            (int A, int B) E(int k)
            {
                int e = Be.U16(b, triAt + 2 * (t + k));
                return (Be.U16(b, edgeAt + 4 * e), Be.U16(b, edgeAt + 4 * e + 2));
            }
            var (a, c) = E(0);
            var (d, f) = E(1);
            // The third corner is the second edge's end that the first edge lacks.
            int third = d == a || d == c ? f : d;
            if (Math.Max(a, Math.Max(c, third)) >= count)
                return false;
            tris.AddRange([first + a, first + c, first + third]);
        }
        return true;
    }

    /// <summary>
    /// A debris object (DBR2) as a debris piece: its model and its orientation's basis turned from Z-up to Y-up; null
    /// when it names no model.
    /// </summary>
    internal static TurretFx? GrateDebris(ScriptObject o)
    {
        const uint ModelId = 0xC27FFA8F;
        if (o.Root.Find(ModelId) is not { Data.Length: >= 4 } p || p.U32 is 0 or uint.MaxValue)
            return null;
        float[] xf = o.Transform;
        Vector3 Ax(Vector3 e)
        {
            Vector3 w = ArenaHdWriter.Place(xf, e) - ArenaHdWriter.Place(xf, Vector3.Zero);
            return new(w.X, w.Z, -w.Y);
        }
        Vector3 x = Ax(Vector3.UnitX), y = Ax(Vector3.UnitY), z = Ax(Vector3.UnitZ);
        return new TurretFx
        {
            Role = "grate", Kind = "debris", Id = p.U32,
            At = [x.X, x.Y, x.Z, y.X, y.Y, y.Z, z.X, z.Y, z.Z, 0, 0, 0],
        };
    }
}

/// <summary>
/// A room's turret, in room coordinates: where it stands and pivots, the seat, the boxes a player enters by, the
/// morph ball slot and its bomb box, the kick and kill boxes; the aim's limits and rates; the rise and lowering
/// curves and times; the shell it fires; and its collision shape, base and column.
/// </summary>
public sealed class TurretSpot
{
    public float[] Base { get; set; } = new float[3];
    public float[] Pivot { get; set; } = new float[3];
    public float[] SeatOffset { get; set; } = new float[3];
    public float[] EnterMin { get; set; } = new float[3];
    public float[] EnterMax { get; set; } = new float[3];
    public float[] SlotMin { get; set; } = new float[3];
    public float[] SlotMax { get; set; } = new float[3];
    public float[] BombMin { get; set; } = new float[3];
    public float[] BombMax { get; set; } = new float[3];
    public float[] KickMin { get; set; } = new float[3];
    public float[] KickMax { get; set; } = new float[3];
    public float[] KickForce { get; set; } = new float[3];
    public float[]? KillMin { get; set; }
    public float[]? KillMax { get; set; }
    /// <summary>The views into the slot, six floats each: position then target.</summary>
    public float[]? SlotCams { get; set; }
    public float CentreHeading { get; set; }
    public float YawLeft { get; set; }
    public float YawRight { get; set; }
    public float PitchUp { get; set; }
    public float PitchDown { get; set; }
    public float YawRate { get; set; }
    public float PitchRate { get; set; }
    /// <summary>Pivot heights over the rise, evenly spaced.</summary>
    public float[] RiseCurve { get; set; } = [];
    public float[] LowerCurve { get; set; } = [];
    public float RiseTime { get; set; } = 2;
    public float LowerTime { get; set; } = 4;
    public int Health { get; set; }
    /// <summary>Seconds between shots.</summary>
    public float FireRate { get; set; } = 1;
    public float Barrel { get; set; }
    public float ShotSpeed { get; set; }
    public float ShotRange { get; set; }
    public int Damage { get; set; }
    public float SplashRadius { get; set; }
    public int SplashDamage { get; set; }
    public float[]? ShapeVerts { get; set; }
    public int[]? ShapeTris { get; set; }
    public float[]? BaseMin { get; set; }
    public float[]? BaseMax { get; set; }
    public float BaseRise { get; set; }
    public float BaseTime { get; set; }
    public float[]? ColumnMin { get; set; }
    public float[]? ColumnMax { get; set; }
}

/// <summary>An effect or piece the import found: its role, kind and asset id, where it sits (a basis and a place, 12
/// floats) and, for debris, its motion values and the effect it dies with.</summary>
public sealed class TurretFx
{
    public string Role { get; set; } = "";
    public string Kind { get; set; } = "";
    public uint Id { get; set; }
    public float[] At { get; set; } = [];
    public float[]? Debris { get; set; }
    public uint Death { get; set; }
}

/// <summary>
/// The turret's state on the wire, 13 bytes: the state (low 3 bits) with armed (bit 3) and flash (bit 4); the frames
/// in the state; yaw and pitch in hundredths of a degree; the occupant's and the held ball's seats (255 none); the
/// shot and destruction counts; health. Little-endian.
/// </summary>
public sealed class NetTurret
{
    public const int Size = 13;

    public byte State;
    public bool Armed;
    public bool Flash;
    public ushort Frames;
    public short Yaw;
    public short Pitch;
    public byte Occupant = 255;
    public byte Held = 255;
    public byte Shots;
    public byte Destructions;
    public ushort Hp;

    public void Write(Span<byte> d)
    {
        d[0] = (byte)((State & 7) | (Armed ? 8 : 0) | (Flash ? 16 : 0));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(d[1..], Frames);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(d[3..], Yaw);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(d[5..], Pitch);
        (d[7], d[8], d[9], d[10]) = (Occupant, Held, Shots, Destructions);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(d[11..], Hp);
    }

    public static NetTurret Read(ReadOnlySpan<byte> s) => new()
    {
        State = (byte)(s[0] & 7), Armed = (s[0] & 8) != 0, Flash = (s[0] & 16) != 0,
        Frames = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s[1..]),
        Yaw = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(s[3..]),
        Pitch = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(s[5..]),
        Occupant = s[7], Held = s[8], Shots = s[9], Destructions = s[10],
        Hp = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s[11..]),
    };
}
