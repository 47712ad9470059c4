namespace MphRecomp.Multiplayer.Net;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using MphRead;
using MphRead.Entities;
using MphRecomp.Campaign;
using OpenTK.Mathematics;

// When a player touches a pickup it is removed on their own machine straight away, and a claim goes to
// the host: where the player was and the frame they saw it on. The host checks that against its recorded
// history of the player and, if it agrees, hands the item to them for everyone.
//
// Claims are queued until the host's history reaches the frames they cover rather than compared on
// arrival: the guest sees the item ahead of the host, so comparing only what the host had already
// recorded would refuse them.
public static class PickupClaims
{
    public const byte TypePickupClaim = 8;

    /// <summary>
    /// Each claim takes 20 bytes: id 2, item 2, view 4, then three 4-byte floats for the position.
    /// </summary>
    const int ClaimBytes = 20;
    /// <summary>
    /// At 12 claims the payload is 2 + 12 × 20 = 242 bytes, and the count also fits its single
    /// byte.
    /// </summary>
    const int PacketMax = 12;   // stop before the snapshot goes too near the datagram size
    /// <summary>
    /// A claim list is sent again at most this many steps apart, unless a new claim was made this
    /// step.
    /// </summary>
    const int ResendSteps = 6;
    // How far back a claimed frame may lie behind the host's frame.
    const int MaxContactAge = 120;
    // Frames beyond the ping's worth that the host waits for its history to corroborate a claim.
    const int ArrivalSlack = 20;

    // One claim gives the host this long to act on it.
    const int Lapse = 120;

    const float CorroborationRadius = 2.0f;
    const float ReachLateral = 2.0f;
    const float ReachBelow = -2.0f;
    const float ReachAbove = 2.5f;

    static readonly List<(Claim Claim, long Step)> _claims = new();
    static long _sentStep = -100;
    static long _newStep = -100;
    static ushort _nextId;

    public static string GuestLine() => $"pickup claims made {_made}, settled {_settled}, lapsed {_lapsed} (waiting {_claims.Count})";

    static int _made, _settled, _lapsed;

    public static void Start(IMatchNet net)
    {
        // The network thread reads and writes the seats and the incoming queue, so these are
        // cleared under the claims lock.
        lock (_lock) { Array.Clear(_seats); _incoming.Clear(); }
        _pending.Clear();
        _claims.Clear();
        _sentStep = _newStep = -100;
        _made = _settled = _lapsed = 0;

        PlayerEntity.NetPickupTouches.Clear();
        PlayerEntity.HostClaimedPickups.Clear();

        // Unsubscribing first means calling Start again never leaves two handlers attached.
        if (_listening != null)
        {
            _listening.SideReceived -= OnSide;
            _listening = null;
        }
        // Only a NetMatchSession host with FruitySync on listens; everyone else leaves claims
        // undecided.
        if (net is NetMatchSession && net.IsHost && FruitySync.On)
        {
            net.SideReceived += OnSide;
            _listening = net;
        }
    }

