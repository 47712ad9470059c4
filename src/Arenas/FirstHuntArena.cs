using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MphRead;
using MphRead.Editor;
using MphRead.Entities;
using MphRead.Formats;
using MphRead.Formats.Collision;
using MphRecomp.Import;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

/// <summary>
/// First Hunt levels taken across as arenas. Each level's collision, model, animation and
/// entities come straight off a First Hunt cartridge; the entities are converted to this
/// game's types, pickups are mapped per level, and a nav graph for the bots is built from
/// the collision and the jump pads' landings.
/// </summary>
public static class FirstHuntArena
{
    /// <summary>
    /// Makes sure the SceneSetup hook is chained only once, however many times Register runs.
    /// </summary>
    private static bool _rulesHooked;

    /// <summary>Bit set in a converted jump pad's <c>Unused28</c> word, and handed to the
    /// runtime's jump pads so they recognise it.</summary>
    public const uint KeepPushBit = 0x4000_0000;

    private const float PadReach = 3.2f;

    public const string ImportKind = "fharenas";
    /// <summary>
    /// The stamp from the last registration. It starts as null, and RegisterIfChanged never builds
    /// a null stamp, so the first call always registers.
    /// </summary>
    private static string? _registeredStamp;

    /// <summary>
    /// The levels that can be imported, with the ids they are registered under.
    /// </summary>
    public static readonly IReadOnlyList<Def> All =
    [
        new("MP1", "mp1", "mp1", "Level MP1", "FH TROOPER MODULE", "Trooper Module", 0x44d, Dev: true),
        new("MP2", "mp2", "mp2", "Level MP2", "FH ASSAULT CRADLE", "Assault Cradle", 0x44e, Dev: true, CentreGrid: true),
        new("MP3", "mp3", "mp3", "Level MP3", "FH ANCIENT VESTIGE", "Ancient Vestige", 0x44f, Dev: true),
        new("MP5", "mp5", "mp5", "Level MP5", "FH MP5", "MP5 (First Hunt prototype)", 0x450, Dev: true),
        new("Regulator", "blueRoom", "regulator", "Level SP Regulator", "FH REGULATOR", "Regulator (First Hunt)", 0x451, Dev: true),
        new("MorphBall", "e3Level", "morphBall", "Level SP Morphball", "FH MORPH BALL", "Morph Ball (First Hunt)", 0x452, Dev: true),
    ];

