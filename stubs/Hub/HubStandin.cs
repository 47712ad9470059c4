// Plain stand-in for the game's online hub server; it holds only what this program sends and expects. It runs
// in-process over HttpListener on 127.0.0.1 at the port the caller picks (0 = any free one): the WebSocket sign-in
// (challenge, the hello's signature checked against the key it carries, welcome or refusal), requests answered by
// their id (game cards, relay tickets on the relay stand-in it is given, which it admits there, chat, replay mail, each
// account's cloud saves by revision), the events those cause, and the replay-mail HTTP paths
// PUT/GET /v1/replays/{id}?t={ticket}. It serves no games itself: a hosted game's own device runs its match.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using MphRecomp.Online;

namespace Stubs;

public sealed class HubStandin : IAsyncDisposable
{
    /// <summary>The version the hub introduces itself with.</summary>
    public string Version { get; set; } = "0.11.0";

    /// <summary>When set, every hello is refused with this text (code "refused").</summary>
    public string? Refuse { get; set; }

    /// <summary>Where clients connect: ws://127.0.0.1:port/.</summary>
    public Uri Uri { get; }

    readonly HttpListener _http = new();
    readonly RelayStandin _relay;
    readonly Task _accept;
    readonly object _lock = new();
    readonly List<Conn> _conns = new();
    readonly Dictionary<string, GameCard> _games = new();
    readonly HashSet<string> _started = new();
    readonly Dictionary<string, Mail> _mail = new();
    readonly HashSet<string> _blocked = new();
    /// <summary>Each account's cloud saves, oldest revision first.</summary>
    readonly Dictionary<string, List<CloudSaveMsg>> _cloud = new();
    int _tags;

    sealed class Conn(WebSocket ws)
    {
        public readonly WebSocket Ws = ws;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public PlayerCard Me = new();
        public GameCard? Game;
        public PlayerCard? Seat;
        public RelayInfo Relay = new();
    }

    sealed class Mail
    {
        public string Id = "", Up = "", Down = "";
        public PlayerCard From = new();
        public ReplaySendReq Req = new();
        public List<string> To = new();
        public long Sent;
        public byte[]? Data;
    }

    /// <summary>Starts the hub on 127.0.0.1:port (0 = any free port); relay tickets are admitted to <paramref name="relay"/>.</summary>
    public static HubStandin Start(int port, RelayStandin relay) => new(port, relay);

