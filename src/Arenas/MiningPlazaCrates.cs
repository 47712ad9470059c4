/*
 * Keeps the crate spots for each room and builds crate entities from them in multiplayer. Extra
 * turns the room's spots into MiningPlazaCrateEntity instances, links stacked crates both ways,
 * adds them to PlayerEntity.HostCrateList and preloads every drop model. A crate calls PickDrops
 * when it breaks to choose items from the receiver's health, missiles and UA ammo. With
 * PendingHealth on, health items already dropped for a player but not yet collected are counted
 * through the weak table _pending. M, F and V convert the spot's flat float arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

public static class MiningPlazaCrates
{
    /// <summary>
    /// Hit points of a fresh crate.
    /// </summary>
    public const int Health = 36;
    /// <summary>
    /// Frames a broken crate waits before regrowing, not counting frames it is held down.
    /// </summary>
    public const int RegrowFrames = 1800;
    /// <summary>
    /// Frames the regrow animation takes.
    /// </summary>
    public const int GrowFrames = 60;
    /// <summary>
    /// Frames the post-hit flash lasts.
    /// </summary>
    public const int FlashFrames = 10;

    /// <summary>
    /// Every read and write takes a lock on this dictionary.
    /// </summary>
    static readonly Dictionary<int, List<CrateSpot>> _rooms = new();

    internal static void SetRoom(int roomId, EchoesArena.Info info)
    {
        lock (_rooms)
        {
            List<CrateSpot> spots = info?.SandCrates;
            // A null or empty spot list removes the room, so Extra then returns the entity list
            // unchanged.
            if (spots != null && spots.Count > 0)
                _rooms[roomId] = spots;
            else
                _rooms.Remove(roomId);
        }
    }

    public static bool FadeIn { get; set; }

    /// <summary>
    /// Fills the matrix row by row from the first 16 values. Shorter arrays, including an empty
    /// Delta, give the identity.
    /// </summary>
    public static Matrix4 M(float[] a) => a.Length < 16 ? Matrix4.Identity
        : new Matrix4(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], a[11], a[12], a[13], a[14], a[15]);

    /// <summary>
    /// Writes the matrix in the same row order that M reads.
    /// </summary>
    public static float[] F(Matrix4 m) => new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22,
        m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };

    /// <summary>
    /// Arrays with fewer than three values give the zero vector.
    /// </summary>
    public static Vector3 V(float[] a) => a.Length < 3 ? Vector3.Zero : new(a[0], a[1], a[2]);

    /// Adds the room's crates to its entity list in multiplayer, links stacked crates
    /// to one another and loads the models of everything a crate can drop.
    public static IReadOnlyList<EntityBase> Extra(Scene scene, int roomId, IReadOnlyList<EntityBase> entities)
    {
        List<CrateSpot> spots;
        lock (_rooms)
        {
            // Single-player games and rooms without spots get their original list back.
            if (!GameState.Multiplayer || !_rooms.TryGetValue(roomId, out spots))
                return entities;
        }

        var all = new List<EntityBase>(entities);
        // New ids continue past the highest existing one. For example, a highest id of 41 gives
        // crates 42, 43 and so on.
        int id = entities.Count == 0 ? 0 : entities.Max(e => e.Id) + 1;
        var crates = new List<EnemyInstanceEntity>();
        foreach (CrateSpot spot in spots)
        {
            var crate = new MiningPlazaCrateEntity(id++, spot, MiningPlazaPillars.Light(spot.Ambient, spot.Lights), scene);
            all.Add(crate);
            crates.Add(crate);
        }

        foreach (MiningPlazaCrateEntity crate in crates.Cast<MiningPlazaCrateEntity>())
        {
            if (crate.Spot.Above == null) continue;
            // Above holds the ids of crates resting on this one. Ids with no matching crate are
            // skipped.
            foreach (uint up in crate.Spot.Above)
            {
                if (crates.FirstOrDefault(m => ((MiningPlazaCrateEntity)m).Spot.Id == up) is MiningPlazaCrateEntity other)
                {
                    crate.AboveMe.Add(other);
                    other.UnderMe.Add(crate);
                }
            }
        }

        // The crates are appended to any earlier list, so repeated calls keep adding to it.
        PlayerEntity.HostCrateList = (PlayerEntity.HostCrateList ?? Array.Empty<EnemyInstanceEntity>()).Concat(crates).ToArray();
        foreach (ItemType item in Drops)
            scene.LoadModel(Metadata.Items[(int)item], false);
        return all;
    }

    /// Counts health items already dropped for a player but not yet picked up.
    public static bool PendingHealth { get; set; }

    internal static void Dropped(PlayerEntity p, ItemInstanceEntity item)
    {
        // Only item types that heal get tracked.
        if (Heals(item.ItemType) > 0)
            _pending.GetOrCreateValue(p).Add(item);
    }

    private static int Heals(ItemType t) => t switch
    {
        ItemType.HealthMedium => 30,
        ItemType.HealthSmall => 60,
        ItemType.HealthBig => 100,
        _ => 0
    };

    private static int WithPending(PlayerEntity p)
    {
        int health = p.Health;
        if (_pending.TryGetValue(p, out List<ItemInstanceEntity> items))
        {
            // Items whose DespawnTimer has reached zero stop counting as pending.
            items.RemoveAll(i => i.DespawnTimer == 0);
            foreach (ItemInstanceEntity item in items)
                health += Heals(item.ItemType);
        }
        // For example, health 40 with one pending HealthBig gives 140, capped to a HealthMax of
        // 100.
        return Math.Min(health, p.HealthMax);
    }

    internal static List<ItemType> PickDrops(PlayerEntity p)
    {
        var got = new List<ItemType>();
        // A null receiver gets no drops.
        if (p == null) return got;

        int health = PendingHealth ? WithPending(p) : p.Health;
        float healthPct = p.HealthMax > 0 ? 100f * health / p.HealthMax : 100f;
        // A floor of 1 keeps uaPct from dividing by zero. The same cap is compared against both
        // missiles and UA.
        int cap = Math.Max(1, p.Values.MpAmmoCap);
        int missiles = p.HostAmmo(1);
        int ua = p.HostAmmo(0);
        bool lowMissiles = missiles < cap;
        bool hurt = health < p.HealthMax;

        // The first matching branch picks at most one health or missile item. For example, 30%
        // health with some missiles left rolls 50% for HealthMedium.
        if (healthPct < 20f)
        {
            if (Chance(75)) got.Add(ItemType.HealthBig);
        }
        else if (lowMissiles && missiles == 0)
        {
            if (Chance(80)) got.Add(ItemType.MissileBig);
        }
        else if (healthPct < 50f)
        {
            if (Chance(50)) got.Add(ItemType.HealthMedium);
        }
        else if (healthPct < 75f)
        {
            if (Chance(30)) got.Add(ItemType.HealthBig);
        }
        else if (lowMissiles)
        {
            if (Chance(30)) got.Add(ItemType.MissileSmall);
        }
        else if (hurt && Chance(60))
        {
            got.Add(ItemType.HealthSmall);
        }

        float uaPct = 100f * ua / cap;
        // Below 25%, two separate rolls can give 0 to 3 UABig. Between 25% and 50%, the result is
        // up to 1 UABig plus up to 2 UASmall. Otherwise, a single 25% roll decides one UASmall.
        if (uaPct < 25f)
        {
            Maybe(ItemType.UABig, 50, 1, 2);
            Maybe(ItemType.UABig, 50, 1, 1);
        }
        else if (uaPct < 50f)
        {
            Maybe(ItemType.UABig, 50, 1, 1);
            Maybe(ItemType.UASmall, 80, 1, 2);
        }
        else
        {
            Maybe(ItemType.UASmall, 25, 1, 1);
        }

        if (PlayerEntity.HostBotLedgeLand && got.Count > 1)
            got.RemoveRange(1, got.Count - 1);
        return got;

        // A roll succeeds when the draw from GetRandomInt2(100) is below pct.
        static bool Chance(int pct) => Rng.GetRandomInt2(100) < (uint)pct;

        // Returns lo plus a draw bounded by hi - lo + 1.
        static int Between(int lo, int hi) => lo + (int)Rng.GetRandomInt2((uint)(hi - lo + 1));

        void Maybe(ItemType t, int pct, int lo, int hi)
        {
            if (!Chance(pct)) return;
            for (int n = Between(lo, hi); n > 0; n--)
                got.Add(t);
        }
    }

    /// <summary>
    /// Lists every item type PickDrops can return, and Extra preloads each one's model.
    /// </summary>
    private static readonly ItemType[] Drops = {
        ItemType.HealthSmall, ItemType.HealthMedium, ItemType.HealthBig,
        ItemType.MissileSmall, ItemType.MissileBig,
        ItemType.UASmall, ItemType.UABig,
    };

    /// <summary>
    /// Entries are keyed weakly by player, so they do not keep a player object alive.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerEntity, List<ItemInstanceEntity>> _pending = new();

    /// <summary>
    /// Per-crate data deserialized from the arena info; on write, null Above and DebrisAxes and a
    /// false Metal are left out. The empty-array defaults turn into identity or zero through M and
    /// V, and an empty Center falls back to Origin.
    /// </summary>
    public sealed class CrateSpot
    {
        public uint Id { get; set; }
        public float Radius { get; set; }
        public float Top { get; set; }
        public float[] Ambient { get; set; }
        public List<float[]> Lights { get; set; }
        public int DebrisCount { get; set; }
        public int DebrisSlots { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public float[] DebrisAxes { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Metal { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public uint[] Above { get; set; }

        public int[] Ready { get; set; } = Array.Empty<int>();
        public int[] Flinch { get; set; } = Array.Empty<int>();
        /// <summary>
        /// Pose rate used to turn 60-per-second frame counts into sequence indexes.
        /// </summary>
        public float Fps { get; set; } = 12f;

        public float[] Delta { get; set; } = Array.Empty<float>();
        public float[] Origin { get; set; } = Array.Empty<float>();

        public float[] Center { get; set; } = Array.Empty<float>();

        public float[] Tris { get; set; } = Array.Empty<float>();

        public List<TurretFx> Debris { get; set; } = new();
        public Dictionary<uint, int> DebrisPasses { get; set; } = new();

        public CrateSpot() { }
    }
}
