/*
 * Arena widgets built on invisible, static, untargetable enemy instances: breakable boxes that
 * lose health to beam shots and exploding bombs, and fluid pools that hurt players. A breakable
 * works in its own frame built from a yaw (right, up, facing). Local and World convert between
 * that frame and world space for bomb overlap, bot queries, debris placement and the respawn
 * occupancy check. While EchoesBreakables.Mirror is set, a breakable applies no damage or respawn
 * of its own and follows host state through NetApply. The fluid entity keeps an in-pool flag per
 * player slot, so damage lands on entry and then every eighth frame.
 */
using System;
using System.Collections.Generic;
using MphRead;
using MphRead.Entities;
using MphRead.Formats.Culling;
using OpenTK.Mathematics;
namespace MphRecomp.Arenas;

/// Breakable crate or grate, carried by an invisible enemy instance (type 50). Shots and bombs wear down its
/// health; break and respawn just toggle its collision slot.
public sealed class EchoesBreakableEntity : EnemyInstanceEntity, IBotBreakable
{
    /// <summary>
    /// _half holds half-extents in the local frame; _right and _facing are unit horizontal axes
    /// derived from the yaw.
    /// </summary>
    private readonly Vector3 _half, _right, _facing;
    private readonly int _full, _respawn;
    private readonly bool _anyBomb;
    private readonly HashSet<BombEntity> _bombs = new();
    private readonly List<BombEntity> _gone = new();
    /// <summary>
    /// Counts frames since the last hit and stops at 510, which also means no recent hit; Flash
    /// needs a value under 10.
    /// </summary>
    private int _hp, _timer, _sinceHit = 510;

    public int Index { get; }
    public int Pass { get; }
    public Vector3 Min { get; }
    public Vector3 Max { get; }
    public bool Grate => _anyBomb;
    public bool Up { get; private set; } = true;
    public int Hp => _hp;
    public int FullHp => _full;
    public int Breaks { get; private set; }
    public bool Flash => Up && _sinceHit < 10;

    public CrateLight Light { get; }

    public EchoesBreakableEntity(int id, int index, Vector3 min, Vector3 max, Vector3 half, float yaw, int health,
        bool anyBomb, int respawn, int pass, CrateLight light, Scene scene) : base(new(EnemyType.CarnivorousPlant, null), NodeRef.None, scene)
    {
        Id = id;
        Index = index;
        Min = min;
        Max = max;
        Position = (min + max) / 2;
        _half = half;
        float rad = MathHelper.DegreesToRadians(yaw);
        // With yaw 0, right is +X and facing is +Z; with yaw 90, right is -Z and facing is +X.
        _right = new(MathF.Cos(rad), 0f, -MathF.Sin(rad));
        _facing = new(MathF.Sin(rad), 0f, MathF.Cos(rad));
        _full = _hp = health;
        _anyBomb = anyBomb;
        _respawn = respawn;
        Pass = pass;
        Light = light;
    }

    protected override void EnemyInitialize()
    {
        NodeRef = _scene.GetNodeRefByName("rmMain");
        Flags = EnemyFlags.NoHomingCo | EnemyFlags.NoMaxDistance | EnemyFlags.Static;
        // The hurt volume is a zero-radius sphere far below the crate; this class takes damage
        // through HandleMessage and its own bomb scan.
        _hurtVolumeInit = _hurtVolume = new(Position.AddY(-10000), 0f);
        Matrix4 local = Matrix4.Identity;
        // Row0 takes the right axis, Row2 the facing axis and Row3 the centre; Row1 keeps the
        // identity up axis.
        local.Row0.Xyz = _right;
        local.Row2.Xyz = _facing;
        local.Row3.Xyz = Position;
        Transform = local;
        SetCollision(EchoesBreakables.Box(_half, $"echoes_break{Index}"));
    }

    public override bool GetTargetable() => false;

