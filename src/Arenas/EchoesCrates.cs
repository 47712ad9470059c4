/*
 * Adds breakable weapon crates to multiplayer arena rooms. SetRoom stores each room's crate spots,
 * per-crate lighting and weapon pool in a dictionary that is only touched under its own lock.
 * Extra then appends one crate entity per spot to the room's entity list, publishes the crates on
 * PlayerEntity.HostCrateList and preloads every droppable item model plus the break effect.
 * Lighting reduces a room's lights to an ambient colour and at most max distinct directional
 * lights for one point. Each crate stays hidden until its timer runs out, and on zero health it
 * drops a random pool item and respawns; in mirror mode it follows the host's state through
 * NetApply instead.
 */
using MphRead;
using MphRead.Entities;
using MphRead.Formats.Culling;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using System.Linq;
using static MphRecomp.Import.Retro.Mrea;
using MphRecomp.Multiplayer;

namespace MphRecomp.Arenas
{
    public static class EchoesCrates
    {
        private static readonly Dictionary<int, Room> _rooms = new();

        public static bool Enabled { get; set; }
        /// <summary>
        /// A null Crates setting counts as enabled.
        /// </summary>
        public static bool For(MatchSettings settings) => settings.Crates ?? true;
        /// <summary>
        /// When set, Extra appends BlastBall to a room's pool if the pool lacks it, without
        /// changing the stored pool.
        /// </summary>
        public static bool Blaster { get; set; }

        /// <summary>
        /// Weapon names that fail to parse, and None, are dropped. The room is removed when info is
        /// null, has no crates or leaves an empty pool, so Extra adds nothing there. For example,
        /// names "None" and "Foo" give an empty pool and remove the room.
        /// </summary>
        internal static void SetRoom(int roomId, EchoesArena.Info? info)
        {
            lock (_rooms)
            {
                var pool = new List<ItemType>();
                foreach (string name in info?.CrateWeapons ?? [])
                {
                    if (Enum.TryParse(name, out ItemType item) && item != ItemType.None)
                        pool.Add(item);
                }
                if (info == null || info.Crates.Count == 0 || pool.Count == 0)
                {
                    _rooms.Remove(roomId);
                    return;
                }
                // The position, floor and light arrays are parallel and indexed by crate, and
                // Extra reads them with the same index.
                _rooms[roomId] = new Room(info.Crates.Select(c => ToVector(c.Pos)).ToArray(), info.Crates.Select(c => ToVector(c.Floor)).ToArray(),
                    info.Crates.Select(ToLight).ToArray(),
                    pool.ToArray(), info.Scale);
            }
        }

