using System.Collections.Generic;
using System.Runtime.CompilerServices;
using OpenTK.Mathematics;
using MphRead;
using MphRead.Entities;

namespace MphRecomp.Multiplayer.Net;

// Client side display smoothing: remote seats drawn slightly in the past. Snapshots arrive at the
// host's rate, but the client renders at 60 per second, so without this a moving seat sits still
// for part of a render and then jumps the whole accumulated distance in one frame - a jittery,
// stuttering walk even on a good connection. We keep a ring of each seat's poses with the frame
// they were true on the host's own clock, and draw each seat at a render tick a few frames
// behind, interpolating between the poses held either side of it, so the step lands evenly instead.
// Only remote seats are touched, through PlayerEntity's net write seam (NetSetPose).
public sealed class RemoteSmoothing
{
    public static bool Enabled { get; set; } = true;

    // Hold a seat at the first pose of its new life while the render tick is still before it,
    // instead of drawing it back where it died and then sliding it away again.
    public static bool RespawnHold { get; set; } = true;

    // How the render tick is read. False keeps the arrival clock; true eases a read point behind
    // the newest snapshot's tick. Always on under FruitySync.
    private static bool _fruityRead = false;

    public static bool FruityRead
    {
        get => _fruityRead || FruitySync.On;
        set => _fruityRead = value;
    }

    // Where the walk rests instead of chasing each snapshot (see Steady).
    public static bool SteadyOn { get; set; } = true;

  public int DelayFrames => FruityRead ? _fpDelay : _delay;

  private struct Pose
  {
    public uint Tick;
    public Vector3 Position;
    public Vector3 Speed;
    public Vector3 Facing;
    public Vector3 Up;
    public float Yaw;
    public float Pitch;
    public byte Epoch;
    public byte Flags;
    public bool Alive;
  }

  // A seat drawn at or past its newest pose, kept until a later pose shows where it truly was.
  private struct Late
  {
    public int Seat;
    public long Tick;
    public Vector3 RanOn;
    public Vector3 Held;
  }

  private const int Ring = 64;
  private const int MinDelay = 2;
  private const int MaxDelay = 20;
  private const int Window = 256;
  // Only offsets this recent count, so a spread a long lag once left does not set the delay long
  // after the network has healed.
  private const int WindowSteps = 240;
  /// <summary>
  /// Sized for 16 seats; Add and ApplyPoses ignore any seat past that.
  /// </summary>
  private readonly Vector3[] _steadyAt = new Vector3[16];
  private readonly Vector3[] _steadySpeed = new Vector3[16];
  private readonly bool[] _steadyOn = new bool[16];
  private readonly Pose[,] _poses = new Pose[16, Ring];
  private readonly int[] _count = new int[16];
  private readonly int[] _head = new int[16];
  private readonly long[] _offsets = new long[Window];
  private readonly long[] _offsetSteps = new long[Window];
  private int _offsetCount, _offsetAt;
  private uint _lastTick;
  private int _interval = 2;
  private int _delay = 3;
  private int _delayWant = 3;
  private int _delayEase;
  /// <summary>
  /// long.MinValue marks that no snapshot has arrived yet; Apply and RenderTick wait on it.
  /// </summary>
  private long _clockOffset = long.MinValue;
  private readonly List<Late> _late = new List<Late>();
  private long _lastRender = long.MinValue;
  private double _lastRenderExact = double.NaN;

  // Counters for Summary.
  private long _seatSteps;
  private long _lateSteps;
  private long _judged;
  private double _ranOnSum;
  private double _heldSum;
  private float _ranOnMax;
  private float _heldMax;
  private long _renderSteps;
  private long _renderBack;
  private long _renderBackFrames;
  private long _renderStill;
  private long _renderSkip;
  private double _renderDevSum;
  private double _renderDevMax;
  private long _beforeLife;
  private long _beforeLifeFar;

