/*
 * A breakable crate that stays in the scene for good and only toggles between up and down. Process
 * advances its animation counters every frame. While the crate is up, Process turns nearby
 * exploded bombs into damage, and beam hits reach Damage through HandleMessage. Damage can lead to
 * Break, which turns collision off, hands out drops and brings down the crates linked above. While
 * the crate is down, a regrow timer runs, and Restore brings it back. NetApply applies network
 * state instead, and AddPieces turns the current state into one render pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRead.Entities;
using MphRead.Formats.Culling;
using MphRead.Formats.Collision;
using OpenTK.Mathematics;
using static MphRead.Entities.EntityBase;
using static MphRead.Entities.EnemyInstanceEntity;
using static MphRead.Entities.EnemyFlags;

namespace MphRecomp.Arenas;

/// One breakable sand crate: it never despawns, it only switches whether its shell,
/// its hurt volume and its collision are there.
public sealed class MiningPlazaCrateEntity : EnemyInstanceEntity
{
    public MiningPlazaCrates.CrateSpot Spot { get; }
    public CrateLight Light { get; }
    public Vector3 Origin { get; }

    readonly Vector3 _center;
    readonly Matrix4 _delta;
    /// <summary>
    /// When HostBotLedgeLand is set, the fixed spawn center is used; otherwise the live Position is
    /// used.
    /// </summary>
    private Vector3 Mid => PlayerEntity.HostBotLedgeLand ? _center : Position;
    private int _hp = MiningPlazaCrates.Health;
    /// <summary>
    /// Frames left before regrowth; it only counts while the crate is down.
    /// </summary>
    private int _timer;
    /// <summary>
    /// Frames since the last Restore, capped at GrowFrames; Grown and AddPieces read it.
    /// </summary>
    private int _grow;
    /// <summary>
    /// Capped at 1000 so it cannot overflow; Restore sets it to 1000 so neither Flash nor Hit
    /// fires.
    /// </summary>
    private int _sinceHit;
    private int _anim;
    /// <summary>
    /// A value of -1 means no flinch is playing; zero or more is the frame count into the flinch
    /// sequence.
    /// </summary>
    private int _flinch;
    /// <summary>
    /// Holds exploded bombs that have already dealt damage, so a bomb that stays exploded over
    /// several frames hits only once; each one is dropped here once its Exploded flag clears.
    /// </summary>
    readonly List<BombEntity> _bombs = new();
    readonly List<BombEntity> _gone = new();
    /// <summary>
    /// Both lists are filled by MiningPlazaCrates.Extra from each spot's Above ids.
    /// </summary>
    internal readonly List<MiningPlazaCrateEntity> AboveMe = new();
    internal readonly List<MiningPlazaCrateEntity> UnderMe = new();

    /// <summary>
    /// Stays at -1 until the first NetApply, so that first call cannot count as a new break.
    /// </summary>
    int _netBreaks = -1;
    bool _netHit;

    public MiningPlazaCrateEntity(int id, MiningPlazaCrates.CrateSpot spot, CrateLight light, Scene scene)
        : base(new EnemyInstanceEntityData(EnemyType.HitZone, null), NodeRef.None, scene)
    {
        Id = id;
        Spot = spot;
        Light = light;
        _delta = MiningPlazaCrates.M(spot.Delta);
        Origin = MiningPlazaCrates.V(spot.Origin);
        // A Center with exactly three values is used; any other length falls back to Origin.
        Position = _center = spot.Center.Length == 3 ? MiningPlazaCrates.V(spot.Center) : Origin;
    }

    public bool Up { get; private set; } = true;
    public int Breaks { get; private set; }

    /// True while the shell is still springing back from a fresh hit.
    public bool Flash => Up && _sinceHit < MiningPlazaCrates.FlashFrames;

    /// True on the frame the shell takes a hit.
    public bool Hit => _sinceHit == 0;

    protected override void EnemyInitialize()
    {
        NodeRef = _scene.GetNodeRefByName("rmMain");
        Flags = EnemyFlags.NoHomingCo | EnemyFlags.Visible | EnemyFlags.OnRadar;
        // The hurt volume is parked far below the crate with zero size, so bomb damage is measured
        // by distance in Process instead.
        _hurtVolumeInit = _hurtVolume = new CollisionVolume(Position.AddY(-10000), 0);
        Transform = Matrix4.Identity;
        // The collision mesh comes from the spot's triangles, and its terrain is Metal or Sand
        // depending on Spot.Metal.
        SetCollision(MiningPlazaPillars.Shape(Spot.Tris, $"plaza_crate{Spot.Id:x8}", Spot.Metal ? Terrain.Metal : Terrain.Sand, true), 0);
        UpdateCollisionTransform(0, Matrix4.Identity);
        UpdateLinkedInverse(0);
    }

    public override bool GetTargetable() => Up;

    public override void GetPosition(out Vector3 position) => position = Mid;

    protected override bool EnemyGetDrawInfo() => true;

    public override bool Process()
    {
        _anim++;
        if (_sinceHit < 1000) _sinceHit++;
        // The flinch ends after the flinch sequence has played once at Spot.Fps. For example, 6
        // poses at 12 fps give 6*60/12 = 30 frames. The Math.Max keeps a zero Fps from dividing by
        // zero.
        if (_flinch >= 0 && ++_flinch >= Spot.Flinch.Length * 60 / Math.Max(1f, Spot.Fps)) _flinch = -1;
        if (_grow < MiningPlazaCrates.GrowFrames) _grow++;

        // In mirror mode, bomb damage and regrowth are skipped here, and NetApply drives the
        // state.
        if (EchoesBreakables.Mirror)
        {
            _bombs.Clear();
            return base.Process();
        }

        if (Up)
        {
            var it = _scene.GetBombEntities().GetEnumerator();
            while (it.MoveNext())
            {
                BombEntity bomb = it.Current;
                if (!bomb.Flags.TestFlag(BombFlags.Exploded) || _bombs.Contains(bomb)) continue;
                _bombs.Add(bomb);
                // The bomb and crate spheres overlap when the distance is within the sum of their
                // radii. A bomb deals 90 against Health 36, so one overlapping blast always breaks
                // the crate.
                if (Vector3.Distance(bomb.Position, Mid) <= bomb.Radius + Spot.Radius) Damage(90, bomb.Owner);
            }
        }
        _gone.Clear();
        foreach (BombEntity bomb in _bombs)
            if (!bomb.Flags.TestFlag(BombFlags.Exploded)) _gone.Add(bomb);
        foreach (BombEntity bomb in _gone) _bombs.Remove(bomb);

        if (!Up)
        {
            if (_timer > 0) _timer--;
            // stays down while someone stands in its place or a crate below it is still down
            if (Occupied() || UnderMe.Any(u => !u.Up)) _timer = Math.Max(_timer, 1);
            if (_timer == 0) Restore();
        }

        return base.Process();
    }

    /// Whether a living player's sphere overlaps the crate's space.
    private bool Occupied()
    {
        // The vertical band runs from just under Origin to Spot.Top. The horizontal test compares
        // the squared distance on X/Z against the squared sum of the two radii.
        float low = Origin.Y - 0.5f;
        float top = Spot.Top;
        var it = _scene.GetPlayerEntities().GetEnumerator();
        while (it.MoveNext())
        {
            PlayerEntity p = it.Current;
            if (p.Health == 0) continue;
            Vector3 c = p.Volume.SpherePosition;
            float r = p.Volume.SphereRadius;
            float dx = c.X - Origin.X, dz = c.Z - Origin.Z, reach = Spot.Radius + r;
            if (dx * dx + dz * dz <= reach * reach && c.Y - r <= top && c.Y + 1.6f >= low) return true;
        }
        return false;
    }

    void Damage(int damage, PlayerEntity by)
    {
        // Hits on a downed crate are ignored. Each hit restarts the flash and the flinch.
        if (!Up) return;
        _sinceHit = 0;
        _flinch = 0;
        _hp -= damage;
        if (_hp <= 0) Break(by);
    }

    void Break(PlayerEntity by)
    {
        Up = false;
        Breaks++;
        // The regrow countdown is 1800 frames, and Process only starts counting once no player is
        // in the way and no crate below is down.
        _timer = MiningPlazaCrates.RegrowFrames;
        CollisionInstance c = EntityCollision[0]?.Collision;
        if (c != null) c.Active = false;

        // In mirror mode the crate breaks without drops and without bringing down the crates above
        // it.
        if (EchoesBreakables.Mirror) return;

        // drops go to the player who broke the crate, or the nearest living one otherwise
        PlayerEntity p = by;
        // The fallback searches living players by squared distance to Mid. If none are alive, p
        // keeps its earlier value.
        if (p == null || p.Health == 0)
        {
            float best = float.MaxValue;
            var it = _scene.GetPlayerEntities().GetEnumerator();
            while (it.MoveNext())
            {
                PlayerEntity q = it.Current;
                if (q.Health == 0) continue;
                float d = Vector3.DistanceSquared(q.Position, Mid);
                if (d < best) { best = d; p = q; }
            }
        }

        List<ItemType> got = MiningPlazaCrates.PickDrops(p);
        for (int i = 0; i < got.Count; i++)
        {
            var pos = Mid;
            if (got.Count > 1) // spread apart slightly when the crate gives more than one thing
            {
                // Items are placed evenly on a circle of radius 0.6. For example, two drops sit at
                // angles 0 and π, on opposite sides.
                float a = MathF.Tau * i / got.Count;
                pos += new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * 0.6f;
            }
            ItemInstanceEntity ent = ItemSpawnEntity.SpawnItem(got[i], pos, NodeRef, 900, _scene);
            // Health drops are only registered as pending when PendingHealth tracking is on.
            if (ent != null && p != null && MiningPlazaCrates.PendingHealth) MiningPlazaCrates.Dropped(p, ent);
        }

        // a crate standing on this one falls with it
        foreach (MiningPlazaCrateEntity crate in AboveMe)
            if (crate.Up) crate.Break(by);
    }

    void Restore()
    {
        Up = true;
        _hp = MiningPlazaCrates.Health;
        _grow = 0;
        _flinch = -1;
        _sinceHit = 1000;
        CollisionInstance c = EntityCollision[0]?.Collision;
        if (c != null) c.Active = true;
    }

    public override void HandleMessage(MphRead.MessageInfo info)
    {
        // Only Ball_Hit messages count, and only while the crate is up and not mirrored.
        if (info.Message != Message.Ball_Hit || !Up || EchoesBreakables.Mirror) return;

        switch (info.Sender)
        {
            case BeamProjectileEntity beamPro:
                // Beams fired by enemy instances are ignored. The damage amount comes from
                // EchoesBreakables.Damage.
                if (beamPro.Owner?.Type != EntityType.EnemyInstance)
                    Damage(EchoesBreakables.Damage(beamPro.Beam, beamPro.Damage, beamPro.Flags.TestFlag(BeamFlags.Enemy)), beamPro.Owner as PlayerEntity);
                break;
        }
    }

    public void NetApply(bool up, bool hit, int breaks)
    {
        // If the remote break count changed while the crate is still up, a break was missed, so it
        // breaks locally with no breaker, which sends drops to the nearest living player.
        if (_netBreaks >= 0 && breaks != _netBreaks && Up) Break(null);
        _netBreaks = breaks;

        Breaks = breaks;
        if (up && !Up) Restore();
        else if (!up && Up)
        {
            Break(null);
            // Break increments Breaks, so the count is reset to the authoritative value.
            Breaks = breaks;
        }

        // Only a rising edge of the hit flag restarts the flash and the flinch.
        if (hit && !_netHit && Up)
        {
            _sinceHit = 0;
            _flinch = 0;
        }
        _netHit = hit;
    }

    /// 0 right after returning and 1 once settled.
    public float Grown => Math.Clamp(_grow / (float)MiningPlazaCrates.GrowFrames, 0, 1);

    public void AddPieces(List<(Matrix4 Trs, int Idle, CrateLight Light, float Cover)> into)
    {
        if (!Up) return;
        // The Flinch sequence is used while flinching, provided it has poses; otherwise the Ready
        // sequence loops.
        int[] seq = _flinch >= 0 && Spot.Flinch.Length > 0 ? Spot.Flinch : Spot.Ready;
        if (seq.Length == 0) return;
        var at = (int)((_flinch >= 0 ? _flinch : _anim) * Spot.Fps / 60f);
        // For example, _anim 25 at 12 fps gives at = 5, which picks Ready pose 1 of 4. A flinch
        // instead holds on its last pose.
        var pose = seq[_flinch >= 0 ? Math.Min(at, seq.Length - 1) : at % seq.Length];
        Matrix4 delta = _delta;
        float cover = 1f;
        float g = Grown;
        if (g < 1)
        {
            // An ease-out curve: g = 0.5 gives t = 0.75.
            float t = 1 - (1 - g) * (1 - g);
            // While fading in, cover carries the negated eased value, at least 0.01, until t
            // reaches 0.998.
            if (MiningPlazaCrates.FadeIn) cover = t >= 0.998f ? 1f : -Math.Max(0.01f, t);
            else
            {
                float s = 0.05f + 0.95f * t;
                // The crate is scaled about Origin from 0.05 up to 1 (t = 0.75 gives 0.7625).
                // Under OpenTK's row-vector order, this applies after the spot's delta.
                delta = delta * Matrix4.CreateTranslation(-Origin) * Matrix4.CreateScale(s) * Matrix4.CreateTranslation(Origin);
            }
        }
        into.Add((delta, pose, Light, cover));
    }
}
