using System.Buffers.Binary;
using MphRecomp.Frontend;
using MphRecomp.Multiplayer.Net;
using MphRecomp.Online;

namespace MphRecomp.Replay;

/// <summary>
/// Gets whole files between this machine and one relay match: identities, requests, recordings and live replays,
/// split into chunks to reassemble and re-sent when they go missing.
/// <para>
/// A file can be any size, so it goes with a sliding window of up to <see cref="Window"/> pieces out at once.
/// </para>
/// </summary>
public sealed partial class ReplayLink : IDisposable, IReplayLiveLink
{
    /// <summary>
    /// With the 10-byte chunk header, one datagram is at most 1110 bytes.
    /// </summary>
    public const int ChunkBytes = 1100;
    private const byte TypeChunk = 1, TypeAck = 2;

    private const byte KindIdentity = 0x01, KindReplay = 0x02, KindRequest = 0x03, KindLive = 0x04;

    /// <summary>On a KindIdentity: this seat's side also wants a live replay of it, out as it's made.</summary>
    private const byte FlagLive = 1;

    /// <summary>
    /// MaxChunks caps a send at 8192 × 1100 = 9,011,200 bytes, and it also fits the 2-byte count
    /// field. ReadIdentity reuses it as a length limit.
    /// </summary>
    private const int Window = 128, PumpMs = 40, StallMs = 8000, MaxChunks = 8192, MinResendMs = 250;

    /// <summary>The resend time a transfer starts with, and the most it goes up to.</summary>
    private const int FirstResendMs = 400, MaxResendMs = 3000;

    /// <summary>The rate new pieces go out at, and how many may go out at once.</summary>
    private const double PiecesPerSecond = 150, Burst = 24;

    /// <summary>Where this machine's tag is remembered, with the code and name it came with.</summary>
    public const string TagFile = "online_tag.txt";

    private readonly IMatchNet _net;
    private int _liveGeneration;
    private readonly Timer _timer;
    private readonly object _lock = new();
    private readonly List<Outgoing> _out = [];
    private readonly Dictionary<(int, uint), Incoming> _in = [];
    private readonly Dictionary<int, ReplaySeatIdentity> _identities = [];
    private readonly HashSet<int> _wantReplay = [];

    /// <summary>Who wants a live replay of us, out as soon as it's made — and how many of those still haven't got there.</summary>
    private readonly Dictionary<int, int> _wantLive = [];

    /// <summary>
    /// Seeded from the tick count rather than 0, so a new link's ids are unlikely to match those of
    /// a link made before it.
    /// </summary>
    private uint _nextId = unchecked((uint)Environment.TickCount);
    private int _turn;
    private bool _disposed;
    /// <summary>
    /// The bucket starts full, so the first Burst pieces of a send need not wait for the rate.
    /// </summary>
    private double _tokens = Burst;
    private long _tokensAt = Environment.TickCount64;
    private long _lastPieceAt = Environment.TickCount64;

    public event Action<ReplaySeatIdentity>? IdentityReceived;
    public event Action<int>? ReplayRequested;
    public event Action<byte[]>? ReplayReceived;
    public event Action<byte[]>? LiveReceived;

    /// <summary>Fired once, before the link stops doing anything.</summary>
    public event Action? Closing;

    /// <summary>A recording that set out and never got there — it's worth keeping for another match.</summary>
    public event Action<int, byte[]>? SendFailed;

    /// <summary>When something last arrived for any transfer.</summary>
    public long LastPieceAt => Interlocked.Read(ref _lastPieceAt);
    public bool IsHost => _net.IsHost;

    /// <summary>The link made last.</summary>
    public static ReplayLink? Latest { get; private set; }

    /// <summary>
    /// Every identity the host has been told about, seat by seat.
    /// </summary>
    public IReadOnlyList<ReplaySeatIdentity> Identities
    {
        // Copied under the lock; callers get a snapshot that later arrivals don't change.
        get { lock (_lock) return [.. _identities.Values]; }
    }

    /// <summary>Seats that asked for a copy of this one's own recording.</summary>
    public IReadOnlyList<int> SeatsWantingReplay
    {
        get { lock (_lock) return [.. _wantReplay]; }
    }

    /// <summary>Seats that want a live replay of this one, with how many still haven't got there.</summary>
    public IReadOnlyList<(int Seat, int Unfinished)> SeatsWantingLive
    {
        get { lock (_lock) return _wantLive.Select(kv => (kv.Key, kv.Value)).ToList(); }
    }

    /// <summary>Live fragments going out to one seat and not finished arriving.</summary>
    public int LiveInFlight(int seat)
    {
        lock (_lock) return _out.Count(o => o.Kind == KindLive && o.Seat == seat);
    }

    /// <summary>Sends still waiting to get where they're going.</summary>
    public bool Sending { get { lock (_lock) return _out.Count > 0; } }