    public static void GuestStep(IMatchNet net, CampaignHost host, uint view, long step)
    {
        var touches = PlayerEntity.NetPickupTouches;
        // Without a view frame the touches are dropped unclaimed; the host would refuse a zero
        // view as old anyway.
        if (view != 0)
        {
            foreach (var touch in touches)
            {
                ushort id = host.NetLocalItemId(touch.Item);
                if (id == 0) continue;
                // An item has only one claim at a time, so repeated touches of it add nothing.
                if (_claims.Exists(c => c.Claim.Item == id)) continue;
                // Ids wrap past 65535; the host deduplicates by id per seat and forgets ids after
                // 4096.
                _claims.Add((new Claim(_nextId++, id, view, touch.Position), step));
                _made++;
                _newStep = step;
            }
        }
        touches.Clear();

        for (int i = _claims.Count - 1; i >= 0; i--)
        {
            (Claim claim, long made) = _claims[i];
            ItemInstanceEntity? item = host.NetLocalItem(claim.Item);
            // The item gone or no longer despawning locally counts as the host's answer having
            // arrived.
            if (item == null || item.DespawnTimer == 0)
            {
                _claims.RemoveAt(i);
                _settled++;
            }
            else if (step - made > Lapse)
            {
                _claims.RemoveAt(i);
                _lapsed++;
            }
        }
        // Keep what is closest to being due and let the older ones lapse.
        while (_claims.Count > PacketMax)
        {
            // Claims are appended in order, so index 0 is the oldest.
            _claims.RemoveAt(0);
            _lapsed++;
        }

        // A new claim goes out on the step it was made; otherwise the list is repeated every
        // ResendSteps steps until each claim settles or lapses.
        if (_claims.Count == 0 || (step != _newStep && step - _sentStep < ResendSteps)) return;
        _sentStep = step;

        byte[] payload = new byte[2 + _claims.Count * ClaimBytes];
        payload[0] = TypePickupClaim;
        payload[1] = (byte)_claims.Count;
        var span = payload.AsSpan(2);
        foreach ((Claim claim, _) in _claims)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span, claim.Id);
            BinaryPrimitives.WriteUInt16LittleEndian(span[2..], claim.Item);
            BinaryPrimitives.WriteUInt32LittleEndian(span[4..], claim.View);
            BinaryPrimitives.WriteSingleLittleEndian(span[8..], claim.Position.X);
            BinaryPrimitives.WriteSingleLittleEndian(span[12..], claim.Position.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span[16..], claim.Position.Z);
            span = span[ClaimBytes..];
        }
        // A failed send is ignored; the claims stay queued and go out again on the next resend.
        try { net.SendSide(0, payload); }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or IOException or System.Net.Sockets.SocketException) { }
    }

    static readonly List<Pending> _incoming = new();
    static readonly List<Pending> _pending = new();
    // What each seat has claimed and what became of those claims, for the host's log.
    sealed class SeatClaims
    {
        public int Claims;  // received, repeats not counted
        public readonly Dictionary<ushort, byte> Seen = new();  // repeats are sent until they are acted on
        public readonly int[] Verdicts = new int[(int)Verdict.Bad + 1];
    }
    static readonly SeatClaims[] _seats = new SeatClaims[16];
    static readonly object _lock = new();

    enum Verdict { Wait, Apply, Agreed, Taken, Old, Life, Reach, Far, Bad }

    readonly record struct Claim(ushort Id, ushort Item, uint View, Vector3 Position);

    sealed class Pending
    {
        public int Seat;
        public Claim Claim;
        public long Arrived = -1;
    }

    static void OnSide(int fromSeat, byte[] data)
    {
        if (data.Length < 2 || data[0] != TypePickupClaim || fromSeat < 0 || fromSeat >= _seats.Length) return;
        int count = data[1];
        // A datagram shorter than its own count claims is dropped whole.
        if (data.Length < 2 + count * ClaimBytes) return;
        ReadOnlySpan<byte> span = data.AsSpan(2);
        // This runs on the network thread; queue it all up for the simulation to decide.
        lock (_lock)
        {
            var seat = _seats[fromSeat] ??= new SeatClaims();
            for (int i = 0; i < count; i++)
            {
                ushort id = BinaryPrimitives.ReadUInt16LittleEndian(span);
                // A repeated id is skipped, but the span still advances past its bytes.
                if (seat.Seen.TryAdd(id, 0))
                {
                    Claim claim = new(id, BinaryPrimitives.ReadUInt16LittleEndian(span[2..]), BinaryPrimitives.ReadUInt32LittleEndian(span[4..]),
                        new Vector3(BinaryPrimitives.ReadSingleLittleEndian(span[8..]), BinaryPrimitives.ReadSingleLittleEndian(span[12..]),
                            BinaryPrimitives.ReadSingleLittleEndian(span[16..])));
                    seat.Claims++;
                    _incoming.Add(new Pending { Seat = fromSeat, Claim = claim });
                }
                span = span[ClaimBytes..];
            }
            if (seat.Seen.Count > 4096) seat.Seen.Clear();  // the sender has long since had an answer to all of those
        }
    }

    // Decides the queued claims against the host's own history, under the claims lock so the network
    // thread cannot add to the queue meanwhile.
    public static void HostStep(CampaignHost host)
    {
        if (_listening == null) return;
        long frame = host.Frame;
        lock (_lock)
        {
            foreach (Pending incoming in _incoming)
            {
                incoming.Arrived = frame;
                _pending.Add(incoming);
            }
            _incoming.Clear();

            for (int i = 0; i < _pending.Count; i++)
            {
                Pending p = _pending[i];
                Verdict verdict = Judge(host, p, frame, out ItemInstanceEntity? item);
                if (verdict == Verdict.Wait) continue;
                // Stepping i back keeps the loop on the entry that slid into this index.
                _pending.RemoveAt(i--);
                // The host can still refuse the grant at this point, and that is counted as gone.
                if (verdict == Verdict.Apply && !host.ClaimPickup(p.Seat, item!)) verdict = Verdict.Taken;
                _seats[p.Seat]!.Verdicts[(int)verdict]++;
            }
        }
    }

    static Verdict Judge(CampaignHost host, Pending p, long frame, out ItemInstanceEntity? item)
    {
        item = null;
        Claim claim = p.Claim;
        // NaN offsets compare false and would slip through the reach test, so non-finite positions
        // are rejected here.
        if (p.Seat >= PlayerEntity.MaxPlayers || !float.IsFinite(claim.Position.X) || !float.IsFinite(claim.Position.Y) || !float.IsFinite(claim.Position.Z)) return Verdict.Bad;
        // Not one from the future, nor one too far in the past.
        if (claim.View == 0 || claim.View > frame || frame - claim.View > MaxContactAge) return Verdict.Old;

        var player = PlayerEntity.Players[p.Seat];
        if (player.Health == 0 || !player.LoadFlags.TestFlag(LoadFlags.Active)) return Verdict.Life;

        item = host.NetHostItem(claim.Item);
        if (item == null || item.DespawnTimer == 0)
            return host.NetHostTakenBy(claim.Item) == p.Seat ? Verdict.Agreed : Verdict.Taken;

        // They were standing there. There is slack around it beyond the player's own model to allow for
        // how they move between frames and where an item rests against something.
        Vector3 offset = item.Position - claim.Position;
        // Measured from the claimed position to the item: within 2 across in X and Z, and from 2
        // below to 2.5 above.
        if (offset.X * offset.X + offset.Z * offset.Z > ReachLateral * ReachLateral || offset.Y < ReachBelow || offset.Y > ReachAbove)
            return Verdict.Reach;

        // How late it arrived: the ping to them in frames.
        int ping = p.Seat < PlayerEntity.HostSeatPingMs.Length ? PlayerEntity.HostSeatPingMs[p.Seat] : -1;
        // Milliseconds to 60 fps frames, rounded up: 50 ms gives (3000 + 999) / 1000 = 3 frames.
        // An unknown or zero ping adds nothing.
        int lag = ping > 0 ? (ping * 60 + 999) / 1000 : 0;
        // For view 1000 and 3 frames of lag, the host waits until frame 1023. It never waits past
        // view + Lapse.
        long wait = Math.Min(claim.View + lag + ArrivalSlack, claim.View + Lapse);
        // What is known now, not frames still to come.
        long last = Math.Min(wait, frame);
        bool anyPose = false;
        bool haveLast = false;
        Vector3 lastPosition = default;
        LagCompensation? lag2 = host.Lag;
        if (lag2 != null)
            for (long f = claim.View; f <= last; f++)
            {
                // A missing pose or one from another aim epoch is not evidence, and the next pose
                // starts a new path.
                if (!lag2.TryPoseAt(p.Seat, f, out Vector3 pose, out int epoch) || epoch != player.NetAimEpoch) { haveLast = false; continue; }
                anyPose = true;
                // A recorded pose, or the path between two consecutive recorded poses, has to pass near
                // the claimed position. A missing frame or a changed epoch breaks the path.
                if ((haveLast ? SegmentDistanceSquared(lastPosition, pose, claim.Position) : (pose - claim.Position).LengthSquared) <= CorroborationRadius * CorroborationRadius)
                    return Verdict.Apply;

                lastPosition = pose;
                haveLast = true;
            }
        if (frame < wait) return Verdict.Wait;  // the host's history may still catch up with the claim

        // Nothing recorded at all: accept it if the player is close to the claimed position now.
        if (!anyPose && (player.Position - claim.Position).LengthSquared <= 16f) return Verdict.Apply;

        return Verdict.Far;
    }

    static float SegmentDistanceSquared(Vector3 a, Vector3 b, Vector3 point)
    {
        Vector3 step = b - a;
        float lengthSquared = step.LengthSquared;
        // When the two poses are about the same, the distance to the first is used; t is clamped
        // so the nearest point stays between them.
        float t = lengthSquared > 1e-8f ? Math.Clamp(Vector3.Dot(point - a, step) / lengthSquared, 0f, 1f) : 0f;
        return (a + step * t - point).LengthSquared;
    }

    // The host's report: how many claims came in per seat, and what became of them.
    public static string HostLine()
    {
        var builder = new System.Text.StringBuilder();
        lock (_lock)
        {
            for (int i = 0; i < _seats.Length; i++)
            {
                var seat = _seats[i];
                if (seat == null || seat.Claims == 0) continue;
                int[] v = seat.Verdicts;
                int refused = v[(int)Verdict.Taken] + v[(int)Verdict.Old] + v[(int)Verdict.Life] + v[(int)Verdict.Reach] + v[(int)Verdict.Far] + v[(int)Verdict.Bad];
                if (builder.Length > 0) builder.Append("; ");
                builder.Append($"seat {i}: pickup claims {seat.Claims}, applied {v[(int)Verdict.Apply]}, the host took too {v[(int)Verdict.Agreed]}, refused {refused} (gone {v[(int)Verdict.Taken]}, old {v[(int)Verdict.Old]}, " +
                    $"out of play {v[(int)Verdict.Life]}, out of reach {v[(int)Verdict.Reach]}, not near {v[(int)Verdict.Far]}, bad {v[(int)Verdict.Bad]})");
            }
        }
        return builder.Length > 0 ? builder.ToString() : "no pickup claims";
    }

    static IMatchNet? _listening;
}