    /// <summary>
    /// Key, Room and InGameName are matched ignoring case, and the first match in All wins. Returns
    /// null when nothing matches.
    /// </summary>
    public static Def? Find(string keyOrName)
        => All.FirstOrDefault(d => string.Equals(d.Key, keyOrName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(d.Room, keyOrName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(d.InGameName, keyOrName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Chains a SceneSetup hook that turns First Hunt's ball rules on while one of these
    /// rooms is set up, and off for any other room.
    /// </summary>
    private static void HookRoomRules()
    {
        if (_rulesHooked)
        {
            return;
        }

        _rulesHooked = true;
        // Make sure EchoesArena's static ctor has run, so its own HostExtraEntities
        // value is already in place to be chained to.
        RuntimeHelpers.RunClassConstructor(typeof(EchoesArena).TypeHandle);
        // This is read after EchoesArena's constructor has run and before the replacement is set,
        // so the new hook wraps whatever hook was already there.
        var next = SceneSetup.HostExtraEntities;
        SceneSetup.HostExtraEntities = (scene, room, entities) =>
        {
            // This is set on every room setup, so moving to any other room clears it again.
            PlayerEntity.HostFhBallRules = All.Any(d => d.Id == room);
            // With no earlier hook, the entities pass through unchanged.
            return next == null ? entities : next(scene, room, entities);
        };
    }

    /// <summary>Whether this room is one of the imported First Hunt arenas.</summary>
    public static bool IsFirstHuntRoom(string? roomName)
    {
        return roomName != null && All.Any(d => d.Room == roomName);
    }

    /// <summary>Whether this room is one of the imported First Hunt arenas marked as a
    /// development level.</summary>
    public static bool IsDevRoom(string? roomName)
    {
        return roomName != null && All.Any(d => d.Dev && d.Room == roomName);
    }

    /// <summary>
    /// True when the cartridge is First Hunt, by either of its two game codes.
    /// </summary>
    public static bool IsFirstHunt(NdsRom rom)
    {
        return rom.GameCode is "AMFE" or "AMFP";
    }

    /// <summary>The file name stem one level's converted files share.</summary>
    private static string Archive(Def d) => "fh_" + d.Key.ToLowerInvariant();

    /// <summary>First Hunt pickup kind to this game's item type; None for kinds that
    /// have no counterpart.</summary>
    private static ItemType Pickup(FhItemType t) => t switch
    {
        FhItemType.HealthSmall => ItemType.HealthSmall,
        FhItemType.HealthBig => ItemType.HealthBig,
        FhItemType.DoubleDamage => ItemType.DoubleDamage,
        FhItemType.Missile => ItemType.MissileBig,
        FhItemType.AmmoBig => ItemType.UABig,
        FhItemType.AmmoSmall => ItemType.UASmall,
        FhItemType.ElectroLob => ItemType.VoltDriver,
        _ => ItemType.None,
    };

    /// <summary>
    /// The Battlehammer to OmegaCannon range depends on the order of the ItemType values.
    /// </summary>
    private static bool IsWeapon(ItemType t)
        => t is ItemType.VoltDriver or (>= ItemType.Battlehammer and <= ItemType.OmegaCannon) or ItemType.AffinityWeapon;

    /// <summary>The respawn interval a converted pickup gets: a fixed one for weapons,
    /// First Hunt's own value kept within a range for everything else.</summary>
    private static ushort Respawn(ItemType t, ushort fh) => t switch
    {
        _ when IsWeapon(t) => 300,
        ItemType.HealthSmall or ItemType.HealthBig => (ushort)Math.Clamp((int)fh, 300, 900),
        ItemType.DoubleDamage => (ushort)Math.Clamp((int)fh, 1200, 6000),
        ItemType.MissileBig => (ushort)Math.Clamp((int)fh, 150, 900),
        _ => (ushort)Math.Clamp((int)fh, 150, 900),
    };

    /// <summary>
    /// Converts a First Hunt level into arena files in <paramref name="dir"/>, and reports
    /// what that took.
    /// </summary>
    public static FirstHuntArena.Info Import(NdsRom rom, Def def, string dir, Action<string>? log = null)
    {
        // A file that is missing from the cartridge throws and stops the import, naming the path.
        byte[] ReadCartFile(string path)
            => rom.Get(path) ?? throw new InvalidDataException($"{path} is not on this cartridge");
        var info = new FirstHuntArena.Info { Key = def.Key, GameCode = rom.GameCode };
        string stem = Archive(def);
        Directory.CreateDirectory(dir);

        // ---- collision, which also gives the geometry the nav reads ----
        var (polygons, portals, tris) = ReadCollision(
            ReadCartFile($"data/levels/collision/{def.Model}_Collision.bin"), info);
        info.CollisionPolygons = polygons.Count;
        info.Portals = portals.Count;
        var ray = new ArenaRaycaster(tris);
        info.Min = [ray.Min.X, ray.Min.Y, ray.Min.Z];
        info.Max = [ray.Max.X, ray.Max.Y, ray.Max.Z];
        // The kill height is 5 below the lowest collision point. For example, a Min.Y of -12 gives
        // -17.
        info.KillHeight = ray.Min.Y - 5.0f;

        // ---- entities ----
        string fhPath = Path.Combine(dir, "source_Ent.bin");
        // The entity readers take a path, so the bytes go through a temporary file. It is deleted
        // in the finally block even when parsing throws.
        File.WriteAllBytes(fhPath, ReadCartFile($"data/levels/entities/{def.Entities}_Ent.bin"));
        List<EntityEditorBase> src;
        Dictionary<short, FhItemType> kinds = new();
        try
        {
            _ = Paths.AllPaths;
            src = Repack.FhEntitiesAsMph(fhPath);
            // The pickup kinds come from a raw read of the same file.
            foreach (var e in Read.GetEntitiesFromPath(fhPath, -1, true, false))
            {
                if (e is Entity<FhItemSpawnEntityData> fhItem)
                {
                    kinds[e.EntityId] = fhItem.Data.ItemType;
                }
            }
        }
        finally
        {
            File.Delete(fhPath);
        }

        var kept = new List<EntityEditorBase>();
        var left = new Dictionary<string, int>();
        // Per-level weapons by entity id, ahead of the kind mapping.
        Weapons.TryGetValue(def.Key, out var authoredWeapons);
        foreach (var e in src)
        {
            if (e is ItemSpawnEntityEditor item)
            {
                // An item that is missing from the raw read falls back to AmmoSmall, which maps to
                // UASmall.
                FhItemType fhType = kinds.TryGetValue(item.Id, out var k) ? k : FhItemType.AmmoSmall;
                // An authored weapon for this id wins over the kind mapping, even when the kind
                // maps to None.
                ItemType type = authoredWeapons is not null && authoredWeapons.TryGetValue(item.Id, out var w)
                    ? w
                    : Pickup(fhType);
                if (type == ItemType.None)
                {
                    // Dropped pickups are counted under their First Hunt kind for the "left out"
                    // note.
                    string n = $"FH {fhType}";
                    left[n] = left.GetValueOrDefault(n) + 1;
                    continue;
                }

                item.ItemType = type;
                item.SpawnInterval = Respawn(type, item.SpawnInterval);
                kept.Add(item);
            }
            else if (e is PlayerSpawnEntityEditor
                or JumpPadEntityEditor
                or MorphCameraEntityEditor)
            {
                kept.Add(e);
            }
            else
            {
                // Every other entity type is dropped and counted by type name.
                string n = e.Type.ToString();
                left[n] = left.GetValueOrDefault(n) + 1;
            }
        }
        if (left.Count > 0)
        {
            info.Notes.Add("left out: "
                           + string.Join(", ", left.Select(kv => $"{kv.Key} x{kv.Value}")));
        }
        info.Spawns = kept.Count(e => e is PlayerSpawnEntityEditor);
        info.Items = kept.Count(e => e is ItemSpawnEntityEditor);

        // Which kinds those are, by name.
        info.Notes.Add("pickups: " + string.Join(", ",
            kept.OfType<ItemSpawnEntityEditor>().GroupBy(i => i.ItemType)
                .OrderBy(g => g.Key)
                .Select(g => $"{g.Key} x{g.Count()}")));

        var pads = kept.OfType<JumpPadEntityEditor>().ToList();
        foreach (var pad in pads)
        {
            // The bit is set on every pad, including pads that players on foot do not trigger.
            // Register hands the same value to JumpPadEntity.
            pad.Unused28 |= KeepPushBit;
        }
        info.JumpPads = pads.Count;

        // ---- pad landings ----
        var pickedOut = new List<ValueTuple<Vector3, Vector3>>();
        var landings = new List<float[]>();
        foreach (var pad in pads)
        {
            // Only pads that biped players trigger get a landing, so PadLandings and the nav leave
            // the others out.
            if (!pad.TriggerFlags.HasFlag(TriggerFlags.PlayerBiped))
            {
                continue;
            }

            var l = PadLanding(ray, pad, info.KillHeight, pads);
            // A landing right beside the pad is not a launch: look for a ledge above it.
            if (l.HasValue && (l.Value.Xz - pad.Position.Xz).Length < 1.5f)
            {
                l = LiftLedge(ray, pad);
            }
            // An entry has 6 floats when a landing was found and 3 when not; readers tell them
            // apart by length.
            landings.Add(l.HasValue
                ? [pad.Position.X, pad.Position.Y, pad.Position.Z,
                    l.Value.X, l.Value.Y, l.Value.Z]
                : [pad.Position.X, pad.Position.Y, pad.Position.Z]);
            if (l.HasValue)
            {
                pickedOut.Add((pad.Position, l.Value));
            }
            else
            {
                info.Notes.Add($"pad {pad.Id} at ({pad.Position.X:0.0}, {pad.Position.Y:0.0}, "
                               + $"{pad.Position.Z:0.0}): no landing found for the bots' map");
            }
        }
        info.PadLandings = landings;

        // ---- bot nav ----
        var spawn = kept.OfType<PlayerSpawnEntityEditor>().Select(e => e.Position).ToList();
        var graph = ArenaNav.Build(ray, spawn, info.KillHeight, pickedOut, null,
            def.CentreGrid ? Vector2.Zero : null, false, PadReach, int.MaxValue, false, null, 4.5f, false, false);
        info.NavNodes = graph.Nodes.Count;
        info.NavLinks = graph.Links.Count > 0 ? graph.Links : null;
        info.NavVersion = 3;

        // A room with a single player spawn gets a second one, at the nav node
        // farthest from it, facing back towards the first.
        var spawns = kept.OfType<PlayerSpawnEntityEditor>().ToList();
        if (spawns.Count == 1)
        {
            var only = spawns[0];
            if (graph.Nodes.Count > 0)
            {
                // Comparing squared lengths gives the same farthest node as comparing lengths.
                Vector3 peak = graph.Nodes.MaxBy(n => (n - only.Position).LengthSquared);
                if ((peak - only.Position).Length > 2.0f)
                {
                    var facing = new Vector3(only.Position.X - peak.X, 0, only.Position.Z - peak.Z);
                    kept.Add(new PlayerSpawnEntityEditor
                    {
                        Id = (short)(kept.Max(e => e.Id) + 1),
                        LayerMask = only.LayerMask,
                        NodeName = only.NodeName,
                        Position = peak,
                        Up = Vector3.UnitY,
                        Facing = facing.LengthSquared > 0.01f ? facing.Normalized() : only.Facing,
                        Availability = only.Availability,
                        Active = only.Active,
                        TeamIndex = only.TeamIndex,
                    });
                    info.Spawns += 1;
                    info.Notes.Add($"added a spawn at ({peak.X:0.0}, {peak.Y:0.0}, {peak.Z:0.0}) (the room has one)");
                }
            }
        }

        // arena.json is written last. HasArena requires it, so an import that throws before this
        // point adds no new arena.json.
        File.WriteAllBytes(Path.Combine(dir, stem + "_Model.bin"), ReadCartFile($"data/levels/models/{def.Model}_Model.bin"));
        File.WriteAllBytes(Path.Combine(dir, stem + "_Anim.bin"), ReadCartFile($"data/levels/models/{def.Model}_Anim.bin"));
        File.WriteAllBytes(Path.Combine(dir, stem + "_Collision.bin"), RepackCollision.PackMphCollision(polygons, portals));
        File.WriteAllBytes(Path.Combine(dir, stem + "_Ent.bin"), Repack.PackEntities(kept));
        File.WriteAllBytes(Path.Combine(dir, stem + "_Node.bin"), ArenaNav.Write(graph, 1.2f));
        File.WriteAllText(Path.Combine(dir, "arena.json"),
            JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true }));
        log?.Invoke($"{def.InGameName}: {info.CollisionPolygons} collision polygons, "
                    + $"{info.Portals} portals, {info.Spawns} spawns, {info.Items} items, "
                    + $"{info.JumpPads} pads, {info.NavNodes} nav nodes, kill height "
                    + $"{info.KillHeight:0.0}{string.Concat(info.Notes.Select(n => "\n  note: " + n))}");
        return info;
    }

    /// <summary>
    /// First Hunt collision repacked in this game's format, through the same reader
    /// <see cref="Import"/> uses, portals included.
    /// </summary>
    public static byte[] ConvertCollision(byte[] fhCollision, List<string>? notes = null)
    {
        var info = new FirstHuntArena.Info();
        var (polygons, portals, _) = ReadCollision(fhCollision, info);
        notes?.AddRange(info.Notes);
        return RepackCollision.PackMphCollision(polygons, portals);
    }

    /// <summary>
    /// First Hunt's collision into polygons, portals and the triangles the ray caster
    /// uses. Values are 20.12 fixed point; a polygon's corners index the vector table,
    /// whose records are three shorts.
    /// </summary>
    private static ValueTuple<List<CollisionDataEditor>, List<Portal>, List<ValueTuple<Vector3, Vector3, Vector3>>>
        ReadCollision(byte[] b, FirstHuntArena.Info info)
    {
        int u32(int at) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at, 4));
        int u16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at, 2));
        // This is 20.12 fixed point. For example, 0x1800 is 6144 / 4096 = 1.5.
        float fx(int at) => u32(at) / 4096.0f;

        int pointCount = u32(0);
        int pointArray = u32(4);
        int planeCount = u32(8);
        int planeArray = u32(0xc);
        int vectorCount = u32(0x10);
        int vectorArray = u32(0x14);
        int polygonCount = u16(0x18);
        int polygonArray = u32(0x1c);
        // Where the points follow a 64-byte header, the portal fields sit at 0x38/0x3c;
        // otherwise at 0x40/0x44.
        bool shortHeader = pointArray == 64;
        int portalCount = u32(shortHeader ? 0x38 : 0x40);
        int portalArray = u32(shortHeader ? 0x3c : 0x44);

        (int, int, int) Vertex(int i)
            => (u16(vectorArray + i * 6), u16(vectorArray + i * 6 + 2), u16(vectorArray + i * 6 + 4));
        string Cstr(int at, int len) => Encoding.ASCII.GetString(b, at, len).Split('\0')[0];

        var points = new Vector3[pointCount];
        for (int i = 0; i < pointCount; i++)
        {
            points[i] = new Vector3(fx(pointArray + i * 12), fx(pointArray + i * 12 + 4),
                fx(pointArray + i * 12 + 8));
        }

        var planes = new Vector4[planeCount];
        for (int i = 0; i < planeCount; i++)
        {
            int at = planeArray + i * 16;
            planes[i] = new Vector4(fx(at), fx(at + 4), fx(at + 8), fx(at + 12));
        }

        // Only the vector and polygon tables are checked against the file length. Reads from the
        // other tables that go past the end throw from AsSpan.
        if (vectorArray + vectorCount * 6 > b.Length || polygonArray + polygonCount * 6 > b.Length)
        {
            throw new InvalidDataException("collision tables run past the file");
        }

        var polygons = new List<CollisionDataEditor>();
        var tris = new List<ValueTuple<Vector3, Vector3, Vector3>>();
        int offPlane = 0;
        // The first portalCount polygon records are skipped. Only the records after them become
        // collision polygons.
        for (int p = portalCount; p < polygonCount; p++)
        {
            int block = polygonArray + p * 6;
            int plane = u16(block);
            int count = u16(block + 2);
            int first = u16(block + 4);
            if (count < 3)
            {
                continue;
            }

            var normal = planes[plane].Xyz;
            var poly = new CollisionDataEditor
            {
                LayerMask = (ushort)(4 | PrimaryAxis(normal)),
                Plane = new Vector4(normal, planes[plane].W),
            };
            for (int i = 0; i < count; i++)
            {
                // A vector record holds three shorts. The middle one is the point index here; for
                // portals the third one is the plane index.
                var (_, pointIndex, _) = Vertex(first + i);
                poly.Points.Add(points[pointIndex]);
            }

            // Only the first corner is tested against the plane. Polygons off their plane are
            // still kept; they are only counted.
            if (MathF.Abs(Vector3.Dot(normal, poly.Points[0]) - planes[plane].W) > 0.05f)
            {
                offPlane++;
            }

            polygons.Add(poly);
            // Triangles for the ray cast, as a fan.
            for (int i = 1; i + 1 < count; i++)
            {
                tris.Add((poly.Points[0], poly.Points[i], poly.Points[i + 1]));
            }
        }

        if (offPlane > 0)
        {
            info.Notes.Add($"{offPlane} polygons off their plane by more than 0.05");
        }

        // Portals are 96-byte records: two 16-byte names at 40 and 56, the plane at 72,
        // the corner count at 88 and the first corner's vector index at 90.
        var portals = new List<Portal>();
        for (int i = 0; i < portalCount; i++)
        {
            int at = portalArray + i * 96;
            string src = Cstr(at + 40, 16), dst = Cstr(at + 56, 16);
            var plane = new Vector4(fx(at + 72), fx(at + 76), fx(at + 80), fx(at + 84));
            int count = u16(at + 88), first = u16(at + 90);
            var pts = new List<Vector3>();
            var planes_ = new List<Vector4>();
            for (int j = 0; j < count; j++)
            {
                var (_, pt, pl) = Vertex(first + j);
                pts.Add(points[pt]);
                planes_.Add(planes[pl]);
            }

            // Portals without exactly 4 corners are dropped, with a note.
            if (count != 4)
                info.Notes.Add($"portal {src}/{dst} has {count} corners (MPH portals have 4): left out");
            else
                portals.Add(new(src, dst, pts, planes_, plane));
        }

        return (polygons, portals, tris);
    }

    /// <summary>
    /// Axis with the biggest normal component: 0 for x, 1 for y, 2 for z.
    /// </summary>
    private static int PrimaryAxis(Vector3 n)
    {
        float x = MathF.Abs(n.X), y = MathF.Abs(n.Y), z = MathF.Abs(n.Z);
        // On ties, y beats z but not x, and x beats z. For example, (1,1,0) gives 0, (0,1,1) gives
        // 1 and (1,0,1) gives 0.
        return y > x && y >= z ? 1 : z > x && z > y ? 2 : 0;
    }

    /// <summary>
    /// The highest clear ledge within reach of a pad's launch, for pads whose sweep
    /// comes back down beside them. Null when the launch does not rise or no ledge
    /// is found.
    /// </summary>
    public static Vector3? LiftLedge(ArenaRaycaster ray, JumpPadEntityEditor pad)
    {
        var facing = new Matrix3(EntityBase.GetTransformMatrix(pad.Facing, pad.Up));
        var beam = pad.BeamVector * facing;
        // This is the launch speed's vertical part. When it is zero or less there is nothing to
        // rise onto.
        float vert = beam.Normalized().Y * pad.Speed;
        if (vert <= 0)
        {
            return null;
        }
        // the launch parabola's rise, plus the ticks under control lock, plus room to stand
        float gravityPerTick = PadGravity;
        // This is v²/2g for the rise plus v for each locked tick. For example, with vert 0.5, g
        // 0.0185 and a 10-tick lock: 0.25 / 0.037 ≈ 6.76, plus 5, gives about 11.76.
        float apex = vert * vert / (2 * gravityPerTick) + vert * pad.ControlLockTime;
        float above = pad.Position.Y + apex + 1.5f;
        Vector3? best = null;
        // 0.5 m rings out to 6, over 24 directions, cast straight down.
        for (float rad = 1.5f; rad <= 6.0f; rad += 0.5f)
        {
            for (int i = 0; i < 24; i++)
            {
                float a = i * MathF.PI / 12;
                var spot = new Vector3(pad.Position.X + rad * MathF.Cos(a), 0, pad.Position.Z + rad * MathF.Sin(a));
                var down = new Vector3(spot.X, above - 0.3f, spot.Z);
                var up = new Vector3(spot.X, pad.Position.Y + 1, spot.Z);
                // Only surfaces facing mostly upward (normal Y of 0.7 or more) count as ledges.
                if (ray.Cast(down, up) is not ({ } t, var n) || n.Y < 0.7f)
                {
                    continue;
                }

                // t is the fraction of the way from down to up.
                var top = new Vector3(spot.X, down.Y - (down.Y - up.Y) * t, spot.Z);
                // a wall is not a ledge: clear up, and clear across from the pad
                if (ray.Cast(top + Vector3.UnitY * 0.05f, top + Vector3.UnitY * 2) is not null)
                {
                    continue;
                }

                if (ray.Cast(new Vector3(pad.Position.X, top.Y + 1, pad.Position.Z), top + Vector3.UnitY) is not null)
                {
                    continue;
                }

                // A spot replaces the current best only when it is more than 0.25 higher, so among
                // heights that nearly match, the first one found stays.
                if (best is not { } b || top.Y > b.Y + 0.25f)
                {
                    best = top;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Per-tick positions of the landing sweep below, for diagnostics; null normally.
    /// </summary>
    public static Action<int, Vector3>? Trace { get; set; }

    /// <summary>
    /// Where a jump pad's launch first comes down on ground, swept tick by tick over the
    /// collision; a launch that reaches another pad of the chain continues from that pad.
    /// Null when the beam is empty, the flight falls below the kill height, or nothing is
    /// reached in twenty seconds.
    /// </summary>
    public static Vector3? PadLanding(ArenaRaycaster ray, JumpPadEntityEditor pad, float killHeight,
        IReadOnlyList<JumpPadEntityEditor>? chain = null, int depth = 0)
    {
        // An empty beam cannot be normalised.
        if (pad.BeamVector.LengthSquared < 1e-6f)
        {
            return null;
        }

        // The beam is rotated by the pad's own facing.
        var facing = new Matrix3(EntityBase.GetTransformMatrix(pad.Facing, pad.Up));
        var beam = pad.BeamVector * facing;
        var vel = beam.Normalized() * pad.Speed;
        var up = pad.Up.LengthSquared > 1e-6f ? pad.Up.Normalized() : Vector3.UnitY;
        // Starting 0.5 along the pad's up keeps the first cast off the pad's own floor.
        var pos = pad.Position + up * 0.5f;
        // no gravity while control is locked
        int locked = pad.ControlLockTime;
        // The sweep runs 1200 ticks, which is twenty seconds at 60 ticks a second.
        for (int t = 0; t < 20 * 60; t++)
        {
            if (t >= locked)
            {
                vel.Y -= PadGravity;
            }

            var next = pos + vel;
            if (ray.Cast(pos, next) is ({ } f, var normal))
            {
                var end = pos + (next - pos) * f;
                // Ground counts as a landing only while falling or level.
                if (normal.Y >= 0.7f && vel.Y <= 0)
                {
                    return end;
                }

                // ground met while rising: pass over it
                if (normal.Y >= 0.7f)
                {
                    // The 0.05 lift keeps the next cast from hitting the same surface again.
                    pos = end + Vector3.UnitY * 0.05f;
                    continue;
                }

                // a ceiling stops the rise
                if (normal.Y <= -0.7f)
                {
                    // Vertical speed is zeroed, but horizontal speed carries on under the ceiling.
                    vel.Y = 0;
                    pos = end - Vector3.UnitY * 0.05f;
                    continue;
                }

                // a wall: slide along it, unless the slide is blocked too
                var slide = next - end - normal * Vector3.Dot(next - end, normal);
                var from = end + normal * 0.02f;
                // When the slide is blocked as well, the position stays just off the wall.
                pos = ray.Cast(from, from + slide).HasValue ? from : from + slide;
            }
            else
            {
                pos = next;
            }

            Trace?.Invoke(t, pos);

            if (pos.Y < killHeight)
            {
                return null;
            }

            // Chaining goes at most 4 pads deep and starts only after tick 4, so pads right beside
            // the launch are not caught at once.
            if (chain is not null && depth < 4 && t > 4)
            {
                foreach (var other in chain)
                {
                    if (!ReferenceEquals(other, pad) && other.TriggerFlags.HasFlag(TriggerFlags.PlayerBiped)
                        && (other.Position - pos).Length < 2.0f)
                    {
                        // The chained pad's landing replaces this pad's landing.
                        return PadLanding(ray, other, killHeight, chain, depth + 1);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The folder one level's conversion lives in under the import root.
    /// </summary>
    public static string ItemDir(string importRoot, Def d)
        => Path.Combine(importRoot, ImportKind, d.Key);

    private static bool HasArena(string dir, Def d)
        => File.Exists(Path.Combine(dir, Archive(d) + "_Model.bin"))
           && File.Exists(Path.Combine(dir, "arena.json"));

    /// <summary>
    /// Puts the arenas found in the import root into the room catalogue, and records
    /// each one's nav links under its arena id. Returns how many were registered.
    /// </summary>
    public static int Register(string importRoot)
    {
        int n = 0;
        // ??= leaves an existing fog hook in place.
        Scene.HostClearFogRoom ??= m => IsFirstHuntRoom(m.Name);
        JumpPadEntity.HostKeepPushBit = KeepPushBit;
        HookRoomRules();
        foreach (var d in All)
        {
            string dir = ItemDir(importRoot, d);
            // Arenas whose files are missing, or that ImportedContent does not accept, are
            // skipped.
            if (!HasArena(dir, d) || !ImportedContent.Usable(importRoot, ImportKind, d.Key))
            {
                continue;
            }

            try
            {
                var info = JsonSerializer.Deserialize<Info>(File.ReadAllText(Path.Combine(dir, "arena.json")));
                if (info is null)
                {
                    continue;
                }

                Metadata.AddHostRoom(Room(d, info, dir));
                // The nav links are stored in an EchoesArena.Info under this arena's id.
                ArenaNav.SetRoom(d.Id, new EchoesArena.Info { NavVersion = info.NavVersion, NavLinks = info.NavLinks });
                n++;
            }
            // A broken or half-written arena.json must not stop the rest from loading.
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException
                                          or KeyNotFoundException)
            {
            }
        }
        return n;
    }

    /// <summary>
    /// Last-write stamp for one file, as ticks; -1 where it cannot be read.
    /// </summary>
    private static long WriteTicks(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path).Ticks;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable file still adds a value to the stamp, so a later successful read
            // changes the stamp.
            return -1;
        }
    }

    /// <summary>
    /// Registers the arenas again when the import root or any of their files changed.
    /// </summary>
    public static void EnsureRegistered()
    {
        // The stamp check and the re-registration run under the room lock together.
        lock (Metadata.HostRoomLock)
        {
            RegisterIfChanged();
        }
    }

    private static void RegisterIfChanged()
    {
        string? root = EchoesArena.ImportRoot;
        // With no import root, the stamp is empty and every room is removed.
        string stamp = root ?? "";
        if (root is not null)
        {
            foreach (var d in All)
            {
                stamp += "|" + WriteTicks(Path.Combine(ItemDir(root, d), "arena.json"));
            }

            // fh.json is part of the stamp too, so a change to it alone also triggers
            // re-registration.
            stamp += "|" + WriteTicks(Path.Combine(root, "import", "fh.json"));
        }

        if (stamp == _registeredStamp)
        {
            return;
        }

        // Rooms that no longer qualify are removed before Register adds back the ones that do.
        foreach (var d in All)
        {
            if (root is null || !HasArena(ItemDir(root, d), d) || !ImportedContent.Usable(root, ImportKind, d.Key))
            {
                Metadata.RemoveHostRoom(d.Room);
                ArenaNav.SetRoom(d.Id, null);
            }
        }

        if (root is not null)
        {
            Register(root);
        }

        // The stamp is saved only after registering, so an exception leaves the old stamp and the
        // next call tries again.
        _registeredStamp = stamp;
    }

    private static MphRead.RoomMetadata Room(Def d, Info i, string folder)
    {
        // This converts to 20.12 fixed point. For example, 1.5 becomes 6144.
        static int Fx(float v) => (int)MathF.Round(v * 4096);
        // This indexer throws KeyNotFoundException when the Source room is missing. Register
        // catches that, so such an arena is skipped rather than stopping the rest.
        var macro = Metadata.RoomMetadata[d.Source];
        var min = new Vector3(i.Min[0], i.Min[1], i.Min[2]);
        var max = new Vector3(i.Max[0], i.Max[1], i.Max[2]);
        // The far clip grows with the room, with the source room's as the floor.
        float far = MathF.Max(macro.FarClip, (max - min).Length + 50);
        var dir = Archive(d);
        return new MphRead.RoomMetadata(
            d.Id, d.Room, d.InGameName,
            dir, dir + "_Model.bin", dir + "_Anim.bin", dir + "_Collision.bin", null, dir + "_Ent.bin", dir + "_Node.bin", null,
            18000,
            7200,
            0,
            0,
            // the source room's own fog and lights
            macro.FogEnabled,
            macro.ClearFog,
            macro.FogColor,
            macro.FogSlope,
            macro.FogOffset,
            macro.Light1Color, macro.Light1Vector,
            macro.Light2Color, macro.Light2Vector,
            Fx(far),
            Fx(i.KillHeight),
            RoomSize.Medium,
            // The collision's whole extent, with a margin.
            min - new Vector3(10), max + new Vector3(10),
            new Vector3(-300), new Vector3(300), true,
            false,
            false,
            folder);
    }

    /// <summary>Weapon pickups by entity id, per level.</summary>
    private static readonly Dictionary<string, Dictionary<short, ItemType>> Weapons = new()
    {
        ["MP1"] = new Dictionary<short, ItemType> { [0x0B] = ItemType.VoltDriver, [0x0C] = ItemType.Battlehammer, [0x0D] = ItemType.Imperialist, [0x10] = ItemType.Judicator, [0x0E] = ItemType.Magmaul, [0x0F] = ItemType.ShockCoil },
        ["MP2"] = new Dictionary<short, ItemType> { [0x0B] = ItemType.VoltDriver, [0x17] = ItemType.Judicator, [0x26] = ItemType.Battlehammer, [0x29] = ItemType.Magmaul, [0x27] = ItemType.ShockCoil, [0x28] = ItemType.Imperialist },
        ["MP3"] = new Dictionary<short, ItemType> { [0x01] = ItemType.Magmaul, [0x04] = ItemType.AffinityWeapon },
    };

    /// <summary>Gravity per tick for the launch sweeps.</summary>
    public static float PadGravity { get; set; } = 0.0185f;

    /// <summary>
    /// Model names the model, animation and collision files on the cartridge, Entities names the
    /// entity file, Source keys the source room's metadata, and Id is the registration id.
    /// </summary>
    public sealed record Def(string Key, string Model, string Entities, string Source, string Room,
        string InGameName, int Id, bool Dev, bool CentreGrid = false);

    public sealed class Info
    {
        public float KillHeight { get; set; }

        public int CollisionPolygons { get; set; }

        public int Portals { get; set; }

        public int Spawns { get; set; }

        public int Items { get; set; }

        public int JumpPads { get; set; }

        public int NavNodes { get; set; }

        /// <summary>The nav graph's explicit links, when there are any.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<int[]>? NavLinks { get; set; }

        public string Key { get; set; } = "";

        public string GameCode { get; set; } = "";

        public float[] Min { get; set; } = new float[3];

        public float[] Max { get; set; } = new float[3];

        /// <summary>
        /// An arena.json without this field reads back as 3.
        /// </summary>
        public int NavVersion { get; set; } = 3;

        /// <summary>Each player jump pad's position, followed by its landing where one
        /// was found.</summary>
        public List<float[]> PadLandings { get; set; } = new List<float[]>();

        public List<string> Notes { get; set; } = new List<string>();
    }
}
