/*
 * Runs an online match between one host and its guests over a datagram transport, answering its
 * Received event through OnReceived. The host keeps a Joiner per guest connection and rebuilds
 * Settings from _template and the joiners whenever the lobby changes. It broadcasts the lobby
 * every second, queues the guests' input reports and sends each guest snapshots as deltas against
 * the tick it last acknowledged. A guest resends its join until welcomed, mirrors the lobby, and
 * sends every frame an input report carrying its last four inputs and an ack. It takes snapshots,
 * and can reconnect or take over hosting when the host leaves. Shared state sits behind _lock;
 * volatile fields and Interlocked calls cover what is read outside it.
 */
using System.Buffers.Binary;
using System.Text;
using MphRead;
using MphRead.Entities;
using MphRecomp.Campaign;

namespace MphRecomp.Multiplayer.Net;

// the match protocol over a datagram transport: guests send their input every frame
// and take snapshots, the host simulates everybody
public sealed partial class NetMatchSession : IMatchNet, IDisposable
{
    /// <summary>
    /// These bytes follow the type byte of every framed message; ReadHeader throws on packets
    /// without them.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MPHO");

    /// <summary>
    /// Sent in every header. A different value throws in ReadHeader, and an older join gets a
    /// refusal naming both numbers.
    /// </summary>
    private const byte Protocol = 21;
    /// <summary>
    /// Carried in the join and compared exactly; a difference refuses a new guest and blocks a
    /// rejoin.
    /// </summary>
    private const int GameVersion = 22;
    private const byte MsgJoin = 2;
    private const byte MsgWelcome = 3;
    private const byte MsgRefuse = 4;
    /// <summary>
    /// Input, snapshot, bye and side packets carry no header: the type byte is followed directly by
    /// raw data.
    /// </summary>
    private const byte MsgInput = 5;
    private const byte MsgSnapshot = 6;
    private const byte MsgBye = 7;
    private const byte MsgStart = 8;
    private const byte MsgLobby = 9;
    private const byte MsgLook = 10;
    private const byte MsgKick = 11;
    private const byte MsgRehost = 12;
    /// <summary>
    /// A side packet is the type byte plus an opaque payload, passed between host and guest by
    /// SendSide.
    /// </summary>
    private const byte MsgSide = 64;

    private const byte MsgOwner = 13;        // a guest that owns the lobby edits it through the host
    private const byte OwnerOpSettings = 1;  // a replacement for the whole settings image
    private const byte OwnerOpStart = 2;     // asks the host to start

    public const long MigrateWaitMs = 15000;
    /// <summary>
    /// A bye during a running match that can migrate backdates _hostHeard by this much, so the
    /// guest counts the host as already silent for ten seconds.
    /// </summary>
    public const long ByeCountsAsSilentMs = 10000;
    public const long RejoinHoldMs = 120000;

    /// <summary>
    /// The lives trailer is the mark byte followed by match id, generation and life as
    /// little-endian ushorts, 7 bytes in all.
    /// </summary>
    private const byte LivesTrailerMark = 76;
    private const int LivesTrailerSize = 7;

    /// <summary>
    /// Snapshot intervals in simulated ticks: a guest gets every tick, every second tick or every
    /// third.
    /// </summary>
    private const int SnapshotIntervalDefault = 1;
    private const int SnapshotIntervalMid = 2;
    private const int SnapshotIntervalWeak = 3;
    /// <summary>
    /// RateFor's RTT thresholds. Returning to the normal rate needs 350 ms, below the 400 that
    /// slows it, so a guest near one edge does not flip rates every window.
    /// </summary>
    private const int RttWeakMs = 450;
    private const int RttMidMs = 400;
    private const int RttBackMs = 350;

    /// <summary>
    /// The shots trailer is the mark byte, a count byte and then 31-byte events.
    /// </summary>
    private const byte ShotsTrailerMark = 83;
    private const int ShotsTrailerMax = 250;

    public bool IsOwner
    {
        get;
        set;
    }

    public bool RunsLobby => IsHost || IsOwner;

    // the owner's start request, carrying the note for the players who are not back
    private string? _ownerStart;

    public bool TakeOwnerStart(out string reason)
    {
        // Exchange makes the request one-shot even though OnOwner writes it on the receive thread.
        string? s = Interlocked.Exchange(ref _ownerStart, null);
        reason = s ?? "";
        return s != null;
    }

    // the transport slot of the connection on a seat, -1 for none
    public int SlotOfSeat(int seat)
    {
        lock (_lock)
        {
            return _joiners.FirstOrDefault(j => !j.Left && j.Seat == seat)?.Slot ?? -1;
        }
    }

    // the owner's rules as one edit; bots also replaces the bot lineup
    public void OwnerRules(MatchSettings rules, bool bots = false)
    {
        OwnerEdit(s =>
        {
            CopyRules(rules, s);
            if (bots)
            {
                s.Players.RemoveAll(p => p.Bot);
                // After the bots are removed the rows left are humans, so Take keeps the total at
                // eight.
                s.Players.AddRange(rules.Players.Where(p => p.Bot).Take(8 - s.Players.Count));
            }
        });
    }

    // the owner's settings copy: null until the first lobby broadcast
    public MatchSettings? OwnerLobby()
    {
        lock (_lock)
        {
            // The caller gets a clone, so its edits never touch the received lobby before the host
            // answers.
            return _hostLobby == null ? null : Clone(_hostLobby);
        }
    }

    public void OwnerMoved(bool mine)
    {
        if (mine)
        {
            IsOwner = true;
            SetStatus("this player owns the lobby now");
        }

        PlayersChanged?.Invoke();
    }

    // the other human seats as the lobby broadcast shows them
    private List<(string Nickname, LobbySeat Seat)> OwnerOthers()
    {
        // Pairs settings row i with lobby row i; the local seat and any row either side marks as a
        // bot are left out.
        var others = new List<(string, LobbySeat)>();
        MatchSettings? s = Settings;
        IReadOnlyList<LobbySeat> seats = Lobby;
        if (s == null)
        {
            return others;
        }

        for (int i = 0; i < s.Players.Count && i < seats.Count; i++)
        {
            if (i != s.LocalSeat && !s.Players[i].Bot)
            {
                if (!seats[i].Bot)
                {
                    others.Add((s.Players[i].Nickname ?? "", seats[i]));
                }
            }
        }

        return others;
    }

    // the owner's side of a lobby edit: edit a copy and send it whole to the host
    private void OwnerEdit(Action<MatchSettings> edit)
    {
        MatchSettings? copy = OwnerLobby();
        // Nothing is sent after the start; OnOwner on the host also drops edits once its match
        // runs.
        if (copy == null || Started)
        {
            return;
        }

        edit(copy);
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        Header(w, MsgOwner);
        w.Write(OwnerOpSettings);
        LanSession.WriteSettings(w, copy);
        // The host answers by rebuilding and broadcasting the lobby, which is how the owner sees
        // its edit land.
        _net.Send(_hostSlot, ms.ToArray());
    }

    // sent three times so a single loss doesn't lose the start
    private void OwnerSendStart()
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        Header(w, MsgOwner);
        w.Write(OwnerOpStart);
        // The note set by KickNotBack travels with the start request.
        w.Write(_ownerKickReason);
        byte[] payload = ms.ToArray();
        for (int i = 0; i < 3; i++)
        {
            _net.Send(_hostSlot, payload);
        }

