using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using MphRead;
using MphRead.Entities;
using MphRecomp.Import;

namespace MphRecomp.Arenas;

/// <summary>
/// The rooms of other games taken across as multiplayer arenas: the Echoes arenas and rooms, and a few Prime rooms.
/// Each import leaves the arena's files in its folder under the import root (arena.json, the room's collision,
/// entities and nodes, and the baked mesh in hd/); registering puts the imported ones in the room catalogue and hands
/// each add-on its part of the arena's info, and the extra-entities hook adds their entities as a room loads.
/// </summary>
public static partial class EchoesArena
{
    public const string ImportKind = "arenas";

    /// <summary>The tint a view inside the arenas' water takes.</summary>
    public static readonly float[] WaterFog = [0.08f, 0.26f, 0.32f];

    /// <summary>The folder the imports are under; null while there is none, and then no arena is registered.</summary>
    public static string? ImportRoot { get; set; }

    /// <summary>The stamp of the last registration; null until the first, so the first call always registers.</summary>
    private static string? _registeredStamp;

    /// <summary>
    /// The arenas that can be imported, with the ids they are registered under. Game names the game the room comes
    /// from, Music the track a match there plays, and Dev the rooms kept to development builds' lists.
    /// </summary>
    public static readonly IReadOnlyList<Def> All =
    [
        new("M01_SidehopperStation", "ECHOES SIDEHOPPER STATION", "Sidehopper Station", 1001),
        new("M02_Spires", "ECHOES SPIRES", "Spires", 1002),
        new("M03_CrossfireChaos", "ECHOES CROSSFIRE CHAOS", "Crossfire Chaos", 1003),
        new("M04_Pipeline", "ECHOES PIPELINE", "Pipeline", 1004),
        new("M05_SpiderComplex", "ECHOES SPIDER COMPLEX", "Spider Complex", 1005),
        new("M06_ShootingGallery", "ECHOES SHOOTING GALLERY", "Shooting Gallery", 1006),
        new(MiningPlaza.Key, "ECHOES MINING PLAZA", "Mining Plaza", 1007, Dev: true),
        new(MainGyroChamber.Key, "ECHOES MAIN GYRO CHAMBER", "Main Gyro Chamber", 1008, Music: MainGyroChamber.MusicKey,
            Dev: true),
        new(Prime1Room.MonitorStationKey, "PRIME MONITOR STATION", "Monitor Station", 1009, "mp1",
            Prime1Room.MonitorStationMusic, Dev: true),
        new(Prime1Room.ShorelinesKey, "PRIME PHENDRANA SHORELINES", "Phendrana Shorelines", 1010, "mp1",
            Prime1Room.ShorelinesMusic, Dev: true),
    ];

