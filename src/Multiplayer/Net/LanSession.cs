using System.Net;
using System.Net.Sockets;
using MphRead;

namespace MphRecomp.Multiplayer.Net;

/// <summary>
/// A lobby on the local network, over UDP. The host listens on its port (47770) and beacons to the LAN every second;
/// a browsing device hears the beacons on port 47770 and joins a host by its address. The lobby settles who plays,
/// their seats and looks, and the start; the match itself then runs as a NetMatchSession over this session's
/// datagrams (IDatagramTransport: slot 0 is the host, a joiner's slot is its id).
/// </summary>
public sealed partial class LanSession : IDatagramTransport
{
    public const int Port = 47770;

    private static readonly byte[] Magic = "MPHL"u8.ToArray();
    private const byte Protocol = 1;
    private const byte MsgBeacon = 1, MsgWelcome = 3, MsgRefuse = 4, MsgLobby = 5, MsgLook = 6, MsgStart = 7, MsgKick = 8,
        MsgBye = 9, MsgAlive = 10;
    // a peer unheard this long has left; a beacon unheard this long is gone
    private const long SilentMs = 5000;

    /// <summary>The session the menus are in: hosting, browsing or joined; null for none.</summary>
    public static LanSession? Current { get; set; }

    /// <summary>Ends the current session (the peers are told). True when its end had to wait for something still
    /// going across; this session sends nothing after its match, so it ends at once.</summary>
    public static bool EndCurrent()
    {
        LanSession? lan = Current;
        Current = null;
        lan?.Dispose();
        return false;
    }

    private readonly object _lock = new();
    private readonly Socket _socket;
    private readonly Socket? _beacons;
    private readonly Timer _timer;
    private volatile bool _running = true;
    private readonly string _name;
    private readonly int _maxSeats;
    // the host's joiners; a guest's host and its lobby image
    private readonly List<Joiner> _joiners = new();
    private int _nextId = 1;
    private IPEndPoint? _host;
    private long _hostHeard;
    private byte[]? _lobbyBytes;
    private volatile string? _refused;
    private readonly Dictionary<IPEndPoint, LanHostInfo> _hosts = new();

    private LanSession(bool host, string romKey, int port, bool beacons, MatchSettings? template = null, string name = "",
        int maxSeats = 0)
    {
        IsHost = host;
        RomKey = romKey;
        Settings = template;
        _name = name;
        _maxSeats = maxSeats;
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
        try
        {
            // the port is shared with the browsing on this machine, as the beacons' socket shares it
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _socket.Bind(new IPEndPoint(IPAddress.Any, port));
            if (beacons)
            {
                _beacons = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _beacons.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _beacons.Bind(new IPEndPoint(IPAddress.Any, Port));
                new Thread(() => ReceiveLoop(_beacons)) { IsBackground = true, Name = "MphLanBeacons" }.Start();
            }
        }
        catch
        {
            _socket.Dispose();
            _beacons?.Dispose();
            throw;
        }

        Status = host ? $"hosting on port {LocalPort}: waiting for players" : "looking for games on the LAN";
        new Thread(() => ReceiveLoop(_socket)) { IsBackground = true, Name = "MphLan" }.Start();
        _timer = new Timer(_ => Tick(), null, 0, 1000);
    }

    /// <summary>Hosts a lobby for <paramref name="template"/> on <paramref name="port"/> (0: any free one).</summary>
    public static LanSession Host(MatchSettings template, string romKey, string name, int maxSeats, int port = Port)
        => new(true, romKey, port, false, template, name, maxSeats);

    /// <summary>Listens for the hosts on the LAN, to join one.</summary>
    public static LanSession Browse(string romKey) => new(false, romKey, 0, true);

    public bool IsHost { get; }

    public string RomKey { get; }

    /// <summary>The host's match (its template until the start); a guest's seat in the host's match from its welcome,
    /// then from the start.</summary>
    public MatchSettings? Settings { get; private set; }

