/*
 * Runs one Grenchler enemy each fixed 1/60-second tick. EnemyProcess refreshes sight through
 * Sense, ticks the Fsm2Runner unless a hurt stun is running, then Act turns the brain's current
 * state name into turning, a planned move in _speed and timed hits on the player. Ground and
 * Contact then adjust that move and apply touch damage. The brain drives behaviour through three
 * callbacks wired in the constructor: Holds answers its named conditions, Enter plays clips and
 * stamps timers on each transition, and DoAction records actions. FirstHuntTakeDamage lowers both
 * Hp and TailHp, and once TailHp is gone several conditions change their answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MphRead;
using MphRead.Entities;
using MphRead.Formats;
using MphRead.Formats.Culling;
using static MphRead.GameState;
using MphRecomp.Arenas;
using OpenTK.Mathematics;
using static MphRead.Formats.CollisionDetection;
namespace MphRecomp.Campaign.Retro;

/// <summary>
/// Grenchler enemy. A state-machine brain drives its pursuit, bite, breath beam and charge attacks;
/// an armoured tail absorbs damage until it is knocked off, after which the beam attack is no longer used.
/// </summary>
public sealed class EchoesGrenchler : EnemyInstanceEntity
{
    /// <summary>
    /// Multiplier applied in the constructor to every configured distance, radius and height, and
    /// in ClipSpeed to the clip speeds.
    /// </summary>
    const float Unit = 0.593f;
    /// <summary>
    /// Path prefix for the config keys read in the constructor and in Vulnerability; the other keys
    /// are read without it.
    /// </summary>
    private const string P = "b3774750/";

    /// <summary>Health multiplier applied to the configured health values.</summary>
    public const float HealthScale = 3.0f;

    public readonly RetroEnemyConfig Config;
    /// <summary>
    /// Brain whose conditions, entry hook and actions are this class's Holds, Enter and DoAction;
    /// its StateName is what Act, Resume and the damage code switch on.
    /// </summary>
    public readonly Fsm2Runner Brain;
    /// <summary>
    /// State names in the order entered, with back-to-back repeats of the same state stored once.
    /// </summary>
    public readonly List<string> Visited;

    /// <summary>
    /// Tuning values, all fixed in the constructor. Distances and radii are already multiplied by
    /// Unit, _turnRate is in radians per second, and _detectCos and _beamCos are cosines used for
    /// cone tests.
    /// </summary>
    private readonly float _speedMul, _turnRate, _detect, _detectCos, _leash, _contact, _damageWait, _radius,
                           _height, _chargeWait, _chargeMin, _chargeMax, _biteMin, _biteMax, _bitePauseMin,
                           _bitePauseMax, _biteRadius, _biteDamage, _beamMin, _beamMax, _beamPauseMin, _beamPauseMax,
                           _beamDamage, _beamKnock, _beamCos, _burstMin, _burstMax, _burstPauseMin, _burstPauseMax,
                           _burstRadius, _burstDamage, _burstKnock;
    /// <summary>
    /// Spawn point; the Leash condition measures from here.
    /// </summary>
    private readonly Vector3 _home;
    /// <summary>
    /// Seeded per instance, so two Grenchlers with different ids roll different fidget, pause and
    /// boredom times.
    /// </summary>
    private readonly Random _rng;

    public string BodyDir => Path.Combine(Config.Dir, "body");
    public string Clip { get; private set; } = Ready;
    /// <summary>
    /// Incremented by every Play, so it changes even when the same clip name is started again.
    /// </summary>
    public int ClipSerial { get; private set; }
    public bool ClipLoop { get; private set; } = true;
    public float ClipTime { get; private set; }
    public float Yaw { get; private set; }
    public bool Dying { get; private set; }
    public float Hp { get; private set; }
    public float HpMax { get; private set; }
    public bool TailIntact { get; private set; } = true;
    public float TailHp { get; private set; }
    public bool Grounded { get; private set; } = true;

    /// <summary>
    /// _canSee is refreshed only every 0.4 s by Sense. _attacked and _hitLanded are cleared on
    /// every state entry; _hitLanded makes sure each attack clip checks for a hit once.
    /// </summary>
    private bool _canSee, _attacked, _hitLanded;
    /// <summary>
    /// Timers in seconds. _now is the living clock and stops once Dying; the *End fields hold the
    /// _now value at which an attack or pause ended.
    /// </summary>
    private float _now, _seeTimer, _turnTime, _stuckTime, _hurtTime, _contactCool, _fidget, _deathTime,
                  _sinceSeen, _pauseEnd, _hitAt, _biteEnd, _beamEnd, _chargeEnd, _pursueTime,
                  _boredAt, _chargeHp;
    private Vector3 _vel, _chargeStart, _chargeTarget, _maneuverGoal;
    /// <summary>
    /// Last four actions, oldest first, kept by Did.
    /// </summary>
    private readonly List<string> _history;
    public int Hits { get; private set; }
    public int Bites { get; private set; }
    public int Beams { get; private set; }
    public int Charges { get; private set; }
    public int Bursts { get; private set; }
    public float DamageDealt { get; private set; }
    /// <summary>
    /// True while the base _timeSinceDamage is under 10; FirstHuntTakeDamage sets it back to 0 on
    /// each hit that does damage.
    /// </summary>
    public bool HitFlash => _timeSinceDamage < 10;
    /// <summary>
    /// Latest recorded action, or empty when none has been recorded.
    /// </summary>
    private string Last => _history.Count > 0 ? _history[^1] : "";

    public EchoesGrenchler(int id, RetroEnemyConfig config, Vector3 position, float yaw, Scene scene,
                           int seed = 0, EntityBase owner = null)
        : base(new EnemyInstanceEntityData(EnemyType.EnBoss_Gremzek, owner), NodeRef.None, scene)
    {
        // The brain cannot be built without a state machine, so a config with none is rejected at
        // once.
        if (config.Fsm == null) throw new InvalidDataException($"{config.Dir}: no state.fsm2");
        Id        = id;
        Config    = config;
        Position  = _home = position;
        Yaw       = yaw;
        // With no seed given, the seed is derived from id, so the same id gives the same random
        // sequence on every run.
        _rng      = new Random(seed != 0 ? seed : id * 7919 + 23);

        _speedMul       = config.F32(P + "6392404e", 1.0f);
        _turnRate       = MathHelper.DegreesToRadians(config.F32(P + "020c78bb", 90.0f));
        _detect         = config.F32(P + "8db77ee4", 30.0f) * Unit;
        // Half of the configured view angle: with 60 degrees the cone spans 30 degrees on each
        // side and the cosine is about 0.866.
        _detectCos      = MathF.Cos(MathHelper.DegreesToRadians(config.F32(P + "83dfc40f", 60.0f)) / 2.0f);
        _leash          = config.F32(P + "3fae47eb", 100.0f) * Unit;
        _contact        = config.F32(P + "d756416e/f2d02613", 5.0f);
        _damageWait     = config.F32(P + "e0cdc7e3", 0.5f);
        _radius         = config.F32(P + "8a6ab139", 1.6f) * Unit;
        _height         = config.F32(P + "3011b5df", 2.5f) * Unit;
        _chargeWait     = config.F32("5d8f2bee", 4.5f);
        _chargeMin      = config.F32("ea4b88c8", 8.0f) * Unit;
        _chargeMax      = config.F32("aa04f0be", 40.0f) * Unit;
        _biteMin        = config.F32("98d5d373", 2.0f) * Unit;
        _biteMax        = config.F32("d89aab05", 8.0f) * Unit;
        _bitePauseMin   = config.F32("2e6096ee", 2.0f);
        _bitePauseMax   = config.F32("6e2fee98", 3.0f);
        _biteRadius     = config.F32("49632b31", 6.0f) * Unit;
        _biteDamage     = config.F32("df636c4b/f2d02613", 20.0f);
        _beamMin        = config.F32("262b2508", 9.0f) * Unit;
        _beamMax        = config.F32("66645d7e", 25.0f) * Unit;
        _beamPauseMin   = config.F32("909e6095", 1.0f);
        _beamPauseMax   = config.F32("d0d118e3", 1.5f);
        _beamDamage     = config.F32("13e30e4d/f2d02613", 10.0f);
        _beamKnock      = config.F32("13e30e4d/555ff80a", 5.0f);
        // Unlike _detectCos the angle is not halved: 45 degrees gives a cosine of about 0.707 off
        // the facing direction.
        _beamCos        = MathF.Cos(MathHelper.DegreesToRadians(config.F32("680ce795", 45.0f)));
        _burstMin       = config.F32("06f7ceed", 0.5f) * Unit;
        _burstMax       = config.F32("46b8b69b", 8.0f) * Unit;
        _burstPauseMin  = config.F32("b0428b70", 1.0f);
        _burstPauseMax  = config.F32("f00dfe06", 1.5f);
        _burstRadius    = config.F32("b00775e6", 20.0f) * Unit;
        _burstDamage    = config.F32("5285db00/f2d02613", 10.0f);
        _burstKnock     = config.F32("5285db00/555ff80a", 10.0f);

        // Configured health and tail health are both multiplied by HealthScale, so 200 becomes
        // 600.
        HpMax = Hp = config.F32(P + "cf90d15e/f0668919", 200.0f) * HealthScale;
        TailHp     = config.F32("04d51e3a", 80.0f) * HealthScale;

        _history = new List<string>();
        Visited = new List<string>();
        // Holds, Enter and DoAction only touch fields set above, so the brain is created last.
        Brain = new Fsm2Runner(config.Fsm)
        {
            Condition = Holds, Entered = Enter, Do = DoAction
        };
    }

    /// <summary>Carapace vulnerability percent for `weapon`.</summary>
    public float Vulnerability(string weapon)
        => Config.F32($"{P}7b71ae90/{weapon}/852d3871", 100.0f);
    /// <summary>Tail-chink vulnerability percent for `weapon`.</summary>
    public float TailVulnerability(string weapon)
        => Config.F32($"0a7326a3/{weapon}/852d3871", 100.0f);

    /// <summary>
    /// Uses the same body placement as EchoesSplinter, so both share one model orientation rule.
    /// </summary>
    public static Matrix4 ModelMatrix(NativeBody body, Vector3 position, float yaw)
        => EchoesSplinter.ModelMatrix(body, position, yaw);

    /// <summary>Scale current and maximum health.</summary>
    public void ScaleHealth(float mul)
    {
        // HpMax, Hp and TailHp are all scaled by the same factor.
        HpMax *= mul;
        Hp    *= mul;
        TailHp *= mul;
        // The engine keeps ushort health, so the value is rounded up and clamped to 1..65535; a
        // small positive Hp such as 0.2 still counts as 1.
        _health = _healthMax = (ushort)Math.Clamp(MathF.Ceiling(Hp), 1, ushort.MaxValue);
    }

    /// <summary>
    /// Clip names, which must match the animation names in the body's data for Duration and
    /// ClipOver to work.
    /// </summary>
    public const string Ready = "B_ready_grenchler", Run = "B_run_grenchler", Walk = "B_walk_grenchler",
                        Sniff = "B_sniff_grenchler", Alert = "B_alert_grenchler",
                        TurnLeft = "B_turn_left_grenchler", TurnRight = "B_turn_right_grenchler",
                        Bite = "A_bite_grenchler", Beam = "A_beam_attack_grenchler",
                        Flinch = "A_flinch_grenchler", Shake = "B_shake_grenchler",
                        KnockOff = "R_knock_off_shell_grenchler", Backstep = "B_step_back_mega_ing_grenchler",
                        Death = "R_land_death_grenchler", HitHeavy = "R_heavy_hitfront_grenchler",
                        HitLight = "R_light_hitfront_grenchler";

    /// <summary>
    /// Runs when the module loads and registers a clip factory that gives Ready as the idle clip
    /// for any body that has a Run clip, and null for other bodies.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void InitClips()
        => BodyClips.Register(b => b.Clip(Run) == null ? null : new BodyClips { Idle = Ready });

    /// <summary>
    /// Clip lengths cached per body directory, shared by every instance, with directory names
    /// compared without regard to case.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, float>> _durations
        = new Dictionary<string, Dictionary<string, float>>(StringComparer.OrdinalIgnoreCase);
    private float Duration(string clip)
    {
        Dictionary<string, float> dict;
        // The cache is static, so the lock keeps concurrent instances from building the same entry
        // twice or corrupting the dictionary.
        lock (_durations)
            if (!_durations.TryGetValue(BodyDir, out dict))
            {
                dict = new Dictionary<string, float>(StringComparer.Ordinal);
                // A missing body directory still caches an empty table, so every clip then reports
                // the 1-second default below.
                if (NativeBody.Exists(BodyDir))
                    foreach ((string c, var a) in NativeBody.Load(BodyDir).Data.Anims)
                        dict[c] = a.Duration;
                _durations[BodyDir] = dict;
            }
        // Unknown clips last 1 second, so ClipOver and the 40% hit timing still finish.
        return dict.TryGetValue(clip, out float d) ? d : 1.0f;
    }

    /// <summary>
    /// Every clip change goes through here, which restarts ClipTime and bumps ClipSerial.
    /// </summary>
    private void Play(string clip, bool loop)
    {
        Clip = clip; ClipLoop = loop; ClipTime = 0;
        ClipSerial++;
    }
    /// <summary>
    /// A looping clip never counts as over, so the AnimOver condition only fires for one-shot
    /// clips.
    /// </summary>
    private bool ClipOver => !ClipLoop && ClipTime >= Duration(Clip);
    private float ClipSpeed(string clip)
    {
        // Per-clip forward speed; any clip not listed gives 0, so the body does not move during
        // it.
        float roots = clip switch { Run => 14.0359f, Walk => 8.0917f, Bite => 2.3438f, Backstep => 4.0650f, _ => 0 };
        return roots * Unit * _speedMul;
    }

    private Vector3 PlayerPos => PlayerEntity.Main.Position;
    private float PlayerDist => (PlayerPos - Position).Length;
    private float AngleTo(Vector3 to)
    {
        Vector3 d = to - Position;
        // Angle from the current facing to the target, wrapped into -pi..pi. It returns 0 when the
        // target is almost straight above or below, where atan2 would be unstable.
        return d.Xz.LengthSquared < 1e-8f ? 0 : Wrap(MathF.Atan2(d.X, d.Z) - Yaw);
    }
    /// <summary>
    /// Brings an angle back into -pi..pi by adding or removing whole turns: 6.0 becomes about
    /// -0.283.
    /// </summary>
    private static float Wrap(float a)
    {
        while (a > MathF.PI) a -= 2 * MathF.PI;
        while (a < -MathF.PI) a += 2 * MathF.PI;
        return a;
    }
    /// <summary>
    /// Both ends are inclusive.
    /// </summary>
    private bool InRange(float min, float max)
    {
        float d = PlayerDist;
        return d >= min && d <= max;
    }
    private bool ClearPath()
    {
        var result = new CollisionResult();
        // Casts a segment from the body's mid-height to 0.8 above the player's position; any hit
        // on scene geometry counts as blocked.
        bool hit = CheckBetweenPoints(Position.AddY(_height * 0.5f), PlayerPos.AddY(0.8f), TestFlags.None, _scene, ref result);
        return !hit;
    }
    /// <summary>
    /// True when the player lies within the given number of degrees either side of the facing
    /// direction.
    /// </summary>
    private bool Facing(float degrees)
        => MathF.Abs(AngleTo(PlayerPos)) <= MathHelper.DegreesToRadians(degrees);

    /// <summary>
    /// Answers the brain's named conditions; arg is only read by Delay. Any name not listed answers
    /// false.
    /// </summary>
    private bool Holds(string name, float arg)
    {
        switch (name)
        {
            // Distance alone, with no view cone or line of sight; those checks are done by
            // SpotPlayer through Sense.
            case "InDetectionRange":       return PlayerDist < _detect && PlayerEntity.Main.Health > 0;
            case "SpotPlayer":             return _canSee;
            case "Attacked":               return _attacked;
            case "AnimOver":               return ClipOver;
            // Uses the time spent in the current state.
            case "Delay":                  return Brain.TimeInState >= arg;
            case "Leash":                  return (Position - _home).Length > _leash;
            case "Stuck":                  return _stuckTime > 0.5f;
            case "TailIntact":             return TailIntact;
            case "ClearPathToPlayer":      return ClearPath();
            case "FacingPlayer":           return Facing(35);
            case "PlayerBehindMe":         return !Facing(90);
            case "TooMuchTurning":         return _turnTime > 2;
            // True for 0.2 s after a hit, but only if the player is outside the front 182 degrees,
            // or 192 degrees once the tail is gone.
            case "JustHit":                return _now < _hitAt + 0.2f && !Facing(TailIntact ? 91 : 96);
            case "TookDamage":             return Hp < _chargeHp;
            // The vertical tolerance doubles once the tail is gone: 3.5 units with it, 7 without.
            // The horizontal distance must lie between _biteMin and _biteMax.
            case "InBiteRange":
            {
                Vector3 d = PlayerPos - Position;
                float horizontal = d.Xz.Length;
                return MathF.Abs(d.Y) <= (TailIntact ? 3.5f : 7.0f) * Unit
                    && horizontal >= _biteMin && horizontal <= _biteMax;
            }
            case "CanBite":                return true;
            case "JustBiteAttacked":       return Last == "bite" && _now < _biteEnd + 0.2f;
            // After 2 s of pursuit the reach doubles, for example 25 to 50 units before scaling.
            case "InBeamRange":            return InRange(_beamMin, _pursueTime > 2 ? _beamMax * 2 : _beamMax);
            // Needs the tail and fewer than three beams among the last four recorded actions, so
            // the beam is never picked again once the tail is lost.
            case "CanBeamAttack":          return TailIntact && Count("beam") < 3;
            case "JustBeamAttacked":       return Last == "beam" && _now < _beamEnd + 0.2f;
            case "InBurstRange":           return InRange(_burstMin, _burstMax);
            case "CanBurstAttack":         return false;
            case "InChargeRange":          return InRange(_chargeMin, _chargeMax);
            // Charges are spaced at least _chargeWait seconds apart, counted from the moment the
            // last Charge state was left.
            case "CanCharge":              return _now > _chargeEnd + _chargeWait;
            // The charge is finished once it has covered more than 90% of the horizontal distance
            // measured at its start: with 20 units to the target it ends after 18.
            case "ChargeFinished":         return (Position - _chargeStart).Xz.Length
                                                  > 0.9f * (_chargeTarget - _chargeStart).Xz.Length;
            // Only applies once the tail is gone; the charge then stops as soon as the player
            // leaves the front 182 degrees or the charge is finished.
            case "AbortCharge":            return !TailIntact && (!Facing(91) || Holds("ChargeFinished", 0));
            case "PauseOver":              return _now > _pauseEnd;
            // _boredAt is rolled between 5 and 13 s each time Pursue is entered.
            case "Bored":                  return TailIntact && _pursueTime > _boredAt;
            // Without the tail this is done at once; otherwise it ends within 0.5 units of the
            // goal or after 3 s in the state.
            case "ManeuverDone":           return !TailIntact || (Position - _maneuverGoal).Xz.Length < 0.5f
                                                  || Brain.TimeInState > 3;
            case "CancelManeuvering":      return Brain.TimeInState > 6;
            case "ShouldBackstep":         return false;
        }
        return false;
    }
    private int Count(string action)
    {
        int n = 0;
        foreach (string s in _history) if (s == action) ++n;
        return n;
    }

    /// <summary>
    /// Appends an action and drops the oldest, so _history never grows past four entries.
    /// </summary>
    private void Did(string action) { _history.Add(action); if (_history.Count > 4) _history.RemoveAt(0); }
    /// <summary>
    /// The only action handled is the one that records a beam; any other name is ignored.
    /// </summary>
    private void DoAction(string name)
    {
        if (name == "SetLastActionAsBeam") Did("beam");
    }

    /// <summary>
    /// Runs on every transition. It stamps when the state being left ended, clears the per-state
    /// flags, then sets up the new state; from is negative on the first entry.
    /// </summary>
    private void Enter(int from, int to)
    {
        string leaving = from >= 0 ? Brain.Machine.States[from].Name : "";
        string s       = Brain.Machine.States[to].Name;
        if (Visited.Count == 0 || Visited[^1] != s) Visited.Add(s);
        // Pause states set their end time far in the past, so the JustBiteAttacked and
        // JustBeamAttacked conditions cannot fire again after a pause.
        switch (leaving)
        {
            case "BiteAttack":        _biteEnd = _now; break;
            case "BeamAttack":        _beamEnd = _now; break;
            case "Charge":            _chargeEnd = _now; break;
            case "PauseBetweenBites": _biteEnd = -1000; break;
            case "PauseBetweenBeams": _beamEnd = -1000; break;
        }
        // Cleared on each entry, so Attacked only reports hits taken since the current state began
        // and each attack can land once.
        _attacked = false;
        _hitLanded = false;
        switch (s)
        {
            case "Lurk": case "Patrol":
                // The first sniff fidget comes after a random 3 to 9 s.
                Play(Ready, true); _fidget = 3 + 6 * (float)_rng.NextDouble(); break;
            case "Turn": _turnTime = 0; Play(Ready, true); break;
            case "Pursue":
                Play(Run, true); _stuckTime = 0; _pursueTime = 0;
                // Resets the stuck and pursuit timers and rolls a new boredom time, so
                // InBeamRange's doubled reach restarts after each fresh pursuit.
                _boredAt = 5 + 8 * (float)_rng.NextDouble(); break;
            case "BiteAttack":  Play(Bite, false);  ++Bites;  Did("bite"); break;
            case "BeamAttack":  Play(Beam, false);  ++Beams;  Did("beam"); break;
            case "BurstAttack": Play(Shake, false); ++Bursts; Did("burst"); break;
            case "Charge":
                Play(Run, true); ++Charges; Did("charge"); _stuckTime = 0;
                // Records the start point, the player's position at this moment and current Hp;
                // ChargeFinished and TookDamage compare against these, so the charge heads for
                // where the player was, not where they move.
                _chargeStart = Position; _chargeTarget = PlayerPos; _chargeHp = Hp; break;
            case "ChargeFailed": Play(Shake, false); break;
            case "PauseBetweenBites": Play(Ready, true);
                _pauseEnd = _now + Lerp(_bitePauseMin, _bitePauseMax, (float)_rng.NextDouble()); break;
            case "PauseBetweenBeams": Play(Ready, true);
                _pauseEnd = _now + Lerp(_beamPauseMin, _beamPauseMax, (float)_rng.NextDouble()); break;
            case "StopBeamAttack": Play(Ready, true); break;
            // Picks a point the same distance from the player as now, swung 0.6 rad one way or the
            // other around the player. For example, away (0,0,10) rotated by +0.6 gives about
            // (-5.65, 0, 8.25).
            case "Maneuver":
            {
                Vector3 tangent;
                {
                    // Flattened so the goal stays on the player's height.
                    Vector3 away = Position - PlayerPos;
                    away.Y = 0;
                    tangent = away;
                }
                float angle = _rng.Next(2) == 0 ? 0.6f : -0.6f;
                float c = MathF.Cos(angle), sn = MathF.Sin(angle);
                _maneuverGoal = PlayerPos + new Vector3(tangent.X * c - tangent.Z * sn, 0, tangent.X * sn + tangent.Z * c);
                Play(Run, true); break;
            }
            case "Taunt":     Play(Alert, false); Did("taunt"); break;
            case "Backstep":  Play(Backstep, false); Did("backstep"); break;
            case "ShakeOff":  Play(Shake, false); break;
            case "Dead":      Play(Death, false); break;
        }
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Called by the base before the first tick. It sets up flags, collision sizes and placement,
    /// then starts the brain, so that the first Enter already sees a valid transform.
    /// </summary>
    protected override void EnemyInitialize()
    {
        Flags = EnemyFlags.Visible | EnemyFlags.CollidePlayer | EnemyFlags.CollideBeam
              | EnemyFlags.NoMaxDistance | EnemyFlags.OnRadar;
        _boundingRadius = _radius;
        _health = _healthMax = (ushort)Math.Clamp(MathF.Ceiling(Hp), 1, ushort.MaxValue);
        // The hurt sphere uses the larger of the radius and half the height and sits just above
        // the feet: with the defaults half is about 0.949.
        float half = Math.Max(_radius, _height / 2);
        _hurtVolumeInit = new CollisionVolume(new Vector3(0, half + 0.05f, 0), half);
        // Kept small enough that the blocking sphere, raised by StepUp, fits under the body
        // height: with the defaults about 0.566.
        _blockRadius = Math.Min(_radius, (_height - StepUp) / 2);
        Face();
        _hurtVolume = CollisionVolume.Transform(_hurtVolumeInit, Transform);
        NodeRef = PickupPlacement.NodeAt(_scene, Position);
        // Starts in the state named Start, or in state 0 when Find gives a negative index.
        Brain.Start(Math.Max(Brain.Find("Start"), 0));
    }

    /// <summary>
    /// A dying Grenchler cannot be targeted even while it is still in the world.
    /// </summary>
    public override bool GetTargetable() => !Dying && base.GetTargetable();

    float _blockRadius;
    const float StepUp = 0.35f;

    /// <summary>
    /// Rebuilds the transform from Yaw and Position; called after every change to either.
    /// </summary>
    private void Face() => SetTransform(EchoesSplinter.Facing(Yaw), Vector3.UnitY, Position);

    /// <summary>
    /// Always returns true, for ignored hits too. Carapace damage scales with Vulnerability; tail
    /// damage uses the raw damage with TailVulnerability, so one hit can wear the tail faster or
    /// slower than the body.
    /// </summary>
    protected override bool FirstHuntTakeDamage(uint damage, EntityBase source)
    {
        if (Dying) return true;
        // Beams whose owner is not a player, including a beam with no owner, are ignored.
        if (source is BeamProjectileEntity beam && beam.Owner?.Type != EntityType.Player) return true;

        string weapon = EchoesSplinter.Family(source);
        // Vulnerability is a percent: 50 gives 0.5, so a 10-point hit removes 5 Hp.
        float mult = Vulnerability(weapon) / 100.0f;
        Effectiveness level = mult <= 0 ? Effectiveness.Ineffective
                            : mult < 1  ? Effectiveness.Reduced
                            : mult > 1  ? Effectiveness.Enhanced
                            :             Effectiveness.Normal;
        (source as BeamProjectileEntity)?.SpawnDamageEffect(level);
        // The effect is shown first, so a hit with zero or negative vulnerability still shows the
        // ineffective effect but deals nothing.
        if (mult <= 0) return true;

        float dealt = damage * mult;
        Hp -= dealt;
        Hits++;
        _attacked = true;
        _hitAt = _now;
        _timeSinceDamage = 0;

        // Death is handled here rather than by the engine; the ushort health is never brought to 0
        // while alive.
        if (Hp <= 0)
        {
            Hp = 0;
            Die(source);
            return true;
        }
        // Clamped to at least 1 so the engine does not remove the enemy before Die runs.
        _health = (ushort)Math.Clamp(MathF.Ceiling(Hp), 1, ushort.MaxValue);

        if (TailIntact)
        {
            TailHp -= damage * TailVulnerability(weapon) / 100.0f;
            if (TailHp <= 0)
            {
                TailHp = 0;
                TailIntact = false;
                // Knocking the tail off returns here, so the light flinch below is skipped and the
                // stun lasts the whole knock-off clip.
                Play(KnockOff, false);
                _hurtTime = Duration(KnockOff);
                return true;
            }
        }
        // Attacks and airborne moments are not interrupted; otherwise a short flinch pauses the
        // brain through _hurtTime.
        if (Grounded && Brain.StateName is not ("Charge" or "BiteAttack" or "BeamAttack" or "BurstAttack"))
        {
            Play(HitLight, false);
            // The stun is the flinch clip's length, capped at 0.6 s.
            _hurtTime = Math.Min(Duration(HitLight), 0.6f);   // flinch, then back to work
        }
        return true;
    }

    /// <summary>
    /// Starts the death sequence without removing the entity. Invincibility and health 1 keep it in
    /// place while the death clip plays, and EnemyProcess sets health to 0 afterwards.
    /// </summary>
    private void Die(EntityBase source)
    {
        Dying = true;
        Flags |= EnemyFlags.Invincible;
        _health = 1;
        _vel = _speed = Vector3.Zero;
        int dead = Brain.Find("Dead");
        // Falls back to playing the death clip directly when the machine has no Dead state.
        if (dead >= 0) Brain.Force(dead); else Play(Death, false);
        // The kill counter stops at its maximum instead of wrapping.
        if (GameState.StorySave.Stats.EnemyKills != uint.MaxValue) GameState.StorySave.Stats.EnemyKills++;
        // The killer's slot is only known for player beams; any other source reports -1.
        if (GameEvents.Any)
            GameEvents.Raise("enemy_killed", "mp2:Grenchler", Id, ((source as BeamProjectileEntity)?.Owner as PlayerEntity)?.SlotIndex ?? -1);
    }

    /// <summary>
    /// Fixed 1/60-second step. It senses, ticks the brain or counts down a stun, then moves,
    /// grounds, applies touch damage and updates facing, in that order.
    /// </summary>
    protected override void EnemyProcess()
    {
        // ClipTime advances even while dying, so the death clip's timing runs on.
        ClipTime += 1 / 60.0f;
        if (_contactCool > 0) _contactCool -= 1 / 60.0f;
        if (Dying)
        {
            _speed = Vector3.Zero;
            _deathTime += 1.0f / 60;
            // Health drops to 0 only 0.3 s after the death clip ends.
            if (_deathTime >= Duration(Death) + 0.3f) _health = 0;
            return;
        }
        // _now stops while dying, so every timer based on it stands still after death.
        _now += 1 / 60.0f;
        if (Brain.StateName == "Pursue") _pursueTime += 1 / 60.0f;
        Sense();
        // Position at the start of the tick, used by the stuck check below.
        Vector3 before = Position;
        // During a stun the brain does not tick and Act is skipped, so the state does not change
        // and the body stands still.
        if (_hurtTime > 0)
        {
            _hurtTime -= 1.0f / 60;
            // When the stun ends, the clip is put back to match whatever state the brain is in.
            if (_hurtTime <= 0) Resume();
            _speed = Vector3.Zero;
        }
        else
        {
            Brain.Tick(1.0f / 60);
            Act();
        }
        // Ground runs after Act so it can fit the planned _speed to floors and walls; Contact and
        // Face follow.
        Ground();
        Contact();
        Face();
        if (Brain.StateName is "Pursue" or "Charge" or "Maneuver")
        {
            float step = ClipSpeed(Run) * (1.0f / 60);
            float moved = (Position + _speed - before).Xz.Length;
            // Counts as stuck while the planned horizontal move is under 20% of a running step;
            // any larger move resets the count, and Stuck fires after 0.5 s.
            _stuckTime = moved < step * 0.2f ? _stuckTime + 1.0f / 60 : 0;
        }
    }

    /// <summary>
    /// Restores the clip after a flinch or knock-off stun: running for moving states, nothing for
    /// Dead, Ready otherwise.
    /// </summary>
    private void Resume()
    {
        switch (Brain.StateName)
        {
            case "Pursue": case "Charge": case "Maneuver": Play(Run, true); break;
            case "Dead": break;
            default: Play(Ready, true); break;
        }
    }

    /// <summary>
    /// Sight is tested every 0.4 s, and _canSee keeps its last answer in between; a dead player
    /// clears it.
    /// </summary>
    private void Sense()
    {
        _seeTimer -= 1.0f / 60;
        _sinceSeen += 1.0f / 60;
        if (_seeTimer > 0) return;
        _seeTimer = 0.4f;
        PlayerEntity player = PlayerEntity.Main;
        _canSee = false;
        if (player.Health <= 0) return;
        Vector3 to = player.Position - Position;
        if (to.LengthSquared > _detect * _detect) return;
        Vector3 horizontal = new(to.X, 0, to.Z);
        // The cone test is skipped when the player is almost straight above or below, where the
        // horizontal direction would not be defined.
        if (horizontal.LengthSquared > 1e-6f
            && Vector3.Dot(horizontal.Normalized(), EchoesSplinter.Facing(Yaw)) < _detectCos - 1e-4f)
            return;
        // Only a clear line to the player completes sighting; _sinceSeen restarts each time it
        // does.
        _canSee = ClearPath();
        if (_canSee) _sinceSeen = 0;
    }

    /// <summary>
    /// Turns by at most rate/60 radians per tick: 90 degrees per second turns 1.5 degrees per tick,
    /// and smaller offsets are closed exactly.
    /// </summary>
    private void TurnToward(Vector3 to, float rate)
    {
        float want = AngleTo(to);
        float step = rate * 1.0f / 60;
        Yaw = Wrap(Yaw + Math.Clamp(want, -step, step));
    }

    /// <summary>
    /// Turns the current brain state into facing, a planned move in _speed and timed attack checks;
    /// any state not listed plans no move.
    /// </summary>
    private void Act()
    {
        Vector3 step = Vector3.Zero;
        switch (Brain.StateName)
        {
            case "Lurk": case "Patrol":
                _fidget -= 1.0f / 60;
                // Returns to Ready after a one-shot sniff ends.
                if (Clip != Ready && ClipOver) Play(Ready, true);
                if (_fidget <= 0)
                {
                    Play(Sniff, false);
                    _fidget = 3 + 6 * (float)_rng.NextDouble();
                }
                break;
            case "Turn":
            {
                float want = AngleTo(PlayerPos);
                // Targets more than 120 degrees away turn at the base rate; closer ones turn 2.5
                // times faster.
                bool slow = MathF.Abs(want) > MathHelper.DegreesToRadians(120);
                TurnToward(PlayerPos, _turnRate * _speedMul * (slow ? 1 : 2.5f));
                _turnTime += 1.0f / 60;
                // Within 15 degrees the Ready clip is shown; otherwise a positive angle shows
                // TurnLeft and a negative one TurnRight.
                string look = MathF.Abs(want) < MathHelper.DegreesToRadians(15) ? Ready
                            : want > 0 ? TurnLeft : TurnRight;
                if (look != Clip) Play(look, true);
                break;
            }
            case "Pursue":
                TurnToward(PlayerPos, _turnRate * _speedMul);
                step = EchoesSplinter.Facing(Yaw) * ClipSpeed(Run);
                break;
            case "Charge":
                // Steers toward the target fixed at the start of the charge, at 2.5 times the turn
                // rate and without _speedMul.
                TurnToward(_chargeTarget, _turnRate * 2.5f);
                step = EchoesSplinter.Facing(Yaw) * ClipSpeed(Run);
                break;
            case "Maneuver":
                TurnToward(_maneuverGoal, _turnRate * 2);
                step = EchoesSplinter.Facing(Yaw) * ClipSpeed(Run);
                break;
            case "BiteAttack":
                TurnToward(PlayerPos, _turnRate * 0.5f);
                step = EchoesSplinter.Facing(Yaw) * ClipSpeed(Bite);
                // The hit is checked once, 40% of the way into the bite clip.
                if (!_hitLanded && ClipTime >= Duration(Bite) * 0.4f)
                {
                    _hitLanded = true;
                    // Needs the player inside the bite radius and in front: a dot above 0.3 is
                    // about 72.5 degrees either side.
                    if (PlayerDist < _biteRadius
                        && Vector3.Dot((PlayerPos - Position).Normalized(), EchoesSplinter.Facing(Yaw)) > 0.3f)
                        Hurt(_biteDamage, false);
                }
                break;
            case "BeamAttack":
            {
                TurnToward(PlayerPos, _turnRate * 0.5f);
                if (!_hitLanded && ClipTime >= Duration(Beam) * 0.4f)
                {
                    _hitLanded = true;
                    Vector3 to = PlayerPos - Position;
                    // Reach is 1.2 times the beam's max range, within the _beamCos cone and with a
                    // clear line; knockback applies when the configured knock value is positive.
                    if (to.Length <= _beamMax * 1.2f
                        && Vector3.Dot(to.Normalized(), EchoesSplinter.Facing(Yaw)) >= _beamCos
                        && ClearPath())
                        Hurt(_beamDamage, _beamKnock > 0);
                }
                break;
            }
            case "BurstAttack":
                // Hits everything within the radius with a clear line, with no facing check.
                if (!_hitLanded && ClipTime >= Duration(Shake) * 0.4f)
                {
                    _hitLanded = true;
                    if (PlayerDist < _burstRadius && ClearPath())
                        Hurt(_burstDamage, _burstKnock > 0);
                }
                break;
            case "PauseBetweenBites": case "PauseBetweenBeams":
                TurnToward(PlayerPos, _turnRate);
                break;
            case "Backstep":
                step = -EchoesSplinter.Facing(Yaw) * ClipSpeed(Backstep);
                break;
        }
        // In the air, downward speed builds by 20.755 per second each tick and the planned move
        // follows it; on the ground the move comes from the state's step alone.
        if (!Grounded)
        {
            _vel.Y -= 20.755f * (1.0f / 60);
            _speed = _vel * (1.0f / 60);
        }
        else
        {
            _vel = Vector3.Zero;
            _speed = step * (1.0f / 60);
        }
        // Runs last so the player spacing applies to the final planned move.
        KeepApart();
    }

    /// <summary>
    /// Damage is rounded with a minimum of 1, and the total and cooldown only change when
    /// ContactDamagePlayer returns true.
    /// </summary>
    private void Hurt(float dmg, bool knockback)
    {
        if (ContactDamagePlayer((uint)Math.Max(1, MathF.Round(dmg)), knockback))
        {
            DamageDealt += dmg;
            _contactCool = _damageWait;
        }
    }

    /// <summary>
    /// Stops the planned horizontal move from pushing into the player.
    /// </summary>
    private void KeepApart()
    {
        Vector2 toPlayer = PlayerPos.Xz - Position.Xz;
        // Contact distance: the body's half size plus the player's sphere radius, less 0.25 so the
        // two may overlap a little.
        float limit = Math.Max(_radius, _height / 2) + PlayerEntity.Main.Volume.SphereRadius - 0.25f;
        float distance = toPlayer.Length;
        // Skips the work when the player is too far to reach this tick or sits almost exactly on
        // top.
        if (distance < 1e-4f || distance > limit + _speed.Xz.Length) return;
        Vector2 dir = toPlayer / distance;
        Vector2 sp = _speed.Xz;
        float along = Vector2.Dot(sp, dir);
        // Only the part of the move aimed at the player beyond the remaining gap is removed:
        // distance 2, limit 1.5 and 0.8 toward the player leave 0.5, so 0.3 is taken off.
        float allowed = MathF.Max(0, distance - limit);
        if (along > allowed) sp -= dir * (along - allowed);
        _speed = new Vector3(sp.X, _speed.Y, sp.Y);
    }

    private void Ground()
    {
        Vector3 goal = Position + _speed;
        bool contact = false, blocked = false;
        // The blocking pass runs with the smaller _blockRadius, and the usual radius is put back
        // right after.
        float savedRadius = _boundingRadius;
        _boundingRadius = _blockRadius;
        // The test point is raised by StepUp plus the block radius, so the sphere sits above low
        // steps instead of being blocked by them.
        HandleBlockingCollision(goal.AddY(StepUp + _blockRadius), _hurtVolume, true, ref contact, ref blocked);
        _boundingRadius = savedRadius;
        // Recomputed so the floor probe below uses _speed as it stands after the blocking pass.
        goal = Position + _speed;

        // While rising there is no probe, so a jump is not snapped back down; otherwise the probe
        // reaches 0.3 below plus this tick's fall.
        float down = _vel.Y > 0 ? 0 : 0.3f + MathF.Max(0, -_speed.Y);
        var result = new CollisionResult();
        // Casts from 0.6 of the height above the goal down to the probe depth; only surfaces whose
        // normal Y is over 0.5 count as floor.
        if (down > 0
            && CheckBetweenPoints(goal.AddY(_height * 0.6f), goal.AddY(-down), TestFlags.None, _scene, ref result)
            && result.Plane.Y > 0.5f)
        {
            // Sets the vertical move so the body lands exactly on the floor that was found.
            _speed.Y = result.Position.Y - Position.Y;
            if (!Grounded) { Grounded = true; _vel = Vector3.Zero; }
        }
        else if (Grounded)
        {
            Grounded = false;
            // On walking off a ledge, the last move is turned back into a per-second velocity so
            // the fall keeps the forward speed.
            _vel = _speed / (1.0f / 60);
        }
    }

    /// <summary>
    /// Applies touch damage when the base reports contact with the main player and the cooldown has
    /// run out; touching during a charge also knocks back.
    /// </summary>
    private void Contact()
    {
        if (_contactCool > 0 || !HitPlayers[PlayerEntity.Main.SlotIndex]) return;
        Hurt(_contact, Brain.StateName == "Charge");
    }
}
