using MphRead;
using MphRead.Entities;
using MphRead.Formats.Collision;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

/// <summary>
/// Mining Plaza's falling pillars: each pillar's spot per room, added in multiplayer as an entity that topples when a
/// missile hits it; and the pieces the arena's set pieces share: a triangle stream as a collision shape, a lighting as
/// a crate light, a placement as a room frame, and the column's fall.
/// </summary>
public static class MiningPlazaPillars
{
    /// <summary>The time into the fall at which the column lies fallen.</summary>
    public const float FallTime = 2.7f;

    private static readonly Dictionary<int, List<PillarSpot>> _rooms = new();

    internal static void SetRoom(int roomId, EchoesArena.Info? info)
    {
        lock (_rooms)
        {
            if (info?.Pillars is { Count: > 0 } pillars)
                _rooms[roomId] = pillars;
            else
                _rooms.Remove(roomId);
        }
    }

    /// <summary>The room's pillars in multiplayer; every other room passes through.</summary>
    public static IReadOnlyList<EntityBase> Extra(Scene scene, int roomId, IReadOnlyList<EntityBase> entities)
    {
        List<PillarSpot>? spots;
        lock (_rooms)
        {
            if (!GameState.Multiplayer || !_rooms.TryGetValue(roomId, out spots))
                return entities;
        }
        var list = new List<EntityBase>(entities);
        // New ids start above every existing id, or at 0 for an empty room.
        int id = entities.Count == 0 ? 0 : entities.Max(e => e.Id) + 1;
        for (int i = 0; i < spots.Count; i++)
        {
            PillarSpot s = spots[i];
            list.Add(new MiningPlazaPillarEntity(id++, i, s, Light(s.Ambient, s.Lights)!, Light(s.DownAmbient, s.DownLights),
                scene));
        }
        scene.LoadEffect(EchoesCrateEntity.BreakEffect, false);
        return list;
    }

    /// <summary>A lighting as a crate light; null without an ambient of three or without lights.</summary>
    internal static CrateLight? Light(float[]? ambient, List<float[]>? lights) => MiningPlazaGate.Light(ambient, lights);

    /// <summary>A placement as a room frame: its axes and origin, swapped to Y-up and scaled.</summary>
    internal static Matrix4 Frame(float[] xf, float scale) => MiningPlazaGate.Frame(xf, scale);

    /// <summary>
    /// A triangle stream (nine floats a triangle) as a collision shape: one surface a triangle, its normal as wound,
    /// of the given terrain, blocking players and, with beams, shots. Degenerate triangles get no surface.
    /// </summary>
    internal static CollisionInstance Shape(float[] tris, string name, Terrain terrain, bool beams)
    {
        var editors = new List<CollisionDataEditor>();
        for (int k = 0; k + 8 < tris.Length; k += 9)
        {
            var a = new Vector3(tris[k], tris[k + 1], tris[k + 2]);
            var b = new Vector3(tris[k + 3], tris[k + 4], tris[k + 5]);
            var c = new Vector3(tris[k + 6], tris[k + 7], tris[k + 8]);
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (n.LengthSquared < 1e-10f)
                continue;
            n.Normalize();
            float x = MathF.Abs(n.X), y = MathF.Abs(n.Y), z = MathF.Abs(n.Z);
            var e = new CollisionDataEditor
            {
                Plane = new Vector4(n, Vector3.Dot(n, a)),
                // 4 plus the normal's largest axis, as the turret's and breakables' shapes.
                LayerMask = (ushort)(4 | (y > x && y >= z ? 1 : z > x && z > y ? 2 : 0)),
                Terrain = terrain, Beams = beams, Players = true,
            };
            e.Points.Add(a);
            e.Points.Add(b);
            e.Points.Add(c);
            editors.Add(e);
        }
        byte[] data = RepackCollision.PackMphCollision(editors);
        return new CollisionInstance(name, Collision.ReadMphCollision(Read.ReadStruct<CollisionHeader>(data), data, -1), true);
    }

    /// <summary>
    /// The column's placement t seconds into its fall: it drops from where it stands to its end point, gathering
    /// speed, and lies there from FallTime on. Only the position moves; the rest of the placement is kept.
    /// </summary>
    internal static float[] FallXf(float[] xf, float[] end, float t)
    {
        float[] at = (float[])xf.Clone();
        if (end.Length < 3 || t <= 0)
            return at;
        float p = MathF.Min(t / FallTime, 1);
        for (int i = 0; i < 3; i++)
            at[i] = xf[i] + (end[i] - xf[i]) * p * p;
        return at;
    }

    /// <summary>The column's model matrix t seconds into its fall, relative to where it stands; the identity while
    /// it stands (t below 0).</summary>
    public static Matrix4 Model(PillarSpot s, float t)
    {
        if (t < 0 || s.Xf.Length < 9)
            return Matrix4.Identity;
        return Frame(s.Xf, s.Scale).Inverted() * Frame(FallXf(s.Xf, s.End, t), s.Scale);
    }

    /// <summary>
    /// One pillar: the column's id, placement (source coordinates), fall end and scale; the explosion, impact (with
    /// its axes) and dust points in room coordinates; the passes its pieces are drawn in (-1 for none); its lighting
    /// standing and fallen; and the column's, bottom's and rubble's collision as triangle streams.
    /// </summary>
    public sealed class PillarSpot
    {
        public uint Id { get; set; }
        public float[] Xf { get; set; } = [];
        public float[] End { get; set; } = [];
        public float Scale { get; set; }
        public float[] Explosion { get; set; } = [];
        public float[] Impact { get; set; } = [];
        public float[] ImpactAxes { get; set; } = [];
        public float[] Dust1 { get; set; } = [];
        public float[] Dust2 { get; set; } = [];
        public int Column { get; set; } = -1;
        public int Top { get; set; } = -1;
        public int Middle { get; set; } = -1;
        public int Bottom { get; set; } = -1;
        public int Cover { get; set; } = -1;
        public int Rubble { get; set; } = -1;
        public float[]? Ambient { get; set; }
        public List<float[]>? Lights { get; set; }
        public float[]? DownAmbient { get; set; }
        public List<float[]>? DownLights { get; set; }
        public float[] ColumnTris { get; set; } = [];
        public float[] BottomTris { get; set; } = [];
        public float[] RubbleTris { get; set; } = [];
    }
}