    /// <summary>A guest's seat in the host's lobby as the host last sent it, and how many times it changed.</summary>
    public MatchSettings? LobbySettings { get; private set; }

    public int LobbyVersion { get; private set; }

    public string Status { get; private set; } = "";

    public bool Started { get; private set; }

    /// <summary>A guest's host left, or took it out.</summary>
    public bool PeerLeft { get; private set; }

    /// <summary>Whether a joiner who holds <paramref name="arenas"/> may join: the refusal, or null. Without it a
    /// joiner needs the template's arena.</summary>
    public Func<IReadOnlyCollection<string>, string?>? ArenaCheck { get; set; }

    public int LocalPort => ((IPEndPoint)_socket.LocalEndPoint!).Port;

    /// <summary>The other end: a guest's host, or a host's first joiner.</summary>
    public IPEndPoint? Peer
    {
        get
        {
            lock (_lock)
            {
                return IsHost ? _joiners.FirstOrDefault(j => !j.Left)?.Address : _host;
            }
        }
    }

    /// <summary>The joiners a host has had, the ones that left included.</summary>
    public IReadOnlyList<LanJoinerInfo> Joiners
    {
        get
        {
            lock (_lock)
            {
                return _joiners.Select(j => new LanJoinerInfo(j.Id, j.Player, j.Address, j.Left)).ToList();
            }
        }
    }

    /// <summary>The hosts whose beacons were heard lately.</summary>
    public IReadOnlyList<LanHostInfo> Hosts
    {
        get
        {
            lock (_lock)
            {
                long now = Environment.TickCount64;
                foreach (IPEndPoint gone in _hosts.Where(h => now - h.Value.LastSeen > SilentMs).Select(h => h.Key).ToList())
                {
                    _hosts.Remove(gone);
                }

                return _hosts.Values.ToList();
            }
        }
    }

    /// <summary>Asks the host at <paramref name="address"/> for a seat; true once welcomed, false when refused
    /// (Status says why, starting "refused") or unanswered.</summary>
    public bool Join(IPEndPoint address, Hunter hunter, string nickname, int timeoutMs, int rankLevel, string? character,
        string? skin, int colourPick)
    {
        if (IsHost)
        {
            return false;
        }

        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        Header(w, MsgJoin);
        w.Write(RomKey);
        w.Write((byte)hunter);
        w.Write(nickname);
        w.Write((sbyte)rankLevel);
        WriteLook(w, character, skin, colourPick);
        ExtraArenas.Write(w);
        ExtraArenas.WritePrints(w);
        byte[] join = ms.ToArray();
        lock (_lock)
        {
            _host = address;
            Settings = LobbySettings = null;
            _lobbyBytes = null;
            Started = PeerLeft = false;
            _refused = null;
        }

        // a guest has found its host: the beacons' socket goes, so that on a machine that also hosts, the datagrams to
        // the LAN port (which the two sockets share) all reach the host
        _beacons?.Dispose();
        Status = $"joining {address}...";
        long until = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < until && Settings == null && _refused == null && _running)
        {
            SendTo(address, join);
            for (int i = 0; i < 25 && Settings == null && _refused == null; i++)
            {
                Thread.Sleep(10);
            }
        }

        if (_refused != null)
        {
            Status = "refused: " + _refused;
            return false;
        }

        if (Settings == null)
        {
            Status = "no answer from the host";
            return false;
        }