  private const double FpCorrection = 0.05;
  private const double FpSnap = 10.0;
  private const int FpMinDelay = 2;
  private const int FpMaxDelay = 8;
  private const int FpGrowGap = 30;
  private const int FpShrinkAfter = 240;
  /// <summary>
  /// FruitySync.On is read once, at construction.
  /// </summary>
  private int _fpDelay = FruitySync.On ? FpMinDelay : 3;
  private double _fpRead; // where the client currently is in the host's fractional time
  private bool _fpInit;
  private int _fpClean;
  private int _fpSinceGrow = FpGrowGap; // lets the first underrun grow the delay at once

  // Steady walk: where a remote seat rests instead of chasing each snapshot.
  private const float SteadyPull = 0.4f;
  private const float SteadySpeed = 0.1f;
  private const float SteadyFar = 3f;
  private double _steadySum;
  private float _steadyMax;
  private int _steadyCount;
  private int _steadyOver;

  // The arrival clock: the delay eases toward its target one frame at a time - growing after 10
  // steps, shrinking after FpGrowGap - rather than jumping the whole distance in one frame.
  private long Legacy(long step)
  {
    if (_delay != _delayWant)
    {
      if (++_delayEase >= (_delayWant > _delay ? 10 : FpGrowGap))
      {
        _delayEase = 0;
        _delay += System.Math.Sign(_delayWant - _delay);
      }
    }
    return RenderTick(step);
  }

  // The host tick the remote seats are drawn at, or 0 before the clock is known.
  public long RenderTick(long step) => FruityRead
    ? _fpInit ? (long)System.Math.Floor(_fpRead) : 0
    : _clockOffset == long.MinValue ? 0 : step - _clockOffset - _delay;

  /// <summary>
  /// Averages are left out while their counts are zero, so nothing divides by zero.
  /// </summary>
  public string Summary()
  {
    var s = new string[8];
    s[0] = $"smoothing ({(FruityRead ? "fruity read point" : "arrival clock")}): delay {DelayFrames} f, ";
    s[1] = _steadyCount != 0
      ? $"steady walk off the snapshots' place avg {_steadySum / _steadyCount:0.000} max {_steadyMax:0.00} u, over 0.5 u {_steadyOver * 100.0 / _steadyCount:0.0}%; " : "";
    s[2] = _renderSteps != 0
      ? $"drawn tick off +1 avg {_renderDevSum / _renderSteps:0.000} max {_renderDevMax:0.00}; " : "";
    s[3] = $"drawn tick of {_renderSteps} steps: back {_renderBack} ({_renderBackFrames} f), ";
    s[4] = $"still {_renderStill}, skipped ahead {_renderSkip}; before a seat's life {_beforeLife} seat-steps ({_beforeLifeFar} over 2 u off its spawn";
    s[5] = RespawnHold ? ", held there" : ", drawn there";
    s[6] = $"); past the newest snapshot {_lateSteps} of {_seatSteps} seat-steps";
    s[7] = _judged != 0
      ? $" ({_judged} judged: drawn off avg {_ranOnSum / _judged:0.00} max {_ranOnMax:0.00}, " +
        $"newest pose off avg {_heldSum / _judged:0.00} max {_heldMax:0.00})" : "";
    return string.Concat(s);
  }

