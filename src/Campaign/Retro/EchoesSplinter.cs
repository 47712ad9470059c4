/*
 * Runs one Splinter enemy per instance on a fixed 1/60 s step. Each EnemyProcess call senses the
 * player, ticks the Fsm2Runner brain and turns the current state and clip into a per-step
 * displacement in _speed, then resolves walls, ground, contact damage and facing. The brain reads
 * the creature through Holds, which answers its named conditions from fields the step keeps
 * current, and calls Enter on each state change, which starts the matching clip and rolls timers,
 * steps, taunts or a jump. Tuning comes from the RetroEnemyConfig under fixed key paths, with
 * defaults when a key is absent. Hits arrive through FirstHuntTakeDamage, which scales damage by
 * the weapon family's vulnerability and can flinch the body or start death.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MphRead;
using MphRead.Entities;
using MphRead.Formats;
using MphRead.Formats.Culling;
using MphRecomp.Arenas;
using OpenTK.Mathematics;
using Vec3 = OpenTK.Mathematics.Vector3;

namespace MphRecomp.Campaign.Retro;

// A Splinter enemy driven by a state-machine brain. The brain picks which body clip to play,
// and the clip picks the movement: run along the facing, jump arc, side/back/forward step or
// one of three taunts.
public sealed class EchoesSplinter : EnemyInstanceEntity
{
    /// <summary>
    /// Scale from config distances to world units; speeds, ranges, radius and height are all
    /// multiplied by it.
    /// </summary>
    public const float Unit = 0.593f;
    public const float HealthScale = 3f;
    public const float Gravity = 20.755f;
    /// <summary>
    /// Every timer and velocity integration advances by this fixed step per EnemyProcess call, so
    /// 60 calls make one second.
    /// </summary>
    public const float Step = 1.0f / 60f;

    /// <summary>
    /// Config key paths are built on this prefix; each is read once in the constructor.
    /// </summary>
    const string P = "b3774750/";
    const string PSpeed = P + "6392404e";
    const string PTurn = P + "020c78bb";
    const string PDetect = P + "8db77ee4";
    const string PDetectAngle = P + "83dfc40f";
    const string PMinAttack = P + "58434916";
    const string PMaxAttack = P + "ff77c96f";
    const string PContact = P + "d756416e/f2d02613";
    const string PDamageWait = P + "e0cdc7e3";
    const string PHealth = P + "cf90d15e/f0668919";
    const string PRadius = P + "8a6ab139";
    const string PHeight = P + "3011b5df";
    /// <summary>
    /// A vulnerability key is this prefix, the weapon family, then PVulnValue.
    /// </summary>
    const string PVuln = P + "7b71ae90/";
    const string PVulnValue = "/852d3871";
    const string PFidgetMin = "b8ed9ffa";
    const string PFidgetMax = "5e8d301b";
    const string PTauntMin = "726cd31d";
    const string PTauntMax = "376e909f";
    const string PAttack = "66dcaacb/f2d02613";

    // Weapon families, as keys of the per-weapon vulnerability table.
    public const string VPower = "ac8bb2a7";
    public const string VDark = "b19b6d6c";
    public const string VLight = "002444c6";
    public const string VAnnihilator = "e6bacde5";
    // A weapon with no entry in the table takes the default 100, like plain Power.
    public const string VBomb = "68ae13a0";
    public const string VMissile = "00efe8cb";

    // Body clip names.
    public const string Ready = "B_ready_splinter";
    public const string Run = "B_run_splinter";
    public const string Alert = "B_alert_1_splinter";
    public const string Sniff = "B_sniff_splinter";
    public const string TurnLeft = "B_90turnleft_splinter";
    public const string TurnRight = "B_90turnright_splinter";
    public const string JumpInto = "B_jump_into_splinter";
    public const string JumpArc = "B_jump_arc_splinter";
    public const string Land = "B_landSlideForward_splinter";
    public const string StepFwd = "StepForward";
    public const string StepBack = "B_stepback_splinter";
    public const string StepLeft = "B_sstepl_splinter";
    public const string StepRight = "B_sstepr_splinter";
    public const string Taunt1 = "B_taunt_1_spllinter";
    public const string Taunt2 = "B_taunt_2_spllinter";
    public const string Taunt3 = "B_taunt_3_splinter";
    public const string Death = "R_death_1_splinter";
    public const string HitFront = "R_frontLightHit_splinter";
    public const string HitBack = "R_backLightHit_splinter";
    public const string HitLeft = "R_leftLightHit_splinter";
    public const string HitRight = "R_rightLightHit_splinter";

    // Any body that has the run clip idles in the ready clip.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void InitClips()
    {
        // Runs at module load; for a body without the run clip this rule gives null.
        BodyClips.Register(body => body.Clip(Run) == null ? null
                                                          : new BodyClips { Idle = Ready });
    }

    public readonly RetroEnemyConfig Config;
    public readonly Fsm2Runner Brain;
    private readonly float _speedMul;
    private readonly float _turnRate;
    private readonly float _detect, _detectCos;
    private readonly float _minAttack, _maxAttack;
    private readonly float _contact, _attackDamage;
    private readonly float _damageWait;
    private readonly float _radius, _height;
    private readonly float _fidgetMin, _fidgetMax;
    /// <summary>
    /// Inclusive bounds of the taunt count that Enter rolls on each jump.
    /// </summary>
    private readonly int _tauntMin, _tauntMax;

    public string BodyDir => Path.Combine(Config.Dir, "body");
    public string Clip { get; private set; } = Ready;
    public bool ClipLoop { get; private set; } = true;
    /// <summary>
    /// Rises on every Play, so a restart of the same clip name can be told apart from the clip
    /// continuing.
    /// </summary>
    public int ClipSerial { get; private set; }
    public float ClipTime { get; private set; }
    public float Yaw { get; private set; }
    public bool Grounded { get; private set; } = true;
    public bool Dying { get; private set; }
    public float Hp { get; private set; }
    public float HpMax { get; private set; }

    // ===== the brain's senses =====
    private readonly Random _rng;
    /// <summary>
    /// Condition inputs for the brain: _canSee is refreshed by Sense, _attacked by hits, _landed by
    /// Ground.
    /// </summary>
    private bool _canSee, _attacked, _landed;
    private float _seeTimer;
    private float _turnTime, _stuckTime;
    private float _hurtTime;
    private float _contactCool;
    private float _fidget;    // counts down; sniff when it runs out
    private float _alertDelay;
    private float _deathTime;
    private int _tauntCount;
    private int _attackFails;
    private Vec3 _vel;
    private Vec3 _stepDir;
    private float _stepSpeed;
    /// <summary>
    /// -1 lets the first Variant call pick any candidate; taunts and steps keep separate last
    /// picks.
    /// </summary>
    private int _lastTaunt = -1, _lastStep = -1;
    /// <summary>
    /// Clip to loop once JumpInto ends in the air; cleared on every state entry.
    /// </summary>
    private string _moveClip = "";

    // Counters for observing the brain.
    public int Jumps { get; private set; }
    public int Hits { get; private set; }
    public float DamageDealt { get; private set; }
    public bool HitFlash => _timeSinceDamage < 10;
    public readonly List<string> Visited = new();

    public EchoesSplinter(int id, RetroEnemyConfig config, Vec3 position, float yaw, Scene scene,
                          int seed = 0, EntityBase owner = null)
        : base(new EnemyInstanceEntityData(EnemyType.Spider, owner), NodeRef.None, scene)
    {
        if (config.Fsm == null)
        {
            throw new InvalidDataException(config.Dir + ": no state.fsm2");
        }
        Id = id;
        Config = config;
        Position = position;
        Yaw = yaw;
        // Without a seed the id chooses the stream, so creatures with different ids behave
        // differently but repeatably.
        _rng = new Random(seed != 0 ? seed : id * 7919 + 17);
        _speedMul = config.F32(PSpeed, 1.0f);
        _turnRate = MathHelper.DegreesToRadians(config.F32(PTurn, 120f));
        // The default 80 gives 80 × 0.593 = 47.44 world units.
        _detect = config.F32(PDetect, 80f) * Unit;
        // The config angle is the full cone, so half of it is used; the default 180 degrees gives
        // cos 90° = 0, so anything in the front half-plane counts.
        _detectCos = MathF.Cos(MathHelper.DegreesToRadians(config.F32(PDetectAngle, 180f)) / 2.0f);
        _minAttack = config.F32(PMinAttack, 3f) * Unit;
        _maxAttack = config.F32(PMaxAttack, 14f) * Unit;
        _contact = config.F32(PContact, 5f);
        _attackDamage = config.F32(PAttack, 5f);
        _damageWait = config.F32(PDamageWait, 2f);
        _radius = config.F32(PRadius, 0.5f) * Unit;
        _height = config.F32(PHeight, 1f) * Unit;
        _fidgetMin = config.F32(PFidgetMin, 5f);
        _fidgetMax = config.F32(PFidgetMax, 18f);
        _tauntMin = config.I32(PTauntMin, 0);
        _tauntMax = config.I32(PTauntMax, 1);
        // The default 6 becomes 6 × 3 = 18 health.
        HpMax = Hp = config.F32(PHealth, 6f) * HealthScale;
        // The brain calls Holds for every condition and Enter on every transition, so both must be
        // ready before Start runs in EnemyInitialize.
        Brain = new Fsm2Runner(config.Fsm)
        {
            Condition = Holds,
            Entered = Enter,
        };
    }

    // Per-weapon vulnerability in percent, from the config; a weapon with no entry takes 100.
    public float Vulnerability(string weapon) => VulnerabilityOf(Config, weapon);
    /// <summary>
    /// A missing key falls back to 100, so that weapon deals normal damage.
    /// </summary>
    public static float VulnerabilityOf(RetroEnemyConfig c, string weapon)
        => c.F32(PVuln + weapon + PVulnValue, 100f);

    // The weapon family string of the damage source.
    public static string Family(EntityBase source) => source switch
    {
        BeamProjectileEntity b when b.Beam == BeamType.Missile => VMissile,
        BombEntity => VBomb,
        _ => VPower,
    };

    // Yaw (radians, +Z heading) of the body facing.
    public static Vec3 Facing(float yaw) => new(MathF.Sin(yaw), 0, MathF.Cos(yaw));

    // The body's local +Z is the walk direction; its feet are moved to the origin.
    public static Matrix4 ModelMatrix(NativeBody body, Vec3 position, float yaw)
    {
        Vec3 forward = Facing(yaw);
        Matrix4 local = Matrix4.Identity;
        local.Row0.Xyz = Vec3.Cross(Vec3.UnitY, forward);
        local.Row1.Xyz = Vec3.UnitY;
        local.Row2.Xyz = forward;
        // OpenTK multiplies row vectors from the left, so these apply left to right: feet dropped
        // to the origin, scaled by Unit, turned so local +Z meets the facing with +X as up ×
        // forward, then moved to the position.
        return Matrix4.CreateTranslation(0, -body.Feet, 0) * Matrix4.CreateScale(Unit) * local
               * Matrix4.CreateTranslation(position);
    }

    // Scales the creature's health, e.g. for a batch fixture.
    public void ScaleHealth(float mul)
    {
        HpMax *= mul;
        Hp *= mul;
        // Keeps the base class's integer health in step with Hp, rounded up and at least 1.
        _health = _healthMax = (ushort)Math.Clamp(MathF.Ceiling(Hp), 1, ushort.MaxValue);
    }

    protected override void EnemyInitialize()
    {
        Flags = EnemyFlags.Visible | EnemyFlags.CollidePlayer | EnemyFlags.CollideBeam
              | EnemyFlags.NoMaxDistance | EnemyFlags.OnRadar;
        _boundingRadius = _radius;
        _health = _healthMax = (ushort)Math.Clamp(MathF.Ceiling(Hp), 1, ushort.MaxValue);
        // The hurt sphere sits at half height with radius the larger of radius and half height, so
        // it covers the body whether it is wide or tall.
        _hurtVolumeInit = new CollisionVolume(new Vec3(0, _height / 2, 0),
                                              Math.Max(_radius, _height / 2));
        // The transform must exist before the hurt volume is derived from it.
        Face();
        _hurtVolume = CollisionVolume.Transform(_hurtVolumeInit, Transform);
        NodeRef = PickupPlacement.NodeAt(_scene, Position);
        // The brain starts last, since entering the first state calls Enter, which plays clips and
        // reads position.
        Brain.Start(0);
    }

    /// <summary>
    /// A dying body stops being a target while its death clip plays.
    /// </summary>
    public override bool GetTargetable() => !Dying && base.GetTargetable();

    private void Face() => SetTransform(Facing(Yaw), Vec3.UnitY, Position);

    // ===== clips / body =====
    private static readonly Dictionary<string, Dictionary<string, float>> _durations
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Clip lengths load once per body directory and are shared by all instances through the locked
    /// static cache; a clip the body lacks, or a directory with no body, gives 1 s.
    /// </summary>
    private float Duration(string clip)
    {
        Dictionary<string, float> map;
        lock (_durations)
        {
            if (!_durations.TryGetValue(BodyDir, out map))
            {
                map = new Dictionary<string, float>(StringComparer.Ordinal);
                if (NativeBody.Exists(BodyDir))
                    foreach ((string name, HdGun.Anim a) in NativeBody.Load(BodyDir).Data.Anims)
                        map[name] = a.Duration;
                _durations[BodyDir] = map;
            }
        }
        return map.TryGetValue(clip, out float d) ? d : 1.0f;
    }

    /// <summary>
    /// Restarts from zero even when the same clip is already playing.
    /// </summary>
    private void Play(string clip, bool loop)
    {
        Clip = clip;
        ClipLoop = loop;
        ClipTime = 0;
        ClipSerial++;
    }

    /// <summary>
    /// Looping clips never count as over; a one-shot clip is over once ClipTime reaches its length.
    /// </summary>
    private bool ClipOver => !ClipLoop && ClipTime >= Duration(Clip);

    // ===== the brain's conditions =====
    private Vec3 PlayerPos => PlayerEntity.Main.Position;

    // A point at most 14.825 units from the body toward the player.
    private Vec3 Target
    {
        get
        {
            Vec3 toPlayer = PlayerPos - Position;
            float want = 14.825f;
            // Beyond the cap the point lies on the straight line toward the player; within it the
            // point is the player's own position.
            return toPlayer.Length > want ? Position + toPlayer.Normalized() * want : PlayerPos;
        }
    }

    private float AngleTo(Vec3 to)
    {
        Vec3 offset = to - Position;
        // Signed angle from the facing to the point, in [-π, π]; a point straight above or below
        // gives 0 rather than an undefined heading.
        return offset.Xz.LengthSquared < 1e-8f ? 0 : Wrap(MathF.Atan2(offset.X, offset.Z) - Yaw);
    }

    /// <summary>
    /// Brings any angle back into [-π, π] by whole turns.
    /// </summary>
    private static float Wrap(float a)
    {
        while (a > MathF.PI) a -= MathF.Tau;
        while (a < -MathF.PI) a += MathF.Tau;
        return a;
    }

    /// <summary>
    /// An unknown name is false. CanSeePlayer reads the sight cached by Sense, so it can lag by up
    /// to 0.4 s. TooMuchTurning clears the pending taunts when it holds, because the assignment
    /// only runs after the time test passes. InAttackRange compares squared distances; with
    /// defaults the band is 1.779 to 8.302 units. Delay compares time in the current state with the
    /// condition's argument.
    /// </summary>
    private bool Holds(string name, float arg) => name switch
    {
        "CanSeePlayer" => _canSee,
        "Attacked" => _attacked,
        "AnimOver" => ClipOver,
        "Stuck" => _stuckTime > 1.0f,
        "IsMelee" => true,
        "InAttackRange" => (PlayerPos - Position).LengthSquared is > 0 and var d2
                           && d2 >= _minAttack * _minAttack && d2 < _maxAttack * _maxAttack,
        "FacingPlayer" => MathF.Abs(AngleTo(PlayerPos)) < 0.15708f,
        "TooMuchTurning" => _turnTime > 4.0f && (_tauntCount = 0) == 0,
        "ShouldTaunt" => _tauntCount > 0,
        "AttackPointIsLegal" => IsLegal(),
        "Landed" => _landed,
        "Delay" => Brain.TimeInState >= arg,
        _ => false,
    };

    // The attack point is legal when the straight line to the target is clear, or after
    // more than five blocked tries.
    private bool IsLegal()
    {
        var hit = new CollisionResult();
        // Both ends are raised by the body height so low bumps in the floor do not block the line.
        bool blocked = CollisionDetection.CheckBetweenPoints(Position.AddY(_height),
                                                             Target.AddY(_height),
                                                             TestFlags.None, _scene, ref hit);
        // _attackFails grows on each blocked check and is reset on Jump entry, so the sixth
        // blocked try since the last jump passes anyway.
        return !blocked || ++_attackFails > 5;
    }

    private void Enter(int from, int to)
    {
        string state = Brain.Machine.States[to].Name;
        // Only consecutive repeats are dropped, so the list records the order of state entries.
        if (Visited.Count == 0 || Visited[^1] != state) Visited.Add(state);
        // Cleared on every entry, so Attacked means hit since entering the current state.
        _attacked = false;
        _moveClip = "";
        switch (state)
        {
            case "Patrol":
                Play(Ready, true);
                // With defaults 5 and 18 and a roll of 0.5, the first sniff comes after 11.5 s.
                _fidget = Lerp(_fidgetMin, _fidgetMax, (float)_rng.NextDouble());
                break;
            case "Alert":
                // Up to 1 s of delay before the alert clip; Act counts it down.
                _alertDelay = (float)_rng.NextDouble();
                Play(Ready, true);
                break;
            case "PathFind":
                Play(Run, true);
                _stuckTime = 0;
                _turnTime = 0;
                break;
            case "TurnToPlayer":
                Play(Ready, true);
                break;
            case "Taunt":
                // Each taunt entry spends one of the taunts granted by the last jump.
                if (_tauntCount > 0) _tauntCount--;
                // Both lists hold all seven codes, so either state may play a step or a taunt.
                Variant(new[] { 5, 0, 2, 3, 4, 1, 6 }, ref _lastTaunt);
                break;
            case "Sidestep":
                Variant(new[] { 0, 2, 5, 6, 1, 3, 4 }, ref _lastStep);
                break;
            case "Jump":
                // Next's upper bound is exclusive, hence +1: defaults 0 and 1 give zero or one
                // taunt.
                _tauntCount = _rng.Next(_tauntMin, _tauntMax + 1);
                _attackFails = 0;
                Launch();
                break;
            case "Dead":
                Play(Death, false);
                break;
        }
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    // Picks a step or a taunt from the candidates, never the one just played.
    private void Variant(int[] list, ref int last)
    {
        int choice;
        // Rerolls while it draws the last pick; a one-item list stops at once.
        do { choice = list[_rng.Next(list.Length)]; } while (choice == last && list.Length > 1);
        last = choice;
        _stepDir = Vec3.Zero;
        _stepSpeed = 0;
        Vec3 fwd = Facing(Yaw);
        // Ground-plane direction a quarter turn from forward, used as the right-hand side.
        Vec3 right = new(-fwd.Z, 0, fwd.X);
        switch (choice)
        {
            case 0: StepTo(StepLeft, -right); break;
            case 2: StepTo(StepRight, right); break;
            case 5: StepTo(StepBack, -fwd); break;
            case 6: StepTo(StepFwd, fwd); break;
            case 1: Play(Taunt2, false); break;
            case 3: Play(Taunt1, false); break;
            // Code 4, and any code not listed, plays the third taunt.
            default: Play(Taunt3, false); break;
        }
    }

    private void StepTo(string clip, Vec3 dir)
    {
        Play(clip, false);
        _stepDir = dir;
        // Taunts leave the step speed at zero, so only steps move the body in Act.
        _stepSpeed = ClipSpeed(clip);

    }

    // the clip's movement speed, scaled by Unit and the speed multiplier
    private float ClipSpeed(string clip) => (clip switch
    {
        Run => 5.6293f,
        StepFwd => 4.2795f,
        StepBack => 3.4245f,
        StepLeft => 3.1830f,
        StepRight => 3.1800f,
        JumpArc => 12.6812f,
        Land => 11.5983f,
        _ => 0f,
    }) * Unit * _speedMul;

    private void Launch()
    {
        // Lobs toward the target point, with a flight time of at least 0.35 s.
        Vec3 toTarget = Target - Position;
        float reach = toTarget.Xz.Length;
        float speed = ClipSpeed(JumpArc);
        // Flight time is the time to cover the reach at jump-arc speed, never under 0.35 s.
        float flight = Math.Max(0.35f, reach / Math.Max(speed, 0.01f));
        Vector2 horiz = reach > 1e-4f ? toTarget.Xz / reach * (reach / flight) : Vector2.Zero;
        // Solves y = vt − ½gt² for the launch speed that reaches the target height after the
        // flight time. At multiplier 1 the arc speed is about 7.52; a target at the 14.825 cap and
        // the same height gives flight ≈ 1.97 s and upward ≈ 20.46; a target 1 unit away uses the
        // 0.35 s floor, with horizontal 2.86 and upward ≈ 3.63.
        float upward = (toTarget.Y + 0.5f * Gravity * flight * flight) / flight;
        _vel = new Vec3(horiz.X, upward, horiz.Y);
        Grounded = false;
        _landed = false;
        Jumps++;
        Play(JumpInto, false);
        // Act switches to the looping arc clip once JumpInto ends in the air.
        _moveClip = JumpArc;
    }

    // ===== the body's own reactions to a hit =====
    protected override bool FirstHuntTakeDamage(uint damage, EntityBase source)
    {
        // Every path here returns true; hits on a dying body change nothing.
        if (Dying) return true;
        // Projectiles owned by a BabySpider do no harm.
        if (source is BeamProjectileEntity own && own.Owner?.Type == EntityType.BabySpider)
            return true;
        // Percent becomes a factor: 50 halves the hit, 200 doubles it, 0 or less cancels it.
        float vuln = Vulnerability(Family(source)) / 100f;
        ((source as BeamProjectileEntity))?.SpawnDamageEffect(vuln <= 0 ? Effectiveness.Zero
                                                 : vuln < 1 ? Effectiveness.Half
                                                 : vuln > 1 ? Effectiveness.Double : Effectiveness.Normal);
        if (vuln <= 0) return true;
        // A 10-point hit at 150 percent takes 15 Hp.
        Hp -= damage * vuln;
        Hits++;
        _attacked = true;
        _timeSinceDamage = 0;                          // the body flashes on every landed hit
        if (Hp <= 0)
        {
            Hp = 0;
            Die(source);
            return true;
        }
        // While alive the base health is Hp rounded up, so a fraction of Hp left still reads as 1.
        _health = (ushort)Math.Clamp(MathF.Ceiling(Hp), 1, ushort.MaxValue);
        // Airborne or jumping bodies take the damage without flinching, so a jump arc runs on.
        if (Grounded && Brain.StateName != "Jump")
        {
            // Without a source the hit counts as coming from straight ahead.
            Vec3 from = source != null ? HitFrom(source) : Position + Facing(Yaw);
            float angle = AngleTo(from);
            // Within 45 degrees of the facing is front, beyond 135 degrees is back, and the sign
            // of the angle picks the side.
            string clip = MathF.Abs(angle) < MathF.PI / 4 ? HitFront
                        : MathF.Abs(angle) > 3 * MathF.PI / 4 ? HitBack
                        : angle > 0 ? HitLeft : HitRight;
            Play(clip, false);
            // The flinch freezes the brain in EnemyProcess for the clip's length, at most 0.6 s.
            _hurtTime = Math.Min(Duration(clip), 0.6f);
        }
        return true;
    }

    private static Vec3 HitFrom(EntityBase source)
    {
        Vec3 o;
        source.GetPosition(out o);
        // Projectile hits take the shooter's position, so the flinch faces the shooter rather than
        // where the shot struck.
        if (source is BeamProjectileEntity b && b.Owner != null) b.Owner.GetPosition(out o);
        return o;
    }

    private void Die(EntityBase source)
    {
        Dying = true;
        Flags |= EnemyFlags.Invincible;
        // Health stays at 1 here; EnemyProcess zeroes it once the death clip and 0.3 s more have
        // passed.
        _health = 1;
        _vel = Vec3.Zero;
        _speed = Vec3.Zero;
        // Forces the brain into Dead when the machine has that state, whose Enter plays the death
        // clip; otherwise the clip is played directly.
        int dead = Brain.Find("Dead", -1);
        if (dead >= 0) Brain.Force(dead);
        else Play(Death, false);
        // The kill counter stops at uint.MaxValue instead of wrapping.
        if (GameState.StorySave.Stats.EnemyKills != uint.MaxValue)
            GameState.StorySave.Stats.EnemyKills++;
        // The event carries the shooter's slot for player projectiles and -1 otherwise.
        if (GameEvents.Any)
            GameEvents.Raise("enemy_killed", "mp2:Splinter", Id,
                (source as BeamProjectileEntity)?.Owner is PlayerEntity shooter ? shooter.SlotIndex : -1);
    }

    // ===== the step -- the brain picks the clip, the clip picks the movement =====
    protected override void EnemyProcess()
    {
        // Clip time and the contact cooldown advance even during death and flinches.
        ClipTime += Step;
        if (_contactCool > 0) _contactCool -= Step;
        if (Dying)
        {
            _speed = Vec3.Zero;
            // A 2 s death clip zeroes health 2.3 s after death starts.
            if ((_deathTime += Step) >= Duration(Death) + 0.3f) _health = 0;
            return;
        }
        // Sight is refreshed before the brain ticks so its conditions use this step's sense.
        Sense();
        Vec3 before = Position;
        // During a flinch the brain does not tick and the body does not move; when it ends, Resume
        // restores the state's clip.
        if (_hurtTime > 0)
        {
            _hurtTime -= Step;
            if (_hurtTime <= 0) Resume();
            _speed = Vec3.Zero;
        }
        else
        {
            Brain.Tick(Step);
            Act();
        }
        // Ground adjusts the _speed that Act set, for walls and floor, before Contact checks
        // touches and Face rebuilds the transform from Yaw.
        Ground();
        Contact();
        Face();
        if (Brain.StateName == "PathFind")
        {
            // Stuck means a step covers under 20 percent of run speed: at multiplier 1, under
            // about 0.011 units against 0.056 expected; the Stuck condition needs over 1 s of such
            // steps in a row.
            float expect = ClipSpeed(Run) * Step;
            float made = (Position + _speed - before).Xz.Length;
            _stuckTime = made < expect * 0.2f ? _stuckTime + Step : 0;
        }
    }

    // After a hit flinch the creature goes back to its current state's clip.
    private void Resume()
    {
        // For the listed states the flinch clip stays until a later Play replaces it; PathFind
        // resumes running and other states return to the idle loop.
        switch (Brain.StateName)
        {
            case "PathFind": Play(Run, true); break;
            case "Taunt" or "Sidestep" or "Alert" or "Jump" or "Dead": break;
            default: Play(Ready, true); break;
        }
    }

    private void Sense()
    {
        // Sight is rechecked every 0.4 s, 24 steps; between checks the last answer holds.
        if ((_seeTimer -= Step) > 0) return;
        _seeTimer = 0.4f;
        PlayerEntity player = PlayerEntity.Main;
        _canSee = false;
        // A dead player is never seen.
        if (player.Health <= 0) return;
        Vec3 offset = player.Position - Position;
        if (offset.LengthSquared > _detect * _detect) return;
        Vec3 flat = new(offset.X, 0, offset.Z);
        // Outside the view cone; a player straight above or below skips the cone test.
        if (flat.LengthSquared > 1e-6f && Vec3.Dot(flat.Normalized(), Facing(Yaw)) < _detectCos - 1e-4f)
            return;
        var hit = new CollisionResult();
        // Line of sight runs from the body's top to a point 0.8 above the player's position.
        _canSee = !CollisionDetection.CheckBetweenPoints(Position.AddY(_height),
                 player.Position.AddY(0.8f), TestFlags.None, _scene, ref hit);
    }

    private void TurnToward(Vec3 to, float rate)
    {
        float angle = AngleTo(to);
        // The turn per step is capped at rate × Step: the default 120 degrees per second turns at
        // most 2 degrees per step.
        float cap = rate * Step;
        Yaw = Wrap(Yaw + Math.Clamp(angle, -cap, cap));
    }

    private void Act()
    {
        Vec3 move = Vec3.Zero;
        switch (Brain.StateName)
        {
            case "Patrol":
                // Stands in place; the fidget runs down twice as fast with the player in range.
                _fidget -= Step * ((PlayerPos - Position).LengthSquared < _detect * _detect ? 2 : 1);
                // A finished sniff returns to the idle loop.
                if (Clip != Ready && ClipOver) Play(Ready, true);
                if (_fidget <= 0)
                {
                    Play(Sniff, false);
                    _fidget = Lerp(_fidgetMin, _fidgetMax, (float)_rng.NextDouble());
                }
                break;
            case "Alert":
                TurnToward(PlayerPos, _turnRate);
                if (_alertDelay > 0)
                {
                    // Until the delay runs out ClipTime is held at zero so the idle clip does not
                    // advance; then the alert clip plays once.
                    if ((_alertDelay -= Step) <= 0) Play(Alert, false);
                    else ClipTime = 0;
                }
                break;
            case "PathFind":
                // Turning while running makes the path curve toward Target instead of snapping.
                TurnToward(Target, _turnRate * _speedMul);
                move = Facing(Yaw) * ClipSpeed(Run);
                break;
            case "TurnToPlayer":
            {
                float angle = AngleTo(PlayerPos);
                TurnToward(PlayerPos, _turnRate * _speedMul);
                _turnTime += Step;
                // Uses the same 0.15708 rad band as FacingPlayer, so the idle clip shows once the
                // brain would count the body as facing.
                string turn = MathF.Abs(angle) < 0.15708f ? Ready
                            : angle > 0 ? TurnLeft : TurnRight;
                if (Clip != turn) Play(turn, true);
                break;
            }
            case "Taunt":
            case "Sidestep":
                move = _stepDir * _stepSpeed;
                break;
        }
        // In the air, or in Jump even on the ground, the launch velocity moves the body under
        // gravity and the state's move is ignored.
        if (Brain.StateName == "Jump" || !Grounded)
        {
            if (!Grounded && _moveClip.Length > 0 && Clip == JumpInto && ClipOver) Play(_moveClip, true);
            _vel.Y -= Gravity * Step;
            _speed = _vel * Step;
        }
        else
        {
            if (_vel.Xz.LengthSquared > 1e-6f)
            {
                // Leftover ground velocity from a landing or an edge shrinks by 1 − 4/60 per step,
                // leaving about 1.6 percent after one second; below the threshold it is zeroed.
                float fall = MathF.Max(0.0f, 1 - 4 * Step);
                _vel = new Vec3(_vel.X * fall, 0, _vel.Z * fall);
            }
            else _vel = Vec3.Zero;
            _speed = (move + _vel) * Step;
        }
        // Runs last so it limits the final displacement, jumps included.
        KeepApart();
    }

    // Keeps the body from closing in on the player past their standing distance.
    private void KeepApart()
    {
        Vector2 toPlayer = PlayerPos.Xz - Position.Xz;
        // Standing distance is the body's size plus the player's sphere radius, less 0.25 of
        // overlap.
        float stand = MathF.Max(_radius, _height / 2) + PlayerEntity.Main.Volume.SphereRadius - 0.25f;
        float dist = toPlayer.Length;
        // Skips when too close to have a direction or too far for this step to reach the standing
        // distance.
        if (dist < 1e-4f || dist > stand + _speed.Xz.Length) return;
        Vector2 away = toPlayer / dist;
        Vector2 step = _speed.Xz;
        float closing = Vector2.Dot(step, away);
        float room = MathF.Max(0, dist - stand);
        // Only the approaching part is trimmed; sliding sideways or backing off is kept. With dist
        // 2, stand 1.5 and closing 0.7, room is 0.5, so the step loses 0.2 along the line to the
        // player.
        if (closing > room) step -= away * (closing - room);
        _speed = new Vec3(step.X, _speed.Y, step.Y);
    }

    // Blocking collision, ground clamp and landing.
    private void Ground()
    {
        Vec3 proposed = Position + _speed;
        bool teleported = false;
        bool blocked = false;
        // Walls are tested at the hurt sphere's centre height, not at the feet.
        HandleBlockingCollision(proposed.AddY(_hurtVolumeInit.SpherePosition.Y), _hurtVolume,
                                true, ref blocked, ref teleported);
        proposed = Position + _speed;
        // Rising bodies skip the floor probe; otherwise it reaches 0.3 below the feet plus this
        // step's fall, so a fast fall cannot pass the floor within one step.
        float drop = _vel.Y > 0 ? 0 : 0.3f + MathF.Max(0, -_speed.Y);
        var hit = new CollisionResult();
        // The probe starts at 60 percent of body height; only a hit plane whose Y exceeds 0.5
        // counts as floor.
        if (drop > 0 && CollisionDetection.CheckBetweenPoints(proposed.AddY(_height * 0.6f),
                proposed.AddY(-drop), TestFlags.None, _scene, ref hit) && hit.Plane.Y > 0.5f)
        {
            float ground = hit.Position.Y;
            // Sets the vertical move so the feet end on the floor.
            _speed.Y = ground - Position.Y;
            if (!Grounded)
            {
                Grounded = true;
                _landed = true;
                _vel = new Vec3(_vel.X, 0, _vel.Z);
                // On landing, horizontal speed is capped at a quarter of the landing clip's speed,
                // about 1.72 units/s at multiplier 1.
                float six = ClipSpeed(Land) * 0.25f;
                if (_vel.Xz.Length > six) _vel = new Vec3(_vel.X, 0, _vel.Z).Normalized() * six;
                Play(Land, false);
            }
        }
        else if (Grounded && _vel.Y <= 0)
        {
            // the edge: fall along the same velocity next step
            Grounded = false;
            _vel = _speed / Step;
        }
        // Outside Jump, Landed is cleared at once, so the brain only sees it while in its Jump
        // state.
        if (Grounded && Brain.StateName != "Jump") _landed = false;
    }

    // Contact damage to the main player, with a cooldown between hits.
    private void Contact()
    {
        // Damage needs a touch recorded for the main player's slot and an expired cooldown.
        if (_contactCool > 0 || !HitPlayers[PlayerEntity.Main.SlotIndex]) return;
        // Grounded contact uses the contact value; contact while airborne uses the attack value.
        float damage = Grounded ? _contact : _attackDamage;
        // Rounded to whole points and at least 1; the flag passed is true while airborne.
        if (ContactDamagePlayer((uint)Math.Max(1f, MathF.Round(damage)), !Grounded))
        {
            DamageDealt += damage;
            // The cooldown starts only when the hit landed; its default is 2 s.
            _contactCool = _damageWait;
        }
    }
}
