using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using MphRead;
using MphRead.Entities;
using MphRead.Formats;
using MphRecomp.Campaign;
using OpenTK.Mathematics;

namespace MphRecomp.Multiplayer.Net;

// a guest's word that one of its shots hit another player, checked by the host.
//
// two runtime-only message types carry the pair: the guest's claim out, the host's verdict
// back. the host judges a claim with what it has: the shot it saw that seat fire, the
// victim's pose from its own lag record at the frame the guest saw, a body about that pose,
// the shot's line and reach, and the walls of the arena between.
//
// a claim whose shot the host hasn't seen yet waits; one whose shot is still flying waits
// for the host's own beam. a verdict goes back to the seat that made the claim and no other.
public static class HitClaims
{
    public const byte TypeHitClaim = 6;
    public const byte TypeVerdicts = 7;

    // how many claims the guest keeps waiting when the outbox is off
    private const int Repeat = 4;

    // what the wire carries of one claim: id, shot seq, victim, head flag, the frame the
    // guest saw, the victim's position as the guest drew it, and the spot the hit landed on
    private const int ClaimBytes = 34;

    // how long a claim on a shot still in flight waits for the host's own beam (frames)
    private const int FlightWait = 45;
    // slack in frames around a shot's fire frame and the lag record's reach
    private const int ExtraAge = 6;

    // the host's bars: how far the guest's drawn victim may sit from the host's pose, and the
    // body about that pose the hit spot must fall in
    private const float VictimReach = 1f;
    private const float BodyRadius = 1.2f;
    private const float BodyBelow = 0.5f;
    private const float BodyAbove = 2.5f;
    private const float LineReach = 1f;

    // marks the trailer of shot event ids behind the claims
    private const byte EventTrailerMark = 69;

    private static ushort _nextId;

    // the outbox is on with FruitySync, and off by the switch
    public static bool OutboxOff;
    private const int FoldSpan = 12;
    private const int OutboxMax = 12;       // claims the outbox holds
    private const int OutboxLife = 240;     // steps a claim waits for its verdict before it is given up
    private static readonly List<Claim> _claims = new();
    private static readonly Dictionary<int, (ushort Seq, ushort Event)> _shotSeq = new();
    private static readonly Queue<int> _shotOrder = new();
    private static readonly Dictionary<ushort, long> _born = new(); // receipts
    private static int _made;
    private static int _answered;   // verdicts heard
    private static int _unanswered; // given up
    /// <summary>
    /// starts far in the past, so the first claims are not held by the 6-step gap.
    /// </summary>
    private static long _sentStep = -100L;
    private static long _newStep = -100L;
    private const int LedgerSize = 64;
    private static readonly Dictionary<ushort, (byte Victim, int Predicted)> _claimPredictions = new();
    private static readonly Queue<ushort> _claimOrder = new();
    private static readonly ConcurrentQueue<(ushort Id, bool Apply)> _verdictsIn = new();
    private static readonly List<(ushort Id, bool Apply)>[] _verdictsOut = new List<(ushort, bool)>[16];
    private static readonly long[] _verdictNew = new long[16];   // the frame each seat's list last grew
    private static readonly long[] _verdictSent = new long[16];  // the frame each last sent
    private static IMatchNet? _listening;

    // the host's book
    private static readonly List<Pending> _incoming = new();
    private static readonly List<Pending> _pending = new();
    private static readonly SeatClaims?[] _seats = new SeatClaims?[16];
    private static readonly object _lock = new();
    private static readonly List<int> _candidates = new();

    private const float HeadReach = 0.3f;
    private const int RescueShotAge = 900;

    private sealed class Pending           { public int Seat; public Claim Claim; public long Arrived = -1; }