    HubStandin(int port, RelayStandin relay)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _relay = relay;
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        Uri = new Uri($"ws://127.0.0.1:{port}/");
        _accept = Task.Run(AcceptLoop);
    }

    async Task AcceptLoop()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _http.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            _ = Task.Run(() => ctx.Request.IsWebSocketRequest ? Session(ctx) : ReplayFile(ctx));
        }
    }

    async Task Session(HttpListenerContext ctx)
    {
        var c = new Conn((await ctx.AcceptWebSocketAsync(null)).WebSocket);
        try
        {
            byte[] nonce = RandomNumberGenerator.GetBytes(32);
            await Send(c, new ChallengeMsg { Proto = 2, Server = Version, Nonce = Convert.ToBase64String(nonce) });
            if (await OnlineProtocol.ReceiveAsync(c.Ws, default) is not HelloMsg hello)
                return;
            byte[] key = Convert.FromBase64String(hello.Key);
            ErrorMsg? refusal = Refuse is { } why ? new ErrorMsg { Code = "refused", Text = why }
                : !Verify(key, OnlineProtocol.LoginPayload(nonce), Convert.FromBase64String(hello.Sig))
                    ? new ErrorMsg { Code = "bad_signature", Text = "the hello's signature doesn't match its key" } : null;
            if (refusal != null)
            {
                await Send(c, refusal);
                await c.Ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, refusal.Text, default);
                return;
            }
            c.Me = new PlayerCard { Code = FriendCodes.FromKey(key), Name = OnlineNames.Clean(hello.Name), Tag = Interlocked.Increment(ref _tags) };
            lock (_lock)
                _conns.Add(c);
            await Send(c, new WelcomeMsg { Me = c.Me });
            while (await OnlineProtocol.ReceiveAsync(c.Ws, default) is { } msg)
            {
                OnlineMsg answer = Answer(c, msg);
                answer.Id = msg.Id;
                await Send(c, answer);
            }
            await c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
        }
        catch (Exception e) when (e is WebSocketException or OnlineException or FormatException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (_lock)
            {
                Leave(c);
                _conns.Remove(c);
            }
            c.Ws.Dispose();
        }
    }

    static bool Verify(byte[] key, byte[] data, byte[] sig)
    {
        if (key.Length != 65 || key[0] != 4)
            return false;
        try
        {
            using var ec = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = key[1..33], Y = key[33..] } });
            return ec.VerifyData(data, sig, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    async Task Send(Conn c, OnlineMsg msg)
    {
        await c.SendLock.WaitAsync();
        try
        {
            await OnlineProtocol.SendAsync(c.Ws, msg, default);
        }
        finally
        {
            c.SendLock.Release();
        }
    }

    OnlineMsg Answer(Conn c, OnlineMsg msg)
    {
        lock (_lock)
        {
            switch (msg)
            {
                case TurnCredsReq:
                    return new TurnCredsMsg { UseRelay = true, Reason = "relay only" };
                case TurnUsageReq:
                    return new OkMsg();
                case HostGameReq host:
                    Leave(c);
                    host.Info.Served = false;
                    var created = new GameCard { Id = NewId(), Info = host.Info };
                    _games[created.Id] = created;
                    return Seat(c, created);
                case UpdateGameReq or StartGameReq when c.Game is null:
                    return Error("no_game", "not in a game");
                case UpdateGameReq update:
                    c.Game!.Info = update.Info;
                    return new GameMsg { Game = Copy(c.Game), Relay = c.Relay };
                case StartGameReq start:
                    if (start.Started)
                        _started.Add(c.Game!.Id);
                    else
                        _started.Remove(c.Game!.Id);
                    return new OkMsg();
                case ListGamesReq:
                    return new GamesMsg { Games = _games.Values.Where(g => !_started.Contains(g.Id)).Select(Copy).ToList() };
                case JoinGameReq join:
                    GameCard? game = join.GameId.Length == 0 ? c.Game : _games.GetValueOrDefault(join.GameId);
                    if (game is null)
                        return Error("no_game", "no such game");
                    if (game == c.Game)
                        return new GameMsg { Game = Copy(game), Relay = c.Relay };
                    if (game.Info.Version != join.Version)
                        return Error("wrong_version", "the game runs " + game.Info.Version);
                    if (game.Members.Count >= game.Info.MaxPlayers)
                        return Error("full", "the game is full");
                    Leave(c);
                    return Seat(c, game);
                case LeaveGameReq:
                    Leave(c);
                    return new OkMsg();
                case ChatReq chat:
                    var line = new ChatEvent { GameId = c.Game?.Id ?? "", Code = c.Me.Code, Name = c.Me.Name, Preset = chat.Preset, Text = chat.Text ?? "" };
                    foreach (Conn o in _conns.Where(o => o.Game == c.Game))
                        _ = Send(o, line);
                    return new OkMsg();
                case ReplaySendReq send:
                    if (send.Bytes > ReplayMailRules.MaxBytes)
                        return Error("too_big", "the replay is too big");
                    var mail = new Mail { Id = NewId(), Up = NewId(), Down = NewId(), From = c.Me, Req = send, Sent = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                    mail.To = send.To.Where(to => !_blocked.Contains(to)).ToList();
                    _mail[mail.Id] = mail;
                    return new ReplaySendMsg
                    {
                        ReplayId = mail.Id, Ticket = mail.Up, Sent = mail.To.ToList(),
                        Refused = send.To.Where(_blocked.Contains).Select(to => new ReplayRefusal { Code = to, Reason = "blocked" }).ToList(),
                    };
                case ReplaysReq:
                    return new ReplaysMsg
                    {
                        Block = _blocked.Contains(c.Me.Code),
                        Offers = _mail.Values.Where(m => m.Data != null && m.To.Contains(c.Me.Code)).Select(m => Offer(m, c)).ToList(),
                    };
                case ReplayFetchReq fetch:
                    if (_mail.GetValueOrDefault(fetch.ReplayId) is not { } fetched || !fetched.To.Contains(c.Me.Code))
                        return Error("no_replay", "no such replay");
                    return new ReplayTicketMsg { ReplayId = fetched.Id, Ticket = fetched.Data != null ? fetched.Down : "" };
                case ReplayDropReq drop:
                    if (_mail.GetValueOrDefault(drop.ReplayId) is { } dropped && dropped.To.Remove(c.Me.Code) && dropped.To.Count == 0)
                        _mail.Remove(dropped.Id);
                    return new OkMsg();
                case ReplayBlockReq block:
                    if (block.Block)
                        _blocked.Add(c.Me.Code);
                    else
                        _blocked.Remove(c.Me.Code);
                    return new OkMsg();
                case CloudGetReq:
                    CloudSaveMsg? newest = _cloud.GetValueOrDefault(c.Me.Code)?.LastOrDefault();
                    return newest == null ? new CloudSaveMsg() : new CloudSaveMsg { Rev = newest.Rev, At = newest.At, Blob = newest.Blob };
                case CloudPutReq put:
                    List<CloudSaveMsg> saves = _cloud.TryGetValue(c.Me.Code, out var kept) ? kept : _cloud[c.Me.Code] = new();
                    long rev = saves.Count > 0 ? saves[^1].Rev : 0;
                    if (put.BaseRev != rev)
                        return new CloudPutMsg { Done = false, Rev = rev };
                    saves.Add(new CloudSaveMsg { Rev = rev + 1, At = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Blob = put.Blob });
                    return new CloudPutMsg { Done = true, Rev = rev + 1 };
                case CloudDeleteReq:
                    _cloud.Remove(c.Me.Code);
                    return new OkMsg();
                default:
                    return Error("unknown", "unknown request " + msg.GetType().Name);
            }
        }
    }

    static ReplayOffer Offer(Mail m, Conn to) => new()
    {
        Id = m.Id, From = m.From, Title = m.Req.Title, Mode = m.Req.Mode, Arena = m.Req.Arena, Seconds = m.Req.Seconds,
        Bytes = m.Data!.Length, Recorded = m.Req.Recorded, Sent = m.Sent, Own = m.From.Code == to.Me.Code,
    };

    static ErrorMsg Error(string code, string text) => new() { Code = code, Text = text };

    static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    static GameCard Copy(GameCard g) => new() { Id = g.Id, Info = g.Info, Host = g.Host, Members = g.Members.ToList(), Players = g.Players };

    /// <summary>Seats the player in the first free slot, tells those already there, and hands out a relay ticket for the slot, admitted to the relay.</summary>
    GameMsg Seat(Conn c, GameCard game)
    {
        int slot = Enumerable.Range(0, RelayWire.MaxSlots).First(s => game.Members.All(m => m.Slot != s));
        foreach (Conn o in _conns.Where(o => o.Game == game))
            _ = Send(o, new MemberEvent { GameId = game.Id, Slot = slot, Joined = true });
        c.Seat = new PlayerCard { Code = c.Me.Code, Name = c.Me.Name, Tag = c.Me.Tag, Slot = slot };
        if (game.Members.Count == 0)
            game.Host = c.Seat;
        game.Members.Add(c.Seat);
        game.Players = game.Members.Count;
        c.Game = game;
        ulong token = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
        _relay.Admit(token, game.Id, slot);
        c.Relay = new RelayInfo { Host = _relay.EndPoint.Address.ToString(), Port = _relay.EndPoint.Port, Slot = slot, Token = RelayWire.TokenText(token) };
        return new GameMsg { Game = Copy(game), Relay = c.Relay };
    }

    /// <summary>Takes the player out of their game; the host leaving (or the last player) closes it.</summary>
    void Leave(Conn c)
    {
        if (c.Game is not { } game)
            return;
        c.Game = null;
        game.Members.Remove(c.Seat!);
        game.Players = game.Members.Count;
        bool closed = c.Seat == game.Host || game.Members.Count == 0;
        if (closed)
        {
            _games.Remove(game.Id);
            _started.Remove(game.Id);
        }
        foreach (Conn o in _conns.Where(o => o.Game == game))
        {
            _ = Send(o, closed ? new GameClosedEvent { GameId = game.Id } : new MemberEvent { GameId = game.Id, Slot = c.Seat!.Slot });
            if (closed)
                o.Game = null;
        }
    }

    /// <summary>PUT stores a replay under its upload ticket (16 MiB at most); GET hands it out under its download ticket.</summary>
    async Task ReplayFile(HttpListenerContext ctx)
    {
        HttpListenerRequest req = ctx.Request;
        HttpListenerResponse res = ctx.Response;
        Mail? m = null;
        if (req.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries) is ["v1", "replays", var id])
            lock (_lock)
                m = _mail.GetValueOrDefault(Uri.UnescapeDataString(id));
        string? ticket = req.QueryString["t"];
        if (m != null && req.HttpMethod == "PUT" && ticket == m.Up)
        {
            if (req.ContentLength64 is < 0 or > ReplayMailRules.MaxBytes)
                res.StatusCode = 413;
            else
            {
                var body = new MemoryStream();
                await req.InputStream.CopyToAsync(body);
                lock (_lock)
                {
                    m.Data = body.ToArray();
                    foreach (Conn o in _conns.Where(o => m.To.Contains(o.Me.Code)))
                        _ = Send(o, new ReplayOfferEvent { Offer = Offer(m, o) });
                }
            }
        }
        else if (m != null && req.HttpMethod == "GET" && ticket == m.Down && m.Data is { } data)
        {
            res.ContentType = "application/octet-stream";
            res.ContentLength64 = data.Length;
            await res.OutputStream.WriteAsync(data);
        }
        else
            res.StatusCode = 404;
        res.Close();
    }

    public async ValueTask DisposeAsync()
    {
        _http.Stop();
        lock (_lock)
            foreach (Conn c in _conns)
                c.Ws.Abort();
        await _accept;
        _http.Close();
    }
}