        /// <summary>
        /// p is in source coordinates and is used for distance and spot tests, while map gives the
        /// arena-space point "here" used for directions and shadow rays. Ambient lights are summed,
        /// and every other light becomes a unit direction toward the light plus a falloff-scaled
        /// colour.
        /// </summary>
        internal static (float[] Ambient, List<float[]> Lights) Lighting(IReadOnlyList<Light> lights, Vector3 p, Func<float,
            float, float, Vector3> map, ArenaRaycaster ray, int max = 4)
        {
            var ambient = Vector3.Zero;
            Vector3 here = map(p.X, p.Y, p.Z);
            var candidates = new List<(float intensity, Vector3 dir, Vector3 color)>();
            foreach (Light light in lights)
            {
                var color = new Vector3(light.Color[0], light.Color[1], light.Color[2]);
                // The multiplier is floored at float epsilon so the divisions by mult below stay
                // finite.
                float mult = MathF.Max(light.Multiplier, 1.1920929e-07f);
                if (light.Type == LightType.Ambient)
                {
                    // Each ambient light is clamped to 1 per channel before adding, but the
                    // running sum is not clamped.
                    ambient += Vector3.ComponentMin(color * mult, Vector3.One);
                    continue;
                }
                var pos = new Vector3(light.Position[0], light.Position[1], light.Position[2]);
                var dir = new Vector3(light.Direction[0], light.Direction[1], light.Direction[2]);
                Vector3 lightDir;
                float falloff = 1f;
                if (light.Type == LightType.Directional)
                {
                    if (dir.LengthSquared < 1e-8f)
                        continue;
                    // The stored direction is negated so it points from the surface toward the
                    // light.
                    lightDir = map(-dir.X, -dir.Y, -dir.Z).Normalized();
                }
                else
                {
                    float dist = (pos - p).Length;
                    if (dist < 0.0001f)
                        continue;
                    // Falloff 0 is constant, 1 is linear and anything else is quadratic. For
                    // example, mult 1, falloff 1 and dist 2 give a denominator of 500 and a
                    // falloff of 0.002.
                    float denom = light.Falloff switch
                    {
                        0 => 2f / mult,
                        1 => 250f / mult * dist,
                        _ => 25000f / mult * dist * dist,
                    };
                    falloff = 1f / MathF.Max(denom, 1e-6f);
                    if (light.Type == LightType.Spot && dir.LengthSquared > 1e-8f)
                    {
                        // cutoff is the full cone angle; outside it the light is dark, inside it fades toward the edge
                        float cos = MathF.Cos(MathHelper.DegreesToRadians(light.SpotCutoff / 2f));
                        float dot = Vector3.Dot((p - pos) / dist, dir.Normalized());
                        // Example: a 90° cutoff gives cos ≈ 0.707. A dot of 1 keeps the full
                        // falloff, a dot of 0.8 scales it by 0.8·0.093/0.293 ≈ 0.254, and a dot at
                        // or below cos scales it to 0. A cutoff of 0 makes cos 1, so the light
                        // goes dark.
                        falloff *= cos < 1 ? MathF.Max(dot * (dot - cos) / (1 - cos), 0) : 0;
                    }
                    Vector3 source = map(pos.X, pos.Y, pos.Z);
                    float reach = (source - here).Length;
                    lightDir = (source - here) / reach;
                    // Too-dim point and spot lights are rejected here, before the more costly
                    // shadow ray.
                    if (MathF.Max(color.X, MathF.Max(color.Y, color.Z)) * falloff < 1f / 255f)
                        continue;
                    if (light.CastShadows)
                    {
                        var hit = ray.Cast(here, source);
                        // A hit only blocks the light if it lies more than 0.6 units short of the
                        // source, so geometry at the light itself casts no shadow. With reach 10,
                        // a hit fraction of 0.9 gives 9 < 9.4, so the light is skipped.
                        if (hit is { } h && h.Item1 * reach < reach - 0.6f)
                            continue;
                    }
                }
                // This repeats the dimness test because directional lights never reach the one
                // above.
                float intensity = MathF.Max(color.X, MathF.Max(color.Y, color.Z)) * falloff;
                if (intensity < 1f / 255f)
                    continue;
                candidates.Add((intensity, lightDir, color * falloff));
            }
            // strongest first, and dedupe lights that collapse to the same direction and colour
            var kept = new List<(Vector3 dir, Vector3 color)>();
            var ordered = candidates.OrderByDescending(c => c.intensity);
            foreach (var (intensity, dir, color) in ordered)
            {
                if (kept.Count >= max)
                    break;
                // Two lights count as the same when their directions are within about 7° (dot >
                // 0.992) and their colours differ by less than 0.03.
                if (kept.Any(k => Vector3.Dot(k.dir, dir) > 0.992f && (k.color - color).Length < 0.03f))
                    continue;
                kept.Add((dir, color));
            }
            // Snap rounds every value to four decimals. Each light is six floats: the direction
            // first, then the colour.
            return (new[] { Snap(ambient.X), Snap(ambient.Y), Snap(ambient.Z) }, kept.Select(k => new[] { Snap(k.dir.X), Snap(k.dir.Y), Snap(k.dir.Z), Snap(k.color.X),
                Snap(k.color.Y), Snap(k.color.Z) }).ToList());
        }