    /// <summary>What's arriving, as pieces of how many.</summary>
    public string Progress
    {
        get
        {
            lock (_lock) return _in.Count == 0
                  ? "nothing"
                  : string.Join(", ", _in.Values.Select(i => $"{i.Have}/{i.Parts.Length}{(i.Done ? " done" : "")}"));
        }
    }

    public ReplayLink(IMatchNet net)
    {
        Latest = this;
        _net = net;
        _net.SideReceived += OnReceived;
        // Pump runs every PumpMs on a pool thread, and also straight after each Queue.
        _timer = new(_ => Pump(), null, PumpMs, PumpMs);
    }

    /// <summary>A seat's own side sends this whenever it joins, so the host knows who its seats are.</summary>
    /// <param name="wantLive">Also wants a live replay, out as it's made.</param>
    public void SendIdentity(ReplaySeatIdentity id, bool wantReplay, bool wantLive = false)
    {
        var m = new MemoryStream();
        using (var w = new BinaryWriter(m))
        {
            w.Write(KindIdentity);
            w.Write(wantReplay);
            WriteIdentity(w, id);
            // The live flag comes after the identity's strings, so a reader must read the whole
            // identity before this byte.
            w.Write((byte)(wantLive ? FlagLive : 0));
        }
        // Seat 0 addresses the host here, as it does for requests.
        Queue(seat: 0, KindIdentity, m.ToArray());
    }

    /// <summary>
    /// A seat asks the host for a copy of its own recording.
    /// </summary>
    public void RequestReplay() => Queue(seat: 0, KindRequest, [1]);

    /// <summary>The host answers with the seat's own recording.</summary>
    public void SendReplay(int seat, byte[] file) => Queue(seat, KindReplay, file);

    /// <summary>
    /// A live replay going out to one seat.
    /// </summary>
    public void SendLive(int seat, byte[] blob) => Queue(seat, KindLive, blob);

    private void Queue(int seat, byte kind, byte[] blob)
    {
        // Rounds up: 2300 bytes is 3 chunks (1100, 1100, 100). An empty blob still makes one chunk
        // of 0 bytes, so it still arrives.
        int count = Math.Max(1, (blob.Length + ChunkBytes - 1) / ChunkBytes);
        if (count > MaxChunks)
            throw new InvalidOperationException($"replay link: {blob.Length} bytes is too big to send");

        // A fresh id for every send, even of the same blob again — without it a retry's chunks land on the last one's
        // pieces and finish it off, and it's handed on a second time as if it were someone else's file.
        var o = new Outgoing(seat, _nextId++, kind, blob, count);
        lock (_lock)
        {
            // After Dispose a send is dropped without an error or a SendFailed.
            if (_disposed) return;
            _out.Add(o);
        }
        // Called outside the lock.
        Pump();
    }

