/*
 * Keeps a per-room table of breakable boxes and dark-water pools built from arena info, and turns
 * a recorded room into entities when a multiplayer scene loads. SetRoom and Extra share the table
 * under a lock. Extra adds one breakable entity per spot and one fluid entity for all pools, and
 * publishes walls and grate boxes through static PlayerEntity fields. Damage scales weapon hits to
 * breakable health, and Box builds a six-faced collision box from half extents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRead.Entities;
using MphRead.Formats.Collision;
using MphRecomp.Multiplayer;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

/// <summary>
/// Breakable crates and grates and dark-water pools, recorded per room and added as entities in
/// multiplayer matches.
/// </summary>
public static class EchoesBreakables
{
    public const int Unit = 6;
    public const int GrateHealth = 30;
    public const int WallHealth = 120;
    public const int GrateRespawn = 600;
    public const int BombDamage = 90;

    public static bool Enabled { get; set; }
    public static bool For(MatchSettings settings) => settings.Breakables ?? true;
    public static bool Mirror { get; set; }
    /// <summary>
    /// Keyed by room id; every read and write goes through a lock on this dictionary.
    /// </summary>
    private static readonly Dictionary<int, Room> _rooms = [];

    internal static void SetRoom(int roomId, EchoesArena.Info info)
    {
        lock (_rooms)
        {
            // Only fluids whose kind is "darkwater" become pools; a null info or fluid list gives
            // an empty list.
            List<EchoesArena.FluidSpot> pools = info?.Fluids?.Where(f => f.Kind == "darkwater").ToList() ?? [];
            // && binds tighter than ||, so a room is dropped when info is null or it has neither
            // breakables nor pools. Extra then returns the entities unchanged.
            if (info == null || (info.Breakables?.Count ?? 0) == 0 && pools.Count == 0)
            {
                _rooms.Remove(roomId);
                return;
            }
            Spot[] spots = (info.Breakables ?? []).Select(b =>
            {
                Vector3 min = ToVector(b.Min), max = ToVector(b.Max);
                Vector3 half = HalfSize(b);
                float[]? s = b.Size;
                // Yaw is used only when Size has three values, otherwise 0; a "grate" kind becomes
                // the AnyBomb flag.
                return new Spot(min, max, half, s is { Length: 3 } ? b.Yaw ?? 0 : 0, b.Health, b.Kind == "grate", b.RespawnFrames, b.Pass, ReadLight(b));
            }).ToArray();
            Pool[] ps = pools.Select(f => new Pool(ToVector(f.Min), ToVector(f.Max), f.Surface)).ToArray();
            _rooms[roomId] = new Room(spots, ps);
        }
    }

    public static bool HostOwnGrateBreak { get; set; }

    /// <summary>
    /// Appends this room's breakables and pools as entities. Returns the entities unchanged without
    /// multiplayer, or when the room was not recorded.
    /// </summary>
    public static IReadOnlyList<EntityBase> Extra(Scene scene, int roomId, IReadOnlyList<EntityBase> entities)
    {
        // Cleared before the early returns, so a room without breakables never keeps the previous
        // room's lists.
        PlayerEntity.HostWallList = null;
        PlayerEntity.HostGrateBoxes = null;
        if (!Enabled || !GameState.Multiplayer)
        {
            return entities;
        }
        Room room;
        lock (_rooms)
        {
            if (!_rooms.TryGetValue(roomId, out room))
            {
                return entities;
            }
        }
        List<EntityBase> result = [.. entities];
        // New ids start one past the highest existing id, or at 0 for an empty list; ids 0, 3 and
        // 7 give 8.
        int id = entities.Count == 0 ? 0 : entities.Max(e => e.Id) + 1;
        for (int i = 0; i < room.Spots.Length; i++)
        {
            Spot s = room.Spots[i];
            result.Add(new EchoesBreakableEntity(id++, i, s.Min, s.Max, s.Half, s.Yaw, s.Health, s.AnyBomb, s.Respawn, s.Pass, s.Light, scene));
        }
        // Only breakables that are not grates go into the wall list, while the grate list holds
        // raw Min/Max boxes of the AnyBomb spots.
        PlayerEntity.HostWallList = [.. result.OfType<EchoesBreakableEntity>().Where(b => !b.Grate)];
        PlayerEntity.HostGrateBoxes = [.. room.Spots.Where(s => s.AnyBomb).Select(s => (s.Min, s.Max))];
        if (room.Pools.Length != 0)
        {
            result.Add(new EchoesFluidEntity(id++, room.Pools.Select(p => (p.Min, p.Max, p.Surface)).ToArray(), scene));
        }
        if (room.Spots.Length != 0)
        {
            // The effect is loaded only when the room has at least one spot.
            scene.LoadEffect(77, false);
        }
        return result;
    }

    /// <summary>
    /// The damage a hit deals to a breakable: missiles break it in one, a charged power beam ramps
    /// from 6 to 90 as its damage goes from 6 to 36, and anything else deals its own damage, at least 1.
    /// </summary>
    public static int Damage(BeamType beam, float damage, bool charged)
    {
        if (beam == BeamType.Missile)
        {
            return WallHealth;
        }
        if (beam == BeamType.Power && charged)
        {
            // The charged power-beam damage maps linearly onto 6..90; a damage of 21 gives t = 0.5
            // and a result of 48.
            float t = Math.Clamp((damage - 6) / 30, 0, 1);
            return (int)MathF.Round(6 + (t * 84));
        }
        // Small hits still count: a damage of 0.3 rounds to 0 and is raised to 1.
        return Math.Max(1, (int)MathF.Round(damage));
    }
    internal static Vector3 ToVector(float[] v) => new(v[0], v[1], v[2]);

    internal static CrateLight? ReadLight(EchoesArena.BreakSpot b)
    {
        float[]? amb = b.Ambient;
        if (amb is not { Length: 3 } || b.Lights == null)
        {
            return null;
        }
        // Only six-value entries are kept, at most four, each split into its first three and last
        // three values.
        float[][] lit = b.Lights.Where(l => l.Length == 6).Take(4).ToArray();
        return new CrateLight(ToVector(amb), lit.Select(l => new Vector3(l[0], l[1], l[2])).ToArray(),
            lit.Select(l => new Vector3(l[3], l[4], l[5])).ToArray());
    }
    /// <summary>
    /// Without a three-value Size, half the Min/Max extent is used: Min (0,0,0) and Max (4,2,6)
    /// give (2,1,3).
    /// </summary>
    internal static Vector3 HalfSize(EchoesArena.BreakSpot b) => b.Size is { Length: 3 } s ? ToVector(s) / 2 : (ToVector(b.Max) - ToVector(b.Min)) / 2;
    internal static CollisionInstance Box(Vector3 half, string name)
    {
        var editors = new List<CollisionDataEditor>();
        void Face(Vector3 n, Vector3 u, Vector3 v)
        {
            // n is the face centre offset, so the plane distance, the dot product of the unit
            // normal with n, equals the half extent on that axis.
            var plane = new Vector4(n.Normalized(), Vector3.Dot(n.Normalized(), n));
            var e = new CollisionDataEditor { Plane = plane, LayerMask = (ushort)(4 | Axis(n)) };
            // The corners are n±u±v; the u/v order differs per face call, which sets each face's
            // winding.
            e.Points.Add(n - u - v);
            e.Points.Add(n + u - v);
            e.Points.Add(n + u + v);
            e.Points.Add(n - u + v);
            e.Terrain = Terrain.Metal;
            editors.Add(e);
        }
        Vector3 x = Vector3.UnitX * half.X, y = Vector3.UnitY * half.Y, z = Vector3.UnitZ * half.Z;
        Face(y, z, x);
        Face(-y, x, z);
        Face(x, y, z);
        Face(-x, z, y);
        Face(z, x, y);
        Face(-z, y, x);
        // The faces are packed into collision bytes and parsed back, so the box comes out as
        // ordinary collision data.
        byte[] data = RepackCollision.PackMphCollision(editors);
        var header = Read.ReadStruct<CollisionHeader>(data);
        var info = Collision.ReadMphCollision(header, data, -1);
        return new CollisionInstance(name, info, true);
    }

    private static int Axis(Vector3 n)
    {
        float x = MathF.Abs(n.X), y = MathF.Abs(n.Y), z = MathF.Abs(n.Z);
        // Picks the dominant axis of a normal, with ties going to X first and then Y; for a box
        // face only one component is nonzero.
        if (y > x && y >= z)
        {
            return 1;
        }
        if (z > x && z > y)
        {
            return 2;
        }
        return 0;
    }

    private sealed record Spot(Vector3 Min, Vector3 Max, Vector3 Half, float Yaw, int Health, bool AnyBomb, int Respawn, int Pass, CrateLight? Light);
    private sealed record Pool(Vector3 Min, Vector3 Max, float Surface);
    private sealed record Room(Spot[] Spots, Pool[] Pools);
}
