using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

using MphRead.Entities;

using OpenTK.Mathematics;

namespace MphRecomp.Multiplayer.Net;

// SHOT CHECK: the host's read on what the client device reports, as facts beside the games.
//
// DEVICE SHOTS. The guest reports each shot its device fired: where it came from, where it
// pointed, the weapon, and the step it was fired on. The host keeps its own copy of each shot
// and matches the two, by event id when the device sends one, otherwise by step within two of
// each other. It then keeps how far apart origin and aim were. A device shot with no match
// in time is counted as lost.
//
// CLAIMED HITS. A claim names a victim and where the hitter saw them standing. Settled
// against the recorded history: agrees within PlausibleReach, disagrees, or unknown when
// the history has nothing for that view.
//
// Nothing here changes what the game does. The hits happen; this tallies beside them and
// hands each settled outcome to Settled.
public static class ShotCheck
{
    // message type of the guest's report on the side channel.
    public const byte TypeShotCheck = 5;

    // how many of the latest shots and claims each report carries, so a lost report is
    // covered by the next ones.
    private const int Repeat = 4;

    // 2+2+4+12+12+1 bytes per shot; 2+1+4+12 per claim.
    private const int ShotBytes = 33;
    private const int ClaimBytes = 19;

    // a device shot with no match after this many frames is reported lost.
    private const int MatchWindow = 90;

    // a victim closer to the recorded position than this counts as agreement.
    private const float PlausibleReach = 1.5f;

    // optional trailer after the shots and claims: this mark, then a u16 event per shot.
    // Only written when the host has event ids on.
    private const byte EventTrailerMark = (byte)'E';

    private static readonly List<Shot> _shots = [];
    private static readonly List<Claim> _claims = [];
    /// <summary>
    /// Ids are ushort and wrap after 65535.
    /// </summary>
    private static ushort _nextShot, _nextClaim;

    // gating: sends at once on a step that added something new, otherwise repeats every
    // 6 steps for up to 60 steps after the last new entry.
    private static long _sentStep = -100, _newStep = -100;

    public static Action<MphRecomp.Replay.ReplayShotCheck>? Settled { get; set; }

    /// <summary>
    /// Remembered so the next Start can unsubscribe.
    /// </summary>
    private static IMatchNet? _listening;

    public static void Start(IMatchNet net)
    {
        lock (_lock)
        {
            Array.Clear(_seats);
            _shots.Clear();
            _claims.Clear();
            _claimQueue.Clear();
        }
        // Resetting to -100 lets the first new entry of a new match send at once.
        _sentStep = _newStep = -100;

        // Drop the previous subscription so a restarted match doesn't parse each report twice.
        if (_listening is not null)
        {
            _listening.SideReceived -= OnSide;
            _listening = null;
        }
        PlayerEntity.NetShotLogOn = net is NetMatchSession;
        // Only the host parses reports. Guests only send them.
        if (net is NetMatchSession && net.IsHost)
        {
            net.SideReceived += OnSide;
            _listening = net;
        }
    }

