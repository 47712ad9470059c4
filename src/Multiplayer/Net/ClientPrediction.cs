using MphRead;
using MphRead.Entities;
using MphRecomp.Campaign;
using OpenTK.Mathematics;

namespace MphRecomp.Multiplayer.Net;

// The guest's reconciliation. The host acknowledges inputs by sequence; the guest keeps each input and
// where it left the guest, and when the host's position for an acknowledged input differs, the error
// is spliced into every later recorded frame and eased in through `Pending`.
public sealed class ClientPrediction
{
  /// <summary>
  /// Must stay a power of two, because slots are picked with `seq &amp; (Size - 1)`; at 128, seq 5
  /// and seq 133 share a slot.
  /// </summary>
  private const int Size = 128;
  private const float DeadZone = 0.01f;
  // Past this the pending error is applied in one go; below it, a share per frame.
  private const float SnapNow = 2f;
  private const float BlendPerFrame = 0.3f;
  // A morph ball guest's height error this small is not a correction.
  private const float AltHeightDeadZone = 0.25f;
  // More than a blend should carry: the host's answer replaces the guest's position.
  private const float SnapError = 4f;
  // A divergence above this for DivergeFrames running is not an error but a different run.
  public const float DivergeUnits = 30f;
  private const int DivergeFrames = 60;
  private int _diverged;
  // Horizontal speed difference that starts a report hold.
  private const float PushGap = 0.08f;
  private const int HoldFrames = 30;
  private const int GuestPushFrames = 150;
  private static bool _fruityCorrect = false;
  public static bool FruityCorrect
  {
    // FruitySync.On forces this on whatever the setter was given.
    get { return _fruityCorrect || FruitySync.On; }
    set { _fruityCorrect = value; }
  }
  public int Diverges { get; private set; }
  // Set while the host's speed disagrees with the guest's run.
  public bool HoldReports => !FruitySync.On && _newest < _holdUntil;
  public int Holds { get; private set; }
  public int GuestPushIgnored { get; private set; }
  public int GuestPushes { get; private set; }
  // A push the guest's own run integrates: small errors within the window are left alone.
  public void GuestPush() { _guestPushUntil = _newest + GuestPushFrames; GuestPushes++; }
  private const float GuestPushDeadZone = 1f;
  private int _guestPushUntil = -1;
  private int _holdUntil = -1;
  public static bool AltHeightFix { get; set; } = true;
  // On: only the position error is carried, not the speed difference.
  public static bool SpeedFix { get; set; } = true;
  // Past SnapError, the run jumps to where the host is rather than blending in error.
  public static bool SnapFix { get; set; } = true;
  public static bool ClientPushes { get; set; } = true;

  private struct Entry
  {
    public int Seq;
    public Vector3 Position;
    public Vector3 Speed;
    public int InputKey;
  }

  private readonly Entry[] _history = new Entry[Size];
  private int _newest = -1;
  private int _validFrom;
  private Vector3 _pending;

  public ClientPrediction()
  {
    for (int i = 0; i < Size; i++)
    {
      _history[i].Seq = -1;
    }
  }

  public Vector3 Pending => _pending;
  public int Corrections { get; private set; }
  public int Skipped { get; private set; }
  public int Restarts { get; private set; }
  public float ErrorSum { get; private set; }
  public float ErrorMax { get; private set; }

  // Level entry: everything recorded before this sequence describes a place that is not this one
  public void Restart(int nextSeq)
  {
    // Older entries stay in the ring but fail the `_validFrom` check from now on.
    _validFrom = nextSeq;
    _pending = Vector3.Zero;
    Restarts++;
  }