  public void Add(Snapshot snap, int local, long step)
  {
    // A replayed or jumbled snapshot would hand the clock a zero or negative gap and drag the
    // delay with it.
    if (snap.Tick <= _lastTick && _lastTick != 0) return;
    // The gap is positive thanks to the check above; a 2-tick gap gives interval 2, and any gap is
    // held to 1..6.
    if (_lastTick != 0) _interval = (int)System.Math.Clamp(snap.Tick - _lastTick, 1, 6);
    _lastTick = snap.Tick;
    for (int s = 0; s < snap.Seats.Length && s < 16; s++)
    {
      // The local seat never enters a ring, so ApplyPoses finds its count zero as well.
      if (s == local) continue;
      ref PlayerNetState q = ref snap.Seats[s];
      // Appending writes at head plus count; once the ring is full that slot is the head itself,
      // so the head moves on and the oldest pose is overwritten.
      int slot = (_head[s] + _count[s]) % Ring;
      if (_count[s] == Ring) _head[s] = (_head[s] + 1) % Ring;
      else _count[s]++;
      _poses[s, slot] = new Pose {
        Tick = snap.Tick, Position = q.Position, Speed = q.Speed, Facing = q.Facing, Up = q.Up,
        Yaw = q.Yaw, Pitch = q.Pitch, Epoch = q.AimEpoch, Flags = q.Flags,
        Alive = q.Health > 0 && (q.Flags & 2) != 0 };
    }
    // Clock offset: the low of (arrival step - snapshot tick) over the recent window.
    _offsets[_offsetAt] = step - snap.Tick;
    _offsetSteps[_offsetAt] = step;
    _offsetAt = (_offsetAt + 1) % Window;
    _offsetCount = System.Math.Min(_offsetCount + 1, Window);
    long min = long.MaxValue, max = long.MinValue;
    for (int i = 0; i < _offsetCount; i++)
    {
      // The entry just written has an age of zero, so min and max always leave their sentinels.
      if (step - _offsetSteps[i] >= WindowSteps) continue;
      min = System.Math.Min(min, _offsets[i]);
      max = System.Math.Max(max, _offsets[i]);
    }
    _clockOffset = min;
    // The delay wanted: the snapshot interval plus the spread of the arrival clock plus one frame
    // of margin.
    _delayWant = (int)System.Math.Clamp(_interval + (max - min) + 1, MinDelay, MaxDelay);
  }

  public void Apply(long step, int local)
  {
    // Nothing to draw until a snapshot has set the clock.
    if (_clockOffset == long.MinValue) return;
    // The arrival clock yields whole ticks, so blends move only in whole steps there; the read
    // point is fractional.
    double render = FruityRead ? FruitySteps() : Legacy(step);
    long exact = (long)System.Math.Floor(render);
    if (_lastRender != long.MinValue)
    {
      _renderSteps++;
      // d is negative here, so the frames moved back are added as a positive count.
      long d = exact - _lastRender;
      if (d < 0) { _renderBack++; _renderBackFrames -= d; }
      else if (d == 0) _renderStill++;
      else if (d > 1) _renderSkip++;
      // How far this frame's render tick strays from advancing exactly one tick.
      double dev = System.Math.Abs(render - _lastRenderExact - 1);
      _renderDevSum += dev;
      _renderDevMax = System.Math.Max(_renderDevMax, dev);
    }
    _lastRender = exact;
    _lastRenderExact = render;
    // Judge runs before ApplyPoses, so it scores earlier frames' late draws against poses that
    // have since arrived, never one added this frame.
    Judge();
    ApplyPoses(render, local);
  }

  // Fruity's read point: advances a step per frame and eases 5% toward the newest snapshot's tick
  // less the delay, snapping only when more than FpSnap steps off.
  private double FruitySteps()
  {
    double target = _lastTick;
    double want = target - _fpDelay;
    if (!_fpInit) { _fpInit = true; _fpRead = want; }
    else
    {
      // Example: read 100 and want 103; after the step the read is 101, the width 2, and it eases
      // to 101.1.
      _fpRead += 1;
      double width = want - _fpRead;
      if (System.Math.Abs(width) > FpSnap) _fpRead = want;
      else _fpRead += width * FpCorrection;
    }
    _fpSinceGrow++;
    // The delay itself: an underrun means the newest snapshot has not arrived by the time the
    // client needs it, so the delay grows (at most once per FpGrowGap steps) and shrinks only
    // after FpShrinkAfter steps with none.
    if (_fpRead >= target)
    {
      _fpRead = target;
      _fpClean = 0;
      if (_fpSinceGrow >= FpGrowGap && _fpDelay < FpMaxDelay) { _fpDelay++; _fpSinceGrow = 0; }
    }
    else if (++_fpClean >= FpShrinkAfter && _fpDelay > FpMinDelay) { _fpDelay--; _fpClean = 0; }
    return _fpRead;
  }