    /// <summary>
    /// Key, Room and InGameName are matched ignoring case, and the first match in All wins. Returns null when nothing
    /// matches.
    /// </summary>
    public static Def? Find(string keyOrName)
        => All.FirstOrDefault(d => string.Equals(d.Key, keyOrName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(d.Room, keyOrName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(d.InGameName, keyOrName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the room is one of these arenas.</summary>
    public static bool IsEchoesRoom(string? roomName) => roomName != null && All.Any(d => d.Room == roomName);

    /// <summary>The folder of an arena's baked mesh, by its room name or key; null without an import root or for
    /// another room.</summary>
    public static string? HdDir(string roomName)
        => ImportRoot is string root && Find(roomName) is Def d ? Layout.Folder(ItemDir(root, d)).Hd : null;

    /// <summary>The folder one arena's import lives in under the import root.</summary>
    public static string ItemDir(string importRoot, Def d) => Path.Combine(importRoot, ImportKind, d.Key);

    /// <summary>Where an arena's files lie in its folder: arena.json, the room's collision, entities and nodes, and the
    /// baked mesh's folder.</summary>
    public sealed record Layout(string Dir)
    {
        public static Layout Folder(string dir) => new(dir);

        public string Json => Path.Combine(Dir, "arena.json");
        public string Hd => Path.Combine(Dir, "hd");
        public string Collision => Path.Combine(Dir, "arena_Collision.bin");
        public string Entities => Path.Combine(Dir, "arena_Ent.bin");
        public string Nodes => Path.Combine(Dir, "arena_Node.bin");
    }

    /// <summary>Hands each add-on its part of a room's info; a null info takes the room's parts away.</summary>
    public static void SetRoom(int roomId, Info? info)
    {
        EchoesMovement.SetRoom(roomId, info!);
        EchoesBreakables.SetRoom(roomId, info!);
        EchoesCrates.SetRoom(roomId, info);
        EchoesGrapple.SetRoom(roomId, info!);
        EchoesStatics.SetRoom(roomId, info!);
        EchoesTurret.SetRoom(roomId, info);
        MiningPlazaCrates.SetRoom(roomId, info!);
        MiningPlazaPillars.SetRoom(roomId, info);
        MiningPlazaGate.SetRoom(roomId, info);
        MainQuarryCrane.SetRoom(roomId, info);
        ArenaNav.SetRoom(roomId, info);
    }

    /// <summary>The add-ons' entities join every room's as it loads, after whatever hook was there before.</summary>
    static EchoesArena()
    {
        var next = SceneSetup.HostExtraEntities;
        SceneSetup.HostExtraEntities = (scene, room, entities) =>
        {
            IReadOnlyList<EntityBase> list = next == null ? entities : next(scene, room, entities);
            list = EchoesMovement.Extra(scene, room, list);
            list = EchoesAmmo.Extra(scene, room, list);
            list = EchoesBreakables.Extra(scene, room, list);
            list = EchoesCrates.Extra(scene, room, list);
            list = EchoesGrapple.Extra(scene, room, list);
            list = EchoesTurret.Extra(scene, room, list);
            list = PlacedPickups.Extra(scene, room, list);
            list = MiningPlazaCrates.Extra(scene, room, list);
            list = MiningPlazaPillars.Extra(scene, room, list);
            // The gate's index follows the pillars', so it comes after them.
            list = MiningPlazaGate.Extra(scene, room, list);
            return MainQuarryCrane.Extra(scene, room, list);
        };
    }

    /// <summary>Registers the arenas again when the import root or any of their files changed.</summary>
    public static void EnsureRegistered()
    {
        RuntimeHelpers.RunClassConstructor(typeof(EchoesArena).TypeHandle);
        lock (Metadata.HostRoomLock)
        {
            string? root = ImportRoot;
            string stamp = root == null ? "" : root + string.Concat(All.Select(d => "|" + Ticks(Layout.Folder(ItemDir(root, d)).Json)))
                + "|" + Ticks(ImportedContent.PathOf(root));
            if (stamp == _registeredStamp)
                return;
            foreach (Def d in All)
            {
                Info? info = root == null ? null : Registered(root, d);
                if (info == null)
                {
                    Metadata.RemoveHostRoom(d.Room);
                    SetRoom(d.Id, null);
                    continue;
                }
                Metadata.AddHostRoom(Room(d, info, Layout.Folder(ItemDir(root!, d))));
                SetRoom(d.Id, info);
            }
            _registeredStamp = stamp;
        }
    }

    private static long Ticks(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : -1;

    /// <summary>An arena's info, when its import finished and its arena.json reads; else null.</summary>
    private static Info? Registered(string root, Def d)
    {
        Layout layout = Layout.Folder(ItemDir(root, d));
        if (!File.Exists(layout.Json) || !ImportedContent.Usable(root, ImportKind, d.Key))
            return null;
        // A broken or half-written arena.json must not stop the rest from loading.
        try
        {
            return JsonSerializer.Deserialize<Info>(File.ReadAllText(layout.Json));
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The room an arena registers as: its files in its folder, its extent from the info.</summary>
    private static RoomMetadata Room(Def d, Info i, Layout layout)
    {
        // 20.12 fixed point: 1.5 becomes 6144.
        static int Fx(float v) => (int)MathF.Round(v * 4096);
        var min = new OpenTK.Mathematics.Vector3(i.Min[0], i.Min[1], i.Min[2]);
        var max = new OpenTK.Mathematics.Vector3(i.Max[0], i.Max[1], i.Max[2]);
        // The far clip takes in the whole room, with a margin.
        float far = (max - min).Length + 50;
        var white = new ColorRgb { Red = 255, Green = 255, Blue = 255 };
        return new RoomMetadata(d.Id, d.Room, d.InGameName, d.Key, Path.Combine(layout.Hd, "arena.bin"), null!, layout.Collision, null,
            layout.Entities, layout.Nodes, null, 18000, 7200, 0, 0, false, true, default, 0, 0, white,
            -OpenTK.Mathematics.Vector3.UnitY, white, OpenTK.Mathematics.Vector3.UnitZ, Fx(far), Fx(i.KillHeight),
            RoomSize.Large, min - new OpenTK.Mathematics.Vector3(10), max + new OpenTK.Mathematics.Vector3(10),
            min - new OpenTK.Mathematics.Vector3(10), max + new OpenTK.Mathematics.Vector3(10), true, false, false, layout.Dir);
    }

    /// <summary>
    /// One arena: its key (the recipe's name), the room it registers as, its display name, its room id, the game it
    /// comes from, the track it plays, and whether only development builds list it.
    /// </summary>
    public sealed record Def(string Key, string Room, string InGameName, int Id, string Game = "mp2", string? Music = null,
        bool Dev = false);

    /// <summary>What an import found, as arena.json keeps it: the room's scale and extent, the add-ons' spots, the
    /// bots' links, and notes on what was left out.</summary>
    public sealed class Info
    {
        /// <summary>Source units to room units.</summary>
        public float Scale { get; set; }
        public float KillHeight { get; set; }
        public float[] Min { get; set; } = new float[3];
        public float[] Max { get; set; } = new float[3];
        public int Spawns { get; set; }
        public int Items { get; set; }
        public List<CrateSpot> Crates { get; set; } = new();
        /// <summary>The weapons crates drop, by item type name.</summary>
        public List<string> CrateWeapons { get; set; } = new();
        public List<BreakSpot>? Breakables { get; set; }
        public List<FluidSpot>? Fluids { get; set; }
        public List<StaticSpot>? Statics { get; set; }
        /// <summary>Boxes (min then max) where the alt form hops.</summary>
        public List<float[]>? HopZones { get; set; }
        public List<GrappleSpot>? Grapples { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TurretSpot? Turret { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<MiningPlazaCrates.CrateSpot>? SandCrates { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<MiningPlazaPillars.PillarSpot>? Pillars { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public MiningPlazaGate.GateSpot? Gate { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public MainQuarryCrane.CraneSpot? Crane { get; set; }
        /// <summary>An arena.json without this field reads back as 3.</summary>
        public int NavVersion { get; set; } = ArenaNav.Version;
        /// <summary>The nav graph's explicit links, when there are any.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<int[]>? NavLinks { get; set; }
        public List<string> Notes { get; set; } = new();
    }

    /// <summary>A crate: where it floats and the floor under it, and its own lighting (an ambient colour, and lights
    /// as direction then colour).</summary>
    public sealed class CrateSpot
    {
        public float[] Pos { get; set; } = new float[3];
        public float[] Floor { get; set; } = new float[3];
        public float[]? Ambient { get; set; }
        public List<float[]>? Lights { get; set; }
    }

    /// <summary>A breakable crate or grate: its box (and, turned by yaw, its size), health and respawn, the pass its
    /// model is drawn in and its lighting.</summary>
    public sealed class BreakSpot
    {
        /// <summary>"grate" breaks from any bomb; anything else is a crate.</summary>
        public string Kind { get; set; } = "";
        public string Name { get; set; } = "";
        public float[] Min { get; set; } = new float[3];
        public float[] Max { get; set; } = new float[3];
        public float[]? Size { get; set; }
        public float? Yaw { get; set; }
        public int Health { get; set; } = EchoesBreakables.WallHealth;
        public int RespawnFrames { get; set; }
        public int Pass { get; set; }
        public float[]? Ambient { get; set; }
        public List<float[]>? Lights { get; set; }
    }

    /// <summary>A fluid volume: water or dark water, its box and its surface height.</summary>
    public sealed class FluidSpot
    {
        public string Kind { get; set; } = "";
        public float[] Min { get; set; } = new float[3];
        public float[] Max { get; set; } = new float[3];
        public float Surface { get; set; }
    }

    /// <summary>A static model: its pass, its lighting, and where it spins, its placement and spin.</summary>
    public sealed class StaticSpot
    {
        public string Name { get; set; } = "";
        public int Pass { get; set; }
        public float[]? Ambient { get; set; }
        public List<float[]>? Lights { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public float[]? SpinXf { get; set; }
        public int SpinAxis { get; set; }
        public float SpinDegrees { get; set; }
        public float SpinPeriod { get; set; }
        public float Scale { get; set; }
    }
}
