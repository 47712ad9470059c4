using System.Text.Json;
using MphRead;
using MphRead.Editor;
using MphRead.Formats.Collision;
using MphRecomp.Import;
using MphRecomp.Import.Retro;
using OpenTK.Mathematics;
using static MphRecomp.Import.Retro.Mrea;

namespace MphRecomp.Arenas;

public static partial class EchoesArena
{
    /// <summary>Where the bots' nav and the pads reach from a pad.</summary>
    private const float PadReach = 3.2f;

    /// <summary>
    /// Imports one arena from its game's pak into a layout's folder: the area's collision with the room's own seals,
    /// the room's set pieces (their collision, lighting, spin, crates, pillars and gate, as each room has them), the
    /// player spawns (the room's own, or stand-ins), the launch pads, the bots' nav, the grapple points and the
    /// spider ball's look and sound; then the room's collision, entities and nodes, and arena.json last, so an import
    /// that fails leaves no arena behind. The room's lights are not read, so pieces are lit by nothing of the room's.
    /// </summary>
    public static Info Import(Pak pak, Def def, Layout layout, float scale, List<ArenaCannons.Cannon> pads,
        Action<float, string>? progress = null, CancellationToken ct = default, List<ItemType>? crates = null,
        Pak? audio = null, Pak? hud = null, Pak? gunFx = null, byte[]? jingle = null, Pak? spiderFx = null,
        Pak? misc = null)
    {
        uint area = pak.Order.FirstOrDefault(id => pak.TypeOf(id) == "MREA");
        if (pak.TypeOf(area) != "MREA")
            throw new InvalidDataException($"{def.Key}: the pak holds no area");
        byte[] raw = pak.Get(area);
        bool prime1 = def.Game == "mp1";
        var info = new Info { Scale = scale, CrateWeapons = crates?.Select(c => c.ToString()).ToList() ?? [] };
        // Source coordinates are Z-up: (x, y, z) becomes (x, z, -y), scaled.
        Vector3 Map(float x, float y, float z) => new Vector3(x, z, -y) * scale;
        Directory.CreateDirectory(layout.Dir);
        Directory.CreateDirectory(layout.Hd);

        // ---- the area's collision, and the room's seals over it ----
        progress?.Invoke(0.1f, "collision");
        var solids = new List<(Vector3 A, Vector3 B, Vector3 C, Surface S)>();
        Mrea.Collision col = AreaCollision(prime1 ? Prime1Section(raw, 72) : Mrea.Read(raw).CollisionSection, prime1);
        List<ScriptObject>? scripts = prime1 ? null : Mrea.Read(raw).ReadScripts();
        List<ScriptObject>? withGenerated = prime1 ? null : Mrea.Read(raw).ReadScripts(true);
        List<Scly1.Obj>? objs = prime1 ? Scly1.ReadScripts(raw) : null;
        Prime1Room? room1 = prime1 ? Prime1Room.Find(def.Key) : null;
        if (def.Key == MainGyroChamber.Key)
            MainGyroChamber.Freeze(scripts!, info.Notes);
        for (int t = 0; t + 2 < col.Triangles.Length; t += 3)
        {
            if (def.Key == MainGyroChamber.Key && MainGyroChamber.WindowHole(col, t / 3, Surface.Metal, info.Notes))
                continue;
            Vector3 V(int i) => Map(col.Vertices[3 * i], col.Vertices[3 * i + 1], col.Vertices[3 * i + 2]);
            solids.Add((V(col.Triangles[t]), V(col.Triangles[t + 1]), V(col.Triangles[t + 2]), Surface.Metal));
        }
        info.Notes.Add($"{col.Triangles.Length / 3} area collision triangles");
        var areaRay = new ArenaRaycaster(solids.Select(s => (s.A, s.B, s.C)));
        void Solid(Vector3 a, Vector3 b, Vector3 c, Surface s) => solids.Add((a, b, c, s));
        IReadOnlyList<float[]> plugs = [];
        if (def.Key == MiningPlaza.Key)
            MiningPlaza.Seals(pak, scripts!, Map, Solid, info.Notes);
        else if (def.Key == MainGyroChamber.Key)
        {
            plugs = MainGyroChamber.TunnelPlugs(pak, areaRay, Map, info.Notes);
            MainGyroChamber.Seals(pak, scripts!, Map, plugs, Solid, info.Notes);
        }
        else if (room1 != null)
            room1.Seals(pak, objs!, Map, areaRay, Solid, (a, b, c) => Solid(a, b, c, Surface.Stone), info.Notes);
        ct.ThrowIfCancellationRequested();
        var ray = new ArenaRaycaster(solids.Select(s => (s.A, s.B, s.C)));
        info.Min = [ray.Min.X, ray.Min.Y, ray.Min.Z];
        info.Max = [ray.Max.X, ray.Max.Y, ray.Max.Z];
        // The kill height is 5 below the lowest collision point.
        info.KillHeight = ray.Min.Y - 5;

        // ---- the room's set pieces ----
        progress?.Invoke(0.3f, "set pieces");
        IReadOnlyList<Light> lights = [];
        var placed = new List<ArenaHdWriter.Placed>();
        var fluids = new List<ArenaHdWriter.Fluid>();
        if (def.Key == MiningPlaza.Key)
        {
            MiningPlaza.Looks(pak, scripts!, Map, ray, lights, info, placed);
            MiningPlaza.Pillars(pak, scripts!, Map, ray, lights, info, placed);
            MiningPlaza.Crates(pak, scripts!, withGenerated!, Map, ray, lights, info, placed);
            MiningPlaza.Gate(pak, scripts!, Map, ray, lights, info, placed);
        }
        else if (def.Key == MainGyroChamber.Key)
            MainGyroChamber.Looks(pak, scripts!, plugs, Map, ray, lights, info, placed);
        else if (room1 != null)
        {
            room1.Fluids(objs!, Map, info, fluids);
            room1.Crates(pak, objs!, Map, ray, lights, info, placed);
            room1.Looks(pak, objs!, Map, ray, lights, info, placed);
        }
        ct.ThrowIfCancellationRequested();

        // ---- spawns and pads ----
        progress?.Invoke(0.5f, "spawns and pads");
        List<(Vector3 At, Vector3 Facing)> spawns = scripts?.Where(o => o.Type == "SPWN" && o.Active).Select(o =>
        {
            float yaw = MathHelper.DegreesToRadians(o.Transform[5]);
            return (ray.FloorBelow(Map(o.Transform[0], o.Transform[1], o.Transform[2]) + Vector3.UnitY * 0.3f, 6f)
                ?? Map(o.Transform[0], o.Transform[1], o.Transform[2]), Map(-MathF.Sin(yaw), MathF.Cos(yaw), 0).Normalized());
        }).ToList() ?? [];
        if (spawns.Count == 0)
        {
            spawns = def.Key == MiningPlaza.Key ? MiningPlaza.StandInSpawns(scripts!, Map, ray)
                : def.Key == MainGyroChamber.Key ? MainGyroChamber.StandInSpawns(scripts!, Map, ray)
                : room1?.StandInSpawns(objs!, Map, ray) ?? [];
            info.Notes.Add($"{spawns.Count} stand-in spawns");
        }
        var cannons = pads.Where(p => !p.Dropped).ToList();
        if (def.Key == MainGyroChamber.Key)
            cannons.AddRange(MainGyroChamber.ElevatorPads(scripts!, ray, Map, info.Notes));
        static Vector3 F3(float[] v) => v.Length >= 3 ? new Vector3(v[0], v[1], v[2]) : Vector3.Zero;
        var entities = new List<EntityEditorBase>();
        foreach (var (at, facing) in spawns)
            entities.Add(new PlayerSpawnEntityEditor
            {
                Id = (short)entities.Count, Position = at, Facing = facing, NodeName = "rmMain", Availability = true, Active = true,
            });
        var jumps = new List<(Vector3, Vector3)>();
        foreach (ArenaCannons.Cannon c in cannons)
        {
            Vector3 launch = F3(c.Launch);
            Vector3 lands = c.Landed.Length >= 3 ? F3(c.Landed) : F3(c.Target);
            // A pad without its own launch is solved onto where it aims.
            if (launch.LengthSquared < 1e-8f)
                launch = Editor.MapPads.Solve(F3(c.Pad), lands, (a, b) => ray.Cast(a, b) != null).Vector;
            entities.Add(new JumpPadEntityEditor
            {
                Id = (short)entities.Count, Position = F3(c.Pad), BeamVector = launch.Normalized(), Speed = launch.Length,
                ControlLockTime = c.LockFrames, TriggerFlags = TriggerFlags.PlayerBiped,
            });
            jumps.Add((F3(c.Pad), lands));
        }
        info.Spawns = spawns.Count;

        // ---- the bots' nav ----
        progress?.Invoke(0.6f, "nav");
        var graph = ArenaNav.Build(ray, spawns.Select(s => s.At).ToList(), info.KillHeight, jumps, null, null, true,
            PadReach, int.MaxValue, false, room1?.NoBots);
        info.NavLinks = graph.Links.Count > 0 ? graph.Links : null;
        info.NavVersion = ArenaNav.Version;
        ct.ThrowIfCancellationRequested();

        // ---- grapple points, the beam's look, and the spider ball ----
        progress?.Invoke(0.8f, "grapple and spider ball");
        if (scripts != null)
            info.Grapples = EchoesGrapple.Import(def.Key, scripts, Map, info.Notes);
        EchoesGrapple.ImportLook(gunFx!, audio!, layout.Hd, info.Notes, info.Grapples != null);
        EchoesSpider.ImportSound(audio!, layout.Hd, info.Notes, EchoesSpider.HasTrack(def.Key));
        EchoesSpider.ImportFx(spiderFx!, layout.Hd, info.Notes, EchoesSpider.HasTrack(def.Key));
        if (placed.Count > 0 || fluids.Count > 0)
            info.Notes.Add($"{placed.Count} placed models and {fluids.Count} fluids found; the baked mesh is not written");

        // ---- the room's files, arena.json last ----
        progress?.Invoke(0.95f, "writing");
        var editors = new List<CollisionDataEditor>();
        foreach (var (a, b, c, s) in solids)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (n.LengthSquared < 1e-10f)
                continue;
            n.Normalize();
            var e = new CollisionDataEditor
            {
                Plane = new Vector4(n, Vector3.Dot(n, a)), Terrain = s is Surface.Stone ? Terrain.Rock : Terrain.Metal,
                LayerMask = (ushort)(4 | (MathF.Abs(n.Y) > MathF.Abs(n.X) && MathF.Abs(n.Y) >= MathF.Abs(n.Z) ? 1
                    : MathF.Abs(n.Z) > MathF.Abs(n.X) && MathF.Abs(n.Z) > MathF.Abs(n.Y) ? 2 : 0)),
                Beams = true, Players = true,
            };
            e.Points.AddRange([a, b, c]);
            editors.Add(e);
        }
        File.WriteAllBytes(layout.Collision, RepackCollision.PackMphCollision(editors));
        File.WriteAllBytes(layout.Entities, Repack.PackEntities(entities));
        File.WriteAllBytes(layout.Nodes, ArenaNav.Write(graph));
        File.WriteAllText(layout.Json, JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true }));
        progress?.Invoke(1, $"{def.InGameName}: {editors.Count} collision surfaces, {info.Spawns} spawns, {cannons.Count} pads, "
            + $"{graph.Nodes.Count} nav nodes");
        return info;
    }

    /// <summary>
    /// The area's collision: a word and the size of what follows; 0xDEAFBABE and a version; its bounds; the octree's
    /// root type, size and nodes; then the collision index data.
    /// </summary>
    private static Mrea.Collision AreaCollision(byte[] s, bool prime1)
    {
        if (s.Length < 48 || Be.U32(s, 8) != 0xDEAFBABE)
            throw new InvalidDataException("the area's collision is not collision data");
        var verts = new List<float>();
        var tris = new List<int>();
        if (!EchoesTurret.IndexData(s, 48 + Be.I32(s, 44), prime1, verts, tris))
            throw new InvalidDataException("the area's collision names vertices it doesn't hold");
        return new Mrea.Collision { Vertices = [.. verts], Triangles = [.. tris] };
    }

    /// <summary>A Prime 1 area's section by the header word that numbers it: the sections follow the 96-byte header
    /// and their sizes, rounded up to 32.</summary>
    private static byte[] Prime1Section(byte[] raw, int word)
    {
        int count = Be.I32(raw, 60), index = Be.I32(raw, word);
        if (index < 0 || index >= count)
            throw new InvalidDataException($"Prime 1 area: no section {index}");
        int at = (96 + 4 * count + 31) & ~31;
        for (int i = 0; i < index; i++)
            at += Be.I32(raw, 96 + 4 * i);
        return Be.Slice(raw, at, Be.I32(raw, 96 + 4 * index));
    }
}