  private void ApplyPoses(double render, int local)
  {
    for (int i = 0; i < 16 && i < PlayerEntity.MaxPlayers; i++)
    {
      if (i == local || _count[i] == 0) continue;
      var p = PlayerEntity.Players[i];
      // Unloaded players are skipped, but their poses keep filling the ring.
      if (!p.LoadFlags.TestFlag(LoadFlags.IsLoaded)) continue;
      ref Pose latest = ref _poses[i, (_head[i] + _count[i] - 1) % Ring];
      _seatSteps++;
      if (render >= latest.Tick)
      {
        // Past the newest pose: held there, and remembered so Judge can score it later.
        _lateSteps++;
        // Capped so entries for a seat that stops getting newer poses cannot grow the list without
        // bound.
        if (_late.Count < 4096)
          _late.Add(new Late { Seat = i, Tick = (long)System.Math.Floor(render), RanOn = p.Position, Held = latest.Position });
        p.NetSetPose(Steady(i, p, latest.Position, true), latest.Speed, latest.Facing, latest.Up, latest.Yaw, latest.Pitch);
        continue;
      }
      // A seat that is standing again after dying: while the render tick is still before its new
      // life's first pose, that pose is held rather than blended up from the corpse.
      if (p.Health > 0 && latest.Alive)
      {
        // b walks back to the first pose of the current alive run, and stays above zero only when
        // an earlier pose in the ring was not alive.
        int b = _count[i] - 1;
        while (b > 0 && _poses[i, (_head[i] + b - 1) % Ring].Alive) b--;
        ref Pose fresh = ref _poses[i, (_head[i] + b) % Ring];
        if (b > 0 && render < fresh.Tick)
        {
          _beforeLife++;
          int e = b - 1;
          while (e > 0 && _poses[i, (_head[i] + e) % Ring].Tick > render) e--;
          // Counted only: the pose at or before the render tick lies over 2 units (squared length
          // 4) from the spawn pose.
          if ((_poses[i, (_head[i] + e) % Ring].Position - fresh.Position).LengthSquared > 4f) _beforeLifeFar++;
          if (RespawnHold)
          {
            Set(p, in fresh);
            // Clearing _steadyOn makes the walk restart at the raw pose instead of pulling from
            // the old place.
            _steadyOn[i] = false;
            continue;
          }
        }
      }
      // The first pose after the render tick, and the one before it.
      int k = _count[i] - 1;
      while (k > 0 && _poses[i, (_head[i] + k - 1) % Ring].Tick > render) k--;
      ref Pose newer = ref _poses[i, (_head[i] + k) % Ring];
      if (k == 0) { Set(p, in newer); _steadyOn[i] = false; continue; }

      ref Pose older = ref _poses[i, (_head[i] + k - 1) % Ring];
      // A respawn or a change in the low flag bits between the two is never blended across - a
      // lerp there would sweep across the map before snapping.
      if (newer.Epoch != older.Epoch || (newer.Flags & 7) != (older.Flags & 7) ||
          newer.Tick <= older.Tick)
      { Set(p, in (render - older.Tick < newer.Tick - render ? ref older : ref newer)); _steadyOn[i] = false; continue; }
      // Example: older at tick 100, newer at 102 and render 101.5 give t = 0.75.
      float t = System.Math.Clamp((float)((render - older.Tick) / (newer.Tick - older.Tick)), 0f, 1f);
      Vector3 facing = Vector3.Lerp(older.Facing, newer.Facing, t);
      Vector3 up = Vector3.Lerp(older.Up, newer.Up, t);
      // Example: yaw 170 to -170 differs by -340, which wraps to 20, so the blend passes through
      // 180.
      float yaw = older.Yaw + Wrap(newer.Yaw - older.Yaw) * t;
      // Facing and up are renormalized after the lerp; when opposite vectors cancel to near zero
      // the newer one is used. Pitch blends straight, without wrapping.
      p.NetSetPose(Steady(i, p, Vector3.Lerp(older.Position, newer.Position, t), false),
        Vector3.Lerp(older.Speed, newer.Speed, t),
        facing.LengthSquared > 1e-6f ? facing.Normalized() : newer.Facing,
        up.LengthSquared > 1e-6f ? up.Normalized() : newer.Up,
        yaw, older.Pitch + (newer.Pitch - older.Pitch) * t);
    }
  }

