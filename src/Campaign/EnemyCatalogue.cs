/*
 * Builds a cached catalogue of placeable enemies by reading each non-multiplayer room's entity
 * file, keeping the first spawn of each listed type and then adding the usable imported retro
 * enemies. The Entries getter builds it lazily, and Reset or ResetRetro clear the caches so that
 * the next read rebuilds. VulnerabilityOf turns an entry into per-beam, bomb and contact flags.
 * OwnedAt works out which beams a hunter holds by a given room from the route order and the weapon
 * pickups in earlier areas, and Describe joins the two into a display line and an optional
 * warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRead.Entities;

namespace MphRecomp.Campaign;

// Everything spawnable in the campaign rooms, read from the room entity files plus the
// imported retro enemies.
public static class EnemyCatalogue
{
    /// <summary>
    /// This order sets the catalogue order of regular enemies, because Build emits them by walking
    /// this array rather than in the order the rooms were read.
    /// </summary>
    public static readonly EnemyType[] PlaceableMph =
    {
        EnemyType.WarWasp, EnemyType.Zoomer, EnemyType.Temroid, EnemyType.Petrasyl1,
        EnemyType.Petrasyl2, EnemyType.Petrasyl3, EnemyType.Petrasyl4, EnemyType.BarbedWarWasp,
        EnemyType.Shriekbat, EnemyType.Geemer, EnemyType.Blastcap, EnemyType.AlimbicTurret,
        EnemyType.PsychoBit1, EnemyType.Trocra, EnemyType.Voldrum1, EnemyType.Voldrum2,
        EnemyType.Quadtroid, EnemyType.CrashPillar, EnemyType.FireSpawn, EnemyType.LesserIthrak,
        EnemyType.GreaterIthrak, EnemyType.CarnivorousPlant,
    };

    /// <summary>
    /// Only these types are taken from first hunt rooms, and Build lists them in this order after
    /// the hunters.
    /// </summary>
    public static readonly FhEnemyType[] PlaceableFh =
    {
        FhEnemyType.SHADOW, FhEnemyType.SPIDER, FhEnemyType.SPECTRAL_HUNTER,
        FhEnemyType.GANARKK, FhEnemyType.KLUMP, FhEnemyType.OCULUS, FhEnemyType.CYFLOT,
    };

    /// <summary>
    /// Every hunter here gets an entry once any hunter spawn has been seen.
    /// </summary>
    public static readonly Hunter[] PlaceableHunters =
    {
        Hunter.Samus, Hunter.Kanden, Hunter.Trace, Hunter.Sylux,
        Hunter.Noxus, Hunter.Spire, Hunter.Weavel, Hunter.Guardian,
    };

    /// <summary>
    /// Hunter ids share the "mph:" form of enemy ids, so Hunter.Kanden gives "mph:Hunter:Kanden"
    /// and Find resolves it like any other entry.
    /// </summary>
    public static string HunterId(Hunter h) => $"mph:Hunter:{h}";

    /// <summary>
    /// Holds the room scan on its own so that the retro part can be rebuilt without reading the
    /// rooms again.
    /// </summary>
    static List<Entry> _entries;
    static List<Entry> _all;

    /// <summary>
    /// The first read runs Build and then WithRetro, and later reads return the cached list until
    /// Reset or ResetRetro clears it.
    /// </summary>
    public static IReadOnlyList<Entry> Entries {
        get {
            _all ??= WithRetro(_entries ??= Build());
            return _all;
        }
    }

    /// <summary>
    /// Only the merged list is dropped, so the next Entries read reuses the cached room scan and
    /// asks the retro side again which enemies are usable.
    /// </summary>
    public static void ResetRetro() {
        _all = null;
    }

    // Only retro enemies that are Usable are offered for placement.
    static List<Entry> WithRetro(List<Entry> rom) {
        // Copies the room list so that the cached scan result does not gain retro entries.
        var all = new List<Entry>(rom);
        foreach (var name in MphRecomp.Campaign.Retro.RetroEnemies.Known) {
            if (!MphRecomp.Campaign.Retro.RetroEnemies.Usable(name)) continue;
            // The label drops the first four characters of the id, and an id shorter than four
            // characters would throw at the slice.
            string id = MphRecomp.Campaign.Retro.RetroEnemies.IdOf(name);
            var e = new Entry {
                Id = id,
                Label = "MP2 " + id[4..],
                Retro = name,
                SourceRoom = "(imported)",
            };
            all.Add(e);
        }
        return all;
    }

    /// <summary>
    /// Keeps only the most recent room that failed to load during Build, with its message, and a
    /// later successful read does not clear it.
    /// </summary>
    public static string LastError { get; private set; }

    /// <summary>
    /// A null id returns null without building anything; otherwise this triggers the lazy build and
    /// returns the first exact id match, or null.
    /// </summary>
    public static Entry Find(string id) => id == null ? null : Entries.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// Clears both caches, so the next Entries read reads every room again and adds the retro
    /// enemies again.
    /// </summary>
    public static void Reset() => _entries = _all = null;

    // "WarWasp" -> "War Wasp"
    public static string SplitWords(string s) {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            if (i > 0 && ((char.IsUpper(c) && !char.IsUpper(s[i - 1])) || (char.IsDigit(c) && !char.IsDigit(s[i - 1])))) {
                sb.Append(' ');
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Rooms are read in Metadata.RoomList order and the first spawn of each type wins, so an
    /// entry's data and source room come from the earliest room that holds it. Regular enemies and
    /// hunters come only from rooms that are not first hunt rooms.
    /// </summary>
    static List<Entry> Build() {
        var mph = new Dictionary<EnemyType, Entry>();
        var fh = new Dictionary<FhEnemyType, Entry>();
        var hunters = new Dictionary<Hunter, (EnemySpawnEntityData Data, string Room)>();
        // The first hunter spawn seen stands in for any hunter without a spawn of its own.
        (EnemySpawnEntityData Data, string Room)? _fh0 = null;
        var list = new List<Entry>();
        foreach (var room in Metadata.RoomList) {
            if (room.Multiplayer || room.EntityPath == null) continue;
            IReadOnlyList<Entity> entities;
            try {
                entities = Read.GetEntities(room.EntityPath, -1, room.FirstHunt, false);
            } catch (Exception ex) {
                // A room whose entities fail to load is skipped, so one bad file does not stop the
                // build.
                LastError = $"{room.Name}: {ex.Message}";
                continue;
            }
            foreach (var entity in entities) {
                // Hunter spawns: one catalogue entry per hunter.
                if (!room.FirstHunt && entity is Entity<EnemySpawnEntityData> hunterArena
                    && hunterArena.Data.EnemyType == EnemyType.Hunter) {
                    // This is set before the range check, so a spawn with an out-of-range hunter
                    // id can still become the fallback.
                    _fh0 ??= (hunterArena.Data, room.Name);
                    var h = (Hunter)hunterArena.Data.Fields.S09.HunterId;
                    // Ids above 7 are not kept, and the continue also keeps a hunter spawn from
                    // being taken as a regular enemy.
                    if ((byte)h > 7) {
                        continue;
                    }
                    if (!hunters.ContainsKey(h)) {
                        hunters[h] = (hunterArena.Data, room.Name);
                    }
                    continue;
                }
                if (!room.FirstHunt && entity is Entity<EnemySpawnEntityData> e
                    && Array.IndexOf(PlaceableMph, e.Data.EnemyType) >= 0 && !mph.ContainsKey(e.Data.EnemyType)) {
                    mph[e.Data.EnemyType] = new Entry {
                        Id = $"mph:{e.Data.EnemyType}",
                        Label = SplitWords(e.Data.EnemyType.ToString()),
                        Type = e.Data.EnemyType,
                        Mph = e.Data,
                        SourceRoom = room.Name,
                    };
                }
                if (room.FirstHunt && entity is Entity<FhEnemySpawnEntityData> g
                    && Array.IndexOf(PlaceableFh, g.Data.EnemyType) >= 0 && !fh.ContainsKey(g.Data.EnemyType)) {
                    fh[g.Data.EnemyType] = new Entry {
                        Id = $"fh:{g.Data.EnemyType}",
                        Label = "FH " + SplitWords(g.Data.EnemyType.ToString()),
                        FirstHunt = true,
                        FhType = g.Data.EnemyType,
                        Fh = g.Data,
                        SourceRoom = room.Name,
                    };
                }
            }
        }
        // Order by PlaceableMph, not file order; then the hunters, then the first hunt enemies.
        foreach (var ty in PlaceableMph) {
            if (mph.TryGetValue(ty, out var e)) {
                list.Add(e);
            }
        }
        // With no hunter spawn at all, no hunter entries are made. Otherwise all eight are made,
        // and a hunter that is never placed in any room borrows the first hunter spawn's data and
        // room name.
        if (_fh0 is not null) {
            foreach (var h in PlaceableHunters) {
                var (data, room) = hunters.TryGetValue(h, out var hunter) ? hunter : _fh0.Value;
                list.Add(new Entry {
                    Id = HunterId(h),
                    Label = "Hunter " + h,
                    Type = EnemyType.Hunter,
                    Mph = data,
                    SourceRoom = room,
                    Hunter = h,
                });
            }
        }
        foreach (var ty in PlaceableFh) {
            if (fh.TryGetValue(ty, out var e)) {
                list.Add(e);
            }
        }
        return list;
    }

    /// <summary>
    /// Retro entries read their config, first hunt and hunter entries are hurt by everything, and
    /// all others use the per-type effectiveness table, where a live instance can switch off bomb
    /// and contact.
    /// </summary>
    public static Vulnerability VulnerabilityOf(Entry entry, EnemyInstanceEntity live = null) {
        var damages = new bool[8];
        if (entry.Retro != null) {
            // Missing config falls back to "everything hurts it".
            var cfg = MphRecomp.Campaign.Retro.RetroEnemies.Config(entry.Retro);
            // Each flag is true when the config is missing or when the value under its key string
            // is positive; the missile slot is overwritten after the fill, so it can differ from
            // the other seven beams.
            bool norm = cfg == null || MphRecomp.Campaign.Retro.EchoesSplinter.VulnerabilityOf(cfg, "ac8bb2a7") > 0;
            Array.Fill(damages, norm);
            damages[(int)MphRead.BeamType.Missile] = cfg == null || MphRecomp.Campaign.Retro.EchoesSplinter.VulnerabilityOf(cfg, "00efe8cb") > 0;
            bool bomb = cfg == null || MphRecomp.Campaign.Retro.EchoesSplinter.VulnerabilityOf(cfg, "68ae13a0") > 0;
            // A touch is neither a beam nor a bomb, so it hurts as Power does (EchoesSplinter.Family).
            return new Vulnerability(damages, bomb, norm);
        }
        if (entry.FirstHunt || (entry.Hunter is not null || entry.Type == EnemyType.Hunter)) {
            for (int i = 0; i < 8; i++) {
                damages[i] = true;
            }
            return new Vulnerability(damages, true, true);
        }
        // LoadEffectiveness fills nine slots but only the first eight map to beams, and a beam
        // counts when its value is nonzero.
        var chars = new MphRead.Entities.Effectiveness[9];
        MphRead.Metadata.LoadEffectiveness(entry.Type, chars);
        for (int b = 0; b < 8; b++) {
            damages[b] = (byte)chars[b] != 0;
        }
        // With no live instance, both bomb and contact are assumed; with one, either of the two
        // flags turns both off.
        bool contact = live == null || !live.Flags.TestAny(EnemyFlags.NoHomingCo | EnemyFlags.Invincible);
        return new Vulnerability(damages, contact, contact);
    }

    /// <summary>
    /// Indexed by the same positions as Vulnerability.Beams and the BeamType cast in Describe.
    /// </summary>
    public static readonly string[] BeamNames = {
        "POWER", "VOLT", "MISSILE", "BATTLEHAMMER", "IMPERIALIST",
        "JUDICATOR", "MAGMAUL", "SHOCK COIL",
    };

    // The order in which the route visits the areas.
    public static int[] RouteAreas { get; set; } = { 2, 0, 3, 1, 4, 6, 5, 7, 8 };

    // Hunters whose alt form hurts by contact rather than by bomb.
    public static bool AltIsContact(Hunter h) => h == Hunter.Trace || (int)h is >= 4 and <= 5;

    /// <summary>
    /// Hunters that fall to the default, such as Samus and Guardian, get -1, which OwnedAt treats
    /// as having no affinity beam.
    /// </summary>
    public static BeamType Affinity(Hunter h) => h switch {
        Hunter.Kanden => BeamType.VoltDriver, Hunter.Trace => BeamType.Imperialist, Hunter.Sylux => BeamType.ShockCoil,
        Hunter.Noxus => BeamType.Judicator, Hunter.Spire => BeamType.Magmaul,
        Hunter.Weavel => BeamType.Battlehammer, _ => (BeamType)(-1),
    };

    /// <summary>
    /// Any item type that is not one of these six beam pickups gives -1, which AreaWeapons skips.
    /// </summary>
    static BeamType BeamOf(ItemType t) => t switch {
        ItemType.VoltDriver => BeamType.VoltDriver, ItemType.Battlehammer => BeamType.Battlehammer,
        ItemType.Imperialist => BeamType.Imperialist, ItemType.Judicator => BeamType.Judicator,
        ItemType.Magmaul => BeamType.Magmaul, ItemType.ShockCoil => BeamType.ShockCoil, _ => (BeamType)(-1),
    };

    /// <summary>
    /// Reads campaign rooms with id 27 or above once and records which beam pickups each area
    /// holds. Rooms that fail to load are skipped silently, and Reset does not clear this cache.
    /// </summary>
    static Dictionary<int, HashSet<BeamType>> AreaWeapons() {
        if (_areaWeapons is not null) {
            return _areaWeapons;
        }
        var areas = new Dictionary<int, HashSet<BeamType>>();
        foreach (var room in Metadata.RoomList) {
            if (room.Multiplayer || room.FirstHunt || room.EntityPath == null || room.Id < 27) continue;
            IReadOnlyList<Entity> entities;
            try { entities = Read.GetEntities(room.EntityPath, -1, false, false); }
            catch { continue; }
            int area = Metadata.GetAreaInfo(room.Id);
            foreach (var entity in entities) {
                if (entity is Entity<ItemSpawnEntityData> item) {
                    var b = BeamOf(item.Data.ItemType);
                    if (b != (BeamType)(-1)) {
                        if (!areas.TryGetValue(area, out var set)) areas[area] = set = new HashSet<BeamType>();
                        set.Add(b);
                    }
                }
            }
        }
        return _areaWeapons = areas;
    }
    static Dictionary<int, HashSet<BeamType>> _areaWeapons;

    /// <summary>
    /// Power beam, missiles and the hunter's affinity beam are always owned, and each area that
    /// comes before the room's area in RouteAreas adds its pickups. With the default route, a room
    /// in area 3 adds areas 2 and 0, and a room in area 2 adds none.
    /// </summary>
    public static HashSet<BeamType> OwnedAt(int roomId, Hunter hunter) {
        var owned = new HashSet<BeamType> { BeamType.PowerBeam, BeamType.Missile };
        var aff = Affinity(hunter);
        if (aff != (BeamType)(-1)) {
            owned.Add(aff);
        }
        int area = Metadata.GetAreaInfo(roomId);
        var areas = AreaWeapons();
        foreach (int a in RouteAreas) {
            if (a == area) break; // the room's own area and later ones are not yet visited
            if (areas.TryGetValue(a, out var set)) {
                owned.UnionWith(set);
            }
        }
        return owned;
    }

    // Returns the "hurt by" line and, where nothing the hunter owns hurts it, a warning.
    public static (string Damage, string Warning) Describe(Entry entry, int roomId, Hunter hunter, EnemyInstanceEntity live = null) {
        // Each beam the enemy is vulnerable to is listed. BOMB is starred for hunters whose alt
        // form uses bombs, and CONTACT for hunters whose alt form hurts by contact, so every star
        // marks something this hunter can use.
        var v = VulnerabilityOf(entry, live);
        var owned = OwnedAt(roomId, hunter);
        var parts = new List<string>();
        bool anyHurts = false;
        for (int b = 0; b < 8; b++) {
            if (!v.Beams[b]) continue;
            // A beam hurts only if the hunter carries it.
            bool hurt = owned.Contains((BeamType)b);
            anyHurts |= hurt;
            parts.Add(BeamNames[b] + (hurt ? "*" : ""));
        }
        // Trace facing an enemy hurt only by contact and by beams Trace does not own gets the
        // alt-form-only warning.
        bool altHurts = AltIsContact(hunter) ? v.Contact : v.Bomb;
        if (v.Bomb) parts.Add("BOMB" + (AltIsContact(hunter) ? "" : "*"));
        if (v.Contact) parts.Add("CONTACT" + (AltIsContact(hunter) ? "*" : ""));
        // When no flag is set, the line reads "HURT BY: NOTHING".
        string line = "HURT BY: " + (parts.Count > 0 ? string.Join(" ", parts) : "NOTHING");
        string warning = null;
        if (!anyHurts && !altHurts) {
            warning = "WARNING: NOTHING " + hunter.ToString().ToUpperInvariant() + " OWNS HERE HURTS IT";
        } else if (!anyHurts) {
            warning = "WARNING: ONLY THE ALT FORM HURTS IT HERE";
        }
        return (line, warning);
    }

    /// <summary>
    /// Which data field is filled depends on the kind of entry: Mph for regular and hunter entries,
    /// Fh together with FirstHunt for first hunt entries, and Retro for imported ones, which leave
    /// Type at its default.
    /// </summary>
    public sealed class Entry
    {
        public bool FirstHunt { get; init; }
        public EnemyType Type { get; init; }
        public FhEnemyType FhType { get; init; }
        public EnemySpawnEntityData Mph { get; init; }
        public FhEnemySpawnEntityData Fh { get; init; }
        /// <summary>
        /// Set only on hunter entries, while VulnerabilityOf also treats a Type of Hunter as a
        /// hunter.
        /// </summary>
        public Hunter? Hunter { get; init; }
        public string Retro { get; init; }
        public string Id { get; init; } = "";
        public string Label { get; init; } = "";
        public string SourceRoom { get; init; } = "";
    }

    /// <summary>
    /// Beams has eight slots in beam order, and Bomb and Contact are kept apart from them.
    /// </summary>
    public readonly record struct Vulnerability(bool[] Beams, bool Bomb, bool Contact);
}