        SetStatus("asked the server to start");
    }

    private void OnOwner(BinaryReader r, int from)
    {
        // Only the slot marked as owner may edit; with no owner (-1) every request is ignored.
        if (OwnerSlot < 0 || from != OwnerSlot)
        {
            return;
        }

        byte op = r.ReadByte();
        if (op == OwnerOpStart)
        {
            string reason = r.ReadString();
            if (!_hostStarted)
            {
                // The note is cut to 64 characters, and the Volatile write pairs with the Exchange
                // in TakeOwnerStart. A start request after the match began is dropped.
                Volatile.Write(ref _ownerStart, reason.Length > 64 ? reason[..64] : reason);
            }

            return;
        }

        if (op != OwnerOpSettings)
        {
            return;
        }

        MatchSettings want = LanSession.ReadSettings(r);
        lock (_lock)
        {
            // An edit naming an unknown mode, or an arena this host can't find or lacks, is
            // dropped whole.
            if (_hostStarted || _template == null || !Enum.IsDefined(want.Mode)
                || MatchArenas.Find(want.Arena) == null || !ExtraArenas.Have(want.Arena))
            {
                return;
            }

            CopyRules(want, _template);

            // the connected players keep their rows, the bots are replaced and the
            // humans take the teams the owner set
            int connected = _joiners.Count(j => !j.Left);
            _template.Players.RemoveAll(p => p.Bot);
            // Bots fill only the seats the connected guests leave free: with 3 connected, at most
            // 5 bots.
            foreach (MatchPlayer bot in want.Players.Where(p => p.Bot).Take(8 - connected))
            {
                _template.Players.Add(new MatchPlayer
                {
                    Hunter = Enum.IsDefined(bot.Hunter) ? (Hunter)(byte)bot.Hunter : Hunter.Samus,
                    Bot = true,
                    BotLevel = Math.Clamp(bot.BotLevel, 0, 2),
                    Team = bot.Team is 0 or 1 ? bot.Team : -1,
                    Nickname = string.IsNullOrEmpty(bot.Nickname) || bot.Nickname.Length > 16
                        ? bot.Hunter.ToString().ToUpperInvariant() : bot.Nickname,
                    RankLevel = -1,
                    Character = bot.Character,
                    Skin = bot.Skin,
                    ColourPick = bot.ColourPick,
                });
            }

            // A guest takes the team of the owner's row at its seat; rows the owner marks as bots
            // leave the guest's team alone.
            foreach (Joiner jj in _joiners.Where(j => !j.Left && j.Seat < want.Players.Count && !want.Players[j.Seat].Bot))
            {
                int team = want.Players[jj.Seat].Team;
                jj.Player.Team = team is 0 or 1 ? team : -1;
            }

            // The limit only grows here, so an owner's edit never pushes out a connected guest.
            _seatLimit = Math.Max(_seatLimit, _template.Players.Count + connected);
            Settings = Build();
        }

        BroadcastLobby();
        PlayersChanged?.Invoke();
    }

    /// <summary>
    /// Copies the match rules only; players, Abilities, ServedHost and FruitySync keep the target's
    /// values.
    /// </summary>
    private static void CopyRules(MatchSettings from, MatchSettings to)
    {
        to.Mode = from.Mode;
        to.Arena = from.Arena;
        to.PointGoal = from.PointGoal;
        to.TimeLimitSeconds = from.TimeLimitSeconds;
        to.TimeGoalSeconds = from.TimeGoalSeconds;
        to.DamageLevel = from.DamageLevel;
        to.FriendlyFire = from.FriendlyFire;
        to.OctolithReset = from.OctolithReset;
        to.RadarPlayers = from.RadarPlayers;
        to.AffinityWeapons = from.AffinityWeapons;
        to.Crates = from.Crates;
        to.Breakables = from.Breakables;
        to.PirateBlaster = from.PirateBlaster;
        to.ExtraCharacters = from.ExtraCharacters;
    }

    // a deep copy through the same bytes the settings travel as
    private static MatchSettings Clone(MatchSettings s)
    {
        using var ms = new MemoryStream();
        LanSession.WriteSettings(new BinaryWriter(ms), s);
        ms.Position = 0;
        return LanSession.ReadSettings(new BinaryReader(ms));
    }

    public bool IsHost { get; private set; }

    public string Kind => "online";

    // the ROM revision: a joiner with a different one is refused
    public string RomKey { get; }

    // the host's copy of the match, broadcast to everyone
    public MatchSettings Settings { get; private set; } = null!;

    public event Action? PlayersChanged;

    public void ClearPlayersChanged() => PlayersChanged = null;

    public bool Started { get; private set; }

    public bool HostLeft { get; private set; }

    // the host's note when it removed us
    public string? Kicked { get; private set; }

    // the lobby as the host sees it, one entry per settings seat: ping (-1 unknown),
    // choosing, back in the lobby, bot
    public readonly record struct LobbySeat(int PingMs, bool Choosing, bool Back, bool Bot = false);

    public IReadOnlyList<LobbySeat> Lobby { get; private set; } = Array.Empty<LobbySeat>();

    public string Status { get; private set; } = "";

    public int LocalSlot => _net.LocalSlot;
    public int HostSlot => _hostSlot;

    // this machine's ping for its own lobby row
    public Func<int>? LocalPingMs { get; set; }

    public MatchSettings? Template => _template;

    // the lobby-owning guest's slot, -1 for none
    public int OwnerSlot { get; set; } = -1;

    // the note the owner's start gives the players who are not back
    private string _ownerKickReason = "the game started without you.";

    private readonly object _lock = new();

    private readonly IDatagramTransport _net;
    /// <summary>
    /// Changes on migration and is read by the send paths outside the lock.
    /// </summary>
    private volatile int _hostSlot;
    private readonly byte[] _sendBuffer = new byte[2048];
    private readonly List<Joiner> _joiners = new();
    private int[] _remoteSeats = Array.Empty<int>();
    /// <summary>
    /// Cleared by Vanish and Dispose; it stops lobby broadcasts and ends the join wait.
    /// </summary>
    private volatile bool _running = true;
    // when the host was last heard
    private long _hostHeard = Environment.TickCount64;
    // host: the snapshots sent, kept as delta bases; client: the delta receiver
    private readonly Dictionary<uint, SnapshotDelta.Encoded> _sent = new();
    /// <summary>
    /// Ticks in send order, so _sent can keep only the newest 128 encodings as delta bases.
    /// </summary>
    private readonly Queue<uint> _sentOrder = new();
    private readonly SnapshotDelta.Receiver _receiver = new();
    /// <summary>
    /// Index 0 is the newest input; SendInput shifts the array right on each call.
    /// </summary>
    private readonly NetInput[] _recentInputs = new NetInput[4];
    private readonly GuestNetStats _guestStats = new();
    /// <summary>
    /// The seat given by the welcome or by the latest lobby, used to note a seat change at start.
    /// </summary>
    private int _welcomeSeat = -1;
    private MatchSettings? _template;
    private MatchSettings? _hostLobby;
    private int _lookColour = -1;
    private int _lookRank = -1;
    private int _lookTeam = -1;
    // counts the team requests so the host takes each once
    private byte _lookTeamAsk;
    private Hunter _lookHunter;
    private string? _lookCharacter;
    private string? _lookSkin;
    private bool _lookChoosing;
    private bool _hostStarted;
    private bool _hostChoosing;
    private int _inputsReceived;
    private long _lastLobbyTick;
    private System.Threading.Timer? _lobbyTimer;
    private Snapshot? _latestSnap;
    private uint _lastSnapTick;
    private int _snapsReceived;
    /// <summary>
    /// The newest snapshot tick received. Every input report echoes it, so the host can pick a
    /// delta base and take an RTT sample.
    /// </summary>
    private uint _ackTick;
    private int _recentCount;
    private long _bytesReceived;
    /// <summary>
    /// Set by a refusal on the receive thread; it ends Join's wait.
    /// </summary>
    private volatile string? _refused;
    private long _lastRejoin;
    /// <summary>
    /// Set between EndMatch and the next lobby message. Meanwhile snapshots are ignored and a start
    /// is not taken, so stray packets of the old match can't restart it.
    /// </summary>
    private volatile bool _betweenMatches;
    /// <summary>
    /// The join packet built once by Join, and resent for rejoins and reconnects.
    /// </summary>
    private byte[]? _join;
    private volatile int _migrations;
    /// <summary>
    /// The settings from the start message: the base Promote builds from, and a condition for
    /// HostMoved.
    /// </summary>
    private MatchSettings? _hostSettings;
    private volatile bool _rehosting;
    private long _lastRehost;
    public volatile bool MatchOver;
    /// <summary>
    /// Set when the guest saw its own link drop; cleared when the host is heard again.
    /// </summary>
    private bool _cut;
    private long _lastReconnectJoin;
    /// <summary>
    /// Bumped at each start, skipping 0 on wrap, so lives stamps from an earlier match never match.
    /// </summary>
    private ushort _matchId;
    /// <summary>
    /// The match, generation and life of the local seat as last seen in a snapshot, echoed back in
    /// the lives trailer.
    /// </summary>
    private ushort _stampMatch;
    private ushort _stampGen;
    private ushort _stampLife;
    private readonly LookAlikes.ColourBook _colours = new();
    private int _snapshotInterval = SnapshotIntervalDefault;
    /// <summary>
    /// Guest shots not yet acknowledged by the host, repeated in every input report.
    /// </summary>
    private readonly List<NetShotEvent> _shotHistory = new();
    /// <summary>
    /// The input seq the host last acknowledged, or -1 before any.
    /// </summary>
    private int _shotAck = -1;

    private NetMatchSession(IDatagramTransport net, bool host, string romKey)
    {
        _net = net;
        IsHost = host;
        RomKey = romKey;
        // Subscribed for the session's life; Vanish and Dispose unsubscribe.
        _net.Received += OnReceived;
    }

    public static NetMatchSession Host(IDatagramTransport net, MatchSettings template, string romKey, int seatLimit = 4)
    {
        var s = new NetMatchSession(net, true, romKey) { _template = template, SeatLimit = seatLimit };
        s.Settings = s.Build();
        s.SetStatus("hosting: waiting for players");
        // Until the start, the timer rebroadcasts the lobby each second, so a guest that lost one
        // broadcast catches up.
        s._lobbyTimer = new System.Threading.Timer(_ => s.HostLobbyTick(), null, 1000, 1000);
        return s;
    }

    public static NetMatchSession Client(IDatagramTransport net, string romKey, int hostSlot = 0)
    {
        var s = new NetMatchSession(net, false, romKey);
        s._hostSlot = hostSlot;
        return s;
    }

    public IReadOnlyList<int> RemoteSeats => _remoteSeats;

    public int SeatLimit
    {
        // The base is the larger of _seatLimit and the template rows; when People is set it grows
        // to people plus bots, and the result is clamped to 4..8. With _seatLimit 4, two template
        // rows, People 3 and two bots, the limit is 5.
        get => Math.Clamp(Math.Max(_seatLimit, _template?.Players.Count ?? 0) is var baseSeats
            ? Math.Max(baseSeats, People > 0 ? People + (_template?.Players.Count(p => p.Bot) ?? 0)
                : baseSeats) : 0, 4, 8);
        set => _seatLimit = value;
    }

    // host only: the human seats; the bots fill the rest
    public int People { get; private set; }

    private int _seatLimit = 4;

    public void SetSeats(IReadOnlyList<MatchPlayer>? bots, int people)
    {
        lock (_lock)
        {
            if (!IsHost || _hostStarted || _template == null)
            {
                return;
            }

            if (bots != null)
            {
                // Bots given here replace the template's bots, and Take keeps the rows at eight.
                _template.Players.RemoveAll(p => p.Bot);
                foreach (MatchPlayer bot in bots.Take(8 - _template.Players.Count))
                {
                    // The object passed in is marked and stored itself.
                    bot.Bot = true;
                    _template.Players.Add(bot);
                }
            }

            People = Math.Clamp(people, 1, 8);
            // The limit becomes exactly people plus bots, which can shrink it; SeatLimit still
            // keeps it at least 4 and at least the template rows.
            _seatLimit = People + _template.Players.Count(p => p.Bot);
            if (Settings != null)
            {
                Settings = Build();
            }
        }

        BroadcastLobby();
        PlayersChanged?.Invoke();
    }

    public void GrowPeople(int people)
    {
        bool grow;
        lock (_lock)
        {
            // Checked under the lock and then done by SetSeats, which locks again. The count only
            // grows, and never past 8.
            grow = IsHost && !_hostStarted && _template != null && people > People && people <= 8;
        }

        if (grow)
        {
            SetSeats(null, people);
        }
    }

    public int Joined
    {
        get
        {
            // An owning guest has no joiners, so it counts the other human rows of the broadcast
            // lobby instead.
            if (!IsHost && IsOwner)
            {
                return OwnerOthers().Count;
            }

            lock (_lock)
            {
                return _joiners.Count(j => !j.Left);
            }
        }
    }

    private MatchSettings Build()
    {
        // Rows go in a fixed order: the template's humans (the host's own), then live joiners in
        // list order, then the template's bots. Each joiner's Seat is reassigned here, so any
        // rebuild can move a guest's seat before the start.
        MatchSettings t = _template!;
        var s = new MatchSettings
        {
            Mode = t.Mode,
            Arena = t.Arena,
            PointGoal = t.PointGoal,
            TimeLimitSeconds = t.TimeLimitSeconds,
            TimeGoalSeconds = t.TimeGoalSeconds,
            DamageLevel = t.DamageLevel,
            FriendlyFire = t.FriendlyFire,
            OctolithReset = t.OctolithReset,
            RadarPlayers = t.RadarPlayers,
            AffinityWeapons = t.AffinityWeapons,
            Crates = t.Crates,
            Breakables = t.Breakables,
            Abilities = true,
            PirateBlaster = t.PirateBlaster,
            ExtraCharacters = t.ExtraCharacters,
            ServedHost = t.ServedHost,
            FruitySync = t.FruitySync,
        };
        s.Players.AddRange(t.Players.Where(p => !p.Bot));
        // human seats follow the host's in join order, then the bots
        foreach (Joiner j in _joiners.Where(j => !j.Left))
        {
            // Recolor counts the earlier rows with the same hunter, capped at 3, so a second Samus
            // gets 1.
            j.Player.Recolor = Math.Min(s.Players.Count(p => p.Hunter == j.Player.Hunter), 3);
            j.Seat = s.Players.Count;
            s.Players.Add(j.Player);
        }

        s.Players.AddRange(t.Players.Where(p => p.Bot));

        // Trimming from the end drops bots first, then the latest joiners if humans alone exceed
        // the limit.
        while (s.Players.Count > SeatLimit)
        {
            s.Players.RemoveAt(s.Players.Count - 1);
        }

        // SendSnapshot sends nothing while this is empty.
        _remoteSeats = _joiners.Where(j => !j.Left).Select(j => j.Seat).ToArray();
        Characters.ApplyExtraRules(s);
        // Colour picks are settled over the final order; joiners supply the colour they asked for,
        // and other rows supply null.
        _colours.Settle(s.Players, p => _joiners.FirstOrDefault(j => !j.Left && j.Player == p)?.AskedColour);
        return s;
    }

    // the human players: the host's own and the connected ones
    private int Humans => _template!.Players.Count(p => !p.Bot) + _joiners.Count(j => !j.Left);

    public void SendStart()
    {
        if (!IsHost && IsOwner)
        {
            OwnerSendStart();
            return;
        }

        lock (_lock)
        {
            // Set under the lock, so a join racing the start sees _hostStarted and is refused or
            // treated as a rejoin.
            _hostStarted = true;
            _hostChoosing = false;
            MatchOver = false;
            LivesStart();
            foreach (Joiner joiner in _joiners.Where(j => !j.Left))
            {
                joiner.Choosing = false;
                joiner.LastSeq = -1;
                joiner.HasInput = false;
                joiner.Inputs = 0;
                ResetMatchState(joiner);
                joiner.LastHeard = Environment.TickCount64;
                // Freezes the seat that side packets use for this match.
                joiner.SideSeat = joiner.Seat;
                // Each guest's start carries its own seat, and is sent three times since a single
                // datagram can be lost.
                byte[] start = Message(MsgStart, joiner.Seat, Settings);
                for (int i = 0; i < 3; i++)
                {
                    _net.Send(joiner.Slot, start);
                }
            }
        }

        SetStatus($"started with {Joined} joined");
    }

    /// <summary>
    /// Clears one guest's per-match input, pacing, link and shot state. It also clears the shared
    /// _sent history, so a guest without a trimmed base gets whole snapshots until it acks a newer
    /// tick.
    /// </summary>
    private void ResetMatchState(Joiner j)
    {
        j.Queue.Clear();
        j.NewestSeq = -1;
        j.Applied = -1;
        j.Held = 0;
        j.LastButtons = CampaignButtons.None;
        j.PaceFrames = j.PaceStarves = j.PaceSpareRun = j.PaceFrame = j.PaceWaitUntil = 0;
        j.PaceLowCount = j.PaceKeep = 0;
        j.PaceSpare = int.MaxValue;
        j.PaceSerial = j.PaceFrameCount = 0;
        j.AckedTick = 0;
        j.LastSentTick = 0;
        j.Trimmed.Clear();
        // The interval restarts at the normal rate, not at the rate the guest had before.
        j.Interval = SnapshotIntervalNormal;
        j.WindowStart = 0;
        j.WindowFirstSeq = -1;
        j.WindowPackets = 0;
        j.Loss = 0;
        j.JitterFrames = j.JitterFramesBefore = 0;
        // Both extremes are reset so the first packet of the next window sets them.
        j.TransitMin = double.MaxValue;
        j.TransitMax = double.MinValue;
        ShotsReset(j);
        _sent.Clear();
        _sentOrder.Clear();
    }

    public long SilentMs(int seat)
    {
        long now = Environment.TickCount64;
        if (!IsHost)
        {
            // A guest only ever measures the host's silence, whatever seat is asked.
            return now - Interlocked.Read(ref _hostHeard);
        }

        lock (_lock)
        {
            Joiner? j = _joiners.FirstOrDefault(x => x.Seat == seat);
            // Unknown or departed seats read as silent for an enormous span.
            return j == null || j.Left ? long.MaxValue / 2 : now - j.LastHeard;
        }
    }

    public bool PeerAlive
    {
        get
        {
            if (!IsHost)
            {
                // Alive means heard within the last three seconds.
                return SilentMs(0) < 3000;
            }

            lock (_lock)
            {
                long now = Environment.TickCount64;
                return _joiners.Any(j => !j.Left && now - j.LastHeard < 3000);
            }
        }
    }

    public void SendSnapshot(Snapshot snap)
    {
        if (_remoteSeats.Length == 0)
        {
            return;
        }

        SnapshotDelta.Encoded? cur = null;
        SnapshotDelta.Encoded? withoutShots = null;
        lock (_lock)
        {
            // Lives are stamped under the lock, so the lives state and the encoding agree.
            LivesStamp(snap);
            foreach (Joiner j in _joiners)
            {
                if (j.Left || j.Slot < 0)
                {
                    continue;
                }

                // A guest on interval 2 gets tick 100, skips 101 and gets 102. A tick below the
                // last one sent goes out at once.
                if (j.LastSentTick != 0 && snap.Tick >= j.LastSentTick && snap.Tick - j.LastSentTick < (uint)j.Interval)
                {
                    continue;
                }

                // Encoded at most once per call, and only if some guest is due; every guest shares
                // the same encoding.
                if (cur == null)
                {
                    cur = SnapshotDelta.Encode(snap);
                    cur.SentAt = Environment.TickCount64;
                    _sent[cur.Tick] = cur;
                    _sentOrder.Enqueue(cur.Tick);
                    // Only 128 bases are kept; a guest acking an older tick needs a trimmed copy,
                    // or it gets a whole snapshot.
                    while (_sentOrder.Count > 128)
                    {
                        _sent.Remove(_sentOrder.Dequeue());
                    }
                }

                SnapshotDelta.Encoded? basis = null;
                // The base is the tick the guest last acked. The trimmed copy it was really
                // shipped is preferred, since a delta must start from the bytes the guest holds.
                if (j.AckedTick != 0 && j.AckedTick < cur.Tick)
                {
                    basis = j.Trimmed.TryGetValue(j.AckedTick, out SnapshotDelta.Encoded? trimmed) ? trimmed
                        : _sent.TryGetValue(j.AckedTick, out SnapshotDelta.Encoded? sent) ? sent : null;
                }

                // A change in seat count makes the old base unusable, so the guest gets a whole
                // snapshot.
                if (basis != null && basis.SeatCount != cur.SeatCount)
                {
                    basis = null;
                }

                byte[] packet = new byte[1 + SnapshotDelta.MaxSize(cur)];
                packet[0] = MsgSnapshot;
                // The applied input seq, folded to 16 bits, or -1 before any input; the guest
                // takes it as its shot ack.
                int ack = j.Applied < 0 ? -1 : j.Applied & 65535;
                int length = 1 + SnapshotDelta.Write(packet.AsSpan(1), cur, basis, ack, j.Held, PaceByte(j));
                SnapshotDelta.Encoded shipped = cur;
                // Fallbacks when the packet is too big: a delta carrying the base's extras and
                // handoff, then a whole snapshot, then a whole one without extras, then one also
                // without shots. If none fits, this guest gets nothing this tick.
                if (length > _net.MaxPayload && basis != null)
                {
                    // a delta too big: ship the base's extras again instead of the new ones
                    if (!cur.Extras.AsSpan().SequenceEqual(basis.Extras) || !cur.Handoff.AsSpan().SequenceEqual(basis.Handoff))
                    {
                        // Repeating the base's extras and handoff makes them cost nothing in the
                        // delta; the new ones follow in a later delta.
                        var deferred = new SnapshotDelta.Encoded
                        {
                            Tick = cur.Tick,
                            Bytes = cur.Bytes,
                            SeatCount = cur.SeatCount,
                            ItemsStart = cur.ItemsStart,
                            ObjectiveStart = cur.ObjectiveStart,
                            SentAt = cur.SentAt,
                            Extras = basis.Extras,
                            Handoff = basis.Handoff,
                        };
                        length = 1 + SnapshotDelta.Write(packet.AsSpan(1), deferred, basis, ack, j.Held, PaceByte(j));
                        if (length <= _net.MaxPayload)
                        {
                            shipped = deferred;
                            j.DeferredSends++;
                        }
                    }

                    // The extras matched or the deferred copy also overflowed, so the next try is
                    // a whole snapshot.
                    if (ReferenceEquals(shipped, cur))
                    {
                        basis = null;
                        length = 1 + SnapshotDelta.Write(packet.AsSpan(1), cur, null, ack, j.Held, PaceByte(j));
                    }
                }

                bool hasShots = snap.Shots != null && snap.Shots.Events.Length != 0;
                // Trimming helps only when there are extras, handoff or shots to drop.
                if (length > _net.MaxPayload && basis == null
                    && (cur.Extras.Length != 0 || cur.Handoff.Length != 0 || hasShots))
                {
                    // a whole snapshot too big: drop the extras, then the shots
                    var whole = new SnapshotDelta.Encoded
                    {
                        Tick = cur.Tick,
                        Bytes = cur.Bytes,
                        SeatCount = cur.SeatCount,
                        ItemsStart = cur.ItemsStart,
                        ObjectiveStart = cur.ObjectiveStart,
                        SentAt = cur.SentAt,
                    };
                    length = 1 + SnapshotDelta.Write(packet.AsSpan(1), whole, null, ack, j.Held, PaceByte(j));
                    if (length > _net.MaxPayload && hasShots)
                    {
                        // Encoded once per call and shared by every guest that needs it.
                        withoutShots ??= EncodeWithoutShots(snap, cur);
                        whole = withoutShots;
                        length = 1 + SnapshotDelta.Write(packet.AsSpan(1), whole, null, ack, j.Held, PaceByte(j));
                    }

                    if (length <= _net.MaxPayload)
                    {
                        shipped = whole;
                        j.TrimmedSends++;
                    }
                }

                if (length <= _net.MaxPayload)
                {
                    // Whatever went out instead of cur is remembered under cur's tick, so when the
                    // guest acks it, the next delta starts from what it really holds.
                    if (!ReferenceEquals(shipped, cur))
                    {
                        uint tick = cur.Tick;
                        j.Trimmed[tick] = shipped;
                        // Trimmed copies more than 512 ticks behind this one are dropped.
                        foreach (uint old in j.Trimmed.Keys.Where(k => tick - k > 512).ToList())
                        {
                            j.Trimmed.Remove(old);
                        }
                    }

                    _net.Send(j.Slot, packet.AsSpan(0, length));
                    j.BytesSent += length;
                    j.MaxSnapshot = Math.Max(j.MaxSnapshot, length);
                }
                else if (j.Oversize++ == 0)
                {
                    j.OversizeNote = $" (first: {length} B {(basis == null ? "whole" : "delta")}, seats {cur.SeatCount}, items {cur.Items.Length}, mode {cur.Objective.Length}, extras {cur.Extras.Length}, handoff {cur.Handoff.Length})";
                    Console.WriteLine($"snapshot to seat {j.Seat} over {_net.MaxPayload} B{j.OversizeNote}");
                }

                // Moves on even when nothing was sent, so the interval check also spaces out
                // dropped ticks.
                j.LastSentTick = snap.Tick;
            }
        }
    }

    /// <summary>
    /// Encodes again with an empty shot block by swapping snap.Shots out and back around the call,
    /// then strips extras and handoff. SentAt is taken from cur so an ack's RTT counts from the
    /// first send.
    /// </summary>
    private static SnapshotDelta.Encoded EncodeWithoutShots(Snapshot snap, SnapshotDelta.Encoded cur)
    {
        NetHostShotBlock shots = snap.Shots;
        snap.Shots = new NetHostShotBlock(shots.Frame, Array.Empty<(byte, NetShotEvent)>());
        SnapshotDelta.Encoded encoded = SnapshotDelta.Encode(snap);
        snap.Shots = shots;
        encoded.Extras = Array.Empty<byte>();
        encoded.Handoff = Array.Empty<byte>();
        encoded.SentAt = cur.SentAt;
        return encoded;
    }

    public string NetStats()
    {
        lock (_lock)
        {
            if (!IsHost)
            {
                return $"snapshots {_snapsReceived}, {_bytesReceived / 1024d:0.0} KB in, missing bases {_receiver.MissingBase}";
            }

            // Hz is 60 over the interval, and queue is how far NewestSeq runs ahead of Applied
            // against MaxBacklog.
            return string.Join("; ", _joiners.Where(j => !j.Left).Select(j =>
                $"seat {j.Seat}: {PaceWindow / j.Interval} Hz, rtt {j.RttMs} ms, loss {j.Loss * 100f:0}%, jitter {j.JitterFrames} frames, queue {Math.Max(0, j.NewestSeq - j.Applied)}/{j.MaxBacklog}, {j.BytesSent / 1024d:0.0} KB out, "
                + $"inputs merged {j.Merged}, starved {j.Starved}, paced skip {j.PaceSlowed} double {j.PaceHurried}{(j.PaceKeep > 0 ? $" keep {j.PaceKeep}" : "")}, biggest snapshot {j.MaxSnapshot} B, oversize {j.Oversize}{j.OversizeNote}"
                + (j.TrimmedSends > 0 ? $", whole without extras {j.TrimmedSends}" : "")
                + (j.DeferredSends > 0 ? $", deltas with the base's extras {j.DeferredSends}" : "")
                + (j.LifeDrops > 0 ? $", stale-life packets dropped {j.LifeDrops}" : "")));
        }
    }

    public void LobbyChanged()
    {
        lock (_lock)
        {
            if (!IsHost || _hostStarted)
            {
                return;
            }

            Settings = Build();
        }

        BroadcastLobby();
        PlayersChanged?.Invoke();
    }

    public void SetHostChoosing(bool choosing)
    {
        _hostChoosing = choosing;
        BroadcastLobby();
    }

    public void SetTeam(int seat, int team)
    {
        if (!IsHost && IsOwner)
        {
            // An owner's team change becomes an edit of its lobby copy sent to the host.
            OwnerEdit(s =>
            {
                if (seat >= 0 && seat < s.Players.Count)
                {
                    s.Players[seat].Team = team;
                }
            });
            return;
        }

        lock (_lock)
        {
            if (!IsHost || _hostStarted || Settings == null || seat < 0 || seat >= Settings.Players.Count)
            {
                return;
            }

            // The row is the same player object Build reuses, so the team survives the rebuild.
            Settings.Players[seat].Team = team;
            Settings = Build();
        }

        BroadcastLobby();
        PlayersChanged?.Invoke();
    }

    public void RequestTeam(int team)
    {
        if (IsHost || Settings == null || Started)
        {
            return;
        }

        // Only 0 and 1 are teams; anything else asks for none.
        _lookTeam = team is 0 or 1 ? team : -1;
        // The counter lets the host tell a new request from the same look resent each second.
        _lookTeamAsk++;
        SendLook();
    }

    public void ReplaceBot(int seat, MatchPlayer bot)
    {
        EditBots(seat, (t, old) =>
        {
            bot.Bot = true;
            // The replacement keeps the team of the seat it takes.
            bot.Team = old.Team;
            t.Players[t.Players.IndexOf(old)] = bot;
        });
    }

    public void RemoveBot(int seat)
    {
        EditBots(seat, (t, old) => t.Players.Remove(old));
    }

    public void AddBot(MatchPlayer bot)
    {
        if (!IsHost && IsOwner)
        {
            bot.Bot = true;
            OwnerEdit(s =>
            {
                if (s.Players.Count < 8)
                {
                    s.Players.Add(bot);
                }
            });
            return;
        }

        lock (_lock)
        {
            if (!IsHost || _hostStarted || Settings == null || _template == null || Settings.Players.Count >= 8)
            {
                return;
            }

            bot.Bot = true;
            _template.Players.Add(bot);
            _seatLimit = Math.Max(_seatLimit, _template.Players.Count + _joiners.Count(j => !j.Left));
            Settings = Build();
        }

        BroadcastLobby();
        PlayersChanged?.Invoke();
    }

    private void EditBots(int seat, Action<MatchSettings, MatchPlayer> edit)
    {
        if (!IsHost && IsOwner)
        {
            OwnerEdit(s =>
            {
                if (seat >= 0 && seat < s.Players.Count && s.Players[seat].Bot)
                {
                    edit(s, s.Players[seat]);
                }
            });
            return;
        }

        lock (_lock)
        {
            if (!IsHost || _hostStarted || Settings == null || _template == null || seat < 0 || seat >= Settings.Players.Count)
            {
                return;
            }

            MatchPlayer old = Settings.Players[seat];
            // Only a bot row that still came from the template can be edited.
            if (!old.Bot || !_template.Players.Contains(old))
            {
                return;
            }

            edit(_template, old);
            Settings = Build();
        }

        BroadcastLobby();
        PlayersChanged?.Invoke();
    }

    public IReadOnlyList<string> NotBack()
    {
        if (!IsHost && IsOwner)
        {
            return OwnerOthers().Where(o => !o.Seat.Back).Select(o => o.Nickname).ToList();
        }

        lock (_lock)
        {
            return _joiners.Where(j => !j.Left && !j.Back).Select(j => j.Player.Nickname ?? "").ToList();
        }
    }

    public IReadOnlyList<string> Lacking(string arena)
    {
        lock (_lock)
        {
            // A guest lacks the arena if it doesn't have it, or if its print of it differs.
            return _joiners
                .Where(j => !j.Left && (!ExtraArenas.Has(j.Arenas, arena) || ExtraArenas.PrintDiffers(j.Prints, arena)))
                .Select(j => j.Player.Nickname ?? "a player")
                .ToList();
        }
    }

    public IReadOnlyList<string> StillChoosing()
    {
        if (!IsHost && IsOwner)
        {
            return OwnerOthers().Where(o => o.Seat.Back && o.Seat.Choosing).Select(o => o.Nickname).ToList();
        }

        lock (_lock)
        {
            return _joiners.Where(j => !j.Left && j.Back && j.Choosing).Select(j => j.Player.Nickname ?? "").ToList();
        }
    }

    public void KickNotBack(string reason)
    {
        if (!IsHost && IsOwner)
        {
            // An owner only records the note; OwnerSendStart carries it to the host.
            _ownerKickReason = reason;
            return;
        }

        bool kicked = false;
        lock (_lock)
        {
            foreach (Joiner joiner in _joiners.Where(j => !j.Left && !j.Back).ToList())
            {
                // Each guest not back is told three times and then removed outright, not just
                // marked.
                byte[] kick = Kick(reason);
                for (int i = 0; i < 3; i++)
                {
                    _net.Send(joiner.Slot, kick);
                }

                joiner.Left = true;
                _joiners.Remove(joiner);
                kicked = true;
            }

            if (kicked)
            {
                Settings = Build();
            }
        }

        if (kicked)
        {
            BroadcastLobby();
            PlayersChanged?.Invoke();
        }
    }

    public void EndMatch()
    {
        if (IsHost)
        {
            lock (_lock)
            {
                _hostStarted = false;
                // Guests that left, or that still have no slot after a promotion, are dropped
                // between matches.
                _joiners.RemoveAll(j => j.Left || j.Slot < 0);
                foreach (Joiner j in _joiners)
                {
                    // Back stays false until the guest's next look message, which is how NotBack
                    // finds who has not returned.
                    j.Back = false;
                    j.Choosing = false;
                    j.HasInput = false;
                    j.LastSeq = -1;
                    ResetMatchState(j);
                }

                Settings = Build();
            }
        }
        else
        {
            // Set before the lock, so snapshots arriving during the reset are already ignored.
            _betweenMatches = true;
            string? note;
            lock (_lock)
            {
                // Finish returns a summary line, or null.
                note = _guestStats.Finish(Environment.TickCount64, _receiver.MissingBase, GuestRttMs());
                _latestSnap = null;
                _lastSnapTick = 0;
                ResetClientMatchState();
            }

            if (note != null)
            {
                Console.WriteLine(note);
            }

            _snapsReceived = 0;
            Started = false;
        }

        SetStatus("the match is over: the lobby again");
    }

    public void SetLook(Hunter hunter, string? character, string? skin, bool choosing, int rankLevel = -2, int? colourPick = null)
    {
        // Colour and rank change only when given: the default rank of -2 leaves it unchanged, and
        // -1 is a real value.
        if (colourPick.HasValue)
        {
            _lookColour = colourPick.Value;
        }

        if (rankLevel >= -1)
        {
            _lookRank = rankLevel;
        }

        _lookHunter = hunter;
        _lookCharacter = character;
        _lookSkin = skin;
        _lookChoosing = choosing;
        // A guest sends at once only while in the lobby; LobbyTick resends each second.
        if (!IsHost && Settings != null && !Started)
        {
            SendLook();
        }
    }

    public void LobbyTick(bool inLobby)
    {
        long now = Environment.TickCount64;
        if (IsHost || now - _lastLobbyTick < 1000 || !_running)
        {
            return;
        }

        _lastLobbyTick = now;
        // A kicked guest, or one whose host left, stops sending looks.
        if (inLobby && Settings != null && !Started && Kicked == null && !HostLeft)
        {
            SendLook();
        }
    }

    private void HostLobbyTick()
    {
        if (_running && !_hostStarted)
        {
            BroadcastLobby();
        }
    }

    /// <summary>
    /// The field order must match OnLook: hunter, look, choosing, ping, rank, then the team and its
    /// request counter. OnLook reads the last two only if two bytes remain.
    /// </summary>
    private void SendLook()
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        Header(w, MsgLook);
        w.Write((byte)_lookHunter);
        LanSession.WriteLook(w, _lookCharacter, _lookSkin, _lookColour);
        w.Write(_lookChoosing);
        // Clamped to fit a short; -1 means unknown.
        w.Write((short)Math.Clamp(LocalPingMs?.Invoke() ?? -1, -1, short.MaxValue));
        w.Write((sbyte)_lookRank);
        w.Write((sbyte)_lookTeam);
        w.Write(_lookTeamAsk);
        _net.Send(_hostSlot, ms.ToArray());
    }

    private void BroadcastLobby()
    {
        lock (_lock)
        {
            if (!IsHost || _hostStarted || Settings == null || !_running)
            {
                return;
            }

            // One row per seat: the joiner on it, else one of the host's human rows (which come
            // first), else a bot.
            var seats = new LobbySeat[Settings.Players.Count];
            int hostHumans = _template!.Players.Count(p => !p.Bot);
            for (int i = 0; i < seats.Length; i++)
            {
                int seat = i;
                Joiner? joiner = _joiners.FirstOrDefault(j => !j.Left && j.Seat == seat);
                seats[i] = joiner != null ? new LobbySeat(joiner.PingMs, joiner.Choosing, joiner.Back)
                    : i < hostHumans ? new LobbySeat(LocalPingMs?.Invoke() ?? -1, _hostChoosing, true)
                    : new LobbySeat(-1, false, true, true);
            }

            Lobby = seats;
            foreach (Joiner joiner in _joiners.Where(j => !j.Left))
            {
                using var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                Header(w, MsgLobby);
                // Each guest's copy names its own seat; the settings and rows are the same for
                // all.
                w.Write((byte)joiner.Seat);
                LanSession.WriteSettings(w, Settings);
                w.Write((byte)seats.Length);
                foreach (LobbySeat seat in seats)
                {
                    w.Write((short)Math.Clamp(seat.PingMs, -1, short.MaxValue));
                    w.Write(seat.Choosing);
                    w.Write(seat.Back);
                    w.Write(seat.Bot);
                }

                // People goes last, and ClientReceive reads it only if bytes remain.
                w.Write((byte)People);
                _net.Send(joiner.Slot, ms.ToArray());
            }
        }
    }

    /// <summary>
    /// Resends the join every 250 ms (25 sleeps of 10 ms) until a welcome sets Settings, a refusal
    /// arrives, the session stops or the time runs out; 8 s allows about 32 tries.
    /// </summary>
    public bool Join(Hunter hunter, string nickname, int rankLevel = -1, int timeoutMs = 8000, string? character = null, string? skin = null, int colourPick = -1)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        Header(w, MsgJoin);
        w.Write(RomKey);
        w.Write(GameVersion);
        w.Write((byte)hunter);
        w.Write(nickname);
        w.Write((sbyte)rankLevel);
        LanSession.WriteLook(w, character, skin, colourPick);
        // The arenas and prints this machine has, so the host can refuse an arena mismatch.
        ExtraArenas.Write(w);
        ExtraArenas.WritePrints(w);
        // Kept for rejoins after a start and for reconnects.
        _join = ms.ToArray();
        _lookHunter = hunter;
        _lookCharacter = character;
        _lookSkin = skin;
        _lookChoosing = false;
        _lookRank = rankLevel;
        _lookColour = colourPick;
        SetStatus("joining the host...");
        long until = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < until && Settings == null && _refused == null && _running)
        {
            _net.Send(_hostSlot, _join);
            for (int i = 0; i < 25 && Settings == null && _refused == null; i++)
            {
                Thread.Sleep(10);
            }
        }

        if (_refused != null)
        {
            SetStatus("refused: " + _refused);
            return false;
        }

        if (Settings == null)
        {
            SetStatus("no answer from the host");
            return false;
        }

        SetStatus($"joined: seat {Settings.LocalSeat}, waiting for the host to start");
        return true;
    }

    public bool WaitForStart(int timeoutMs)
    {
        long until = Environment.TickCount64 + timeoutMs;
        while (!Started && !HostLeft && _running && Environment.TickCount64 < until)
        {
            Thread.Sleep(5);
        }

        return Started;
    }

    public bool TryTakeSnapshot(out Snapshot snap)
    {
        lock (_lock)
        {
            // The latest snapshot is handed out once; a frame with no new one gets false.
            snap = _latestSnap!;
            bool have = _latestSnap != null;
            _latestSnap = null;
            if (have)
            {
                // Runs on the caller's thread, updating the life stamps and the shot ack from the
                // snapshot taken.
                LivesSeen(snap);
                ShotsSeen(snap);
            }

            return have;
        }
    }

    public int SnapshotsReceived => _snapsReceived;

    private int GuestRttMs()
    {
        int seat = Settings?.LocalSeat ?? -1;
        // The host's per-seat ping table; -1 for a seat outside it.
        if (seat < 0 || seat >= PlayerEntity.HostSeatPingMs.Length)
        {
            return -1;
        }

        return PlayerEntity.HostSeatPingMs[seat];
    }

    public event Action<int, byte[]>? SideReceived;

    private static int SideSeatOf(Joiner j)
    {
        // SideSeat is set at start; before that, the current seat.
        return j.SideSeat < 0 ? j.Seat : j.SideSeat;
    }

    public void SendSide(int seat, ReadOnlySpan<byte> payload)
    {
        int slot = _hostSlot;
        if (IsHost)
        {
            lock (_lock)
            {
                // On the host the seat picks the guest; a guest always sends to the host.
                Joiner? joiner = _joiners.FirstOrDefault(j => SideSeatOf(j) == seat && !j.Left);
                if (joiner == null || joiner.Slot < 0)
                {
                    return;
                }

                slot = joiner.Slot;
            }
        }

        byte[] packet = new byte[1 + payload.Length];
        packet[0] = MsgSide;
        payload.CopyTo(packet.AsSpan(1));
        _net.Send(slot, packet);
    }

    // the report carries the last four inputs, so a single loss drops none
    public void SendInput(in NetInput input)
    {
        // Shifts right so index 0 is newest and the oldest falls off; with a report every frame,
        // four records cover three lost reports in a row.
        Array.Copy(_recentInputs, 0, _recentInputs, 1, _recentInputs.Length - 1);
        _recentInputs[0] = input;
        _recentCount = Math.Min(_recentCount + 1, _recentInputs.Length);
        // Room for the 6-byte head, four 18-byte records and the trailers; the lives and shots
        // writers write nothing when off or out of room.
        Span<byte> packet = stackalloc byte[365];
        packet[0] = MsgInput;
        // Echoes the newest snapshot tick, which the host uses as the delta base and as an RTT
        // sample.
        BinaryPrimitives.WriteUInt32LittleEndian(packet[1..], Volatile.Read(ref _ackTick));
        packet[5] = (byte)_recentCount;
        for (int i = 0; i < _recentCount; i++)
        {
            _recentInputs[i].WriteRecord(packet[(6 + i * 18)..]);
        }

        int length = 6 + _recentCount * 18;
        length += ClientPosition.WriteTrailer(packet[length..], in input);
        length += WriteLives(packet[length..]);
        length += WriteShots(packet[length..], input.Seq);
        _net.Send(_hostSlot, packet[..length]);
        string? note;
        lock (_lock)
        {
            note = _guestStats.Tick(Environment.TickCount64, _receiver.MissingBase, GuestRttMs());
        }

        if (note != null)
        {
            Console.WriteLine(note);
        }

        // While rehosting, the rehost message repeats at most every 200 ms, until a snapshot from
        // the new host ends it.
        if (_rehosting && Environment.TickCount64 - _lastRehost > 200)
        {
            SendRehost();
        }
    }

    private void HostReceive(int from, ReadOnlySpan<byte> data)
    {
        if (data[0] == MsgInput)
        {
            if (data.Length < 6)
            {
                return;
            }

            uint acked = BinaryPrimitives.ReadUInt32LittleEndian(data[1..]);
            // The count is capped by what the packet holds, so records are only read inside it.
            int count = Math.Min(data[5], (data.Length - 6) / 18);
            long now = Environment.TickCount64;
            lock (_lock)
            {
                Joiner? joiner = _joiners.FirstOrDefault(j => j.Slot == from && !j.Left);
                if (joiner == null || count == 0)
                {
                    return;
                }

                joiner.LastHeard = now;
                // Only a newer ack whose send is still remembered gives a sample. RTT moves 1/8
                // toward each sample: 80 ms and a 160 ms sample give 90.
                if (acked > joiner.AckedTick && _sent.TryGetValue(acked, out SnapshotDelta.Encoded? sent))
                {
                    int rtt = (int)(now - sent.SentAt);
                    joiner.RttMs = joiner.RttMs < 0 ? rtt : (joiner.RttMs * 7 + rtt) / 8;
                    joiner.AckedTick = acked;
                }

                int trailer = 6 + count * 18;
                // A stale report still counts its first record for loss, but queues nothing.
                bool stale = LivesStale(joiner, data[trailer..]);
                for (int i = 0; i < count; i++)
                {
                    NetInput record = NetInput.ReadRecord(data[(6 + i * 18)..]);
                    if (i == 0)
                    {
                        // Only the newest record gets the position trailer.
                        ClientPosition.ReadTrailer(data[trailer..], ref record);
                    }

                    // Wire seqs are 16 bits, and the signed difference from the newest widens
                    // them: with newest 65535, wire 2 becomes 65538 and wire 65530 stays 65530.
                    int seq = joiner.NewestSeq < 0 ? record.Seq : joiner.NewestSeq + (short)(record.Seq - (ushort)joiner.NewestSeq);
                    if (i == 0)
                    {
                        CountPacket(joiner, seq, now);
                    }

                    if (stale)
                    {
                        break;
                    }

                    // Inputs already applied or already queued are skipped, so the overlapping
                    // copies in each report queue once.
                    if (seq > joiner.Applied && !joiner.Queue.ContainsKey(seq))
                    {
                        joiner.Queue[seq] = record;
                        if (seq > joiner.NewestSeq)
                        {
                            joiner.NewestSeq = seq;
                            joiner.LastSeq = record.Seq;
                            joiner.Latest = record;
                        }
                    }
                }

                ShotsReceive(joiner, data[trailer..], stale);
                // At most 32 inputs stay queued, oldest dropped first.
                while (joiner.Queue.Count > 32)
                {
                    joiner.Queue.Remove(joiner.Queue.Keys.First());
                }

                // Counts reports, not records.
                joiner.Inputs++;
            }

            Interlocked.Increment(ref _inputsReceived);
            return;
        }

        if (data[0] == MsgBye)
        {
            SlotLeft(from);
            return;
        }

        // A join of an older protocol is refused in that protocol, so the older guest can read the
        // refusal.
        byte? older = LanSession.OlderJoin(data, Magic, Protocol);
        if (older is byte theirs)
        {
            _net.Send(from, Refuse($"this host has a newer version of the game (match protocol {Protocol}, you {theirs}): update the game", theirs));
            return;
        }

        // Header packets are read from a copy of the data; ReadHeader throws on a wrong magic or
        // protocol.
        var r = new BinaryReader(new MemoryStream(data.ToArray()));
        byte type = ReadHeader(r);
        if (type == MsgJoin)
        {
            OnJoin(r, from);
        }
        else if (type == MsgLook)
        {
            OnLook(r, from);
        }
        else if (type == MsgRehost)
        {
            OnRehost(r, from);
        }
        else if (type == MsgOwner)
        {
            OnOwner(r, from);
        }
    }

    private void OnLook(BinaryReader r, int from)
    {
        var hunter = (Hunter)r.ReadByte();
        (string? character, string? skin, int colour) = LanSession.ReadLook(r);
        bool choosing = r.ReadBoolean();
        int ping = r.ReadInt16();
        int rank = r.ReadSByte();
        int team = -1;
        int teamAsk = -1;
        // The team fields are optional at the end; without them the team stays -1 and no request
        // is made.
        if (r.BaseStream.Length - r.BaseStream.Position >= 2)
        {
            team = r.ReadSByte();
            teamAsk = r.ReadByte();
        }

        bool changed = false;
        lock (_lock)
        {
            Joiner? joiner = _joiners.FirstOrDefault(j => j.Slot == from && !j.Left);
            // Looks are ignored once the match runs.
            if (joiner == null || _hostStarted)
            {
                return;
            }

            joiner.LastHeard = Environment.TickCount64;
            joiner.PingMs = ping;
            joiner.Player.RankLevel = rank;
            // Build runs only when the look really changed, since it can reassign seats and
            // colours.
            if (joiner.Player.Hunter != hunter || joiner.Player.Character != character || joiner.Player.Skin != skin || joiner.AskedColour != colour)
            {
                joiner.AskedColour = colour;
                joiner.Player.Hunter = hunter;
                joiner.Player.Character = character;
                joiner.Player.Skin = skin;
                Settings = Build();
                changed = true;
            }

            // Any look marks the guest back in the lobby.
            if (joiner.Choosing != choosing || !joiner.Back)
            {
                joiner.Choosing = choosing;
                joiner.Back = true;
                changed = true;
            }

            // A request is taken once per counter value; a resent look with the same counter
            // changes nothing.
            if (team is 0 or 1 && teamAsk != joiner.TeamAsk)
            {
                joiner.TeamAsk = teamAsk;
                if (joiner.Player.Team != team)
                {
                    joiner.Player.Team = team;
                    Settings = Build();
                    changed = true;
                }
            }
        }

        if (changed)
        {
            BroadcastLobby();
            PlayersChanged?.Invoke();
        }
    }

    public void SlotLeft(int from)
    {
        bool left = false;
        lock (_lock)
        {
            Joiner? joiner = _joiners.FirstOrDefault(j => j.Slot == from && !j.Left);
            if (joiner != null)
            {
                joiner.Left = true;
                left = true;
                // During a match the guest stays as a Left joiner, so OnJoin can return it to its
                // seat; in the lobby it is removed and the seats rebuilt.
                if (!_hostStarted)
                {
                    _joiners.Remove(joiner);
                    Settings = Build();
                }
            }
        }

        if (left)
        {
            SetStatus($"slot {from} left");
            BroadcastLobby();
            PlayersChanged?.Invoke();
        }
    }

    private void OnJoin(BinaryReader r, int from)
    {
        string romKey = r.ReadString();
        int version = r.ReadInt32();
        var hunter = (Hunter)r.ReadByte();
        string nickname = r.ReadString();
        int rank = r.ReadSByte();
        (string? character, string? skin, int colour) = LanSession.ReadLook(r);
        HashSet<string> arenas = ExtraArenas.Read(r);
        Dictionary<int, uint> prints = ExtraArenas.ReadPrints(r);
        bool joined = false;
        lock (_lock)
        {
            Joiner? joiner = _joiners.FirstOrDefault(j => j.Slot == from && !j.Left);
            // The same slot with another name is a different player, so the old one leaves.
            if (joiner != null && joiner.Player.Nickname != nickname)
            {
                joiner.Left = true;
                if (!_hostStarted)
                {
                    _joiners.Remove(joiner);
                }

                joiner = null;
            }

            // a player coming back to a running match takes its old seat
            if (joiner == null && _hostStarted && romKey == RomKey && version == GameVersion)
            {
                // A rejoin prefers the same slot and name, then the same name on any slot.
                joiner = _joiners.FirstOrDefault(j => j.Left && j.Slot == from && j.Player.Nickname == nickname)
                    ?? _joiners.FirstOrDefault(j => j.Left && j.Player.Nickname == nickname);
                if (joiner != null)
                {
                    joiner.Left = false;
                    joiner.Slot = from;
                    // Inputs is at least 1, so the reset below runs for the returning guest.
                    joiner.Inputs = Math.Max(joiner.Inputs, 1);
                }
            }

            if (joiner != null)
            {
                // LastSeq is set again only by new input, so joins repeated before any input count
                // one rejoin, not many.
                if (_hostStarted && joiner.Inputs > 0)
                {
                    if (joiner.LastSeq >= 0)
                    {
                        joiner.Rejoins++;
                        LivesRejoin(joiner);
                        SetStatus($"{joiner.Player.Nickname} rejoined from slot {from}");
                    }

                    joiner.LastSeq = -1;
                    joiner.HasInput = false;
                    ResetMatchState(joiner);
                    joiner.LastHeard = Environment.TickCount64;
                }

                // A known guest gets a welcome in the lobby, or a start mid-match, with its
                // current seat.
                _net.Send(from, Message(_hostStarted ? MsgStart : MsgWelcome, joiner.Seat, Settings));
                return;
            }

            string arena = Settings?.Arena ?? _template?.Arena ?? "";
            // Checks run in order and the first that applies is sent; the arena checks come last.
            string? refusal = romKey != RomKey ? $"ROM revision differs (host {RomKey}, you {romKey}): both players need the same one"
                : version != GameVersion ? $"game version differs (host plays version {GameVersion}, you {version}): update the game"
                : _hostStarted ? "this match already started"
                : Humans >= SeatLimit ? "this match is full"
                : ExtraArenas.Refusal(arenas, arena) ?? ExtraArenas.PrintRefusal(prints, arena);
            if (refusal != null)
            {
                // A print mismatch is logged on the host with its detail.
                if (ExtraArenas.PrintDiffers(prints, arena))
                {
                    Console.WriteLine("match: refused " + nickname + ": " + ExtraArenas.PrintNote(prints, arena));
                }

                _net.Send(from, Refuse(refusal));
                return;
            }

            var added = new Joiner
            {
                Slot = from,
                Player = new MatchPlayer
                {
                    Hunter = hunter,
                    Remote = true,
                    Nickname = nickname,
                    RankLevel = rank,
                    Character = character,
                    Skin = skin,
                    ColourPick = colour,
                },
                AskedColour = colour,
                Arenas = arenas,
                Prints = prints,
            };
            _joiners.Add(added);
            Settings = Build();
            // The welcome names the seat Build just gave.
            _net.Send(from, Message(MsgWelcome, added.Seat, Settings));
            joined = true;
        }

        if (joined)
        {
            SetStatus($"{nickname} ({hunter}) joined from slot {from}");
            BroadcastLobby();
            PlayersChanged?.Invoke();
        }
    }

    private void ClientReceive(ReadOnlySpan<byte> data)
    {
        if (data[0] == MsgSnapshot)
        {
            // Any snapshot proves the host alive, even between matches.
            Interlocked.Exchange(ref _hostHeard, Environment.TickCount64);
            if (_betweenMatches)
            {
                return;
            }

            lock (_lock)
            {
                _bytesReceived += data.Length;
                Snapshot? snap = _receiver.Read(data[1..]);
                if (snap == null)
                {
                    return;
                }

                // The ack follows the highest tick read; a late older packet doesn't lower it.
                if (snap.Tick > _ackTick)
                {
                    Volatile.Write(ref _ackTick, snap.Tick);
                }

                // Only newer ticks replace the pending snapshot; the first after a reset is taken
                // whatever its tick.
                bool newer = snap.Tick > _lastSnapTick || _lastSnapTick == 0;
                _guestStats.OnSnapshot(Environment.TickCount64, snap.Tick, newer, data.Length);
                if (newer)
                {
                    _lastSnapTick = snap.Tick;
                    _latestSnap = snap;
                }
            }

            Interlocked.Increment(ref _snapsReceived);
            long now = Environment.TickCount64;
            // A snapshot arriving before our own start means the start was missed. The join is
            // resent, at most every 200 ms, and the host answers a known guest with a start.
            if (!Started && _join != null && now - _lastRejoin > 200)
            {
                _lastRejoin = now;
                _net.Send(_hostSlot, _join);
            }

            if (_rehosting)
            {
                _rehosting = false;
                SetStatus($"the new host (slot {_hostSlot}) took over");
            }

            return;
        }

        if (data[0] == MsgBye)
        {
            // Mid-match, with migration allowed, the bye backdates the last-heard time. Otherwise
            // 0 makes the host look silent for the whole uptime.
            Interlocked.Exchange(ref _hostHeard, CanMigrate && Started ? Environment.TickCount64 - ByeCountsAsSilentMs : 0);
            HostLeft = true;
            SetStatus("the host left");
            return;
        }

        var r = new BinaryReader(new MemoryStream(data.ToArray()));
        byte type = ReadHeader(r);
        if (type == MsgRefuse)
        {
            _refused = r.ReadString();
            return;
        }

        // Only the first welcome counts; repeats answering resent joins are ignored.
        if (type == MsgWelcome && Settings == null)
        {
            int seat = r.ReadByte();
            MatchSettings welcome = LanSession.ReadSettings(r);
            // Reads the optional flag that Message appends.
            welcome.FruitySync = FruitySync.Read(r);
            _welcomeSeat = seat;
            Interlocked.Exchange(ref _hostHeard, Environment.TickCount64);
            Settings = MatchClient.ForSeat(welcome, seat);
            return;
        }

        // Lobby updates stop once started or kicked.
        if (type == MsgLobby && !Started && Kicked == null)
        {
            int seat = r.ReadByte();
            MatchSettings lobby = LanSession.ReadSettings(r);
            var seats = new LobbySeat[r.ReadByte()];
            for (int i = 0; i < seats.Length; i++)
            {
                seats[i] = new LobbySeat(r.ReadInt16(), r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean());
            }

            if (r.BaseStream.Position < r.BaseStream.Length)
            {
                People = r.ReadByte();
            }

            _welcomeSeat = seat;
            // A lobby message ends the between-matches state, so the next start is taken.
            _betweenMatches = false;
            Interlocked.Exchange(ref _hostHeard, Environment.TickCount64);
            lock (_lock)
            {
                _hostLobby = lobby;
            }

            Settings = MatchClient.ForSeat(lobby, seat);
            Lobby = seats;
            PlayersChanged?.Invoke();
            return;
        }

        if (type == MsgKick && Kicked == null)
        {
            Kicked = r.ReadString();
            SetStatus("taken out: " + Kicked);
            PlayersChanged?.Invoke();
            return;
        }

        // A start is taken once per match, and never between matches.
        if (type == MsgStart && !Started && !_betweenMatches)
        {
            int seat = r.ReadByte();
            _hostSettings = LanSession.ReadSettings(r);
            _hostSettings.FruitySync = FruitySync.Read(r);
            Settings = MatchClient.ForSeat(_hostSettings, seat);
            lock (_lock)
            {
                _latestSnap = null;
                _lastSnapTick = 0;
                ResetClientMatchState();
                _guestStats.Reset(Environment.TickCount64, _receiver.MissingBase);
            }

            _snapsReceived = 0;
            Interlocked.Exchange(ref _hostHeard, Environment.TickCount64);
            SetStatus($"started: seat {seat}" + (seat != _welcomeSeat && _welcomeSeat >= 0 ? $" (was {_welcomeSeat})" : ""));
            // Set last, after the reset, so WaitForStart sees a clean state.
            Started = true;
            MatchOver = false;
        }
    }

    public bool CanMigrate { get; set; }

    public int Migrations => _migrations;

    public Promotion? Promoted { get; private set; }

    // a guest learns which slot hosts after the host left; its own slot promotes it
    public void HostMoved(int slot)
    {
        lock (_lock)
        {
            // Only a started guest with start settings follows a host move; the same slot again is
            // a repeat.
            if (IsHost || slot == _hostSlot || !Started || MatchOver || _hostSettings == null || Settings == null)
            {
                return;
            }

            if (slot == _net.LocalSlot)
            {
                Promote();
                _migrations++;
                return;
            }

            // Another slot becomes the host. The state resets as for a new match, and rehost
            // messages announce our seat until that host's first snapshot arrives.
            _hostSlot = slot;
            _latestSnap = null;
            _lastSnapTick = 0;
            ResetClientMatchState();
            HostLeft = false;
            Interlocked.Exchange(ref _hostHeard, Environment.TickCount64);
            _rehosting = true;
            _migrations++;
        }

        SetStatus($"the host left: slot {slot} hosts now");
        SendRehost();
    }

    private void SendRehost()
    {
        _lastRehost = Environment.TickCount64;
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        Header(w, MsgRehost);
        w.Write((byte)Settings.LocalSeat);
        _net.Send(_hostSlot, ms.ToArray());
    }

    private void Promote()
    {
        // Rebuilds host state from the start settings. The local player becomes the only human
        // template row and bots keep their rows. The old host machine's non-remote seats are
        // listed for the caller. Every other remote player becomes a joiner with no slot that
        // keeps its seat until its rehost message gives it one.
        MatchSettings hosted = _hostSettings!;
        int localSeat = Settings.LocalSeat;
        var oldHostSeats = new List<int>();
        var bots = new List<(int, int)>();
        _template = new MatchSettings
        {
            Mode = hosted.Mode,
            Arena = hosted.Arena,
            PointGoal = hosted.PointGoal,
            TimeLimitSeconds = hosted.TimeLimitSeconds,
            TimeGoalSeconds = hosted.TimeGoalSeconds,
            DamageLevel = hosted.DamageLevel,
            FriendlyFire = hosted.FriendlyFire,
            OctolithReset = hosted.OctolithReset,
            RadarPlayers = hosted.RadarPlayers,
            AffinityWeapons = hosted.AffinityWeapons,
            Crates = hosted.Crates,
            Breakables = hosted.Breakables,
            Abilities = hosted.Abilities,
            PirateBlaster = hosted.PirateBlaster,
            ExtraCharacters = hosted.ExtraCharacters,
        };
        // The limit matches the old match size.
        _seatLimit = hosted.Players.Count;
        MatchPlayer self = hosted.Players[localSeat];
        self.Remote = false;
        _template.Players.Add(self);
        _joiners.Clear();
        long now = Environment.TickCount64;
        for (int seat = 0; seat < hosted.Players.Count; seat++)
        {
            MatchPlayer player = hosted.Players[seat];
            if (seat == localSeat)
            {
                continue;
            }

            if (player.Bot)
            {
                bots.Add((seat, player.BotLevel));
                _template.Players.Add(player);
            }
            else if (!player.Remote)
            {
                oldHostSeats.Add(seat);
            }
            else
            {
                // Slot -1 keeps SendSnapshot and SendSide silent until OnRehost sets a slot; Back
                // true keeps the guest off the not-back list.
                _joiners.Add(new Joiner { Slot = -1, Seat = seat, SideSeat = seat, Player = player, LastHeard = now, Back = true });
            }
        }

        _remoteSeats = _joiners.Select(j => j.Seat).ToArray();
        _sent.Clear();
        _sentOrder.Clear();
        _hostSlot = _net.LocalSlot;
        _rehosting = false;
        // Marked started, so later joins are treated as rejoins and lobby edits stay closed.
        _hostStarted = true;
        IsHost = true;
        Promoted = new Promotion(oldHostSeats, bots);
        // Keeps the timer of a session that already had one.
        _lobbyTimer ??= new System.Threading.Timer(_ => HostLobbyTick(), null, 1000, 1000);
        SetStatus($"hosting now (the host left): {_joiners.Count} players to hear from");
    }

    private void OnRehost(BinaryReader r, int from)
    {
        int seat = r.ReadByte();
        lock (_lock)
        {
            // The guest is found by seat, since its slot may be new.
            Joiner? joiner = _joiners.FirstOrDefault(j => j.Seat == seat && !j.Left);
            if (joiner == null || !_hostStarted)
            {
                return;
            }

            // A new slot restarts the guest's input stream; the same slot only refreshes
            // LastHeard.
            if (joiner.Slot != from)
            {
                joiner.Slot = from;
                ResetMatchState(joiner);
                joiner.LastSeq = -1;
                joiner.HasInput = false;
            }

            joiner.LastHeard = Environment.TickCount64;
        }
    }

    private void ResetClientMatchState()
    {
        _receiver.Reset();
        _ackTick = 0;
        _recentCount = 0;
        LivesClientReset();
        ShotsClientReset();
    }

    // every two seconds: loss, jitter and the snapshot rate of a guest
    private void CountPacket(Joiner j, int seq, long now)
    {
        if (j.WindowFirstSeq < 0)
        {
            j.WindowStart = now;
            j.WindowFirstSeq = seq;
            j.WindowPackets = 0;
        }

        j.WindowPackets++;
        // Transit is arrival time minus the input's frame time at 60 Hz. Only its spread over the
        // window counts, so a constant clock offset cancels.
        double transit = now - seq * (1000d / 60);
        j.TransitMin = Math.Min(j.TransitMin, transit);
        j.TransitMax = Math.Max(j.TransitMax, transit);
        if (now - j.WindowStart < 2000)
        {
            return;
        }

        j.JitterFramesBefore = j.JitterFrames;
        // A transit spread of 40 ms is 2.4 frames, rounded up to 3.
        j.JitterFrames = (int)Math.Ceiling((j.TransitMax - j.TransitMin) * 60 / 1000);
        j.TransitMin = double.MaxValue;
        j.TransitMax = double.MinValue;
        // Expected counts the seqs from the window's first to this one: 115 packets over seqs
        // 1000..1119 is about 4% loss.
        int expected = seq - j.WindowFirstSeq + 1;
        j.Loss = expected <= 0 ? 0 : Math.Clamp(1f - (float)j.WindowPackets / expected, 0f, 1f);
        j.Interval = RateFor(j);
        j.WindowFirstSeq = -1;
    }

    private static byte[] Message(byte type, int seat, MatchSettings settings)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        Header(w, type);
        w.Write((byte)seat);
        LanSession.WriteSettings(w, settings);
        // The FruitySync flag is an optional suffix, which FruitySync.Read picks up on the guest.
        if (settings.FruitySync)
        {
            w.Write("FPLS"u8);
        }

        return ms.ToArray();
    }

    private static byte[] Kick(string reason)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        Header(w, MsgKick);
        w.Write(reason);
        return ms.ToArray();
    }

    /// <summary>
    /// A refusal can carry another protocol byte, so an older guest can parse it.
    /// </summary>
    private static byte[] Refuse(string reason, byte protocol = Protocol)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        Header(w, MsgRefuse, protocol);
        w.Write(reason);
        return ms.ToArray();
    }

    private static void Header(BinaryWriter w, byte type, byte protocol = Protocol)
    {
        w.Write(type);
        w.Write(Magic);
        w.Write(protocol);
    }

    private static byte ReadHeader(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (!r.ReadBytes(4).AsSpan().SequenceEqual(Magic))
        {
            throw new InvalidDataException("not a Second Hunt online packet");
        }

        byte protocol = r.ReadByte();
        if (protocol != Protocol)
        {
            throw new InvalidDataException($"online match protocol {protocol}, this app speaks {Protocol}: update the game");
        }

        return type;
    }

    private void SetStatus(string status)
    {
        Status = status;
    }

    public Func<bool>? LinkAlive { get; set; }

    public bool Reconnecting { get; private set; }

    public int Reconnects { get; private set; }

    // a guest whose link dropped keeps asking the host to take it back
    public void ReconnectTick()
    {
        // Only a started guest with a join packet tries to reconnect.
        if (IsHost || !Started || _join == null || MatchOver)
        {
            Reconnecting = false;
            return;
        }

        long now = Environment.TickCount64;
        long silent = now - Interlocked.Read(ref _hostHeard);
        bool linkUp = LinkAlive?.Invoke() ?? true;
        // Heard within a second means the link is fine; ending a cut counts one reconnect.
        if (silent < 1000)
        {
            if (_cut)
            {
                _cut = false;
                Reconnects++;
                SetStatus("reconnected");
                Console.WriteLine($"online: reconnected to the match ({Reconnects})");
            }

            Reconnecting = false;
            return;
        }

        // With its own link down the guest marks the cut and shows reconnecting after 1.5 s of
        // silence; no join goes out until the link is back.
        if (!linkUp)
        {
            if (!_cut)
            {
                Console.WriteLine($"online: own link down (host heard {silent} ms ago): reconnecting");
            }

            _cut = true;
            Reconnecting = silent > 1500;
            if (Reconnecting)
            {
                SetStatus("reconnecting...");
            }

            return;
        }

        // With the link back and the host still silent, the join is resent every 500 ms; the host
        // resets the guest's stream and answers with a start.
        if (_cut)
        {
            Reconnecting = true;
            if (now - _lastReconnectJoin > 500 && !HostLeft && !_rehosting)
            {
                _lastReconnectJoin = now;
                _net.Send(_hostSlot, _join);
            }
        }
    }

    public int Rejoins
    {
        get
        {
            lock (_lock)
            {
                return _joiners.Sum(j => j.Rejoins);
            }
        }
    }

    /// <summary>
    /// Stops without a bye, so peers notice only by silence.
    /// </summary>
    public void Vanish()
    {
        _running = false;
        _lobbyTimer?.Dispose();
        _net.Received -= OnReceived;
    }

    public void Dispose()
    {
        if (!_running)
        {
            return;
        }

        // The bye goes to every slot twice before the session stops; a second Dispose does
        // nothing.
        Span<byte> bye = stackalloc byte[] { MsgBye };
        for (int i = 0; i < 2; i++)
        {
            _net.SendAll(bye);
        }

        _running = false;
        _lobbyTimer?.Dispose();
        _net.Received -= OnReceived;
    }

    private static bool HostLivesOn => FruitySync.On;

    private void LivesStart()
    {
        // Match ids cycle 1..65535, skipping 0, which LivesStamp treats as no match.
        _matchId = (ushort)(_matchId == ushort.MaxValue ? 1 : _matchId + 1);
        foreach (Joiner j in _joiners)
        {
            j.Life = 0;
            j.LifeReset = false;
            j.Stamping = false;
            j.LifeDrops = 0;
        }
    }

    private static void LivesRejoin(Joiner j)
    {
        // The generation bumps on each rejoin, skipping 0, so reports from before the rejoin read
        // as stale.
        j.Generation = (ushort)(j.Generation == ushort.MaxValue ? 1 : j.Generation + 1);
        j.LifeReset = false;
    }

    // stamps each seat's generation into the snapshot; a new life clears the old inputs
    private void LivesStamp(Snapshot snap)
    {
        // Runs only with FruitySync on and after a first start.
        if (!HostLivesOn || _matchId == 0)
        {
            return;
        }

        snap.HasLives = true;
        snap.MatchId = _matchId;
        foreach (Joiner j in _joiners)
        {
            if (j.Left || j.Seat < 0 || j.Seat >= snap.Seats.Length)
            {
                continue;
            }

            snap.Seats[j.Seat].Generation = j.Generation;
            // A change of LifeId after the first one seen clears the queued inputs, but only for
            // guests that send lives trailers.
            ushort life = snap.Seats[j.Seat].LifeId;
            if (life != j.Life)
            {
                bool first = j.Life == 0;
                j.Life = life;
                if (j.Stamping && !first)
                {
                    j.Queue.Clear();
                    j.LifeReset = true;
                }
            }
        }
    }

    private bool LivesStale(Joiner j, ReadOnlySpan<byte> rest)
    {
        // The lives trailer follows the position trailer; a guest without one is never stale.
        rest = rest[ClientPosition.TrailerLength(rest)..];
        if (rest.Length < LivesTrailerSize || rest[0] != LivesTrailerMark)
        {
            return false;
        }

        j.Stamping = true;
        ushort match = BinaryPrimitives.ReadUInt16LittleEndian(rest[1..]);
        ushort generation = BinaryPrimitives.ReadUInt16LittleEndian(rest[3..]);
        ushort life = BinaryPrimitives.ReadUInt16LittleEndian(rest[5..]);
        // A report is current only when all three stamps match; anything else is counted and its
        // inputs dropped.
        if (match == _matchId && generation == j.Generation && life == j.Life)
        {
            return false;
        }

        j.LifeDrops++;
        return true;
    }

    /// <summary>
    /// One-shot per life change; taking an input also clears it.
    /// </summary>
    public bool TakeLifeReset(int seat)
    {
        lock (_lock)
        {
            foreach (Joiner j in _joiners)
            {
                if (j.Seat == seat && !j.Left && j.LifeReset)
                {
                    j.LifeReset = false;
                    return true;
                }
            }

            return false;
        }
    }

    private static void LivesInputTaken(Joiner j)
    {
        j.LifeReset = false;
    }

    public int LifeDrops
    {
        get
        {
            lock (_lock)
            {
                int drops = 0;
                foreach (Joiner j in _joiners)
                {
                    drops += j.LifeDrops;
                }

                return drops;
            }
        }
    }

    private void LivesSeen(Snapshot snap)
    {
        int seat = Settings?.LocalSeat ?? -1;
        if (!snap.HasLives || seat < 0 || seat >= snap.Seats.Length)
        {
            return;
        }

        ushort generation = snap.Seats[seat].Generation;
        ushort life = snap.Seats[seat].LifeId;
        // Unchanged stamps need nothing. A new life clears the recent inputs, so reports stop
        // repeating the old life's inputs, and it clears the shot history.
        if (snap.MatchId == _stampMatch && generation == _stampGen && life == _stampLife)
        {
            return;
        }

        _stampMatch = snap.MatchId;
        _stampGen = generation;
        _stampLife = life;
        _recentCount = 0;
        ShotsNewLife();
    }

    private void LivesClientReset()
    {
        _stampMatch = _stampGen = _stampLife = 0;
    }

    private int WriteLives(Span<byte> d)
    {
        // Written only with FruitySync and its lives option on, and only if it fits.
        if (!FruitySync.On || !FruitySync.HostLives || d.Length < LivesTrailerSize)
        {
            return 0;
        }

        d[0] = LivesTrailerMark;
        BinaryPrimitives.WriteUInt16LittleEndian(d[1..], _stampMatch);
        BinaryPrimitives.WriteUInt16LittleEndian(d[3..], _stampGen);
        BinaryPrimitives.WriteUInt16LittleEndian(d[5..], _stampLife);
        return LivesTrailerSize;
    }

    public int[] SeatRtts(int seats)
    {
        int[] rtts = new int[seats];
        Array.Fill(rtts, -1);
        lock (_lock)
        {
            foreach (Joiner j in _joiners.Where(x => !x.Left && x.Seat >= 0 && x.Seat < seats))
            {
                // Seats without a live guest stay -1.
                rtts[j.Seat] = j.RttMs;
            }
        }

        return rtts;
    }

    public int SnapshotIntervalNormal
    {
        get => _snapshotInterval;
        // Clamped to 1..3.
        set => _snapshotInterval = Math.Clamp(value, SnapshotIntervalDefault, SnapshotIntervalWeak);
    }

    /// <summary>
    /// Loss over 8% or RTT over 450 ms gives 3. Over 4% or 400 ms gives at least 2. Under 2% and
    /// 350 ms returns to the normal rate, and under 3% and 400 ms gives at most 2. Anything else
    /// keeps the current interval, and it never drops below the normal rate. From 1, 5% loss at 200
    /// ms gives 2.
    /// </summary>
    private int RateFor(Joiner j)
    {
        int interval = j.Loss > 0.08f || j.RttMs > RttWeakMs ? SnapshotIntervalWeak
            : j.Loss > 0.04f || j.RttMs > RttMidMs ? Math.Max(j.Interval, SnapshotIntervalMid)
            : j.Loss < 0.02f && j.RttMs < RttBackMs ? SnapshotIntervalNormal
            : j.Loss < 0.03f && j.RttMs < RttMidMs ? Math.Min(j.Interval, SnapshotIntervalMid)
            : j.Interval;
        return Math.Max(interval, SnapshotIntervalNormal);
    }

    private void ShotsSeen(Snapshot snap)
    {
        if (snap.InputAck >= 0)
        {
            // The snapshot's input ack lets WriteShots drop the acknowledged shots.
            _shotAck = snap.InputAck;
        }
    }

    private void ShotsNewLife()
    {
        _shotHistory.Clear();
        // The old life's unsent shot events go too.
        PlayerEntity.NetShotEventsNew.Clear();
    }

    private void ShotsClientReset()
    {
        _shotHistory.Clear();
        _shotAck = -1;
    }

    // the guest's shots ride every input report until the host acks the input they came with
    private int WriteShots(Span<byte> d, ushort inputSeq)
    {
        if (!FruitySync.On || !FruitySync.HostShots || d.Length < 2)
        {
            // With shot trailers off, new events are discarded so they don't pile up.
            PlayerEntity.NetShotEventsNew.Clear();
            return 0;
        }

        foreach (NetShotEvent shot in PlayerEntity.NetShotEventsNew)
        {
            NetShotEvent stamped = shot;
            stamped.InputSeq = inputSeq;
            _shotHistory.Add(stamped);
        }

        PlayerEntity.NetShotEventsNew.Clear();
        int ack = _shotAck;
        // Drops shots whose input the host acked, by a signed 16-bit compare that holds across
        // wrap, and shots more than 30 inputs old.
        _shotHistory.RemoveAll(ev => ack >= 0 && (short)(ev.InputSeq - (ushort)ack) <= 0 || (short)(inputSeq - ev.InputSeq) > 30);
        // Then only the 8 newest stay.
        if (_shotHistory.Count > 8)
        {
            _shotHistory.RemoveRange(0, _shotHistory.Count - 8);
        }

        // The count shrinks to what fits, keeping the newest.
        int count = Math.Min(_shotHistory.Count, (d.Length - 2) / 31);
        int first = _shotHistory.Count - count;
        d[0] = ShotsTrailerMark;
        d[1] = (byte)count;
        for (int i = 0; i < count; i++)
        {
            _shotHistory[first + i].Write(d[(2 + i * 31)..]);
        }

        return 2 + count * 31;
    }

    private static void ShotsReceive(Joiner j, ReadOnlySpan<byte> rest, bool stale)
    {
        rest = rest[ClientPosition.TrailerLength(rest)..];
        // Skips the position and lives trailers to reach the shots trailer.
        if (rest.Length >= LivesTrailerSize && rest[0] == LivesTrailerMark)
        {
            rest = rest[LivesTrailerSize..];
        }

        if (rest.Length < 2 || rest[0] != ShotsTrailerMark)
        {
            return;
        }

        // Marks a guest that sends shot trailers, even stale ones; TakeShotEvents returns the
        // mark.
        j.ShotsDriven = true;
        if (stale)
        {
            return;
        }

        int count = Math.Min(rest[1], (rest.Length - 2) / 31);
        for (int i = 0; i < count; i++)
        {
            NetShotEvent shot = NetShotEvent.Read(rest[(2 + i * 31)..]);
            if (shot.Seq == 0)
            {
                continue;
            }

            // The same 16-bit widening as for input seqs.
            int seq = j.ShotNewest < 0 ? shot.Seq : j.ShotNewest + (short)(shot.Seq - (ushort)j.ShotNewest);
            int index = seq & (j.ShotSeen.Length - 1);
            // A 64-slot ring indexed by the low six bits drops resent shots: a shot is new if it
            // lies within 32 of the newest and its slot doesn't already hold this seq.
            if (seq > j.ShotNewest - j.ShotSeen.Length / 2 && j.ShotSeen[index] != seq)
            {
                j.ShotSeen[index] = seq;
                j.ShotNewest = Math.Max(j.ShotNewest, seq);
                j.ShotsPending.Add(shot);
                j.ShotEvents++;
            }
        }
    }

    private static void ShotsReset(Joiner j)
    {
        j.ShotsDriven = false;
        // int.MinValue marks a slot as holding no seq.
        Array.Fill(j.ShotSeen, int.MinValue);
        j.ShotNewest = -1;
        j.ShotsPending.Clear();
    }

    public bool TakeShotEvents(int seat, List<NetShotEvent> into)
    {
        into.Clear();
        lock (_lock)
        {
            foreach (Joiner j in _joiners)
            {
                if (j.Seat == seat && !j.Left)
                {
                    into.AddRange(j.ShotsPending);
                    j.ShotsPending.Clear();
                    // Reports whether the guest drives its shots, even when none are pending.
                    return j.ShotsDriven;
                }
            }

            return false;
        }
    }

    public int ShotEventsReceived
    {
        get
        {
            lock (_lock)
            {
                int events = 0;
                foreach (Joiner j in _joiners)
                {
                    events += j.ShotEvents;
                }

                return events;
            }
        }
    }

    /// <summary>
    /// Per-guest host state, guarded by _lock: its slot and seat, input queue and pacing, link
    /// figures, lives stamps and shot dedupe.
    /// </summary>
    private sealed class Joiner
    {
        public int Slot;
        public HashSet<string>? Arenas;
        public Dictionary<int, uint>? Prints;
        public int Seat;
        public NetInput Latest;
        public bool HasInput;
        public int Inputs;
        public int Held;
        public int Merged;
        public int Starved;
        public CampaignButtons LastButtons;
        public int PaceFrames;
        public int PaceStarves;
        public int PaceSpareRun;
        public int PaceFrame;
        public int PaceWaitUntil;
        public int PaceLowCount;
        public int PaceKeep;
        public int PaceSerial;
        public int PaceFrameCount;
        public int PaceSlowed;
        public int PaceHurried;
        public uint AckedTick;
        public uint LastSentTick;
        public long WindowStart;
        public int WindowPackets;
        public float Loss;
        public long BytesSent;
        public int MaxSnapshot;
        public int Oversize;
        public int TrimmedSends;
        public int DeferredSends;
        public int JitterFrames;
        public int JitterFramesBefore;
        public bool Left;
        public int Rejoins;
        public bool Choosing;
        public ushort Life;
        public bool Stamping;
        public bool LifeReset;
        public int LifeDrops;
        public bool ShotsDriven;
        public int ShotEvents;

        /// <summary>
        /// The backlog allowed before an unpaced jump: the worse of the last two jitter readings
        /// plus 2, within 3..12.
        /// </summary>
        public int MaxBacklog => Math.Clamp(Math.Max(JitterFrames, JitterFramesBefore) + 2, MinBacklog, 12);

        public MatchPlayer Player = new();
        public int AskedColour = -1;
        public int SideSeat = -1;
        public long LastHeard = Environment.TickCount64;
        public int LastSeq = -1;
        /// <summary>
        /// Keys are widened input seqs, sorted so the first key is the oldest.
        /// </summary>
        public readonly SortedDictionary<int, NetInput> Queue = new();
        public int NewestSeq = -1;
        public int Applied = -1;
        public int PaceSpare = int.MaxValue;
        public readonly int[] PaceLow = new int[BurstWindows];
        public int Interval = 1;
        public int RttMs = -1;
        public int WindowFirstSeq = -1;
        public string OversizeNote = "";
        public readonly Dictionary<uint, SnapshotDelta.Encoded> Trimmed = new();
        public double TransitMin = double.MaxValue;
        public double TransitMax = double.MinValue;
        public int PingMs = -1;
        public bool Back = true;
        public int TeamAsk = -1;
        /// <summary>
        /// Starts at 1 so a zero stamp never matches.
        /// </summary>
        public ushort Generation = 1;
        public readonly int[] ShotSeen = new int[64];
        public int ShotNewest = -1;
        public readonly List<NetShotEvent> ShotsPending = new();
    }

    // what a promoted guest takes over: the seats the old host's machine held and the bots
    public sealed record Promotion(IReadOnlyList<int> OldHostSeats, IReadOnlyList<(int, int)> Bots);
}