  // The steady walk: the place the player model is drawn at, which is pulled toward the raw pose
  // and carries its own speed instead of chasing each snapshot. Restarts at the raw pose when it
  // falls more than SteadyFar behind; a held pose adds no speed.
  private Vector3 Steady(int i, PlayerEntity p, Vector3 raw, bool held)
  {
    // The walk only runs under FruitySync; a dead seat, or the walk switched off, draws the raw
    // pose and restarts the walk next time.
    if (!SteadyOn || !FruitySync.On || p.Health == 0) { _steadyOn[i] = false; return raw; }
    Vector3 ran = _steadyAt[i] + _steadySpeed[i];
    Vector3 off = raw - ran;
    // Written as !(<=) so a NaN distance also restarts. Example on one axis: at 0, speed 0.1, raw
    // 0.5 gives ran 0.1 and off 0.4, so at becomes 0.26 and speed 0.14.
    if (!_steadyOn[i] || !(off.Length <= SteadyFar))
    { _steadyOn[i] = true; _steadyAt[i] = raw; _steadySpeed[i] = Vector3.Zero; return raw; }
    _steadyAt[i] = ran + off * SteadyPull;
    if (!held) _steadySpeed[i] += off * SteadySpeed;
    float d = (_steadyAt[i] - raw).Length;
    _steadySum += d; _steadyMax = System.MathF.Max(_steadyMax, d); _steadyCount++;
    if (d > 0.5f) _steadyOver++;
    return _steadyAt[i];
  }

  // Scores each late draw once a pose past its tick has arrived: how far the drawn place and the
  // newest pose then were from where the seat truly was.
  private void Judge()
  {
    // Walks backward so RemoveAt does not skip entries.
    for (int n = _late.Count - 1; n >= 0; n--)
    {
      Late late = _late[n];
      int s = late.Seat;
      int k = _count[s] - 1;
      // The entry waits while the seat has no pose newer than its tick; once one exists it is
      // removed, even if it then cannot be scored.
      if (k < 1 || _poses[s, (_head[s] + k) % Ring].Tick <= late.Tick) continue;
      _late.RemoveAt(n);
      while (k > 0 && _poses[s, (_head[s] + k - 1) % Ring].Tick > late.Tick) k--;
      if (k == 0) continue;
      ref Pose older = ref _poses[s, (_head[s] + k - 1) % Ring];
      ref Pose newer = ref _poses[s, (_head[s] + k) % Ring];
      if (older.Epoch != newer.Epoch || newer.Tick <= older.Tick) continue;
      Vector3 truth = Vector3.Lerp(older.Position, newer.Position, (late.Tick - older.Tick) / (float)(newer.Tick - older.Tick));
      float ranOn = (late.RanOn - truth).Length;
      float held = (late.Held - truth).Length;
      _judged++;
      _ranOnSum += ranOn;
      _heldSum += held;
      _ranOnMax = System.Math.Max(_ranOnMax, ranOn);
      _heldMax = System.Math.Max(_heldMax, held);
    }
  }

  private static void Set(PlayerEntity p, in Pose pose)
    => p.NetSetPose(pose.Position, pose.Speed, pose.Facing, pose.Up, pose.Yaw, pose.Pitch);

  // Wrapped difference for the yaw lerp: degrees, into -180..+180, so a lerp between headings
  // either side of the +/-180 seam takes the short way round.
  private static float Wrap(float degrees)
    => degrees - 360f * System.MathF.Floor((degrees + 180f) / 360f);
}
