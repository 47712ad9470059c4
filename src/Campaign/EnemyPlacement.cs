/*
 * Adds enemies to Adventure rooms from a per-room JSON file and applies that file's edits to the
 * room's own enemy spawners. Install chains two host hooks. On each room load, AddEntities resets
 * all tracking, reads the file, drops or rebuilds edited room spawners and builds the placed ones.
 * Each resulting spawner is registered as a Tracked entry, and one GateState is built per gate.
 * Tick then runs against the scene captured at load: it scales the health of newly seen enemies,
 * releases held waves in order and drives the gates. The editor calls (Targets, Place, Delete,
 * Adjust) change the live scene and the loaded file together and save after each change.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using MphRead;
using MphRead.Entities;
using MphRead.Formats;
using MphRecomp.Arenas;
using MphRecomp.Campaign.Retro;
using OpenTK.Mathematics;
using static MphRead.SceneSetup;
namespace MphRecomp.Campaign;
/// <summary>
/// Places the game's own enemies (and hunters) into Adventure rooms. Two ways in:
/// HostExtraEntities - placed enemies are added next to what the room has, and a room enemy
/// with an edit is removed or rebuilt with its replacement;
/// HostEnemyDamage - damage dealt by an enemy of ours wears its damage multiplier.
/// Waves and door gates are read back from the scene on every tick.
/// </summary>
public static partial class EnemyPlacement
{
    /// <summary>
    /// Makes sure the hooks are wrapped only once; later Install calls still replace Dir, and a
    /// null Dir switches everything off through On.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Set only by AddEntities. Tick ignores any other scene, and the editor calls and InScene use
    /// this one.
    /// </summary>
    private static Scene? _scene;
    /// <summary>
    /// Where Save writes. It is null after a read error, so Save refuses to write and never
    /// replaces a file it couldn't parse.
    /// </summary>
    private static string? _path;

    public static string? Dir { get; private set; }
    /// <summary>Read back with the window title.</summary>
    public static string? LastError { get; private set; }
    /// <summary>
    /// The room file loaded by the last AddEntities. The editor calls change this object in place,
    /// and Save writes it out.
    /// </summary>
    public static FileData? Current { get; private set; }

    /// <summary>
    /// One enemy added by the room file. Its property names are the JSON keys.
    /// </summary>
    public sealed class PlacedEnemy
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Read through V, so anything but three numbers puts the enemy at the origin.
        /// </summary>
        public float[] Pos { get; set; } = new float[3];
        /// <summary>
        /// Degrees, turned into a facing vector by FacingVector; Adjust keeps it in [0, 360).
        /// </summary>
        public float Facing { get; set; }
        /// <summary>
        /// PlacedData clamps Count and Limit to 1-255 and Total to 0-255. A Total of 0 reads as
        /// endless in Done and FieldValue.
        /// </summary>
        public int Count { get; set; } = 1; // alive at once
        public int Limit { get; set; } = 1; // spawned at once
        public int Total { get; set; } = 1; // then done for good
        /// <summary>
        /// Applied once to each enemy the first time Tick sees it; at 1 the enemy is left
        /// untouched.
        /// </summary>
        public float HealthMul { get; set; } = 1;
        /// <summary>
        /// Read by EnemyDamage on each hit. Adjust allows 0, which cancels the damage.
        /// </summary>
        public float DamageMul { get; set; } = 1;
        public int ItemChance { get; set; } = -1; // 0-100; -1 is the enemy's own
        /// <summary>"near" (the game's wake-radius, the default) - "entry" - "wave".</summary>
        public string Trigger { get; set; } = "near";
        /// <summary>
        /// Counts only for the "near" trigger, where it is clamped to 1-200 and written as the
        /// active distance. The other triggers always get 200.
        /// </summary>
        public float Radius { get; set; } = 12;
        /// <summary>
        /// Wave 1, 2... go in order: wave 2 waits (held) until every enemy of wave 1 is spawned
        /// already - Total reached for a dead-on-top-of-spawn enemy too - and dead. Wave 0
        /// is ungated. Same group only.
        /// </summary>
        public int Wave { get; set; }
        /// <summary>
        /// Waves and gates only count enemies that share a group; -1 is no group.
        /// </summary>
        public int Group { get; set; } = -1;
    }

    /// <summary>
    /// Doors lock while an enemy of the group is alive and unlock once every enemy of the group is spawned and dead.
    /// </summary>
    public sealed class Gate
    {
        /// <summary>
        /// Matched against the group of each tracked spawner, so a gate spans placed enemies and
        /// edited room enemies alike.
        /// </summary>
        public int Group { get; set; }
        /// <summary>Empty: every door in the room.</summary>
        public List<int> Doors { get; set; } = new();

        public bool MiniBoss { get; set; }
    }

    /// <summary>
    /// A change to one of the room's own enemy spawners, found by that spawner's entity id.
    /// </summary>
    public sealed class RoomEdit
    {
        /// <summary>
        /// Only the first edit with this id is used by AddEntities and EditFor.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Checked before ReplaceWith: a removed spawner is left out of the room, whatever its
        /// replacement.
        /// </summary>
        public bool Remove { get; set; }
        /// <summary>null: no replacement; name of a catalogue entry: that enemy takes this one's place.</summary>
        public string? ReplaceWith { get; set; }
        public string Type { get; set; } = ""; // for a readable file
        public float HealthMul { get; set; } = 1;
        public float DamageMul { get; set; } = 1;
        public int Group { get; set; } = -1;
    }

    /// <summary>
    /// The whole room file. AddEntities reads it through Load, and Save writes it back.
    /// </summary>
    public sealed class FileData
    {
        /// <summary>
        /// Room and RoomId are overwritten on every load, so the values stored in the file only
        /// serve a reader.
        /// </summary>
        public int RoomId { get; set; }
        public string Room { get; set; } = "";
        public string Saved { get; set; } = "";
        public List<PlacedEnemy> Enemies { get; set; } = new();
        public List<Gate> Gates { get; set; } = new();
        public List<RoomEdit> RoomEdits { get; set; } = new();
    }

    /// <summary>
    /// Wraps the existing hooks rather than replacing them. The earlier handler runs first, and its
    /// result is what this class adds to or scales.
    /// </summary>
    public static void Install(string? dir)
    {
        Dir = dir;
        if (_installed || dir == null)
        {
            return;
        }

        _installed = true;
        // Captured before reassignment so the chain keeps whatever was installed before.
        var next = HostExtraEntities;
        HostExtraEntities = (scene, room, entities) =>
        {
            if (next != null)
            {
                entities = next(scene, room, entities);
            }

            return AddEntities(scene, room, entities);
        };
        // Same chaining for the damage hook: earlier multipliers apply first.
        var nextDamage = PlayerEntity.HostEnemyDamage;
        PlayerEntity.HostEnemyDamage = (damage, source) =>
        {
            if (nextDamage != null)
            {
                damage = nextDamage(damage, source);
            }

            return EnemyDamage(damage, source);
        };
    }

    /// <summary>
    /// Both hooks and Tick pass everything through unchanged outside Adventure mode or without a
    /// directory.
    /// </summary>
    private static bool On => Dir != null && GameState.Mode == GameMode.Adventure;

    /// <summary>A room is its name: addresses move, names don't (the arena placements' own key).</summary>
    public static FileData Load(string dir, int roomId, out string path)
    {
        // A room with no known metadata falls back to its numeric id: room 42 would use the file
        // name built from "42".
        var name = Metadata.GetRoomById(roomId, autoAdd: true)?.Name ?? roomId.ToString();
        path = Path.Combine(dir, PickupPlacement.FileName(name));
        FileData? data = null;
        if (File.Exists(path))
        {
            try
            {
                // A file holding JSON null deserializes to null and is treated like a missing
                // file. A parse error leaves data null as well but sets LastError.
                data = JsonSerializer.Deserialize<FileData>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                LastError = $"couldn't read {path}: {e.Message}";
            }
        }

        // The lists are coalesced because JSON can set them to null explicitly, and every caller
        // iterates them without checks.
        data ??= new FileData();
        data.Room = name;
        data.RoomId = roomId;
        data.Enemies ??= new List<PlacedEnemy>();
        data.Gates ??= new List<Gate>();
        data.RoomEdits ??= new List<RoomEdit>();
        return data;
    }

    /// <summary>
    /// Returns false when nothing is loaded or the path was withheld after a read error.
    /// </summary>
    public static bool Save()
    {
        if (Current is not FileData data || _path == null)
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            data.Saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Writes to a temporary file and moves it over the real one, so a failed write leaves
            // the previous file intact.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, _json));
            File.Move(tmp, _path, overwrite: true);
            LastError = null;
            return true;
        }
        catch (Exception e)
        {
            LastError = $"couldn't save {_path}: {e.Message}";
            return false;
        }
    }

    /// <summary>
    /// The room-load hook. Each call starts a new tracking session for the given scene, because
    /// every tracker and gate refers to entities of the previous room.
    /// </summary>
    private static IReadOnlyList<EntityBase> AddEntities(Scene scene, int roomId, IReadOnlyList<EntityBase> entities)
    {
        if (!On)
        {
            return entities;
        }

        _scene = scene;
        _tracked.Clear();
        _bySpawner.Clear();
        _gates.Clear();
        _seen.Clear();
        // Cleared first so that, straight after Load, a non-null LastError can only mean the read
        // failed.
        LastError = null;
        Current = Load(Dir!, roomId, out _path);
        // An unreadable room file is never written over; LastError keeps the read error.
        if (LastError != null)
        {
            _path = null;
        }

        var data = Current;
        var added = new List<EntityBase>(entities.Count + data.Enemies.Count);
        foreach (var entity in entities)
        {
            // Only enemy spawners take edits; any other entity with a matching id passes through
            // unchanged.
            var edit = entity is EnemySpawnEntity
                ? data.RoomEdits.FirstOrDefault(r => r.Id == entity.Id)
                : null;
            if (edit == null)
            {
                added.Add(entity);
                continue;
            }

            if (edit.Remove)
            {
                continue;
            }

            // The room's spawner, rebuilt with its edit applied.
            var spawner = (EnemySpawnEntity)entity;
            // The room's data is kept so Rebuild and BuildRoomOwn can rebuild from it again later.
            var tracked = new Tracked { Edit = edit, Original = spawner.Data };
            // Falls back to the room's own entity if no spawner is built.
            tracked.Spawner = BuildRoomOwn(scene, tracked) ?? entity;
            added.Add(tracked.Spawner);
            Track(tracked);
        }

        var ids = new HashSet<int>(added.Select(e => e.Id));
        // Placed ids start at 20000 and skip any id already taken. If the room used 20000 and
        // 20001, the first placed enemy gets 20002.
        var nextId = 20000;
        foreach (var p in data.Enemies)
        {
            while (ids.Contains(nextId))
            {
                nextId += 1;
            }

            // An entry that can't be built (unknown or not imported) is skipped but stays in the
            // file, and its message stays in LastError.
            var spawner = BuildPlaced(scene, p, nextId, out var held);
            if (spawner == null)
            {
                continue;
            }

            // Only reserved once built, so a skipped entry doesn't use up an id.
            ids.Add(nextId);
            added.Add(spawner);
            Track(new Tracked { Spawner = spawner, Placed = p, Held = held });
        }

        // Runs after every spawner is tracked, since gates are judged by group membership among
        // the trackers.
        SetUpGates();
        return added;
    }

    /// <summary>
    /// Links a live spawner to its record in the file: Placed for an added enemy, Edit for a room
    /// enemy. The getters prefer Placed, and room enemies are always wave 0.
    /// </summary>
    private sealed class Tracked
    {
        public EntityBase Spawner = null!;
        public PlacedEnemy? Placed; // a new enemy
        public RoomEdit? Edit; // an existing one of the room
        public EnemySpawnEntityData Original; // the room's own
        public bool Held; // its wave's turn hasn't come yet
        public float HealthMul => Placed?.HealthMul ?? Edit?.HealthMul ?? 1f;
        public float DamageMul => Placed?.DamageMul ?? Edit?.DamageMul ?? 1f;
        public int Group => Placed?.Group ?? Edit?.Group ?? -1;
        public int Wave => Placed?.Wave ?? 0;
    }

    /// <summary>
    /// Phase only moves forward, from 0 to 1 to 2, until SetUpGates rebuilds the states; an opened
    /// gate never locks again.
    /// </summary>
    private sealed class GateState
    {
        public Gate Gate = null!;
        public int Phase; // 0 - waiting, 1 - locked, 2 - opened
        /// <summary>
        /// Only doors this gate locked itself, so unlocking never opens a door that was already
        /// locked.
        /// </summary>
        public readonly List<DoorEntity> Locked = new();
    }

    private static readonly List<Tracked> _tracked = new();
    private static readonly Dictionary<EntityBase, Tracked> _bySpawner = new();
    private static readonly List<GateState> _gates = new();
    /// <summary>
    /// Enemies seen on the last tick; _seenNext collects this tick's, and the two sets are swapped
    /// instead of reallocated.
    /// </summary>
    private static HashSet<EnemyInstanceEntity> _seen = new();
    private static HashSet<EnemyInstanceEntity> _seenNext = new();
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    /// <summary>
    /// Adds to the list, which Tick, the wave checks and the group checks walk, and to the map used
    /// to look a spawner up by its entity.
    /// </summary>
    private static void Track(Tracked t)
    {
        _tracked.Add(t);
        _bySpawner[t.Spawner] = t;
    }

    /// <summary>
    /// Unlocks the doors held by the old states before dropping them, so regrouping or toggling a
    /// gate never leaves a door locked. Every new state starts at phase 0.
    /// </summary>
    private static void SetUpGates()
    {
        foreach (var g in _gates)
        {
            UnlockAll(g);
        }

        _gates.Clear();
        if (Current == null)
        {
            return;
        }

        foreach (var gate in Current.Gates)
        {
            _gates.Add(new GateState { Gate = gate });
        }
    }

    /// <summary>
    /// Null or a wrong length fails the pattern and gives Vector3.Zero.
    /// </summary>
    private static Vector3 V(float[] v) => v is { Length: 3 }
        ? new Vector3(v[0], v[1], v[2])
        : Vector3.Zero;
    /// <summary>
    /// Rounds to three decimals for the file: 1.23456 is stored as 1.235.
    /// </summary>
    private static float[] A(Vector3 v) => new[] { MathF.Round(v.X, 3), MathF.Round(v.Y, 3), MathF.Round(v.Z, 3) };

    /// <summary>
    /// A heading in degrees as a facing vector: X = sin(heading), Z = cos(heading).
    /// </summary>
    public static Vector3 FacingVector(float degrees)
    {
        var rads = MathHelper.DegreesToRadians(degrees);
        return new Vector3(MathF.Sin(rads), 0, MathF.Cos(rads));
    }

    /// <summary>
    /// Marshals the struct into a byte array so single fields can be patched by offset. The
    /// unmanaged buffer is freed even if marshaling throws.
    /// </summary>
    private static byte[] Bytes<T>(T value) where T : struct
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.StructureToPtr(value, ptr, fDeleteOld: false);
            Marshal.Copy(ptr, bytes, 0, bytes.Length);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }

        return bytes;
    }

    /// <summary>
    /// The field's offset in the marshaled layout. The name must exist on T, or the call throws.
    /// </summary>
    private static int Off<T>(string field) => (int)Marshal.OffsetOf<T>(field);

    /// <summary>
    /// Truncates to 16 bits, so -1 is written as 0xFFFF.
    /// </summary>
    private static void W16(byte[] b, int o, int v) => System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(o), (short)v);
    private static void W32(byte[] b, int o, int v) => System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(o), v);

    /// <summary>
    /// The header sits at the Header field's offset. Only the id, position and the two vectors are
    /// rewritten, and the up vector is always +Y.
    /// </summary>
    private static void WriteHeader<T>(byte[] b, int id, Vector3 pos, Vector3 facing)
    {
        var h = Off<T>("Header");
        W16(b, h + Off<EntityDataHeader>("EntityId"), id);
        WriteVec(b, h + Off<EntityDataHeader>("Position"), pos);
        WriteVec(b, h + Off<EntityDataHeader>("UpVector"), Vector3.UnitY);
        WriteVec(b, h + Off<EntityDataHeader>("FacingVector"), facing);
    }

    /// <summary>
    /// Each component is converted to the fixed-point integer form used by the entity data.
    /// </summary>
    private static void WriteVec(byte[] b, int o, Vector3 v)
    {
        W32(b, o, Fixed.ToInt(v.X));
        W32(b, o + 4, Fixed.ToInt(v.Y));
        W32(b, o + 8, Fixed.ToInt(v.Z));
    }

    /// <summary>
    /// Total 300 becomes 255; a Limit of 0 becomes 1.
    /// </summary>
    private static byte Clamp8(int v, int min, int max) => (byte)Math.Clamp(v, min, max);

    /// <summary>
    /// The template's spawner data, moved to the placed enemy's position and given its rules,
    /// with its links and messages cleared. A hunter, if given, is written in as well.
    /// </summary>
    public static EnemySpawnEntityData PlacedData(EnemySpawnEntityData template, PlacedEnemy p,
        int id, Hunter? hunter = null)
    {
        var b = Bytes(template);
        WriteHeader<EnemySpawnEntityData>(b, id, V(p.Pos), FacingVector(p.Facing));
        // A wave enemy's spawner starts inactive; Tick calls SetActive(true) on it once the
        // earlier waves are done.
        var wave = p.Trigger == "wave";
        // -1: no linked entity.
        W16(b, Off<EnemySpawnEntityData>("LinkedEntityId"), -1);
        b[Off<EnemySpawnEntityData>("SpawnTotal")] = Clamp8(p.Total, 0, 255);
        b[Off<EnemySpawnEntityData>("SpawnLimit")] = Clamp8(p.Limit, 1, 255);
        b[Off<EnemySpawnEntityData>("SpawnCount")] = Clamp8(p.Count, 1, 255);
        b[Off<EnemySpawnEntityData>("Active")] = wave ? (byte)0 : (byte)1;
        b[Off<EnemySpawnEntityData>("AlwaysActive")] = 1;
        // -1 keeps the template's own item chance byte.
        if (p.ItemChance >= 0)
        {
            b[Off<EnemySpawnEntityData>("ItemChance")] = Clamp8(p.ItemChance, 0, 100);
        }

        W16(b, Off<EnemySpawnEntityData>("SpawnerHealth"), 0);
        // A "near" Radius of 0.5 gives 1, and 500 gives 200; "entry" and "wave" always get 200.
        var distance = p.Trigger == "near" ? Math.Clamp(p.Radius, 1f, 200f) : 200f;
        W32(b, Off<EnemySpawnEntityData>("ActiveDistance"), Fixed.ToInt(distance));
        // The node name belongs to the template's room.
        Array.Clear(b, Off<EnemySpawnEntityData>("NodeName"), 16);
        // The template's links and messages name entities of its own room, not of this one.
        foreach (var field in new[] { nameof(EnemySpawnEntityData.EntityId1), nameof(EnemySpawnEntityData.EntityId2), nameof(EnemySpawnEntityData.EntityId3) })
        {
            W16(b, Off<EnemySpawnEntityData>(field), -1);
        }

        foreach (var field in new[] { nameof(EnemySpawnEntityData.Message1), nameof(EnemySpawnEntityData.Message2), nameof(EnemySpawnEntityData.Message3) })
        {
            W32(b, Off<EnemySpawnEntityData>(field), 0);
        }

        if (hunter is { } h)
        {
            WriteHunter(b, template, h);
        }

        // Reads the patched bytes back into a struct.
        return Read.ReadStruct<EnemySpawnEntityData>(b);
    }

    /// <summary>
    /// Writes the hunter's id into the first word of Fields and clears the next word. The player
    /// index word is set only when the template was made for another hunter.
    /// </summary>
    private static void WriteHunter(byte[] b, EnemySpawnEntityData template, Hunter h)
    {
        var f = Off<EnemySpawnEntityData>("Fields");
        W32(b, f, (byte)h);
        W32(b, f + 4, 0);
        // When the template already holds this hunter, its own player index word is kept.
        if (template.Fields.S09.HunterId != (byte)h)
        {
            W32(b, f + 8, 255); // the room's own player index means nothing of that hunter
        }

        b[f + 19] = 100; // health percentage
        // One at a time: a hunter takes a player slot.
        b[Off<EnemySpawnEntityData>("SpawnTotal")] = 1;
        b[Off<EnemySpawnEntityData>("SpawnLimit")] = 1;
        b[Off<EnemySpawnEntityData>("SpawnCount")] = 1;
    }

    /// <summary>
    /// The room's enemy, to the catalogue's rules - everything else (position, facing,
    /// wake radius) stays the room's: that is where the room put it.
    /// </summary>
    public static EnemySpawnEntityData ReplacedData(EnemySpawnEntityData own, EnemySpawnEntityData template)
    {
        var b = Bytes(own);
        var t = Bytes(template);
        // The template's enemy type, fields and enemy active distance; header and links stay the room's.
        var type = Off<EnemySpawnEntityData>("EnemyType");
        var fields = Off<EnemySpawnEntityData>("Fields");
        var linked = Off<EnemySpawnEntityData>("LinkedEntityId");
        b[type] = t[type];
        Array.Copy(t, fields, b, fields, linked - fields);
        var radius = Off<EnemySpawnEntityData>("EnemyActiveDistance");
        Array.Copy(t, radius, b, radius, 4);
        return Read.ReadStruct<EnemySpawnEntityData>(b);
    }

    /// <summary>
    /// The First Hunt version uses the same clamps as PlacedData, resets the start frame and has no
    /// parent.
    /// </summary>
    public static FhEnemySpawnEntityData PlacedFhData(FhEnemySpawnEntityData template, int id,
        Vector3 pos, Vector3 facing, int total, int limit, int count)
    {
        var b = Bytes(template);
        WriteHeader<FhEnemySpawnEntityData>(b, id, pos, facing);
        b[Off<FhEnemySpawnEntityData>("SpawnTotal")] = Clamp8(total, 0, 255);
        b[Off<FhEnemySpawnEntityData>("SpawnLimit")] = Clamp8(limit, 1, 255);
        b[Off<FhEnemySpawnEntityData>("SpawnCount")] = Clamp8(count, 1, 255);
        W16(b, Off<FhEnemySpawnEntityData>("StartFrame"), 0);
        Array.Clear(b, Off<FhEnemySpawnEntityData>("NodeName"), 16);
        W16(b, Off<FhEnemySpawnEntityData>("ParentId"), -1);
        // Everything from the messages on is cleared: no messages or links of the template's room.
        var block = Off<FhEnemySpawnEntityData>("EmptyMessage");
        // Clears everything from EmptyMessage to the end of the struct.
        Array.Clear(b, block, b.Length - block);
        return Read.ReadStruct<FhEnemySpawnEntityData>(b);
    }

    /// <summary>Null when the catalogue's entry is unknown or not imported.</summary>
    private static EntityBase? BuildPlaced(Scene scene, PlacedEnemy p, int id, out bool held)
    {
        held = p.Trigger == "wave";
        var e = EnemyCatalogue.Find(p.Id);
        if (e == null)
        {
            LastError = $"unknown enemy {p.Id}";
            return null;
        }

        if (e.Retro is { } retro)
        {
            var cfg = RetroEnemies.Config(retro);
            if (cfg?.Fsm == null)
            {
                LastError = $"{e.Id} is not imported";
                return null;
            }

            // The retro spawner takes the raw trigger and radius itself instead of patched entity
            // data.
            return new PlacedRetroSpawner(id, retro, cfg, V(p.Pos), p.Facing, p.Total,
                p.Limit, p.Count, p.Trigger, p.Radius, scene);
        }

        if (e.FirstHunt)
        {
            // Held is set on the spawner itself: its Process returns early while held.
            return new PlacedFhEnemySpawner(PlacedFhData(e.Fh, id, V(p.Pos),
                FacingVector(p.Facing), p.Total, p.Limit, p.Count), scene) { Held = held };
        }

        // A hunter entry's Hunter is written in by PlacedData, which also forces one at a time.
        return new PlacedEnemySpawner(PlacedData(e.Mph, p, id, e.Hunter), scene);
    }

    /// <summary>
    /// With no replacement, or one the catalogue doesn't know, the room's own data is rebuilt as
    /// is, so health, damage and group edits still apply. A First Hunt replacement takes the room's
    /// position, facing and counts, with limit and count raised to at least 1.
    /// </summary>
    private static EntityBase? BuildRoomOwn(Scene scene, Tracked t)
    {
        var e = EnemyCatalogue.Find(t.Edit?.ReplaceWith);
        if (e == null)
        {
            return new EnemySpawnEntity(t.Original, "", scene); // the room's own, re-added
        }

        var o = t.Original;
        if (e.FirstHunt)
        {
            return new PlacedFhEnemySpawner(PlacedFhData(e.Fh, o.Header.EntityId,
                o.Header.Position.ToFloatVector(), o.Header.FacingVector.ToFloatVector(),
                o.SpawnTotal, Math.Max(o.SpawnLimit, (byte)1), Math.Max(o.SpawnCount, (byte)1)), scene);
        }

        var mph = ReplacedData(o, e.Mph);
        // Applied after ReplacedData because that copies the template's fields over the room's.
        // WriteHunter also forces the counts to 1.
        if (e.Hunter is { } h)
        {
            var bytes = Bytes(mph);
            WriteHunter(bytes, e.Mph, h);
            mph = Read.ReadStruct<EnemySpawnEntityData>(bytes);
        }

        return new PlacedEnemySpawner(mph, scene);
    }

    /// <summary>
    /// Scales the health of newly seen enemies of ours, releases held waves whose turn has
    /// come, and locks and unlocks the gates' doors.
    /// </summary>
    public static void Tick(Scene scene)
    {
        // Does nothing when the hook is off, for a scene other than the one loaded, or with
        // nothing tracked.
        if (!On || !ReferenceEquals(_scene, scene) || _tracked.Count == 0)
        {
            return;
        }

        // Every enemy present this tick goes into _seenNext. One already in _seen was handled on
        // an earlier tick, so each enemy is scaled only once.
        _seenNext.Clear();
        foreach (var enemy in scene.GetEnemyInstanceEntities())
        {
            _seenNext.Add(enemy);
            // Skipped: enemies already seen, enemies without an owner, enemies whose owner isn't
            // tracked, and multipliers of exactly 1.
            if (_seen.Contains(enemy) || enemy.Owner == null || !_bySpawner.TryGetValue(enemy.Owner, out var tracked)
                || tracked.HealthMul == 1f)
            {
                continue;
            }

            // Splinters scale their own health pool.
            if (enemy is EchoesSplinter spl)
            {
                spl.ScaleHealth(tracked.HealthMul);
                continue;
            }

            // Health 40 at x1.25 becomes 50. Health 1 at x0.25 rounds to 0 and is clamped to 1, so
            // no enemy starts dead; anything above 65535 is capped.
            var scaled = (int)MathF.Round(enemy.Health * tracked.HealthMul);
            enemy.SetHealth((ushort)Math.Clamp(scaled, 1, ushort.MaxValue));
        }
        (_seen, _seenNext) = (_seenNext, _seen);
        // A held tracker is released once every earlier wave of its group is done. First Hunt and
        // retro spawners are released through Held, plain spawners through SetActive, because
        // their Active byte was written as 0.
        foreach (var t in _tracked)
        {
            if (t.Held && LowerWavesDone(t))
            {
                t.Held = false;
                if (t.Spawner is PlacedFhEnemySpawner fh)
                {
                    fh.Held = false;
                }
                else if (t.Spawner is PlacedRetroSpawner rt)
                {
                    rt.Held = false;
                }
                else
                {
                    t.Spawner.SetActive(true);
                }
            }
        }
        foreach (var g in _gates)
        {
            // A gate locks as soon as any enemy of its group is alive, and only locks doors that
            // are not locked already. The pattern just binds the door list and always matches.
            if (g.Phase == 0 && GroupAlive(g.Gate.Group)
                && scene.GetDoorEntities() is var doors)
            {
                g.Phase = 1;
                foreach (var door in doors)
                {
                    if ((g.Gate.Doors.Count == 0 || g.Gate.Doors.Contains(door.Id))
                        && !door.Flags.TestFlag(DoorFlags.Locked))
                    {
                        door.Lock(playSound: false);
                        g.Locked.Add(door);
                    }
                }
            }
            else if (g.Phase == 1 && GroupDone(g.Gate.Group))
            {
                g.Phase = 2;
                UnlockAll(g);
            }
        }
    }

    /// <summary>
    /// Unlocks only the doors this gate recorded, without sound, and forgets them.
    /// </summary>
    private static void UnlockAll(GateState g)
    {
        foreach (var door in g.Locked)
        {
            door.Unlock(keepOpen: false, playSound: false);
        }

        g.Locked.Clear();
    }

    /// <summary>
    /// False once room load destroyed the scene: a stale tracker goes quiet and falls out.
    /// </summary>
    private static bool InScene(EntityBase e) =>
        _scene != null && _scene.TryGetEntity(e.Id, out var live) && ReferenceEquals(live, e);

    /// <summary>
    /// A held tracker is never done, and a spawner no longer in the scene always is. With
    /// SpawnTotal 3 and the respawn flag, two spawned and none active is not done. Without the
    /// flag, the first moment with no active enemy counts as done.
    /// </summary>
    private static bool Done(Tracked t)
    {
        if (t.Held)
        {
            return false; // a later wave: its turn hasn't come yet
        }

        if (!InScene(t.Spawner))
        {
            return true;
        }

        if (t.Spawner is FhEnemySpawnEntity f)
        {
            // Done when finished, or when it is endless, has spawned at least once and has nothing
            // alive.
            return f.Finished || (f.Data.SpawnTotal == 0 && f.SpawnedCount is > 0 and var s && f.AliveCount == 0 && s > 0);
        }

        if (t.Spawner is PlacedRetroSpawner rt)
        {
            return rt.Finished || (rt.Total == 0 && rt.SpawnedCount > 0 && rt.AliveCount == 0);
        }

        var spawner = (EnemySpawnEntity)t.Spawner;
        // A plain spawner with any active enemy is not done, whatever its counts.
        if (spawner.ActiveCount > 0)
        {
            return false;
        }

        var repeat = spawner.Flags.TestFlag(SpawnerFlags.RespawnUntilCountReached);
        // Total 0 is endless: done once spawned at all, or when it doesn't respawn.
        if (spawner.Data.SpawnTotal <= 0)
        {
            return spawner.SpawnedCount > 0 || !repeat;
        }

        return spawner.SpawnedCount >= spawner.Data.SpawnTotal || !repeat;
    }

    /// <summary>
    /// Whether an enemy of this spawner is on the field now.
    /// </summary>
    private static bool Alive(Tracked t)
    {
        if (!InScene(t.Spawner))
        {
            return false;
        }

        return t.Spawner switch
        {
            FhEnemySpawnEntity f => f.AliveCount > 0,
            EnemySpawnEntity e => e.ActiveCount > 0,
            PlacedRetroSpawner r => r.AliveCount > 0,
            _ => false,
        };
    }

    /// <summary>
    /// Wave 2 of group 0 waits for every group-0 tracker with wave 0 or 1. Trackers with group -1
    /// compare equal to each other, so ungrouped waves wait on other ungrouped enemies.
    /// </summary>
    private static bool LowerWavesDone(Tracked t)
    {
        foreach (var other in _tracked)
        {
            if (other != t && other.Group == t.Group && other.Wave < t.Wave && !Done(other))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// GroupAlive is true if any tracker of the group has an enemy alive. GroupDone is true when
    /// there are no trackers in the group at all.
    /// </summary>
    private static bool GroupAlive(int group) => _tracked.Any(t => t.Group == group && Alive(t));

    private static bool GroupDone(int group) => _tracked.All(t => t.Group != group || Done(t));

    /// <summary>
    /// An enemy hit: the damage multiplier of the enemy of ours that dealt it (or fired the beam),
    /// on top of whatever's already on the number. Walks up the owner chain at most four steps.
    /// </summary>
    private static uint EnemyDamage(uint damage, EntityBase source)
    {
        if (!On || _bySpawner.Count == 0)
        {
            return damage;
        }

        var owner = source is BeamProjectileEntity beam ? beam.Owner : source;
        for (var i = 0; i < 4 && owner is EnemyInstanceEntity e; i++)
        {
            if (e.Owner != null && _bySpawner.TryGetValue(e.Owner, out var t))
            {
                return t.DamageMul == 1f ? damage : (uint)Math.Max(0, MathF.Round(damage * t.DamageMul));
            }

            owner = e.Owner;
        }

        return damage;
    }

    /// <summary>
    /// What the enemy editor needs of a spawner: itself, whether we placed it, how it reads,
    /// and its distance now.
    /// </summary>
    public readonly record struct Target(EntityBase Spawner, bool Placed, string Label, float Distance);

    /// <summary>Every enemy spawner of the room; First Hunt and retro spawners only when they are ours.</summary>
    public static IEnumerable<Target> Targets(Vector3 from)
    {
        if (_scene == null)
        {
            yield break;
        }

        foreach (var s in _scene.GetEnemySpawnEntities())
        {
            yield return MakeTarget(s, from);
        }

        foreach (var f in _scene.GetFhEnemySpawnEntities())
        {
            if (_bySpawner.ContainsKey(f))
            {
                yield return MakeTarget(f, from);
            }
        }

        foreach (var t in _tracked)
        {
            if (t.Spawner is PlacedRetroSpawner r && InScene(r))
            {
                yield return MakeTarget(r, from);
            }
        }
    }

    /// <summary>
    /// Placed is true only for enemies from the file's Enemies list; an edited room spawner is not
    /// placed.
    /// </summary>
    private static Target MakeTarget(EntityBase s, Vector3 from)
    {
        _bySpawner.TryGetValue(s, out var tracked);
        return new Target(s, tracked?.Placed != null, LabelOf(s, tracked), Vector3.Distance(from, s.Position));
    }

    /// <summary>
    /// A room spawner reads as its type plus " (ROOM)", or its type, an arrow and the replacement's
    /// label. A spawner that is neither placed nor a plain spawner reads "?".
    /// </summary>
    private static string LabelOf(EntityBase s, Tracked? t)
    {
        if (t is { Placed: { } p })
        {
            return EnemyCatalogue.Find(p.Id)?.Label ?? p.Id;
        }

        var own = s is EnemySpawnEntity e ? EnemyCatalogue.SplitWords((t?.Original ?? e.Data).EnemyType.ToString()) : "?";
        var replaced = t?.Edit?.ReplaceWith;
        return replaced == null ? $"{own} (ROOM)" : $"{own} -> {EnemyCatalogue.Find(replaced)?.Label ?? replaced}";
    }

    /// <summary>The nearest spawner within reach.</summary>
    public static Target? Nearest(Vector3 from, float reach)
    {
        Target? best = null;
        foreach (var t in Targets(from))
        {
            if (t.Distance <= reach && (best == null || t.Distance < best.Value.Distance))
            {
                best = t;
            }
        }

        return best;
    }

    /// <summary>
    /// Our own enemies and the room's alike get their catalogue entry: a room spawner by
    /// what it spawns, and a hunter spawner by its hunter.
    /// </summary>
    public static EnemyCatalogue.Entry? EntryOf(EntityBase spawner)
    {
        _bySpawner.TryGetValue(spawner, out var tracked);
        if (tracked?.Placed is { } p)
        {
            if (EnemyCatalogue.Find(p.Id) is { } placed)
            {
                return placed;
            }
        }

        if (tracked is { Edit.ReplaceWith: { } r } && EnemyCatalogue.Find(r) is { } replaced)
        {
            return replaced;
        }

        if (spawner is FhEnemySpawnEntity f)
        {
            return EnemyCatalogue.Find($"fh:{f.Data.EnemyType}")
                ?? new EnemyCatalogue.Entry { FirstHunt = true };
        }

        var type = spawner is EnemySpawnEntity e ? e.Data.EnemyType : EnemyType.Airborne;
        if (type == EnemyType.Hunter && ((EnemySpawnEntity)spawner).Data.Fields.S09.HunterId <= (byte)Hunter.Guardian
            && EnemyCatalogue.Find(EnemyCatalogue.HunterId((Hunter)((EnemySpawnEntity)spawner).Data.Fields.S09.HunterId)) is { } hunter)
        {
            return hunter;
        }

        return EnemyCatalogue.Find($"mph:{type}")
            ?? new EnemyCatalogue.Entry { Id = $"mph:{type}", Label = EnemyCatalogue.SplitWords(type.ToString()), Type = type };
    }

    /// <summary>
    /// The first live enemy this spawner owns.
    /// </summary>
    public static EnemyInstanceEntity? LiveEnemyOf(EntityBase spawner)
    {
        if (_scene == null)
        {
            return null;
        }

        foreach (var enemy in _scene.GetEnemyInstanceEntities())
        {
            if (ReferenceEquals(enemy.Owner, spawner))
            {
                return enemy;
            }
        }

        return null;
    }

    /// <summary>
    /// Probes the live scene for a free id from 20000 up, unlike AddEntities, which checks its own
    /// list.
    /// </summary>
    private static int NextId()
    {
        var id = 20000;
        while (_scene != null && _scene.TryGetEntity(id, out _))
        {
            id += 1;
        }

        return id;
    }

    /// <summary>
    /// Places an enemy where the player is aiming: into the file, and put on the field at once.
    /// </summary>
    public static EntityBase? Place(EnemyCatalogue.Entry entry, Vector3 floor, float facing)
    {
        if (_scene == null || Current == null)
        {
            return null;
        }

        var p = new PlacedEnemy { Id = entry.Id, Pos = A(floor), Facing = MathF.Round(facing) };
        Current.Enemies.Add(p);
        var spawner = AddLive(p);
        Save();
        return spawner;
    }

    /// <summary>
    /// Builds a placed enemy's spawner and puts it on the field, held if it is a wave enemy.
    /// </summary>
    private static EntityBase? AddLive(PlacedEnemy p)
    {
        var spawner = BuildPlaced(_scene!, p, NextId(), out var held);
        if (spawner == null)
        {
            return null;
        }

        AddToScene(spawner);
        Track(new Tracked { Spawner = spawner, Placed = p, Held = held });
        return spawner;
    }

    /// <summary>
    /// Resources are loaded before the entity joins the scene. A hunter spawner also gets a bot
    /// player.
    /// </summary>
    private static void AddToScene(EntityBase spawner)
    {
        if (spawner is EnemySpawnEntity plain)
        {
            LoadEnemyResources(plain, _scene!); // its model and animations
        }

        _scene!.AddEntity(spawner);
        if (spawner is EnemySpawnEntity { Data.EnemyType: EnemyType.Hunter } hunter)
        {
            AttachBot(hunter); // a free player slot gets it
        }
    }

    /// <summary>
    /// Slot 0 is never used. A slot is reused if it is not a bot, has no spawner and isn't pending
    /// an enemy; otherwise the player count grows when below the maximum and every player has been
    /// created. PlayersCreated points at the chosen slot during Create and afterwards is at least
    /// slot + 1.
    /// </summary>
    private static void AttachBot(EnemySpawnEntity spawner)
    {
        for (var i = 1; i < PlayerEntity.PlayerCount; i++)
        {
            if (ReferenceEquals(PlayerEntity.Players[i].EnemySpawner, spawner))
            {
                return; // already attached
            }
        }

        // A slot still pending an enemy is left alone.
        var slot = -1;
        for (var i = 1; i < PlayerEntity.PlayerCount && slot < 0; i++)
        {
            var p = PlayerEntity.Players[i];
            if (!p.IsBot && p.EnemySpawner == null && !p.LoadFlags.TestFlag(LoadFlags.PendingEnemy))
            {
                slot = i;
            }
        }

        if (slot < 0)
        {
            if (PlayerEntity.PlayerCount >= PlayerEntity.MaxPlayers || PlayerEntity.PlayersCreated != PlayerEntity.PlayerCount)
            {
                LastError = $"no free player slot for a hunter ({PlayerEntity.MaxPlayers} players at most)";
                return;
            }

            slot = PlayerEntity.PlayerCount;
            PlayerEntity.PlayerCount += 1;
        }

        var hunterType = (Hunter)spawner.Data.Fields.S09.HunterId;
        int recolor = spawner.Data.Fields.S09.HunterColor;
        // A bot that would match the main player's hunter and color gets another color: main color
        // 0 gives 1, any other gives 0.
        if (hunterType == PlayerEntity.Main.Hunter && recolor == PlayerEntity.Main.Recolor && Features.AlternateHunters1P)
        {
            recolor = PlayerEntity.Main.Recolor == 0 ? 1 : 0;
        }

        var player = PlayerEntity.Players[slot];
        player.IsBot = true;
        player.EnemySpawner = spawner;
        var created = PlayerEntity.PlayersCreated;
        PlayerEntity.PlayersCreated = slot;
        PlayerEntity.Create(hunterType, recolor);
        PlayerEntity.PlayersCreated = Math.Max(created, slot + 1);
        // Marks the slot as waiting for its enemy spawner and as not yet initialized.
        player.LoadFlags |= LoadFlags.PendingEnemy;
        player.Initialized = false;
        if (!InScene(player))
        {
            _scene!.AddEntity(player);
        }

        GameState.EncounterState[slot] = 0;
        player.BotLevel = 1;
        AiPersonality.Load(player, GameState.Mode, slot);
        player.AiData.InitializeAtLoad();
    }

    /// <summary>
    /// Walks from the top slot down, so a bot in the last slot can shrink PlayerCount and
    /// PlayersCreated without skipping another slot.
    /// </summary>
    private static void DetachBot(EntityBase spawner)
    {
        for (var i = PlayerEntity.PlayerCount - 1; i >= 1; i--)
        {
            var bot = PlayerEntity.Players[i];
            if (!ReferenceEquals(bot.EnemySpawner, spawner))
            {
                continue;
            }

            // The half-turret is killed first so nothing of the bot stays on the field.
            if (bot.Halfturret is { Health: > 0 } turret)
            {
                turret.Die();
            }

            bot.Health = 0;
            bot.IsBot = false;
            bot.EnemySpawner = null;
            bot.BotLevel = 0;
            bot.LoadFlags &= LoadFlags.Mask1 | LoadFlags.NegativeHealth | LoadFlags.Preserve1
                | LoadFlags.Preserve2 | LoadFlags.HalfturretCreated; // not PendingEnemy: that state never lets it unload
            GameState.EncounterState[i] = 0;
            if (InScene(bot))
            {
                _scene!.RemoveEntity(bot);
            }

            if (i == PlayerEntity.PlayerCount - 1 && PlayerEntity.PlayersCreated == PlayerEntity.PlayerCount)
            {
                PlayerEntity.PlayerCount -= 1;
                PlayerEntity.PlayersCreated -= 1;
            }
        }
    }

    /// <summary>
    /// Teardown order: the spawner's live enemies, then its bot, then the spawner, then its
    /// tracker. The enemies are gathered in one pass and destroyed and removed in a second.
    /// </summary>
    private static void RemoveLive(EntityBase spawner)
    {
        if (_scene == null)
        {
            return;
        }

        var dying = new List<EnemyInstanceEntity>();
        foreach (var enemy in _scene.GetEnemyInstanceEntities())
        {
            if (ReferenceEquals(enemy.Owner, spawner))
            {
                dying.Add(enemy);
            }
        }

        foreach (var enemy in dying)
        {
            enemy.Destroy();
            _scene.RemoveEntity(enemy);
        }

        if (spawner is EnemySpawnEntity { Data.EnemyType: EnemyType.Hunter })
        {
            DetachBot(spawner);
        }

        if (InScene(spawner))
        {
            spawner.Destroy();
            _scene.RemoveEntity(spawner);
        }

        if (_bySpawner.Remove(spawner, out var t))
        {
            _tracked.Remove(t);
        }
    }

    /// <summary>
    /// A placed enemy leaves the file. A room spawner gets an edit marked Remove, so later loads
    /// leave it out. Anything else, such as an untracked First Hunt spawner, is refused.
    /// </summary>
    public static bool Delete(EntityBase spawner)
    {
        if (Current == null)
        {
            return false;
        }

        _bySpawner.TryGetValue(spawner, out var tracked);
        if (tracked?.Placed is { } p)
        {
            Current.Enemies.Remove(p);
        }
        else if (spawner is EnemySpawnEntity own)
        {
            EditFor(own, tracked).Remove = true;
        }
        else
        {
            return false;
        }

        RemoveLive(spawner);
        Save();
        return true;
    }

    /// <summary>The room edit of a room spawner, added to the file if there is none yet.</summary>
    private static RoomEdit EditFor(EnemySpawnEntity own, Tracked? t)
    {
        if (t?.Edit != null)
        {
            return t.Edit;
        }

        var edit = Current!.RoomEdits.FirstOrDefault(r => r.Id == own.Id);
        if (edit == null)
        {
            edit = new RoomEdit { Id = own.Id, Type = own.Data.EnemyType.ToString() };
            Current.RoomEdits.Add(edit);
        }

        return edit;
    }

    /// <summary>What this spawner has to change - decided by whose file it's in, not by what the catalogue says of it.</summary>
    public static string[] FieldsOf(EntityBase spawner)
    {
        _bySpawner.TryGetValue(spawner, out var tracked);
        return tracked?.Placed != null ? PlacedFields : RoomFields;
    }

    /// <summary>
    /// The display text of a field's current value.
    /// </summary>
    public static string FieldValue(EntityBase spawner, int field)
    {
        var names = FieldsOf(spawner);
        if (field < 0 || field >= names.Length)
        {
            return "";
        }

        _bySpawner.TryGetValue(spawner, out var tracked);
        var p = tracked?.Placed;
        var e = tracked?.Edit;
        var group = p?.Group ?? e?.Group ?? -1;
        return names[field] switch
        {
            "HEALTH" => "x" + (p?.HealthMul ?? e?.HealthMul ?? 1f).ToString("0.00"),
            "DAMAGE" => "x" + (p?.DamageMul ?? e?.DamageMul ?? 1f).ToString("0.00"),
            "COUNT" => p!.Count.ToString(),
            "LIMIT" => p!.Limit.ToString(),
            "TOTAL" => p!.Total == 0 ? "ENDLESS" : p.Total.ToString(),
            "TRIGGER" => p!.Trigger.ToUpperInvariant(),
            "RADIUS" => p!.Radius.ToString("0"),
            "WAVE" => p!.Wave.ToString(),
            "GROUP" => group >= 0 ? group.ToString() : "NONE",
            "ITEM" => p!.ItemChance < 0 ? "DEFAULT" : p.ItemChance + "%",
            "FACING" => p!.Facing.ToString("0"),
            "REPLACE" => e?.ReplaceWith == null ? "NONE" : EnemyCatalogue.Find(e.ReplaceWith)?.Label ?? e.ReplaceWith,
            "GATE" => group >= 0 && Current != null && Current.Gates.Any(g => g.Group == group) ? "ON" : "OFF",
            _ => "",
        };
    }

    /// <summary>What the enemy editor has to change, per spawner kind - a placed one and a room one differ.</summary>
    public static string[] PlacedFields { get; } = ["HEALTH", "DAMAGE", "COUNT", "LIMIT", "TOTAL", "TRIGGER", "RADIUS", "WAVE", "GROUP", "ITEM", "FACING", "GATE"];

    /// <summary>The room ones never move: the room put them where it did.</summary>
    public static string[] RoomFields { get; } = ["REPLACE", "HEALTH", "DAMAGE", "GROUP", "GATE"];

    /// <summary>
    /// This order sets how TRIGGER cycles.
    /// </summary>
    private static readonly string[] _triggers = ["near", "entry", "wave"];

    /// <summary>Returns the spawner (the same one if the change needed no rebuild).</summary>
    public static EntityBase Adjust(EntityBase spawner, int field, int dir)
    {
        var names = FieldsOf(spawner);
        if (Current == null || field < 0 || field >= names.Length || dir == 0)
        {
            return spawner;
        }

        _bySpawner.TryGetValue(spawner, out var tracked);
        var p = tracked?.Placed;
        RoomEdit? edit = null;
        if (p == null)
        {
            if (spawner is not EnemySpawnEntity own)
            {
                return spawner;
            }

            edit = EditFor(own, tracked);
            if (tracked == null)
            {
                tracked = new Tracked { Spawner = spawner, Edit = edit, Original = own.Data };
                Track(tracked);
            }

            tracked.Edit = edit;
        }

        var rebuild = false;
        switch (names[field])
        {
            case "HEALTH":
                if (p != null)
                {
                    // Health moves in steps of 0.25 between 0.25 and 10. Damage may go down to 0.
                    p.HealthMul = Step(p.HealthMul, dir, 0.25f, 0.25f, 10f);
                }
                else
                {
                    edit!.HealthMul = Step(edit.HealthMul, dir, 0.25f, 0.25f, 10f);
                }

                break;
            case "DAMAGE":
                if (p != null)
                {
                    p.DamageMul = Step(p.DamageMul, dir, 0.25f, 0f, 10f);
                }
                else
                {
                    edit!.DamageMul = Step(edit.DamageMul, dir, 0.25f, 0f, 10f);
                }

                break;
            case "COUNT":
                // Count and Limit stay within 1-8 and Total within 0-20, where 0 is endless. These
                // are baked into spawner data, so the spawner is rebuilt.
                p!.Count = Math.Clamp(p.Count + dir, 1, 8);
                rebuild = true;
                break;
            case "LIMIT":
                p!.Limit = Math.Clamp(p.Limit + dir, 1, 8);
                rebuild = true;
                break;
            case "TOTAL":
                p!.Total = Math.Clamp(p.Total + dir, 0, 20);
                rebuild = true;
                break;
            case "TRIGGER":
                var at = Array.IndexOf(_triggers, p!.Trigger);
                // Stepping back from "near" gives (0 - 1 + 3) % 3 = 2, which is "wave". An unknown
                // trigger is treated as "near".
                p.Trigger = _triggers[((at < 0 ? 0 : at) + dir + _triggers.Length) % _triggers.Length];
                // Switching to "wave" moves wave 0 to wave 1, since wave 0 is never held.
                if (p.Trigger == "wave" && p.Wave == 0)
                {
                    p.Wave = 1;
                }

                rebuild = true;
                break;
            case "RADIUS":
                // Steps of 2 within 4-60.
                p!.Radius = Math.Clamp(p.Radius + dir * 2, 4f, 60f);
                rebuild = true;
                break;
            case "WAVE":
                p!.Wave = Math.Clamp(p.Wave + dir, 0, 9);
                rebuild = true;
                break;
            case "GROUP":
                // Placed enemies keep a group from 0 to 9; a room edit can go back to -1.
                var group = Math.Clamp((p?.Group ?? edit!.Group) + dir, p != null ? 0 : -1, 9);
                if (p != null)
                {
                    p.Group = group;
                }
                else
                {
                    edit!.Group = group;
                }

                // Gate states are rebuilt since the groups changed: their doors unlock and every
                // gate starts waiting again.
                SetUpGates();
                break;
            case "ITEM":
                // From -1 (the template's own), a step up gives 0. Otherwise it moves in steps of
                // 10 within -1..100, so 0 stepped down returns to the default.
                p!.ItemChance = p.ItemChance < 0 && dir > 0 ? 0 : Math.Clamp(p.ItemChance + dir * 10, -1, 100);
                rebuild = true;
                break;
            case "FACING":
                // Steps of 45 wrapped into [0, 360): 0 stepped down becomes 315.
                p!.Facing = ((p.Facing + dir * 45) % 360 + 360) % 360;
                rebuild = true;
                break;
            case "GATE":
                // Toggles the gate of this enemy's group; an enemy with no group is put in group 0
                // first.
                var gate = p?.Group ?? edit!.Group;
                if (gate < 0)
                {
                    gate = p != null ? (p.Group = 0) : (edit!.Group = 0);
                }

                var existing = Current.Gates.FirstOrDefault(g => g.Group == gate);
                if (existing != null)
                {
                    Current.Gates.Remove(existing);
                }
                else
                {
                    Current.Gates.Add(new Gate { Group = gate });
                }

                SetUpGates();
                break;
            case "REPLACE":
                var all = EnemyCatalogue.Entries;
                // Cycles through NONE and then every catalogue entry in order, wrapping both ways:
                // from the last entry, one step up gives NONE.
                var idx = edit!.ReplaceWith == null ? -1 : all.ToList().FindIndex(x => x.Id == edit.ReplaceWith);
                idx += dir; // -1: NONE
                if (idx < -1)
                {
                    idx = all.Count - 1;
                }

                if (idx >= all.Count)
                {
                    idx = -1;
                }

                edit.ReplaceWith = idx < 0 ? null : all[idx].Id;
                rebuild = true;
                break;
        }

        if (rebuild)
        {
            // Health, damage and group are read live by Tick and EnemyDamage, so only changes
            // baked into spawner data need a rebuild.
            spawner = Rebuild(tracked!);
        }

        // Saves after every call that reaches this point, even if the value was already at its
        // limit.
        Save();
        return spawner;
    }

    /// <summary>
    /// Clamped first, then rounded to two decimals: 1.0 plus 0.25 gives 1.25.
    /// </summary>
    private static float Step(float v, int dir, float step, float min, float max) =>
        MathF.Round(Math.Clamp(v + dir * step, min, max) * 100f) / 100f;

    /// <summary>Same position and id, new rules: on the field, held again if its wave isn't up yet.</summary>
    private static EntityBase Rebuild(Tracked t)
    {
        var id = t.Spawner.Id;
        RemoveLive(t.Spawner);
        EntityBase? spawner;
        var held = false;
        if (t.Placed != null)
        {
            spawner = BuildPlaced(_scene!, t.Placed, id, out held);
        }
        else
        {
            spawner = BuildRoomOwn(_scene!, t);
        }

        if (spawner == null)
        {
            return t.Spawner;
        }

        AddToScene(spawner);
        Track(new Tracked { Spawner = spawner, Placed = t.Placed, Edit = t.Edit, Original = t.Original, Held = held });
        return spawner;
    }

    /// <summary>
    /// Counts of trackers and held trackers, plus each gate's phase in gate order.
    /// </summary>
    public static (int Tracked, int Held, int[] GatePhases) DebugState() =>
        (_tracked.Count, _tracked.Count(t => t.Held), _gates.Select(g => g.Phase).ToArray());
}