    // the guest side, once per step: stamp what its device reported since the last step into
    // tagged copies and send them to the host.
    public static void GuestStep(IMatchNet net, int seat, int seq, uint view, long step)
    {
        // the logs are emptied every time, so nothing piles up between steps.
        foreach (PlayerEntity.NetShotOut s in PlayerEntity.NetShotLog)
        {
            // Shots from other seats are not kept; the log clear below discards them.
            if (s.Seat == seat)
            {
                Keep(_shots, new Shot(_nextShot++, (ushort)seq, view, s.Origin, s.Direction, s.Weapon, s.Event));
                _newStep = step;
            }
        }

        foreach (PlayerEntity.NetHitSeen h in PlayerEntity.NetHitLog)
        {
            Keep(_claims, new Claim(_nextClaim++, h.Victim, view, h.VictimPosition));
            _newStep = step;
        }

        PlayerEntity.NetShotLog.Clear();
        PlayerEntity.NetHitLog.Clear();

        // Example: a new entry on step 100 sends at once, then repeats on 106, 112 and so on up to
        // 160, and goes quiet after that. Nothing is sent while both lists are empty.
        if (_shots.Count + _claims.Count == 0 || (step != _newStep && (step - _sentStep < 6 || step - _newStep > 60)))
        {
            return;
        }
        _sentStep = step;
        // the event trailer rides only when the host's gate is on, so a plain run keeps the
        // plain report.
        bool withEvents = FruitySync.On && FruitySync.HostShots;
        // Example with four shots, four claims and events: 3 + 4*33 + 4*19 + 1 + 4*2 = 220 bytes.
        var data = new byte[3 + _shots.Count * ShotBytes + _claims.Count * ClaimBytes
            + (withEvents ? 1 + _shots.Count * 2 : 0)];
        data[0] = TypeShotCheck;
        // The counts fit in a byte because Keep holds at most Repeat entries.
        data[1] = (byte)_shots.Count;
        data[2] = (byte)_claims.Count;
        Span<byte> w = data.AsSpan(3);
        foreach (Shot s in _shots)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(w, s.Id);
            BinaryPrimitives.WriteUInt16LittleEndian(w[2..], s.Seq);
            BinaryPrimitives.WriteUInt32LittleEndian(w[4..], s.View);
            WriteV(w[8..], s.Origin);
            WriteV(w[20..], s.Dir);
            w[32] = (byte)s.Weapon;
            w = w[ShotBytes..];
        }
        foreach (Claim c in _claims)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(w, c.Id);
            w[2] = c.Victim;
            BinaryPrimitives.WriteUInt32LittleEndian(w[3..], c.View);
            WriteV(w[7..], c.Position);
            w = w[ClaimBytes..];
        }
        if (withEvents)
        {
            w[0] = EventTrailerMark;
            for (int i = 0; i < _shots.Count; i++)
            {
                // Events go in the same order as the shots, so the host pairs the i-th event with
                // the i-th shot.
                BinaryPrimitives.WriteUInt16LittleEndian(w[(1 + i * 2)..], _shots[i].Event);
            }
        }
        try
        {
            net.SendSide(0, data);
        }
        // a lost report is covered by the repeats - this is telemetry beside the play, not play
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException
            or System.IO.IOException or System.Net.Sockets.SocketException)
        {
        }
    }

    private static void Keep<T>(List<T> list, T item)
    {
        // Dropping the oldest keeps only the latest Repeat entries to resend.
        list.Add(item);
        if (list.Count > Repeat)
        {
            list.RemoveAt(0);
        }
    }

    // the host side of the above: parse and remember, ready for HostStep.
    private static void OnSide(int fromSeat, byte[] data)
    {
        // Seats outside the table are dropped, as are other message types.
        if (data.Length < 3 || data[0] != TypeShotCheck || fromSeat < 0 || fromSeat >= _seats.Length)
        {
            return;
        }
        int shots = data[1];
        int claims = data[2];
        // Reject a report too short for the counts it declares before any field is read.
        if (data.Length < 3 + shots * ShotBytes + claims * ClaimBytes)
        {
            return;
        }
        var r = data.AsSpan(3);
        int trail = 3 + shots * ShotBytes + claims * ClaimBytes;
        // The trailer is read only when the whole trailer fits and starts with the mark. Otherwise
        // every event is 0, which sends matching down the sequence path.
        bool hasEvents = data.Length >= trail + 1 + shots * 2 && data[trail] == EventTrailerMark;
        lock (_lock)
        {
            SeatCheck sc = _seats[fromSeat] ??= new SeatCheck();
            for (int i = 0; i < shots; i++)
            {
                var s = new Shot(
                    BinaryPrimitives.ReadUInt16LittleEndian(r),
                    BinaryPrimitives.ReadUInt16LittleEndian(r[2..]),
                    BinaryPrimitives.ReadUInt32LittleEndian(r[4..]),
                    ReadV(r[8..]),
                    ReadV(r[20..]),
                    (sbyte)r[32],
                    hasEvents ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(trail + 1 + i * 2)) : (ushort)0);
                // Each report repeats up to the last Repeat entries, so ids already seen are
                // skipped to count each shot once.
                if (sc.SeenShots.TryAdd(s.Id, 0))
                {
                    sc.Reported++;
                    sc.Pending.Add((s, -1));
                }
                r = r[ShotBytes..];
            }
            for (int i = 0; i < claims; i++)
            {
                var c = new Claim(BinaryPrimitives.ReadUInt16LittleEndian(r), r[2],
                    BinaryPrimitives.ReadUInt32LittleEndian(r[3..]), ReadV(r[7..]));
                // Claims are deduplicated the same way, so each one is queued and settled once.
                if (sc.SeenClaims.TryAdd(c.Id, 0))
                {
                    sc.Claims++;
                    _claimQueue.Add((fromSeat, c));
                }
                r = r[ClaimBytes..];
            }

            // keep the seen-id sets bounded
            if (sc.SeenShots.Count > 4096)
            {
                // Memory stays bounded. After a clear, ids are accepted again.
                sc.SeenShots.Clear();
            }
            if (sc.SeenClaims.Count > 4096)
            {
                sc.SeenClaims.Clear();
            }
        }
    }

    /// <summary>
    /// Sixteen seats. Every seat index is checked against this length.
    /// </summary>
    private static readonly SeatCheck?[] _seats = new SeatCheck?[16];
    private static readonly object _lock = new();

    /// <summary>
    /// OnSide fills this queue and HostStep drains it, both under _lock.
    /// </summary>
    private static readonly List<(int seat, Claim claim)> _claimQueue = [];

    // the host side of the frame
    public static void HostStep(MphRecomp.Campaign.CampaignHost host)
    {
        // Only a net session turns the shot log on. Without it there are no host shots to compare.
        if (!PlayerEntity.NetShotLogOn)
        {
            return; // plain rev - nothing collects host shots
        }
        long frame = host.Frame;
        lock (_lock)
        {
            foreach (PlayerEntity.NetShotOut o in PlayerEntity.NetShotLog)
            {
                if (o.Seat >= 0 && o.Seat < _seats.Length)
                {
                    SeatCheck sc = _seats[o.Seat] ??= new SeatCheck();
                    // Each host shot is stamped with the host's RemoteSeq for that seat. Device
                    // shot sequences are compared against this value.
                    sc.HostShots.Add((host.RemoteSeq[o.Seat], frame, o.Origin, o.Direction, o.Event));
                    // Only the 64 latest host shots are kept. Older unmatched ones fall off and
                    // can no longer match.
                    if (sc.HostShots.Count > 64)
                    {
                        sc.HostShots.RemoveAt(0);
                    }
                }
            }
            PlayerEntity.NetShotLog.Clear();
            // The hit log is unused on the host and is cleared so it doesn't grow.
            PlayerEntity.NetHitLog.Clear();

            foreach (SeatCheck sc in _seats)
            {
                if (sc is null)
                {
                    continue;
                }

                // device shot -> host shot: first host shot with the same event, or else with a
                // sequence within two either way; origin and aim are the quantities compared
                for (int i = sc.Pending.Count - 1; i >= 0; i--)
                {
                    (Shot s, long seen) = sc.Pending[i];
                    // A shot is stamped with the first host frame that sees it, so MatchWindow
                    // counts host frames from there, not from when the report arrived.
                    if (seen < 0)
                    {
                        sc.Pending[i] = (s, seen = frame);
                    }
                    // Sequences wrap at 65536, so both differences are taken as ushort. For
                    // example, host 1 against device 65535 gives (ushort)(1 - 65535) = 2, which is
                    // a match across the wrap.
                    int match = s.Event != 0
                        // an event pair: exact event identity
                        ? sc.HostShots.FindIndex(h => h.event_ == s.Event)
                        // plain rev: accept a host sequence within two either way
                        : sc.HostShots.FindIndex(h => (ushort)(h.seq - s.Seq) <= 2 || (ushort)(s.Seq - h.seq) <= 2);
                    if (match >= 0)
                    {
                        (ushort _, long _, Vector3 o, Vector3 d, ushort _) = sc.HostShots[match];
                        // The matched host shot is removed so it can never pair with a second
                        // device shot.
                        sc.HostShots.RemoveAt(match);
                        float off = (o - s.Origin).Length;
                        float aim = AngleDeg(d, s.Dir);
                        sc.Matched++;
                        sc.OriginSum += off;
                        sc.AimSum += aim;
                        sc.OriginMax = MathF.Max(sc.OriginMax, off);
                        sc.AimMax = MathF.Max(sc.AimMax, aim);
                        sc.Pending.RemoveAt(i);
                        // The seat number is recovered from the table position of this SeatCheck.
                        Settle(frame, Array.IndexOf(_seats, sc), MphRecomp.Replay.ReplayShotKind.ShotMatched, off, aim, -1, 0);
                    }
                    else if (frame - seen > MatchWindow)
                    {
                        sc.Lost++;
                        sc.Pending.RemoveAt(i);
                        Settle(frame, Array.IndexOf(_seats, sc), MphRecomp.Replay.ReplayShotKind.ShotLost, 0, 0, -1, 0);
                    }
                }
            }

            // and the hits they claim, against the history
            foreach ((int seat, Claim c) in _claimQueue)
            {
                SeatCheck? sc = _seats[seat];
                if (sc is null)
                {
                    continue;
                }
                // With no history, or none for that view, the claim is Unknown and adds nothing to
                // VictimSum.
                if (host.Lag is null || !host.Lag.TryPositionAt(c.Victim, c.View, out Vector3 p))
                {
                    sc.Unknown++;
                    Settle(frame, seat, MphRecomp.Replay.ReplayShotKind.ClaimUnknown, 0, 0, (sbyte)c.Victim, 0);
                    continue;
                }
                float off = (p - c.Position).Length;
                sc.VictimSum += off;
                if (off <= PlausibleReach)
                {
                    sc.Plausible++;
                }
                Settle(frame, seat, off <= PlausibleReach
                    ? MphRecomp.Replay.ReplayShotKind.ClaimAgrees : MphRecomp.Replay.ReplayShotKind.ClaimDisagrees,
                    0, 0, (sbyte)c.Victim, off);
            }

            // Every queued claim is settled in this step, so the queue starts empty each step.
            _claimQueue.Clear();
        }
    }

    // one line for the host's console - what each seat's device reported against what happened
    public static string HostLine()
    {
        var sb = new StringBuilder();
        lock (_lock)
        {
            for (int s = 0; s < _seats.Length; s++)
            {
                SeatCheck? sc = _seats[s];
                // Seats that reported nothing are left out of the line.
                if (sc is null || sc.Reported + sc.Claims == 0)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append("; ");
                }
                sb.Append($"seat {s}: device shots {sc.Reported}, matched {sc.Matched} "
                    + $"(origin off avg {Avg(sc.OriginSum, sc.Matched):0.00} max {sc.OriginMax:0.00}, "
                    + $"aim off avg {Avg(sc.AimSum, sc.Matched):0.0} max {sc.AimMax:0.0} deg), "
                    + $"lost {sc.Lost}; hits claimed {sc.Claims}, history agrees {sc.Plausible} "
                    + $"(victim off avg {Avg(sc.VictimSum, sc.Claims - sc.Unknown):0.00}), "
                    + $"unknown {sc.Unknown}; host hits {PlayerEntity.NetBeamHits[s]}");
            }
        }
        return sb.Length > 0 ? sb.ToString() : "no reports";
    }

    // hands one settled outcome to the recorder, if any; a failure to record is logged, not thrown.
    private static void Settle(long frame, int seat, MphRecomp.Replay.ReplayShotKind kind,
                               float origin, float aim, sbyte victim, float off)
    {
        try
        {
            // Settled runs inside the host lock, and a throwing handler is caught here so the step
            // carries on.
            Settled?.Invoke(new MphRecomp.Replay.ReplayShotCheck(
                (int)frame, (byte)seat, kind, origin, aim, victim, off));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("shot check: not recorded: " + ex.Message);
        }
    }

    /// <summary>
    /// An empty count averages to 0 instead of NaN.
    /// </summary>
    private static double Avg(double sum, int n) => n > 0 ? sum / n : 0;

    private static float AngleDeg(Vector3 a, Vector3 b)
    {
        float la = a.Length, lb = b.Length;
        // A zero-length vector gives 0 degrees rather than dividing by zero. The clamp keeps
        // rounding that nudges the ratio just past ±1 from turning Acos into NaN. Parallel vectors
        // give 0 and opposite ones give 180.
        return la < 1e-6f || lb < 1e-6f ? 0
            : MathHelper.RadiansToDegrees(MathF.Acos(Math.Clamp(Vector3.Dot(a, b) / (la * lb), -1f, 1f)));
    }

    /// <summary>
    /// Twelve bytes, little-endian X, Y, Z, matching the 12-byte fields in ShotBytes and
    /// ClaimBytes.
    /// </summary>
    private static void WriteV(Span<byte> d, Vector3 v)
    {
        BinaryPrimitives.WriteSingleLittleEndian(d, v.X);
        BinaryPrimitives.WriteSingleLittleEndian(d[4..], v.Y);
        BinaryPrimitives.WriteSingleLittleEndian(d[8..], v.Z);
    }

    private static Vector3 ReadV(ReadOnlySpan<byte> d)
        => new(BinaryPrimitives.ReadSingleLittleEndian(d), BinaryPrimitives.ReadSingleLittleEndian(d[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(d[8..]));

    /// <summary>
    /// An Event of 0 means the shot has no event id.
    /// </summary>
    private readonly record struct Shot(ushort Id, ushort Seq, uint View, Vector3 Origin, Vector3 Dir, sbyte Weapon,
        ushort Event = 0)
    {
        public ushort Id { get; init; } = Id;
        public ushort Seq { get; init; } = Seq;
        public uint View { get; init; } = View;
        public Vector3 Origin { get; init; } = Origin;
        public Vector3 Dir { get; init; } = Dir;
        public sbyte Weapon { get; init; } = Weapon;
        public ushort Event { get; init; } = Event;
    }

    private readonly record struct Claim(ushort Id, byte Victim, uint View, Vector3 Position)
    {
        public ushort Id { get; init; } = Id;
        public byte Victim { get; init; } = Victim;
        public uint View { get; init; } = View;
        public Vector3 Position { get; init; } = Position;
    }

    /// <summary>
    /// Per-seat tallies and pending work, created on first use and only touched under _lock.
    /// </summary>
    private sealed class SeatCheck
    {
        public int Reported, Matched, Lost, Claims, Plausible, Unknown;
        public double OriginSum, AimSum, VictimSum;
        public float OriginMax, AimMax;
        public readonly Dictionary<ushort, long> SeenShots = [];
        public readonly Dictionary<ushort, long> SeenClaims = [];
        public readonly List<(Shot shot, long seen)> Pending = [];
        public readonly List<(ushort seq, long frame, Vector3 origin, Vector3 dir, ushort event_)> HostShots = [];
    }
}