        public static IReadOnlyList<EntityBase> Extra(Scene scene, int roomId, IReadOnlyList<EntityBase> entities)
        {
            // The list is cleared first, so it stays null whenever this call adds no crates.
            PlayerEntity.HostCrateList = null;
            if (!Enabled || !GameState.Multiplayer)
                return entities;
            Room room;
            lock (_rooms)
            {
                if (!_rooms.TryGetValue(roomId, out room!))
                    return entities;
            }
            var list = new List<EntityBase>(entities);
            // New ids start past the highest existing id. For example, ids 0 to 5 make the first
            // crate id 6.
            int nextId = entities.Count == 0 ? 0 : entities.Max(e => e.Id) + 1;
            ItemType[] pool = Blaster && !room.Pool.Contains(ItemType.BlastBall) ? [.. room.Pool, ItemType.BlastBall]
                : room.Pool;
            for (int i = 0; i < room.Pos.Length; i++)
            {
                list.Add(new EchoesCrateEntity(nextId++, room.Pos[i], room.Floor[i], room.Light[i], pool, room.Scale, scene));
            }
            // The crates are exactly the entries appended after the original count.
            PlayerEntity.HostCrateList = list.Skip(entities.Count).Cast<EnemyInstanceEntity>().ToArray();
            foreach (var item in pool)
            {
                scene.LoadModel(Metadata.Items[(int)item], false);
            }
            scene.LoadEffect(EchoesCrateEntity.BreakEffect, false);
            return list;
        }

        internal static Vector3 ToVector(float[] v) => new(v[0], v[1], v[2]);
        internal static float Snap(float v) => MathF.Round(v, 4);

        /// <summary>
        /// Returns null unless the ambient has three values and the lights array exists. Entries
        /// whose length is not six are skipped and only the first four are kept. The direction and
        /// colour arrays use the same filter, so their entries stay aligned.
        /// </summary>
        internal static CrateLight? ToLight(EchoesArena.CrateSpot c) => c.Ambient is not { Length: 3 } || c.Lights is null ? null
            : new CrateLight(ToVector(c.Ambient), [.. c.Lights.Where(l => l.Length == 6).Take(4).Select(l => new Vector3(l[0], l[1], l[2]))],
                [.. c.Lights.Where(l => l.Length == 6).Take(4).Select(l => new Vector3(l[3], l[4], l[5]))]);

        private record Room(Vector3[] Pos, Vector3[] Floor, CrateLight?[] Light, ItemType[] Pool, float Scale);
    }

    // one per arena crate spot: sleeps, then cycles up/break/respawn, dropping a random weapon from its pool
    public sealed class EchoesCrateEntity : EnemyInstanceEntity
    {
        /// <summary>
        /// Frames hidden before the first appearance.
        /// </summary>
        public const int AppearFrames = 900;
        /// <summary>
        /// Frames hidden after each break before the crate reappears.
        /// </summary>
        public const int RespawnFrames = 1800;
        /// <summary>
        /// Passed to ItemSpawnEntity.SpawnItem with each dropped item.
        /// </summary>
        public const int DropFrames = 900;
        /// <summary>
        /// Period of the Spin angle.
        /// </summary>
        public const int SpinFrames = 300;
        public const ushort FullHealth = 30;
        public const int BreakEffect = 77;

        private readonly Vector3 _floor;
        private readonly ItemType[] _pool;
        private readonly float _scale;
        /// <summary>
        /// Counts down only while hidden, and Appear runs when it reaches zero.
        /// </summary>
        private int _timer = AppearFrames;
        private int _frame;
        private int _netBreaks = -1; // break count last seen from the host, -1 until the first state arrives
        public bool Up { get; private set; }
        public int Breaks { get; private set; }
        public ItemType LastDrop { get; private set; } = ItemType.None;

        public Vector3 DropPoint => _floor.AddY(0.65f);
        /// <summary>
        /// One full turn per SpinFrames frames. For example, frame 75 gives π/2.
        /// </summary>
        public float Spin => 2 * MathF.PI * (_frame % SpinFrames) / SpinFrames;
        public bool Flash => Up && _timeSinceDamage < 10; // brief flicker on each landed hit
        public CrateLight? Light { get; }
        public float Scale => _scale;
        public IReadOnlyList<ItemType> Pool => _pool;

        /// <summary>
        /// Setting the timer to 1 makes the next non-mirror Process call while hidden show the
        /// crate.
        /// </summary>
        public void UpNow()
        {
            if (!Up)
                _timer = 1;
        }

