/*
 * Turns match settings into static flags and injects extra entities into a multiplayer room's
 * entity list. Setup sets the flags; Extra reads the room's embedded JSON placement file, which is
 * loaded once and fingerprinted by CRC32 and length. It then removes and adds pickups, crates,
 * player spawns, jump pads and mode elements, returning a new list. Entities outside Echoes rooms,
 * plus every mode entity, are kept in a static list until ResolveNodes gives each its node. Extra
 * clears that list, so each room's Extra call must be followed by ResolveNodes after the room
 * loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenTK.Mathematics;
using MphRead;
using MphRead.Entities;
using MphRecomp.Arenas.Editor;

namespace MphRecomp.Arenas;

public static class PlacedPickups
{
    private const float BeamAmmoRadius = 10f;

    public static bool Enabled { get; set; }
    public static bool SpawnsEnabled { get; set; } = true;
    public static bool CratesEnabled { get; set; }
    public static bool BaseEnabled { get; set; }
    /// <summary>
    /// PirateBlaster must not be set off; solo matches then need PlacedPickups set true, while
    /// other matches treat an unset PlacedPickups as on.
    /// </summary>
    public static bool For(MphRecomp.Multiplayer.MatchSettings settings) =>
        settings.PirateBlaster.GetValueOrDefault(true) && (settings.Solo
            ? settings.PlacedPickups.GetValueOrDefault()
            : settings.PlacedPickups.GetValueOrDefault(true));

    public static void Setup(MphRecomp.Multiplayer.MatchSettings settings)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(EchoesArena).TypeHandle);
        Enabled = For(settings);
        // Crates need the placed pickups on as well as their own setting.
        CratesEnabled = Enabled && EchoesCrates.For(settings);
        // Outside solo, spawns and pads are always on; in solo they follow PlacedPickups and are
        // off when it is unset.
        SpawnsEnabled = !settings.Solo || settings.PlacedPickups.GetValueOrDefault();
        // Same rule as For but without the PirateBlaster check, so base pickups can remain when
        // the extras are off.
        BaseEnabled = settings.Solo ? settings.PlacedPickups.GetValueOrDefault() : settings.PlacedPickups.GetValueOrDefault(true);
        MiningPlazaGate.Solo = settings.Solo;
    }
    private static bool NewBeam(string item) => item is "PirateBlaster" or "HyperBeam" or "Paralyzer" or "AffinityWeapon";

    // New beam pickup, or ammo within BeamAmmoRadius of one of these.
    public static bool IsExtra(PickupPlacement.PickupSpot spot, PickupPlacement.FileData file)
    {
        if (NewBeam(spot.Item))
        {
            return true;
        }
        // Only UA ammo can be extra; any other item that is not a new beam is a base item.
        if (spot.Item is not "UASmall" and not "UABig")
        {
            return false;
        }
        Vector3 pos = V(spot.Pos);
        // Example: UABig at the origin with a HyperBeam at (6,0,8) is exactly 10 away and counts
        // as extra; at (6,0,9), about 10.8 away, it does not.
        return file.Pickups.Any(b => NewBeam(b.Item) && (V(b.Pos) - pos).Length <= BeamAmmoRadius);
    }
    private static Dictionary<int, PickupPlacement.FileData> _files;
    private static Dictionary<int, string> _prints;
    public static IReadOnlyDictionary<int, PickupPlacement.FileData> Files => _files ??= LoadFiles();

    // Reads every embedded placements/*.json by room, noting each file's fingerprint.
    private static Dictionary<int, PickupPlacement.FileData> LoadFiles()
    {
        Dictionary<int, PickupPlacement.FileData> files = new();
        Dictionary<int, string> prints = new();
        System.Reflection.Assembly assembly = typeof(PlacedPickups).Assembly;
        // Ordinal sorting fixes the load order, so if two files share a RoomId the later name
        // wins.
        foreach (string name in assembly.GetManifestResourceNames().OrderBy(n => n, StringComparer.Ordinal))
        {
            string path = name.Replace('\\', '/');
            if (!path.StartsWith("placements/", StringComparison.Ordinal)
                || !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            using Stream stream = assembly.GetManifestResourceStream(name);
            using MemoryStream memory = new();
            stream.CopyTo(memory);
            byte[] bytes = memory.ToArray();
            PickupPlacement.FileData data = System.Text.Json.JsonSerializer.Deserialize<PickupPlacement.FileData>(bytes);
            if (data != null)
            {
                files[data.RoomId] = data;
                // Fingerprint is the CRC32 of the exact embedded bytes as eight lowercase hex
                // digits, then the byte count.
                prints[data.RoomId] = $"{MphRecomp.Replay.ReplayFile.Crc32(bytes):x8}/{bytes.Length}";
            }
        }
        _prints = prints;
        return files;
    }

    // "crc32/bytes" of the room's placement file; null for a room without one.
    public static string FileFingerprint(int roomId)
    {
        // Reading Files forces the one-time load, which is the only place _prints is filled.
        _ = Files;
        return _prints != null && _prints.TryGetValue(roomId, out string print) ? print : null;
    }
    /// <summary>
    /// A missing or wrong-length array reads as the origin instead of throwing.
    /// </summary>
    private static Vector3 V(float[] v) => v == null || v.Length != 3 ? Vector3.Zero : new Vector3(v[0], v[1], v[2]);

    // Placed entities whose node is looked up once the room has loaded.
    private static readonly System.Collections.Generic.List<EntityBase> _placed = new();

    public static IReadOnlyList<EntityBase> Extra(Scene scene, int roomId, IReadOnlyList<EntityBase> entities)
    {
        // Cleared on every call, so ResolveNodes only sees entities from the latest room.
        _placed.Clear();
        // Reset first so a room without a file does not keep the previous room's value.
        PlayerEntity.HostOctolithSpawnClear = 0f;
        // Single-player games and rooms without a file get the original list back unchanged.
        if (!GameState.Multiplayer || !Files.TryGetValue(roomId, out PickupPlacement.FileData file))
        {
            return entities;
        }
        bool spawns = SpawnsEnabled && file.Spawns.Count > 0;
        bool pads = SpawnsEnabled && file.JumpPads.Count > 0;
        // With the extra pickups off, the file's base pickups still apply.
        bool baseItems = !Enabled && BaseEnabled && file.Pickups.Any(p => !IsExtra(p, file));
        // Mode elements follow the spawn setting, not the pickup one.
        bool modeElems = SpawnsEnabled && PickupPlacement.HasModeElements(file, GameState.Mode);
        if (!Enabled && !spawns && !pads && !baseItems && !modeElems)
        {
            return entities;
        }
        // In Echoes rooms, added entities take the node name "rmMain" instead of waiting for
        // ResolveNodes.
        bool echoes = EchoesArena.All.Any(d => d.Id == roomId);
        List<EntityBase> list = new(entities);
        // New ids start one above the highest existing id: ids 0 to 41 give 42, and an empty room
        // starts at 0.
        int id = entities.Count == 0 ? 0 : entities.Max(e => e.Id) + 1;
        if (Enabled || baseItems)
        {
            id = AddPickups(scene, file, echoes, entities, list, id);
        }
        if (spawns)
        {
            // All original spawns go; only the file's spawns that pass In for this mode are added.
            list.RemoveAll(e => e is PlayerSpawnEntity);
            PlayerEntity.HostOctolithSpawnClear = file.OctolithSpawnClear;
            bool teamSpots = file.Spawns.Any(sp => sp.Team != null);
            foreach (PickupPlacement.SpawnSpotData sp in file.Spawns)
            {
                if (!sp.In(GameState.Mode, teamSpots))
                {
                    continue;
                }
                // Teams apply only in Capture the Flag; elsewhere, or for a spot without a team,
                // the team is -1.
                int team = GameState.Mode == GameMode.CaptureTheFlag ? sp.Team ?? -1 : -1;
                PlayerSpawnEntityData data = PickupPlacement.SpawnData(id++, V(sp.Pos), PickupPlacement.Level(V(sp.Facing)), team);
                list.Add(new PlayerSpawnEntity(data, echoes ? "rmMain" : "", scene));
            }
        }
        if (pads)
        {
            foreach (PickupPlacement.JumpPadSpotData pad in file.JumpPads)
            {
                JumpPadEntity entity = PickupPlacement.MakeJumpPad(
                    id++, V(pad.Pos), V(pad.Target), echoes, echoes ? "rmMain" : "", scene, out MapPads.Launch _);
                if (entity != null)
                {
                    entity.HostHeavyCarry = true;
                    list.Add(entity);
                    if (!echoes)
                    {
                        _placed.Add(entity);
                    }
                }
            }
        }
        if (modeElems)
        {
            // Original flags, bases and node defenses are replaced, and every mode entity is
            // queued for node lookup, even in Echoes rooms.
            list.RemoveAll(e => e is OctolithFlagEntity or FlagBaseEntity or NodeDefenseEntity);
            foreach (MphRecomp.Arenas.PickupPlacement.ModeSpotData m in file.Modes)
            {
                // id is passed by ref so the ids stay unique across all added entities.
                foreach (EntityBase entity in PickupPlacement.ModeEntities(m, GameState.Mode, ref id, scene))
                {
                    list.Add(entity);
                    _placed.Add(entity);
                }
            }
        }
        return list;
    }
    private static int AddPickups(Scene scene, PickupPlacement.FileData file, bool echoes, IReadOnlyList<EntityBase> entities, List<EntityBase> list, int id)
    {
        if (Enabled)
        {
            // With extras on, an original spawner is removed only when both its id and item type
            // name match the entry.
            foreach (PickupPlacement.RemovedItem r in file.RemovedItems)
            {
                list.RemoveAll(e => e is ItemSpawnEntity it && it.Id == r.Id && it.Data.ItemType.ToString() == r.Item);
            }
        }
        if (Enabled)
        {
            foreach (PickupPlacement.RemovedCrate r in file.RemovedCrates)
            {
                // A crate is removed only if it lies within 0.5 units of the entry (squared length
                // below 0.25); only the first such crate goes.
                EchoesCrateEntity crate = list.OfType<EchoesCrateEntity>()
                    .FirstOrDefault(c => (c.Position - V(r.Pos)).LengthSquared < 0.25f);
                if (crate != null)
                {
                    list.Remove(crate);
                }
            }
        }
        // HasBase is copied from the room's first original item spawner; a room with no spawners
        // gets false.
        byte? baseFlag = entities.OfType<ItemSpawnEntity>().FirstOrDefault()?.Data.HasBase;
        bool hasBase = baseFlag.HasValue && baseFlag.Value != 0;
        foreach (PickupPlacement.PickupSpot p in file.Pickups)
        {
            if (!Enabled && IsExtra(p, file))
            {
                continue;
            }
            // Unknown item names and Null are skipped without using an id.
            if (!Enum.TryParse(p.Item, out ItemType type) || type == ItemType.Null)
            {
                continue;
            }
            // Falls back to the per-type respawn time, then converts seconds to frames at 30 per
            // second, so 30 s gives 900.
            int seconds = p.RespawnSeconds > 0 ? p.RespawnSeconds : PickupPlacement.RespawnSeconds(type);
            ItemSpawnEntity entity = new(
                PickupPlacement.SpawnerData(id++, type, V(p.Pos), hasBase, (ushort)(seconds * 30)),
                echoes ? "rmMain" : null, scene);
            list.Add(entity);
            if (!echoes)
            {
                _placed.Add(entity);
            }
            // Item resources are loaded only for types inside the metadata table.
            if ((int)type < Metadata.Items.Count)
            {
                SceneSetup.LoadItem(type, scene);
            }
        }
        if (Enabled && CratesEnabled && echoes && file.Crates.Count > 0)
        {
            // The pool is taken after removals, so each new crate copies light and scale from the
            // nearest remaining crate; if none remain, light is null and scale is 0.5925926.
            List<EchoesCrateEntity> pool = list.OfType<EchoesCrateEntity>().ToList();
            foreach (PickupPlacement.CrateSpotData n in file.Crates)
            {
                // Unparseable pool names are dropped, and a crate left with an empty pool is
                // skipped.
                ItemType[] types = n.Pool.Select(s => Enum.TryParse(s, out ItemType t) ? t : ItemType.Null)
                    .Where(t => t != ItemType.Null).ToArray();
                if (types.Length == 0)
                {
                    continue;
                }
                Vector3 pos = V(n.Pos);
                EchoesCrateEntity reading = pool.OrderBy(a => (a.Position - pos).LengthSquared).FirstOrDefault();
                list.Add(new EchoesCrateEntity(id++, pos, V(n.Floor), reading?.Light, types,
                    reading?.Scale ?? 0.5925926f, scene));
                foreach (ItemType t in types)
                {
                    SceneSetup.LoadItem(t, scene);
                }
            }
            scene.LoadEffect(77, false);
        }
        return id;
    }

    // Gives each placed entity its node once the room has loaded.
    public static void ResolveNodes(Scene scene)
    {
        foreach (EntityBase entity in _placed)
        {
            // Each entity gets the node at its position; the list is then cleared, so a second
            // call does nothing.
            entity.NodeRef = PickupPlacement.NodeAt(scene, entity.Position);
        }
        _placed.Clear();
    }
}