    /// Remote mirror of the host's state. A change in the host's break counter while the crate is up breaks it
    /// locally, then the up state is matched and a reported hit restarts the flash.
    public void NetApply(bool up, bool hit, int breaks)
    {
        // _netBreaks starts at -1, so the first update only records the host counter. If the local
        // copy saw 3 and the host reports 4 while the crate is up, the crate breaks here.
        if (_netBreaks >= 0 && breaks != _netBreaks && Up)
        {
            Break();
        }
        _netBreaks = breaks;
        // Because this runs after the counter check, a crate that broke and respawned between two
        // updates breaks and then restores in the same call.
        if (up && !Up)
        {
            Restore();
        }
        else if (!up && Up)
        {
            Break();
        }
        if (hit && Up)
        {
            _sinceHit = 0;
        }
    }

    private int _netBreaks = -1;

    public override bool Process()
    {
        if (_sinceHit < 510)
        {
            _sinceHit++;
        }
        // Mirrored crates skip local damage and respawn; clearing the bomb set makes the scan
        // start fresh if mirroring stops.
        if (EchoesBreakables.Mirror)
        {
            _bombs.Clear();
            return base.Process();
        }
        if (!Up)
        {
            // _timer is set from _respawn in Break; a respawn of zero or less leaves the crate
            // broken.
            if (_respawn > 0 && --_timer <= 0)
            {
                // Respawning around a player would trap them in the crate, so the respawn waits.
                if (Occupied())
                {
                    // Setting the timer to 1 makes the next frame's decrement reach zero, so
                    // occupancy is checked again every frame.
                    _timer = 1;
                }
                else
                {
                    Restore();
                }
            }
            _bombs.Clear();
            return base.Process();
        }
        foreach (BombEntity bomb in _scene.GetBombEntities())
        {
            // A bomb stays in _bombs while it keeps exploding, so each explosion damages the crate
            // at most once.
            if (!bomb.Flags.TestFlag(BombFlags.Exploding) || _bombs.Contains(bomb))
            {
                continue;
            }
            _bombs.Add(bomb);
            Vector3 local = Local(bomb.Position);
            // Squared distance from the bomb centre to the box, zero inside. With half (1,1,1), a
            // local bomb at (3,0,0) clamps to (1,0,0), giving d = 4, which is a hit for radius
            // 2.5.
            float d = (Vector3.Clamp(local, -_half, _half) - local).LengthSquared;
            if (d <= bomb.Radius * bomb.Radius)
            {
                // A bomb on a grate deals all remaining health and breaks it at once; other crates
                // lose 90.
                Hit(_anyBomb ? _hp : 90);
                if (!Up)
                {
                    // After a break the scan stops, and later bombs this frame are not recorded.
                    break;
                }
            }
        }
        // Bombs that stopped exploding are collected in _gone first, because a HashSet cannot be
        // changed while it is being enumerated.
        if (_bombs.Count > 0)
        {
            _gone.Clear();
            foreach (BombEntity bomb in _bombs)
            {
                if (!bomb.Flags.TestFlag(BombFlags.Exploding))
                {
                    _gone.Add(bomb);
                }
            }
            foreach (BombEntity bomb in _gone)
            {
                _bombs.Remove(bomb);
            }
        }
        return base.Process();
    }

    public override void HandleMessage(MessageInfo info)
    {
        if (info.Message != Message.WillBeHit || !Up)
        {
            return;
        }
        // Shots owned by a PlayerGround entity are ignored; a shot with no owner still deals
        // damage.
        if (info.Sender is BeamProjectileEntity shot && shot.Owner?.Type != EntityType.PlayerGround)
        {
            Hit(EchoesBreakables.Damage(shot.Beam, shot.Damage, shot.Flags.TestFlag(BeamFlags.Ricochet)));
        }
    }

    /// Distance from the box surface - zero inside
    public float DistanceTo(Vector3 p)
    {
        Vector3 local = Local(p);
        return (Vector3.Clamp(local, -_half, _half) - local).Length;
    }

    /// <summary>
    /// Bots may stand on a crate only while it is up and is not a grate.
    /// </summary>
    public bool BotStanding => Up && !_anyBomb;
    public EntityBase BotEntity => this;