    // reset every match, and hooks the one message this side listens to
    public static void Start(IMatchNet net)
    {
        // the seats and _incoming are shared with the receive handler, so they are cleared under
        // the lock.
        lock (_lock)
        {
            Array.Clear(_seats);
            _incoming.Clear();
        }
        _pending.Clear();
        _claims.Clear();
        _shotSeq.Clear();
        _shotOrder.Clear();
        _claimPredictions.Clear();
        _claimOrder.Clear();
        _verdictsIn.Clear();
        Array.Clear(_verdictsOut);
        PlayerEntity.NetHitClaimLog.Clear();
        _sentStep = _newStep = -100L;
        _born.Clear();
        _made = _answered = _unanswered = 0;
        if (_listening != null)
        {
            // both handlers are removed, since either side may have been hooked last match.
            _listening.SideReceived -= OnSide;
            _listening.SideReceived -= OnVerdicts;
            _listening = null;
        }
        if (net is NetMatchSession)
        {
            // the host listens for claims, a guest for verdicts; only a NetMatchSession is hooked.
            net.SideReceived += net.IsHost ? OnSide : OnVerdicts;
            _listening = net;
        }
    }

    private static void OnVerdicts(int fromSeat, byte[] data)
    {
        if (data.Length < 2 || data[0] != TypeVerdicts) return;
        // the count byte is trusted only as far as the bytes reach: each verdict is 2 bytes of id
        // and 1 of apply, so 20 bytes hold at most (20 - 2) / 3 = 6.
        int count = Math.Min(data[1], (data.Length - 2) / 3);
        for (int i = 0; i < count; i++)
            _verdictsIn.Enqueue((BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2 + i * 3)), data[4 + i * 3] != 0));
    }

    // on the guest: the verdicts that arrived, against the claims still waiting, then this
    // step's new claims, then the claims out to the host
    public static void GuestStep(IMatchNet net, int seat, int seq, uint view, long step)
    {
        while (_verdictsIn.TryDequeue(out var v))
        {
            if (_born.Remove(v.Id)) _answered++;
            // without the outbox a claim never leaves on its verdict, only by being pushed out by
            // newer ones.
            if (Outbox) _claims.RemoveAll(x => x.Id == v.Id);
            // a declined claim takes back the damage this guest predicted for it
            if (_claimPredictions.Remove(v.Id, out var prediction)
                && !v.Apply && prediction.Victim < PlayerEntity.MaxPlayers)
                PlayerEntity.Players[prediction.Victim].NetRollbackPredicted(prediction.Predicted);
        }
        // this guest's shots, stamped with the sequence and event they went out with
        foreach (var shot in PlayerEntity.NetShotLog)
        {
            if (shot.Seat != seat) continue;
            // the first stamp a shot number gets is kept, and only the newest LedgerSize shots are
            // remembered.
            if (!_shotSeq.TryAdd(shot.Number, ((ushort)seq, shot.Event))) continue;
            _shotOrder.Enqueue(shot.Number);
            if (_shotOrder.Count > LedgerSize) _shotSeq.Remove(_shotOrder.Dequeue());
        }
        foreach (var hit in PlayerEntity.NetHitClaimLog)
        {
            // a hit whose shot fell out of the ledger, or was never stamped, is dropped without a
            // claim.
            if (!_shotSeq.TryGetValue(hit.Shot, out var stamped)) continue;   // no shot, no way off this seat
            if (hit.Victim is < 0 or > byte.MaxValue) continue;
            ushort id = _nextId++;
            _claims.Add(new Claim(id, stamped.Seq, (byte)hit.Victim, hit.Head, view, hit.VictimPosition, hit.Point,
                hit.Predicted, stamped.Event));
            _made++;
            _born[id] = step;
            // the receipts are dropped together past 512, so answers to claims made before then no
            // longer count as heard.
            if (_born.Count > 512) _born.Clear();
            if (hit.Predicted != 0)
            {
                _claimPredictions[id] = ((byte)hit.Victim, hit.Predicted);
                _claimOrder.Enqueue(id);
                if (_claimOrder.Count > LedgerSize) _claimPredictions.Remove(_claimOrder.Dequeue());
            }
            // the oldest claim is dropped first: 12 kept with the outbox on, 4 without.
            if (_claims.Count > (Outbox ? OutboxMax : Repeat)) _claims.RemoveAt(0);
            _newStep = step;
        }
        PlayerEntity.NetHitClaimLog.Clear();
        if (Outbox)
        {
            // claims stay in the outbox until answered or too old
            int aged = _claims.RemoveAll(x => step - _born.GetValueOrDefault(x.Id, step) > OutboxLife);
            if (aged > 0) _unanswered += aged;
            // new claims go at once; otherwise claims are resent every 6 steps until answered or
            // aged out.
            if (_claims.Count == 0 || (step != _newStep && step - _sentStep < 6)) return;
        }
        else if (_claims.Count == 0
            || (step != _newStep && (step - _sentStep < 6 || step - _newStep > 60))) return;
        _sentStep = step;
        // with the host's shots on, the shots' event ids follow the claims
        bool withEvents = FruitySync.On && FruitySync.HostShots;
        // three claims with event ids take 2 + 3 * 34 + 1 + 3 * 2 = 111 bytes.
        var bytes = new byte[2 + _claims.Count * ClaimBytes + (withEvents ? 1 + _claims.Count * 2 : 0)];
        bytes[0] = TypeHitClaim;
        bytes[1] = (byte)_claims.Count;
        var d = bytes.AsSpan(2);
        foreach (Claim c in _claims)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(d, c.Id);
            BinaryPrimitives.WriteUInt16LittleEndian(d[2..], c.Seq);
            d[4] = c.Victim;
            d[5] = (byte)(c.Head ? 1 : 0);
            BinaryPrimitives.WriteUInt32LittleEndian(d[6..], c.View);
            WriteV(d[10..], c.VictimPosition);
            WriteV(d[22..], c.Point);
            d = d[ClaimBytes..];
        }
        if (withEvents)
        {
            d[0] = EventTrailerMark;
            for (int i = 0; i < _claims.Count; i++)
            {
                Claim c = _claims[i];
                BinaryPrimitives.WriteUInt16LittleEndian(d[(1 + i * 2)..], c.Event);
            }
        }
        try
        {
            net.SendSide(0, bytes);
        }
        catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException or System.IO.IOException or SocketException)
        {
            // the disconnect seam: the next match makes a new client (or none)
        }
    }

    private static void OnSide(int fromSeat, byte[] data)
    {
        if (data.Length < 2 || data[0] != TypeHitClaim || fromSeat is < 0 or >= 16) return;
        int count = data[1];
        if (data.Length < 2 + count * ClaimBytes) return;
        var d = data.AsSpan(2);
        int at = 2 + count * ClaimBytes;
        // the trailer counts only if it fits in full and starts with the mark; otherwise every
        // event id reads 0 and Check matches by sequence.
        bool withEvents = data.Length >= at + 1 + count * 2 && data[at] == EventTrailerMark;
        lock (_lock)
        {
            // the seat's book is made here before any of its claims reach _pending, which HostStep
            // relies on.
            var seat = _seats[fromSeat] ??= new SeatClaims();
            for (int i = 0; i < count; i++, d = d[ClaimBytes..])
            {
                ushort hitId = BinaryPrimitives.ReadUInt16LittleEndian(d);
                var claim = new Claim(hitId, BinaryPrimitives.ReadUInt16LittleEndian(d[2..]),
                    d[4], (d[5] & 1) != 0, BinaryPrimitives.ReadUInt32LittleEndian(d[6..]),
                    ReadV(d[10..]), ReadV(d[22..]), 0,
                    withEvents ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 1 + i * 2)) : (ushort)0);
                // a claim id this seat already sent is never judged twice; with FruitySync on it
                // is queued, up to LedgerSize, to be answered again from the ledger.
                if (!seat.Seen.TryAdd(claim.Id, 0)) { if (FruitySync.On && seat.Repeats.Count < LedgerSize) seat.Repeats.Add(claim.Id); continue; }
                seat.Claims++;
                _incoming.Add(new Pending { Seat = fromSeat, Claim = claim });
            }
            // past 4096 ids the seat forgets them all, so an id seen before may be judged again
            // afterwards.
            if (seat.Seen.Count > 4096) seat.Seen.Clear();
        }
    }

    public static int HeadUpgrades { get; private set; }
    private readonly record struct Claim(ushort Id, ushort Seq, byte Victim, bool Head, uint View,
        Vector3 VictimPosition, Vector3 Point, int Predicted = 0, ushort Event = 0);
    private sealed class SeatClaims
    {
        public int Claims, Answered;
        public readonly Dictionary<ushort, byte> Seen = new();
        public readonly Dictionary<ushort, bool> Ledger = new();
        public readonly Queue<ushort> LedgerOrder = new();
        public readonly List<ushort> Repeats = new();
        public readonly List<(ushort Seq, int Number, uint View, long Frame, ushort Event)> Shots = new();
        /// <summary>
        /// one count per Verdict value, indexed by the enum.
        /// </summary>
        public readonly int[] Verdicts = new int[14];
    }

    // the verdicts the host counts per seat
    private enum Verdict { Wait, Agreed, Apply, Old, Far, Body, Line, Wall, NoShot, Kind, Gone, Time, Reach, Other }

    private static bool Outbox => FruitySync.On && !OutboxOff;
    private static int VerdictList => FruitySync.On && !OutboxOff ? 16 : 8;

    // claims sent against verdicts heard
    public static int Unheard => _made - _answered;
    public static string GuestLine() => $"claims made {_made}, host verdict heard {_answered}, unheard {Unheard} (given up {_unanswered}, waiting {_claims.Count})";

    // how long a claim naming no shot the host has seen waits for one
    private static int ShotWait => LagCompensation.MaxRewind + 6;

    public static void HostStep(CampaignHost host)
    {
        if (!PlayerEntity.NetShotLogOn) return;   // no shot to judge, no claim to refuse
        long frame = host.Frame;
        lock (_lock)
        {
            // this step's shots, attributed to the seat that fired them
            foreach (PlayerEntity.NetShotOut shot in PlayerEntity.NetShotLog)
            {
                if (shot.Seat is < 0 or >= 16) continue;
                var seat = _seats[shot.Seat] ??= new SeatClaims();
                // each shot keeps the sequence and view the seat had reached when the host logged
                // it.
                seat.Shots.Add((host.RemoteSeq[shot.Seat], shot.Number, host.RemoteView[shot.Seat], frame, shot.Event));
                if (seat.Shots.Count > LedgerSize) seat.Shots.RemoveAt(0);
            }
            foreach (Pending p in _incoming)
            {
                // waits are counted from the first host step after receipt, not from when the
                // bytes came in.
                p.Arrived = frame;
                _pending.Add(p);
            }
            _incoming.Clear();
            // repeated claims are answered again from the ledger, not judged twice
            for (int s = 0; s < _seats.Length; s++)
            {
                SeatClaims? seat = _seats[s];
                if (seat is null || seat.Repeats is not { Count: > 0 }) continue;
                foreach (ushort id in seat.Repeats)
                {
                    // a repeat whose verdict fell out of the ledger gets no answer here.
                    if (!seat.Ledger.TryGetValue(id, out bool apply)) continue;
                    var outs = _verdictsOut[s] ??= new();
                    // a verdict still in the list only has its resend window renewed.
                    if (outs.Exists(x => x.Id == id)) _verdictNew[s] = frame;
                    else
                    {
                        outs.Add((id, apply));
                        if (outs.Count > VerdictList) outs.RemoveAt(0);
                        _verdictNew[s] = frame;
                        seat.Answered++;
                    }
                }
                seat.Repeats.Clear();
            }
            // backwards, since judged claims are removed as the loop goes.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                Pending p = _pending[i];
                SeatClaims seat = _seats[p.Seat]!;
                CampaignHost.ClaimedHit hit = default;
                // with host judging off every claim counts as Kind and no verdict goes back.
                Verdict verdict = PlayerEntity.HostHitClaims ? Check(host, seat, p, frame, out hit) : Verdict.Kind;
                if (verdict == Verdict.Wait) continue;
                _pending.RemoveAt(i);
                seat.Verdicts[(int)verdict]++;
                if (verdict == Verdict.Apply) host.ClaimHit(in hit);
                if (PlayerEntity.HostHitClaims) QueueVerdict(p.Seat, p.Claim.Id, verdict, frame);
            }
        }
        SendVerdicts(frame);
    }

    private static void QueueVerdict(int seat, ushort id, Verdict v, long frame)
    {
        // Agreed counts as apply for the guest too, so the damage it predicted stands.
        bool apply = v is Verdict.Apply or Verdict.Agreed;
        PlayerEntity.ClaimShotInfo info = default;
        if (!apply && v != Verdict.NoShot)
        {
            PlayerEntity shooter = PlayerEntity.Players[seat];
            foreach (int number in _candidates)
            {
                if (shooter.TryClaimShot(number, ref info) && info.BeamsInFlight > 0)
                {
                    break;
                }
            }
        }
        var list = _verdictsOut[seat] ??= new();
        list.Add((id, apply));
        // only the newest VerdictList verdicts per seat are kept; an entry leaves only by being
        // pushed out.
        if (list.Count > VerdictList) list.RemoveAt(0);
        _verdictNew[seat] = frame;
        // the ledger keeps the newest LedgerSize verdicts per seat, and only with FruitySync on.
        if (FruitySync.On)
        {
            var mine = _seats[seat];
            if (mine is not null && mine.Ledger.TryAdd(id, apply))
            {
                mine.LedgerOrder.Enqueue(id);
                if (mine.LedgerOrder.Count > LedgerSize) mine.Ledger.Remove(mine.LedgerOrder.Dequeue());
            }
        }
    }

    private static void SendVerdicts(long frame)
    {
        if (_listening is not NetMatchSession net) return;
        for (int s = 0; s < _verdictsOut.Length; s++)
        {
            var outs = _verdictsOut[s];
            if (outs is not { Count: > 0 }) continue;
            // a list that changed goes at once, an unchanged one is resent for a while
            if (_verdictNew[s] != frame && (frame - _verdictSent[s] < 6 || frame - _verdictNew[s] > 60)) continue;
            _verdictSent[s] = frame;
            var bytes = new byte[2 + outs.Count * 3];
            bytes[0] = TypeVerdicts;
            bytes[1] = (byte)outs.Count;
            for (int i = 0; i < outs.Count; i++)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(2 + i * 3), outs[i].Id);
                bytes[4 + i * 3] = (byte)(outs[i].Apply ? 1 : 0);
            }
            try
            {
                net.SendSide(s, bytes);
            }
            catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException or System.IO.IOException or SocketException)
            {
                // the first failed send ends this frame's round for all later seats too.
                return;   // the disconnect seam: the next match makes a new client
            }
        }
    }

    // the host's own check
    private static Verdict Check(CampaignHost host, SeatClaims seat, Pending p, long frame, out CampaignHost.ClaimedHit hit)
    {
        hit = default;
        Claim c = p.Claim;
        // a claim on no seat, on a seat past MaxPlayers, or on the claimant itself is refused as
        // Kind.
        if (c.Victim >= PlayerEntity.MaxPlayers || c.Victim == p.Seat || p.Seat >= PlayerEntity.MaxPlayers) return Verdict.Kind;
        var candidates = _candidates;
        candidates.Clear();
        // a claim carrying an event id names its shot by it; otherwise by the sequence it went out with
        for (int i = seat.Shots.Count - 1; i >= 0 && c.Event != 0; i--)
            if (seat.Shots[i].Event == c.Event) candidates.Add(seat.Shots[i].Number);
        for (int i = seat.Shots.Count - 1; i >= 0 && c.Event == 0; i--)
            if (seat.Shots[i].Seq == c.Seq) candidates.Add(seat.Shots[i].Number);
        // then the shots of neighbouring sequences
        for (int i = seat.Shots.Count - 1; i >= 0 && c.Event == 0; i--)
        {
            ushort d = seat.Shots[i].Seq;
            // the window runs forward up to OutboxMax sequences with the outbox on (else 1) and
            // back by 1, in ushort arithmetic so it holds across wraparound: claim seq 65535 and
            // shot seq 3 give (ushort)(3 - 65535) = 4, a neighbour with the outbox on.
            if (d != c.Seq &&
                ((ushort)(d - c.Seq) <= (FruitySync.On && !OutboxOff ? OutboxMax : 1) || (ushort)(c.Seq - d) <= 1))
                candidates.Add(seat.Shots[i].Number);
        }
        PlayerEntity shooter = PlayerEntity.Players[p.Seat], victim = PlayerEntity.Players[c.Victim];
        if (candidates.Count == 0)
        {
            // a claim naming no shot yet seen waits ShotWait frames from arrival before it is
            // refused or rescued.
            if (frame - p.Arrived < ShotWait) return Verdict.Wait;
            if (!FruitySync.On || OutboxOff) return Verdict.NoShot;
            return Rescue(host, seat, shooter, victim, p, c, frame, out hit);
        }
        PlayerEntity.ClaimShotInfo shot = default;
        foreach (int number in candidates)
        {
            if (!shooter.TryClaimShot(number, ref shot)) continue;
            // the host's own beam already hit this victim, so the damage is in and the verdict is
            // Agreed; only a head claim on a body hit can still become an Apply.
            if ((shot.HitMask & (1 << c.Victim)) != 0)
                return c.Head && (shot.HeadMask & (1 << c.Victim)) == 0 && HeadUpgrade(host, shooter, victim, p, c, number, in shot, frame, out hit)
                    ? Verdict.Apply : Verdict.Agreed;
        }
        // beyond the lag record's reach plus slack, or with no pose recorded, the claim is Old.
        if (frame - c.View > LagCompensation.MaxRewind + 6 || host.Lag == null
            || !host.Lag.TryPoseAt(c.Victim, c.View, out var was, out int epoch))
            return Verdict.Old;
        // a changed epoch means the victim has respawned since the frame the guest saw.
        if (epoch != victim.NetAimEpoch || victim.Health == 0) return Verdict.Gone;
        if ((was - c.VictimPosition).Length > VictimReach) return Verdict.Far;
        Vector3 off = c.Point - was;
        // a standing cylinder about the recorded pose, 1.2 across and from 0.5 below to 2.5 above;
        // a spot 1 to the side and 0.8 ahead is sqrt(1.64) = 1.28 off and refused as Body.
        if (MathF.Sqrt(off.X * off.X + off.Z * off.Z) > BodyRadius
            || off.Y < -BodyBelow || off.Y > BodyAbove) return Verdict.Body;
        Verdict nearest = Verdict.NoShot;
        foreach (int number in candidates)
        {
            Verdict v = CheckShot(host, seat, shooter, victim, p, c, number, was, frame, out hit);
            // the first Wait or Apply decides; otherwise the verdict of the first candidate tried
            // stands.
            if (v is Verdict.Wait or Verdict.Apply) return v;
            if (nearest == Verdict.NoShot) nearest = v;
        }
        return nearest;
    }

    // a body hit the host saw, which the guest claims as a head hit
    private static bool HeadUpgrade(CampaignHost host, PlayerEntity shooter, PlayerEntity victim,
        Pending p, Claim c, int number, in PlayerEntity.ClaimShotInfo shot, long frame, out CampaignHost.ClaimedHit hit)
    {
        hit = default;
        // the drawn victim must sit within HeadReach of the recorded pose, tighter than
        // VictimReach for a plain claim.
        if (!shot.Claimable || victim.Health == 0
            || frame - c.View > LagCompensation.MaxRewind + 6 || host.Lag == null
            || !host.Lag.TryPoseAt(c.Victim, c.View, out var was, out int epoch) || epoch != victim.NetAimEpoch
            || (was - c.VictimPosition).Length > HeadReach)
            return false;
        Vector3 off = c.Point - was;
        if (MathF.Sqrt(off.X * off.X + off.Z * off.Z) > BodyRadius
            || off.Y < -BodyBelow || off.Y > BodyAbove) return false;
        Vector3 dir = shot.Direction.LengthSquared > 1e-8f ? shot.Direction.Normalized() : Vector3.UnitZ;
        Vector3 rel = c.Point - shot.Origin;
        float along = Vector3.Dot(rel, dir);
        if (along < 0f || (rel - dir * along).Length > 1f + shot.Radius || along > shot.Reach + 1f + shot.Radius)
            return false;
        CollisionResult res = default;
        // the ray stops HeadReach short of the spot, so geometry right at the spot doesn't count
        // as a wall between.
        if (along > HeadReach && CollisionDetection.CheckBetweenPoints(
            shot.Origin, shot.Origin + dir * (along - HeadReach), TestFlags.RayCast | TestFlags.Hit, host.Scene, ref res))
            return false;
        if (!BeamProjectileEntity.HostClaimHeadshot(
            shot.Beam, shot.Origin, c.Point, c.VictimPosition,
            victim.Values.MaxPickupHeight.ToFloat(), victim.IsAltForm))
            return false;
        hit = new CampaignHost.ClaimedHit(p.Seat, number, c.Victim, c.Point, true, false, true);
        HeadUpgrades++;
        Console.WriteLine($"hit claims: head upgrade seat {p.Seat} -> seat {c.Victim} f{frame} (seen f{c.View}, " +
            $"drawn {(was - c.VictimPosition).Length:0.000} off, {HeadUpgrades} this session)");
        return true;
    }

    // a claim naming no shot the host has seen: checked against the victim's pose, then
    // against the seat's recent claimable shots
    private static Verdict Rescue(CampaignHost host, SeatClaims seat, PlayerEntity shooter, PlayerEntity victim,
        Pending p, Claim c, long frame, out CampaignHost.ClaimedHit hit)
    {
        hit = default;
        if (frame - c.View > LagCompensation.MaxRewind + 6 || host.Lag == null
            || !host.Lag.TryPoseAt(c.Victim, c.View, out var was, out int epoch))
            return Verdict.Old;
        if (epoch != victim.NetAimEpoch || victim.Health == 0) return Verdict.Gone;
        if ((was - c.VictimPosition).Length > VictimReach) return Verdict.Far;
        Vector3 rel = c.Point - was;
        if (MathF.Sqrt(rel.X * rel.X + rel.Z * rel.Z) > BodyRadius
            || rel.Y < -BodyBelow || rel.Y > BodyAbove) return Verdict.Body;
        PlayerEntity.ClaimShotInfo shot = default;
        // a shot of about that frame the host already saw hit the victim
        for (int i = seat.Shots.Count - 1; i >= 0 && seat.Shots[i].Frame >= (long)(c.View - (ulong)ExtraAge); i--)
        {
            if (!shooter.TryClaimShot(seat.Shots[i].Number, ref shot)) continue;
            if ((shot.HitMask & (1 << c.Victim)) != 0) return Verdict.Agreed;
        }
        for (int i = seat.Shots.Count - 1; i >= 0 && frame - seat.Shots[i].Frame <= RescueShotAge; i--)
        {
            int n = seat.Shots[i].Number;
            if (!shooter.TryClaimShot(n, ref shot) || !shot.Claimable) continue;
            // the first claimable shot decides: one out of reach from where the shooter stands now
            // refuses the claim without trying older shots.
            if ((c.Point - shooter.Position).Length > shot.Reach + 1f) return Verdict.Reach;
            bool head = c.Head && BeamProjectileEntity.HostClaimHeadshot(
                shot.Beam, shooter.Position, c.Point, was,
                victim.Values.MaxPickupHeight.ToFloat(), victim.IsAltForm);
            // the extra true marks the hit as rescued, against no shot the claim could name.
            hit = new CampaignHost.ClaimedHit(p.Seat, n, c.Victim, c.Point, head, true);
            return Verdict.Apply;
        }
        return Verdict.NoShot;
    }

    // one candidate shot against the claimed spot: its timing, its line, its reach, the walls between
    private static Verdict CheckShot(CampaignHost host, SeatClaims seat, PlayerEntity shooter, PlayerEntity victim,
        Pending p, Claim c, int number, Vector3 was, long frame, out CampaignHost.ClaimedHit hit)
    {
        hit = default;
        PlayerEntity.ClaimShotInfo shot = default;
        if (!shooter.TryClaimShot(number, ref shot)) return Verdict.NoShot;
        // a shot that already hit someone else is not claimed for this victim.
        if (shot.HitMask != 0) return Verdict.Other;            // already a host hit
        if (!shot.Claimable) return Verdict.Kind;

        // the frame the guest saw the hit must fall within the shot's flight
        uint fired = 0;
        // the last entry with this shot number sets the fire view; with none found the timing
        // check is skipped.
        foreach (var s in seat.Shots)
        {
            if (s.Number == number) fired = s.View;
        }
        if (fired != 0 && c.View != 0)
        {
            // fired at view 100, FlightFrames 8: a claim seen at 110 gives 10 <= 14 and passes,
            // one seen at 93 gives -7 < -6 and is refused as Time.
            long claimed = (long)c.View - fired;
            if (claimed < -ExtraAge || claimed > shot.FlightFrames + ExtraAge) return Verdict.Time;
        }
        Vector3 dir = shot.Direction.LengthSquared > 1e-8f ? shot.Direction.Normalized() : Vector3.UnitZ;
        Vector3 rel = c.Point - shot.Origin;
        float along = Vector3.Dot(rel, dir);
        // the spot must lie ahead of the shot's origin and within 1 plus the beam's radius of its
        // line.
        if (along < 0f || (rel - dir * along).Length > 1f + shot.Radius) return Verdict.Line;
        if (along > shot.Reach + 1f + shot.Radius) return Verdict.Reach;
        CollisionResult res = default;
        // same margin as in HeadUpgrade: the ray ends HeadReach short of the spot.
        if (along > HeadReach && CollisionDetection.CheckBetweenPoints(
            shot.Origin, shot.Origin + dir * (along - HeadReach), TestFlags.RayCast | TestFlags.Hit, host.Scene, ref res))
            return Verdict.Wall;
        // comes after the line and wall checks, so only a claim that could stand waits; if the
        // host's beam lands meanwhile, the next check finds it in HitMask and agrees instead.
        if (shot.BeamsInFlight > 0 && frame - p.Arrived < FlightWait) return Verdict.Wait;
        bool head = c.Head && BeamProjectileEntity.HostClaimHeadshot(
            shot.Beam, shot.Origin, c.Point, was,
            victim.Values.MaxPickupHeight.ToFloat(), victim.IsAltForm);
        hit = new CampaignHost.ClaimedHit(p.Seat, number, c.Victim, c.Point, head);
        return Verdict.Apply;
    }

    public static string HostLine()
    {
        var sb = new System.Text.StringBuilder();
        lock (_lock)
        {
            for (int s = 0; s < _seats.Length; s++)
            {
                SeatClaims? seat = _seats[s];
                if (seat is null || seat.Claims == 0) continue;
                int[] v = seat.Verdicts;
                // all but Agreed and Apply count as refused; Wait never reaches the counts.
                int off = v[(int)Verdict.NoShot] + v[(int)Verdict.Kind] + v[(int)Verdict.Gone]
                    + v[(int)Verdict.Time] + v[(int)Verdict.Reach] + v[(int)Verdict.Other]
                    + v[(int)Verdict.Far] + v[(int)Verdict.Body] + v[(int)Verdict.Line]
                    + v[(int)Verdict.Wall] + v[(int)Verdict.Old];
                if (sb.Length > 0) sb.Append("; ");
                sb.Append($"seat {s}: claims {seat.Claims}, the host hit too {v[(int)Verdict.Agreed]}, applied {v[(int)Verdict.Apply]}, "
                    + $"refused {off} (old {v[(int)Verdict.Old]}, far {v[(int)Verdict.Far]}, body {v[(int)Verdict.Body]}, line {v[(int)Verdict.Line]}, wall {v[(int)Verdict.Wall]}, no shot {v[(int)Verdict.NoShot]}, kind {v[(int)Verdict.Kind]}, "
                    + $"gone {v[(int)Verdict.Gone]}, hit another {v[(int)Verdict.Other]}, not then {v[(int)Verdict.Time]}, "
                    + $"too far {v[(int)Verdict.Reach]})"
                    + (seat.Answered > 0 ? $", {seat.Answered} repeats answered from the ledger" : ""));
            }
        }
        return sb.Length > 0 ? sb.ToString() : "no claims";
    }

    private static void WriteV(Span<byte> d, Vector3 v)
    {
        BinaryPrimitives.WriteSingleLittleEndian(d, v.X);
        BinaryPrimitives.WriteSingleLittleEndian(d[4..], v.Y);
        BinaryPrimitives.WriteSingleLittleEndian(d[8..], v.Z);
    }

    private static Vector3 ReadV(ReadOnlySpan<byte> d) => new(
        BinaryPrimitives.ReadSingleLittleEndian(d),
        BinaryPrimitives.ReadSingleLittleEndian(d[4..]),
        BinaryPrimitives.ReadSingleLittleEndian(d[8..]));
}