    /// <summary>
    /// One datagram's worth of a file, cut from where the chunks are laid out by <see cref="Queue"/>:
    /// type, 4-byte id, kind, index in 2 bytes, count in 2, then the piece itself.
    /// </summary>
    private static byte[] ChunkPacket(Outgoing o, int index)
    {
        int at = index * ChunkBytes;
        // The last chunk is the remainder: index 2 of 2300 bytes starts at 2200 and takes 100.
        int len = Math.Min(ChunkBytes, o.Blob.Length - at);
        // The header is 1 + 4 + 1 + 2 + 2 = 10 bytes.
        var p = new byte[10 + len];
        p[0] = TypeChunk;
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(1), o.Id);
        p[5] = o.Kind;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(6), (ushort)index);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(8), (ushort)o.Count);
        o.Blob.AsSpan(at, len).CopyTo(p.AsSpan(10));
        return p;
    }

    public static void WriteIdentity(BinaryWriter w, ReplaySeatIdentity id)
    {
        // The field order must match ReadIdentity exactly.
        w.Write(id.Seat);
        // A null code or license goes out as an empty string, and ReadIdentity turns the empty
        // string back into null.
        w.Write(id.FriendCode ?? "");
        w.Write(id.Name);
        w.Write(id.Tag);
        w.Write(id.LicenseJson ?? "");
    }

    public static ReplaySeatIdentity ReadIdentity(BinaryReader r)
    {
        int seat = r.ReadInt32();
        string code = r.ReadString();
        // The name is cleaned before it is cut, so the 16-character limit applies to the cleaned
        // text.
        string name = OnlineNames.Clean(r.ReadString());
        int tag = r.ReadInt32();
        string json = r.ReadString();

        if (name.Length > 16) name = name[..16];
        // A code longer than 20 or holding anything but digits and dashes is dropped, not trimmed.
        if (code.Length > 20 || !code.All(c => char.IsDigit(c) || c == '-'))
            code = "";
        if (json.Length > MaxChunks)
            json = "";

        // The constructor takes json before tag, unlike the write order. The tag is clamped to
        // 0–9999.
        return new(seat, code.Length > 0 ? code : null, name, json.Length > 0 ? json : null, Math.Clamp(tag, 0, 9999));
    }

    /// <summary>What this machine is, for its own seat.</summary>
    /// <remarks>
    /// A tag the server has given this account is used and remembered in <see cref="TagFile"/> with the code and name it
    /// came with. Otherwise a remembered tag is used only when its code matches and, if a name was saved with it, its
    /// name matches too.
    /// </remarks>
    public static ReplaySeatIdentity OwnIdentity(string? dataDir, int seat, PlayerCard? me = null)
    {
        string? code = OnlineIdentity.Load(dataDir)?.FriendCode;
        var own = HunterLicense.Load(dataDir);
        int tag = 0;
        string name = own.Name;
        string? tagFile = dataDir is null ? null : Path.Combine(dataDir, TagFile);
        // The server's tag is taken only for this machine's own code, and only when it is
        // positive.
        if (me != null && code != null && me.Code == code && me.Tag > 0)
        {
            tag = me.Tag;
            if (me.Name.Length > 0) name = me.Name;
            // Kept with the code and name it was given for.
            try { if (tagFile != null) File.WriteAllText(tagFile, $"{code}\n{tag}\n{name}"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // The saved number is only trusted next to the code and name it was given for.
        else if (tagFile != null && code != null)
        {
            try
            {
                var remembered = File.Exists(tagFile) ? File.ReadAllLines(tagFile) : [];
                // Lines are code, tag and name. A two-line file is accepted without a name check.
                // A third line is matched against the license name, ignoring case.
                if (remembered.Length >= 2 && remembered[0] == code && int.TryParse(remembered[1], out int t)
                    && (remembered.Length < 3 || string.Equals(remembered[2], own.Name, StringComparison.OrdinalIgnoreCase)))
                    tag = t;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return new(seat, code, name, RecompMenus.OnlineLicenseJson(own), tag);
    }

    public void Dispose()
    {
        // This runs before the link is marked disposed, so a handler can still queue a send. That
        // send then ends up in the unsent list below.
        try { Closing?.Invoke(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine("replay link: " + ex.Message);
        }

        // Giving up on these is not the same as them arriving: the two sides can stop being connected at any moment, and
        // a host only leaves when its players have, so unanswered here usually doesn't mean nobody's there to want them.
        List<Outgoing> unsent;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            // Only recordings with pieces still unacknowledged are handed on. Identities, requests
            // and live fragments are just dropped.
            unsent = [.. _out.Where(o => o.Kind == KindReplay && o.Left > 0)];
            _out.Clear();
            _in.Clear();
        }
        // Done outside the lock, after the lists are cleared, so a late Pump finds nothing to
        // send.
        _net.SideReceived -= OnReceived;
        _timer.Dispose();
        if (unsent.Count > 0) Failed(unsent);
    }

    private void Failed(List<Outgoing> list)
    {
        foreach (var o in list)
        {
            // Each handler call is guarded separately, so one recording that fails to be kept
            // doesn't stop the rest.
            try { SendFailed?.Invoke(o.Seat, o.Blob); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Console.Error.WriteLine("replay link: a recording that didn't get there wasn't kept: " + ex.Message);
            }
        }
    }

    private sealed class Outgoing
    {
        public readonly int Seat;
        public readonly uint Id;
        public readonly byte Kind;
        public readonly byte[] Blob;
        public readonly int Count;
        public readonly bool[] Acked;

        /// <summary>When each piece last went out.</summary>
        public readonly long[] SentAt;
        public readonly bool[] Resent;
        /// <summary>
        /// Both start at Started, so stall and backoff times count from when the send was queued.
        /// </summary>
        public long LastAck, BackedOff;
        /// <summary>
        /// The number of pieces not yet acknowledged; 0 means the send has fully arrived.
        /// </summary>
        public int Left;
        public readonly long Started = Environment.TickCount64;

        // What the link knows about how fast this connection carries pieces, measured from the ones that come back.
        public double Srtt = -1;
        public int ResendMs = FirstResendMs;

        public Outgoing(int seat, uint id, byte kind, byte[] blob, int count)
        {
            Seat = seat;
            Id = id;
            Kind = kind;
            Blob = blob;
            Count = count;
            Acked = new bool[count];
            SentAt = new long[count];
            Resent = new bool[count];
            Array.Fill(SentAt, NeverSent);
            LastAck = BackedOff = Started;
            Left = count;
        }
    }

    /// <summary>Not a time: never sent, so it's always the first choice — unlike 0, which would look stalest at once.</summary>
    private const long NeverSent = -1L << 62;

    private sealed class Incoming
    {
        public readonly byte Kind;
        public readonly byte[][] Parts;
        public int Have;
        public bool Done;

        public Incoming(byte kind, int count)
        {
            Kind = kind;
            Parts = new byte[count][];
        }
    }
}