    /// The ray in the crate's own frame (right, up, facing): slab test against the box padded sideways,
    /// returning the entry fraction (zero from inside) or -1 for a miss.
    public float BotCross(Vector3 a, Vector3 b, float pad)
    {
        // The segment becomes p0 + t·d for t from 0 to 1, expressed in the crate frame.
        Vector3 p0 = Local(a), d = Local(b) - p0;
        // Padding widens only the horizontal axes; height is unchanged.
        Vector3 h = _half + new Vector3(pad, 0f, pad);
        float t0 = 0f, t1 = 1f;
        for (int i = 0; i < 3; i++)
        {
            // A segment parallel to a slab misses if its start lies outside that slab.
            if (MathF.Abs(d[i]) < 1e-6f)
            {
                if (p0[i] < -h[i] || p0[i] > h[i])
                {
                    return -1f;
                }
                continue;
            }
            // Example: h = 1, p0 = -3 and d = 4 give x = 0.5 and y = 1, so the entry fraction
            // becomes at least 0.5.
            float x = (-h[i] - p0[i]) / d[i], y = (h[i] - p0[i]) / d[i];
            if (x > y)
            {
                (x, y) = (y, x);
            }
            t0 = MathF.Max(t0, x);
            t1 = MathF.Min(t1, y);
            if (t0 > t1)
            {
                return -1f;
            }
        }
        // t0 stays 0 when the start point is already inside the padded box.
        return t0;
    }

    /// Nearest point of the box to the given point
    public Vector3 BotNearest(Vector3 p) => World(Vector3.Clamp(Local(p), -_half, _half));

    public void Hit(int damage)
    {
        // Zero or negative damage is ignored, and mirrored crates take no local damage.
        if (!Up || damage <= 0 || EchoesBreakables.Mirror)
        {
            return;
        }
        _sinceHit = 0;
        _hp -= damage;
        if (_hp <= 0)
        {
            Break();
        }
    }

    private void Break()
    {
        Up = false;
        _hp = 0;
        Breaks++;
        EntityCollision[0].Collision.Active = false;
        _timer = _respawn;
        // For a grate whose break the host owns, the break plays no death sound.
        bool grate = _anyBomb && EchoesBreakables.HostOwnGrateBreak;
        // Debris of a grate whose break the host owns is spawned hidden
        _scene.HostSpawnHidden = grate;
        Vector3 size = _half * 2;
        // Debris pieces per axis are size / 3 rounded and clamped to 1–3. A 6×3×10 box gives 2×1×3
        // = 6 effects.
        int nx = Math.Clamp((int)MathF.Round(size.X / 3), 1, 3), nz = Math.Clamp((int)MathF.Round(size.Z / 3), 1, 3);
        int ny = Math.Clamp((int)MathF.Round(size.Y / 3), 1, 3);
        for (int x = 0; x < nx; x++)
        {
            for (int y = 0; y < ny; y++)
            {
                for (int z = 0; z < nz; z++)
                {
                    // Each piece sits at a cell centre; with size.X 6 and nx 2, the offsets are
                    // -1.5 and +1.5.
                    Vector3 local = new(size.X * ((x + 0.5f) / nx - 0.5f), size.Y * ((y + 0.5f) / ny - 0.5f),
                        size.Z * ((z + 0.5f) / nz - 0.5f));
                    _scene.SpawnEffect(77, EntityBase.GetTransformMatrix(Vector3.UnitZ, Vector3.UnitY, World(local)));
                }
            }
        }
        // HostSpawnHidden is reset so that later spawns elsewhere are not hidden.
        _scene.HostSpawnHidden = false;
        // A value of -1 means no death sound.
        int death = Metadata.EnemyDeathSfx[49];
        if (death != -1 && !grate)
        {
            // The 0x20000 and 0x80000 bits are masked out of the sound id and only select the play
            // arguments.
            _soundSource.PlaySfx(death & ~0xA0000, false, true, (death & 0x20000) != 0 ? float.MaxValue : (death & 0x80000) != 0 ? 0 : -1,
                (death & 0x20000) != 0, false, 0f, 0f);
        }
    }