  public ReconcileResult Reconcile(Snapshot snap, int local, PlayerEntity me)
  {
    // A negative InputAck means the host has acknowledged nothing yet.
    if (snap.InputAck < 0 || local >= snap.Seats.Length || me.Health == 0)
    {
      return ReconcileResult.NotCompared;
    }
    if ((snap.Seats[local].Flags & 2) == 0 || snap.Seats[local].Health == 0)
    {
      return ReconcileResult.NotCompared;
    }

    int newest = NewestSeq();
    if (newest < 0)
    {
      return ReconcileResult.NotCompared;
    }
    // Widens the host's 16-bit ack to the full sequence nearest the newest recorded one. Example:
    // newest 70000 (low 16 bits 4464), ack 4460 gives (ushort)(4460 - 4464) = 65532, as short -4,
    // so ackSeq is 69996. This holds only while the ack lies within 32768 of newest.
    int ackSeq = newest + unchecked((short)((ushort)(snap.InputAck - (ushort)newest)));
    int endSeq = ackSeq + snap.InputHeld;
    // Rejects a span that starts before the last Restart, ends past the newest recorded frame, or
    // has already been overwritten in the ring.
    if (ackSeq < _validFrom || endSeq > newest || newest - ackSeq >= Size)
    {
      Skipped++;
      return ReconcileResult.NotCompared;
    }
    ref var before = ref _history[ackSeq & (Size - 1)];
    ref var after = ref _history[endSeq & (Size - 1)];
    // A slot whose Seq differs was never recorded or was overwritten by a later sequence.
    if (before.Seq != ackSeq || after.Seq != endSeq)
    {
      Skipped++;
      return ReconcileResult.NotCompared;
    }
    // The acknowledged span must have held one input throughout
    for (int seq = ackSeq + 1; seq <= endSeq; seq++)
    {
      if (_history[seq & (Size - 1)].InputKey != before.InputKey)
      {
        Skipped++;
        return ReconcileResult.NotCompared;
      }
    }

    // Compared at the end of the held span, where the host's state includes all of those frames.
    var delta = snap.Seats[local].Position - after.Position;
    var oneStep = snap.Seats[local].Speed - after.Speed;
    // Only horizontal speed counts, and no hold starts while a guest push window is open.
    if (oneStep.X * oneStep.X + oneStep.Z * oneStep.Z > PushGap * PushGap && _newest >= _guestPushUntil)
    {
      if (!HoldReports) Holds++;
      _holdUntil = newest + HoldFrames; // until the lean clears
    }
    var carry = SpeedFix ? Vector3.Zero : oneStep;
    if (me.IsAltForm && AltHeightFix)
    {
      carry.Y = 0f;
      if (MathF.Abs(delta.Y) < AltHeightDeadZone)
      {
        delta.Y = 0f;
      }
    }
    var error = delta.Length;
    // Monitoring only: a lasting divergence snaps, nothing is blended
    if (FruityCorrect)
    {
      if (error > DivergeUnits)
      {
        // Only compared frames count, so skipped snapshots neither advance nor reset the run.
        if (++_diverged >= DivergeFrames)
        {
          _diverged = 0;
          Diverges++;
          return ReconcileResult.Snap;
        }
      }
      if (error <= DivergeUnits)
      {
        _diverged = 0;
      }
      return ReconcileResult.Compared;
    }
    if (error < DeadZone)
    {
      return ReconcileResult.Compared;
    }
    if (_newest < _guestPushUntil && error < GuestPushDeadZone)
    {
      GuestPushIgnored++;
      return ReconcileResult.Compared;
    }
    if (error > SnapError && SnapFix)
    {
      return ReconcileResult.Snap;
    }
    // Shifting every later recorded frame by the same error keeps the next ack from measuring it a
    // second time.
    for (int seq = endSeq + 1; seq <= newest; seq++)
    {
      ref var replayed = ref _history[seq & (Size - 1)];
      if (replayed.Seq == seq)
      {
        replayed.Position += delta;
        replayed.Speed += carry;
      }
    }
    // Errors from several acks add up here until PreStep drains them.
    _pending += delta;
    // Only speed changes here; the position share arrives through PreStep.
    me.NetCorrect(Vector3.Zero, carry);
    Corrections++;
    ErrorSum += error;
    ErrorMax = MathF.Max(ErrorMax, error);
    return ReconcileResult.Compared;
  }

  public void PreStep(PlayerEntity me)
  {
    if (_pending == Vector3.Zero)
    {
      return;
    }
    const float hard = SnapNow;
    const float ease = BlendPerFrame;
    const float settled = 0.02f;
    float mag = _pending.Length;
    var total = _pending;
    // Above 2 units the error is applied at once, and below 0.02 the remainder is applied whole so
    // the blend ends. Otherwise 30% goes per frame: a pending 1.0 applies 0.3, then 0.21, then
    // 0.147.
    if (mag > hard || mag < settled)
    {
      _pending = Vector3.Zero;
    }
    else
    {
      total *= ease;
      _pending -= total;
    }
    me.NetCorrect(total, Vector3.Zero);
  }

  public void Record(int seq, PlayerEntity me, int inputKey)
  {
    ref var entry = ref _history[seq & (Size - 1)];
    entry.Seq = seq;
    // The part not yet applied is included, so the record is where the player stands once blending
    // ends. Without it, the next ack would count that part as new error.
    entry.Position = me.Position + _pending;
    entry.Speed = me.Speed;
    entry.InputKey = inputKey;
    _newest = seq;
  }

  private int NewestSeq()
  {
    return _newest;
  }

  public static int KeyOf(in NetInput input)
  {
    // Yaw and pitch are rounded to hundredths so float noise does not break a held span. Combine
    // takes at most eight values, hence the nested call. Different inputs can still share a key.
    return HashCode.Combine(input.Buttons, input.MoveX, input.MoveY, input.SelectWeapon,
      (int)MathF.Round(input.Yaw * 100.0f), (int)MathF.Round(input.Pitch * 100.0f),
      HashCode.Combine(input.Touching, input.TouchDx, input.TouchDy, input.MoveDir), input.MovePush);
  }

  public string Summary()
  {
    return $"prediction: {Corrections} corrections (mean {(Corrections > 0 ? ErrorSum / Corrections : 0.0f):0.000}, " +
      $"max {ErrorMax:0.00}), {Skipped} skipped, {Restarts} restarts, {Holds} report holds, {Diverges} divergence snaps, " +
      $"{GuestPushes} pushes run here ({GuestPushIgnored} small errors left in them)";
  }
}

// The host's capability marks, read in order; each one only counts when the one before it was present.
public static class FruitySync
{
  public const byte Mark = 0x46; // 'F'
  public const byte PickupsMark = 0x50; // 'P' — the host runs the pickup assignment
  public const byte LivesMark = 0x4C; // 'L' — the host runs the lives ledger
  public const byte ShotsMark = 0x53; // 'S' — the host runs the shared ammo pool
  public static bool On { get; set; }
  public static bool HostPickups { get; private set; }
  public static bool HostLives { get; private set; }
  public static bool HostShots { get; private set; }

  public static bool Read(BinaryReader r)
  {
    // Each mark is read only if the one before matched and a byte remains. A byte that does not
    // match is still consumed. Only the first mark's result is returned.
    bool fruity = r.BaseStream.Position < r.BaseStream.Length && r.ReadByte() == Mark;
    HostPickups = fruity && r.BaseStream.Position < r.BaseStream.Length && r.ReadByte() == PickupsMark;
    HostLives = HostPickups && r.BaseStream.Position < r.BaseStream.Length && r.ReadByte() == LivesMark;
    HostShots = HostLives && r.BaseStream.Position < r.BaseStream.Length && r.ReadByte() == ShotsMark;
    return fruity;
  }
}