        Status = $"joined: seat {Settings.LocalSeat}, waiting for the host to start";
        return true;
    }

    /// <summary>The host's match as the menus now set it up, for the beacons, the welcomes and a plain start.</summary>
    public void UpdateTemplate(MatchSettings settings)
    {
        if (IsHost && !Started)
        {
            Settings = settings;
        }
    }

    /// <summary>The host's lobby to each seated joiner (joiner id to seat).</summary>
    public void SendLobby(MatchSettings settings, IReadOnlyDictionary<int, int> joinerSeats)
    {
        foreach ((IPEndPoint address, int seat) in Seated(joinerSeats))
        {
            SendTo(address, Message(MsgLobby, seat, settings));
        }
    }

    /// <summary>Starts the match for the host and each seated joiner (joiner id to seat).</summary>
    public void SendStart(MatchSettings settings, IReadOnlyDictionary<int, int> joinerSeats)
    {
        if (!IsHost)
        {
            return;
        }

        Settings = settings;
        Started = true;
        foreach ((IPEndPoint address, int seat) in Seated(joinerSeats))
        {
            byte[] start = Message(MsgStart, seat, settings);
            for (int i = 0; i < 3; i++)
            {
                SendTo(address, start);
            }
        }

        Status = $"started with {joinerSeats.Count} joined";
    }

    /// <summary>Starts the template's match with the joiners seated after its players, in the order they joined.</summary>
    public void SendStart()
    {
        MatchSettings settings = Copy(Settings!);
        var seats = new Dictionary<int, int>();
        lock (_lock)
        {
            foreach (Joiner j in _joiners.Where(j => !j.Left))
            {
                seats[j.Id] = settings.Players.Count;
                settings.Players.Add(j.Player);
            }
        }

        SendStart(settings, seats);
    }

    /// <summary>A guest's colour pick, for the host's lobby.</summary>
    public void SendLook(int colourPick)
    {
        if (!IsHost && _host is { } host)
        {
            SendTo(host, Message(MsgLook, w => w.Write((sbyte)colourPick)));
        }
    }

    /// <summary>Takes a joiner out of the host's lobby.</summary>
    public void Kick(int joinerId)
    {
        Joiner? joiner;
        lock (_lock)
        {
            joiner = _joiners.FirstOrDefault(j => j.Id == joinerId && !j.Left);
            if (joiner == null)
            {
                return;
            }

            joiner.Left = true;
        }

        byte[] kick = Message(MsgKick, w => w.Write("the host took you out of the game."));
        for (int i = 0; i < 3; i++)
        {
            SendTo(joiner.Address, kick);
        }
    }

    /// <summary>The joiners who can't play <paramref name="arena"/>: they don't have it, or have another copy.</summary>
    public List<string> Lacking(string arena)
    {
        lock (_lock)
        {
            return _joiners
                .Where(j => !j.Left && (!ExtraArenas.Has(j.Arenas, arena) || ExtraArenas.PrintDiffers(j.Prints, arena)))
                .Select(j => j.Player.Nickname ?? "a player")
                .ToList();
        }
    }

    public bool AllHave(string arena) => Lacking(arena).Count == 0;

    /// <summary>The match is over: the lobby again, for the next start.</summary>
    public void MatchOver()
    {
        Started = false;
        Status = "the match is over: the lobby again";
    }

    // IDatagramTransport: the match's datagrams, between this device's slot and the others'

    public int LocalSlot { get; private set; }

    public int MaxPayload => 1400;

    public event DatagramHandler? Received;

    public void Send(int slot, ReadOnlySpan<byte> payload)
    {
        IPEndPoint? to;
        lock (_lock)
        {
            to = IsHost ? _joiners.FirstOrDefault(j => j.Id == slot && !j.Left)?.Address : slot == 0 ? _host : null;
        }

        if (to != null && payload.Length <= MaxPayload)
        {
            SendTo(to, payload);
        }
    }

    public void SendAll(ReadOnlySpan<byte> payload)
    {
        foreach (IPEndPoint to in PeerAddresses())
        {
            SendTo(to, payload);
        }
    }

    public void Dispose()
    {
        if (!_running)
        {
            return;
        }

        byte[] bye = Message(MsgBye, _ => { });
        foreach (IPEndPoint to in PeerAddresses())
        {
            SendTo(to, bye);
        }

        _running = false;
        _timer.Dispose();
        _socket.Dispose();
        _beacons?.Dispose();
    }

    private List<IPEndPoint> PeerAddresses()
    {
        lock (_lock)
        {
            return IsHost ? _joiners.Where(j => !j.Left).Select(j => j.Address).ToList()
                : _host != null && Settings != null ? [_host] : [];
        }
    }

    private List<(IPEndPoint, int)> Seated(IReadOnlyDictionary<int, int> joinerSeats)
    {
        lock (_lock)
        {
            return _joiners.Where(j => !j.Left && joinerSeats.ContainsKey(j.Id)).Select(j => (j.Address, joinerSeats[j.Id])).ToList();
        }
    }

    // every second: the host's beacon and the peers' keepalives; a peer unheard too long has left
    private void Tick()
    {
        if (!_running)
        {
            return;
        }

        long now = Environment.TickCount64;
        byte[] alive = Message(MsgAlive, _ => { });
        if (IsHost)
        {
            SendTo(new IPEndPoint(IPAddress.Broadcast, Port), Beacon());
            lock (_lock)
            {
                foreach (Joiner j in _joiners.Where(j => !j.Left && now - j.LastHeard > SilentMs))
                {
                    j.Left = true;
                }
            }
        }
        else if (Settings != null && !PeerLeft && now - Interlocked.Read(ref _hostHeard) > SilentMs)
        {
            PeerLeft = true;
            Status = "the host left";
        }

        SendAll(alive);
    }

    private byte[] Beacon()
    {
        MatchSettings s = Settings!;
        return Message(MsgBeacon, w =>
        {
            w.Write(_name);
            w.Write(RomKey);
            w.Write((byte)s.Mode);
            w.Write(s.Arena);
            w.Write((byte)Humans());
            w.Write((byte)_maxSeats);
            w.Write(Started);
            w.Write(s.PirateBlaster != false);
            w.Write(s.PirateBlaster != false && s.ExtraCharacters != false);
            string[] held = Held();
            w.Write((byte)held.Length);
            foreach (string name in held)
            {
                w.Write(name);
            }
        });
    }

    // the human seats: the host's own and the joiners'
    private int Humans()
    {
        lock (_lock)
        {
            return Settings!.Players.Count(p => !p.Bot && !p.Remote) + _joiners.Count(j => !j.Left);
        }
    }

    // in a running match, the players whose seats wait for them to come back
    private string[] Held()
    {
        lock (_lock)
        {
            return !Started ? [] : Settings!.Players.Where(p => p.Remote && !_joiners.Any(j => !j.Left && j.Player.Nickname == p.Nickname))
                .Select(p => p.Nickname ?? "").ToArray();
        }
    }

    private void ReceiveLoop(Socket socket)
    {
        byte[] buffer = new byte[2048];
        while (_running)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int read;
            try
            {
                read = socket.ReceiveFrom(buffer, ref from);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                if (!_running || e is ObjectDisposedException)
                {
                    break;
                }

                continue;
            }

            try
            {
                OnDatagram((IPEndPoint)from, buffer.AsSpan(0, read));
            }
            catch (Exception e) when (e is InvalidDataException or EndOfStreamException or ArgumentException)
            {
                // a datagram that can't be read is dropped
            }
        }
    }

    private void OnDatagram(IPEndPoint from, ReadOnlySpan<byte> data)
    {
        if (data.Length == 0)
        {
            return;
        }

        if (data.Length < 1 + Magic.Length || !data.Slice(1, Magic.Length).SequenceEqual(Magic))
        {
            // the match's own datagrams, from a peer of this lobby
            int slot = SlotOf(from);
            if (slot >= 0)
            {
                Received?.Invoke(slot, data);
            }

            return;
        }

        if (IsHost && OlderJoin(data, Magic, Protocol) is byte theirs)
        {
            SendTo(from, Message(MsgRefuse, w => w.Write($"this host has a newer version of the game (lobby protocol {Protocol}, you {theirs}): update the game"), theirs));
            return;
        }

        var r = new BinaryReader(new MemoryStream(data.ToArray()));
        byte type = ReadHeader(r);
        if (IsHost)
        {
            HostReceive(type, r, from);
        }
        else
        {
            GuestReceive(type, r, from);
        }
    }

    // a peer's slot, -1 for a stranger; hearing from it keeps it in
    private int SlotOf(IPEndPoint from)
    {
        lock (_lock)
        {
            if (!IsHost)
            {
                if (_host == null || !_host.Equals(from))
                {
                    return -1;
                }

                Interlocked.Exchange(ref _hostHeard, Environment.TickCount64);
                return 0;
            }

            Joiner? joiner = _joiners.FirstOrDefault(j => !j.Left && j.Address.Equals(from));
            if (joiner == null)
            {
                return -1;
            }

            joiner.LastHeard = Environment.TickCount64;
            return joiner.Id;
        }
    }

    private void HostReceive(byte type, BinaryReader r, IPEndPoint from)
    {
        if (type == MsgJoin)
        {
            OnJoin(r, from);
            return;
        }

        lock (_lock)
        {
            Joiner? joiner = _joiners.FirstOrDefault(j => !j.Left && j.Address.Equals(from));
            if (joiner == null)
            {
                return;
            }

            joiner.LastHeard = Environment.TickCount64;
            if (type == MsgLook)
            {
                joiner.Player.ColourPick = r.ReadSByte();
            }
            else if (type == MsgBye)
            {
                joiner.Left = true;
                Status = $"{joiner.Player.Nickname} left";
            }
        }
    }

    private void OnJoin(BinaryReader r, IPEndPoint from)
    {
        string romKey = r.ReadString();
        var hunter = (Hunter)r.ReadByte();
        string nickname = r.ReadString();
        int rank = r.ReadSByte();
        (string? character, string? skin, int colour) = ReadLook(r);
        HashSet<string> arenas = ExtraArenas.Read(r) ?? [];
        Dictionary<int, uint>? prints = ExtraArenas.ReadPrints(r);
        Joiner? joiner;
        string? refusal = null;
        lock (_lock)
        {
            joiner = _joiners.FirstOrDefault(j => !j.Left && j.Address.Equals(from));
            if (joiner == null)
            {
                string arena = Settings!.Arena;
                bool held = Held().Contains(nickname);
                refusal = romKey != RomKey ? $"ROM revision differs (host {RomKey}, you {romKey}): both players need the same one"
                    : Started && !held ? "this match already started"
                    : !held && Humans() >= _maxSeats ? "this match is full"
                    : (ArenaCheck ?? (owned => ExtraArenas.Refusal(owned, arena)))(arenas) ?? ExtraArenas.PrintRefusal(prints, arena);
                if (refusal == null)
                {
                    joiner = new Joiner
                    {
                        Id = _nextId++,
                        Address = from,
                        Player = new MatchPlayer
                        {
                            Hunter = hunter, Remote = true, Nickname = nickname, RankLevel = rank,
                            Character = character, Skin = skin, ColourPick = colour,
                        },
                        Arenas = arenas,
                        Prints = prints,
                    };
                    _joiners.Add(joiner);
                    Status = $"{nickname} ({hunter}) joined from {from}";
                }
            }
        }

        if (refusal != null)
        {
            SendTo(from, Message(MsgRefuse, w => w.Write(refusal)));
            return;
        }

        // the welcome: this joiner's id and its seat in the host's match, at the end until the host seats it
        MatchSettings settings = Copy(Settings!);
        int seat = settings.Players.FindIndex(p => p.Remote && p.Nickname == nickname);
        if (seat < 0)
        {
            seat = settings.Players.Count;
            settings.Players.Add(joiner!.Player);
        }

        SendTo(from, Message(MsgWelcome, w =>
        {
            w.Write((byte)joiner!.Id);
            w.Write((byte)seat);
            WriteSettings(w, settings);
        }));
        if (Started)
        {
            // back into a running match: its seat again
            SendTo(from, Message(MsgStart, seat, Settings!));
        }
    }

    private void GuestReceive(byte type, BinaryReader r, IPEndPoint from)
    {
        if (type == MsgBeacon)
        {
            var host = new LanHostInfo
            {
                Address = from,
                Name = r.ReadString(),
                RomKey = r.ReadString(),
                Mode = (GameMode)r.ReadByte(),
                Arena = r.ReadString(),
                Seats = r.ReadByte(),
                MaxSeats = r.ReadByte(),
                Running = r.ReadBoolean(),
                ExtraPickups = r.ReadBoolean(),
                ExtraCharacters = r.ReadBoolean(),
                LastSeen = Environment.TickCount64,
            };
            host.Held = Enumerable.Range(0, r.ReadByte()).Select(_ => r.ReadString()).ToArray();
            lock (_lock)
            {
                _hosts[from] = host;
            }

            return;
        }

        if (SlotOf(from) != 0)
        {
            return;
        }

        if (type == MsgRefuse)
        {
            _refused = r.ReadString();
        }
        else if (type == MsgWelcome && Settings == null)
        {
            LocalSlot = r.ReadByte();
            int seat = r.ReadByte();
            Settings = MatchClient.ForSeat(ReadSettings(r), seat);
        }
        else if (type == MsgLobby && Settings != null && !Started)
        {
            byte[] image = r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
            if (_lobbyBytes == null || !image.AsSpan().SequenceEqual(_lobbyBytes))
            {
                var lobby = new BinaryReader(new MemoryStream(image));
                int seat = lobby.ReadByte();
                LobbySettings = MatchClient.ForSeat(ReadSettings(lobby), seat);
                _lobbyBytes = image;
                LobbyVersion++;
            }
        }
        else if (type == MsgStart && Settings != null && !Started)
        {
            int seat = r.ReadByte();
            Settings = MatchClient.ForSeat(ReadSettings(r), seat);
            Status = $"started: seat {seat}";
            Started = true;
        }
        else if (type == MsgKick && !PeerLeft)
        {
            Status = "taken out: " + r.ReadString();
            PeerLeft = true;
        }
        else if (type == MsgBye && !PeerLeft)
        {
            Status = "the host left";
            PeerLeft = true;
        }
    }

    private void SendTo(IPEndPoint to, ReadOnlySpan<byte> data)
    {
        try
        {
            _socket.SendTo(data, SocketFlags.None, to);
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            // a LAN without a route for it (a beacon with no network up) or a closed session: nothing goes
        }
    }

    private static MatchSettings Copy(MatchSettings settings)
    {
        using var ms = new MemoryStream();
        WriteSettings(new BinaryWriter(ms), settings);
        ms.Position = 0;
        return ReadSettings(new BinaryReader(ms));
    }

    private static byte[] Message(byte type, int seat, MatchSettings settings) => Message(type, w =>
    {
        w.Write((byte)seat);
        WriteSettings(w, settings);
    });

    private static byte[] Message(byte type, Action<BinaryWriter> body, byte protocol = Protocol)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        Header(w, type, protocol);
        body(w);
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
        r.ReadBytes(Magic.Length);
        byte protocol = r.ReadByte();
        if (protocol != Protocol)
        {
            throw new InvalidDataException($"LAN lobby protocol {protocol}, this game speaks {Protocol}: update the game");
        }

        return type;
    }

    private sealed class Joiner
    {
        public int Id;
        public IPEndPoint Address = null!;
        public MatchPlayer Player = null!;
        public HashSet<string>? Arenas;
        public Dictionary<int, uint>? Prints;
        public bool Left;
        public long LastHeard = Environment.TickCount64;
    }
}