    /// A living player overlapping the crate's space keeps it from respawning.
    private bool Occupied()
    {
        // The overlap includes the body sphere's radius
        foreach (PlayerEntity player in _scene.GetPlayerEntities())
        {
            if (player.Health == 0)
            {
                continue;
            }
            Vector3 local = Local(player.Volume.SpherePosition);
            float r = player.Volume.SphereRadius;
            // The horizontal test includes the sphere radius. Vertically, the sphere bottom must
            // be below the top face and the centre plus 1.6 must reach the bottom face.
            if ((Vector3.Clamp(local, -_half, _half).Xz - local.Xz).LengthSquared <= r * r
                && local.Y - r <= _half.Y && local.Y + 1.6f >= -_half.Y)
            {
                return true;
            }
        }
        return false;
    }

    private Vector3 Local(Vector3 p)
    {
        Vector3 d = p - Position;
        // Y passes through unchanged because both axes are horizontal.
        return new(Vector3.Dot(d, _right), d.Y, Vector3.Dot(d, _facing));
    }

    /// <summary>
    /// This is the inverse of Local, since right, up and facing are orthonormal.
    /// </summary>
    private Vector3 World(Vector3 l) => Position + _right * l.X + Vector3.UnitY * l.Y + _facing * l.Z;

    private void Restore()
    {
        Up = true;
        _hp = _full;
        // Resetting to 510 clears any flash that was running when the crate broke.
        _sinceHit = 510;
        EntityCollision[0].Collision.Active = true;
    }

    protected override bool EnemyGetDrawInfo() => true;
}

/// Fluid pools: a player whose body sphere dips below a pool's surface takes a point of damage on entering
/// and every eighth frame while inside
public sealed class EchoesFluidEntity : EnemyInstanceEntity
{
    /// <summary>
    /// Each pool is a min/max box plus a surface height Y.
    /// </summary>
    private readonly (Vector3 Min, Vector3 Max, float Y)[] _pools;
    /// <summary>
    /// Tracks one flag per player slot, for slots 0–7; players with other slot numbers are skipped.
    /// </summary>
    private readonly bool[] _in = new bool[8];

    public int Hurts { get; private set; }

    public EchoesFluidEntity(int id, (Vector3, Vector3, float)[] pools, Scene scene)
        : base(new(EnemyType.CarnivorousPlant, null), NodeRef.None, scene)
    {
        Id = id;
        _pools = pools;
    }

    protected override void EnemyInitialize()
    {
        NodeRef = _scene.GetNodeRefByName("rmMain");
        Flags = EnemyFlags.NoHomingCo | EnemyFlags.NoMaxDistance | EnemyFlags.Static;
        _hurtVolumeInit = _hurtVolume = new(Position.AddY(-10000), 0f);
    }

    public override bool GetTargetable() => false;

    public bool InPool(PlayerEntity player)
    {
        Vector3 p = player.Volume.SpherePosition;
        float bottom = p.Y - player.Volume.SphereRadius;
        foreach ((Vector3 min, Vector3 max, float y) in _pools)
        {
            // The sphere centre must lie inside the pool's XZ bounds, and the sphere bottom must
            // be below the surface but no more than 1 below min.Y.
            if (p.X >= min.X && p.X <= max.X && p.Z >= min.Z && p.Z <= max.Z && bottom < y && bottom > min.Y - 1f)
            {
                return true;
            }
        }
        return false;
    }

    public override bool Process()
    {
        foreach (PlayerEntity player in _scene.GetPlayerEntities())
        {
            int slot = player.SlotIndex;
            if (slot < 0 || slot >= _in.Length)
            {
                continue;
            }
            bool water = player.Health > 0 && player.Flags1.TestFlag(PlayerFlags1.Alive) && InPool(player);
            // Damage lands on the frame of entry, then only on frames whose count is a multiple of
            // 8.
            if (water && (!_in[slot] || _scene.FrameCount % 8 == 0))
            {
                player.TakeDamage(1, DamageFlags.NoHit);
                Hurts++;
            }
            // Dead players are stored as out of the pool, so entering again after respawn hurts at
            // once.
            _in[slot] = water;
        }
        return base.Process();
    }

    protected override bool EnemyGetDrawInfo() => true;
}