        public EchoesCrateEntity(int id, Vector3 position, Vector3 floor, CrateLight? light, ItemType[] pool, float scale, Scene scene)
            : base(new EnemyInstanceEntityData(EnemyType.ItemSpawner, null!), NodeRef.None, scene)
        {
            Id = id;
            Position = position;
            Light = light;
            _floor = floor;
            _pool = pool;
            _scale = scale;
        }

        protected override void EnemyInitialize()
        {
            NodeRef = _scene.GetNodeRefByName("rmMain")!;
            Array.Fill(BeamEffectiveness, Effectiveness.Normal);
            _healthMax = _health = FullHealth;
            // With scale 1, h is 0.75, so the hurt cylinder starts 0.75 below Position, is 1.5
            // tall and 0.9 across, and the bounding radius is 0.9.
            float h = 0.5f * _scale * 1.5f;
            float diameter = 1.2f * h;
            _hurtVolumeInit = new CollisionVolume(Vector3.UnitY, Position.AddY(-h), diameter, 2 * h);
            _hurtVolume = _hurtVolumeInit;
            _boundingRadius = diameter;
            Hide();
        }

        private void Hide()
        {
            Up = false;
            // These hidden flags leave out Visible and CollidePlayer.
            Flags = EnemyFlags.NoHomingCo | EnemyFlags.NoMaxDistance | EnemyFlags.Static;
        }

        private void Appear()
        {
            Up = true;
            _health = _healthMax;
            // Starting well above 10 keeps Flash off right after the crate appears.
            _timeSinceDamage = 510;
            Flags = EnemyFlags.CollidePlayer | EnemyFlags.NoBombDamage | EnemyFlags.Visible | EnemyFlags.NoMaxDistance
                | EnemyFlags.Static;
        }

        public override bool GetTargetable() => Up && _health != 0;

        // follows the host's replicated state rather than running its own timers
        public void NetApply(bool up, bool hit, int breaks)
        {
            // The first state only records the baseline. After that, any change in the count plays
            // one break, even if the count moved by more than one.
            if (_netBreaks >= 0 && breaks != _netBreaks)
            {
                Breaks++;
                BreakFx();
                Hide();
            }
            _netBreaks = breaks;
            if (up && !Up)
                Appear();
            else if (!up && Up)
                Hide();
            if (hit && Up)
                _timeSinceDamage = 0;
        }

        public override bool Process()
        {
            _frame++;
            // In mirror mode there are no timers or breaks. Health is refilled every frame so
            // local damage never breaks the crate, and visibility comes only from NetApply.
            if (EchoesBreakables.Mirror)
            {
                if (!Up)
                    return true;
                _health = _healthMax;
                return base.Process();
            }
            if (!Up)
            {
                if (--_timer <= 0)
                    Appear();
                return true;
            }
            if (_health == 0)
            {
                Break();
                return true;
            }
            return base.Process();
        }

        private void Break()
        {
            // The index comes from Rng.GetRandomInt2 called with the pool length.
            ItemType drop = _pool[(int)Rng.GetRandomInt2((uint)_pool.Length)];
            ItemSpawnEntity.SpawnItem(drop, DropPoint, NodeRef, DropFrames, _scene);
            LastDrop = drop;
            Breaks++;
            BreakFx();
            Hide();
            // Health is refilled at the break, and Appear refills it again when the crate returns.
            _health = _healthMax;
            _timer = RespawnFrames;
        }

        private void BreakFx()
        {
            _scene.SpawnEffect(BreakEffect, GetTransformMatrix(Vector3.UnitZ, Vector3.UnitY, _hurtVolume.GetCenter()), false, null);
            // Bits 0x20000 and 0x80000 are cleared from the id before playing. 0x20000 selects
            // float.MaxValue and sets the next flag, 0x80000 selects 0, and otherwise -1 is
            // passed. An id of -1 plays nothing.
            int sfx = Metadata.EnemyDeathSfx[49];
            if (sfx != -1)
                _soundSource.PlaySfx(sfx & ~0xA0000, false, true,
                    (sfx & 0x20000) != 0 ? float.MaxValue : (sfx & 0x80000) != 0 ? 0 : -1,
                    (sfx & 0x20000) != 0, false, 0, 0);
        }

        protected override bool EnemyGetDrawInfo() => true;
    }
}
