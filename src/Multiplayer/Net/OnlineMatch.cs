using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using MphRead;
using MphRecomp.Online;

#pragma warning disable CS1591

namespace MphRecomp.Multiplayer.Net;

/// <summary>
/// An online match: the signed-in client, the relay transport, a TURN link when one is allocated, and the <see cref="NetMatchSession"/> over them.
/// Built two ways: <see cref="HostAsync"/> posts a game card; <see cref="JoinAsync"/> joins somebody else's.
/// </summary>
public sealed class OnlineMatch : IDisposable
{
    private const int UsageEveryMs = 30000;
    public const string MigrateSinceServer = "0.5.0";
    public const string ServedSinceServer = "0.8.0";
    public const string SeatsSinceServer = "0.10.2";

    /// <summary>The match currently in use, or null. <see cref="Dispose"/> clears it, and only if it still points here.</summary>
    public static OnlineMatch? Current { get; set; }

    public static Action<string>? MatchLog { get; set; }

    public OnlineClient Client { get; }
    public RelayTransport Relay { get; }
    public HybridTransport Link { get; }
    public NetMatchSession Net { get; }

    /// <summary>Why the match runs without TURN: "served", "closed", or the TURN error; null while pending or once allocated.</summary>
    public string? TurnNote { get; private set; }

    public GameCard Game { get; }
    public List<PlayerCard> Members { get; }
    public bool Served => Game.Info.Served;
    /// <summary>Set when the match is over and the screen is given back; cleared when a screen hold is taken or the match is rearmed.</summary>
    public bool HandedBack { get; private set; }
    public bool Disposed => _disposed;
    private ScreenHold? _hold;
    private bool _disposed;
    private readonly System.Threading.Timer _usageTimer;
    private long _usageReported;
    /// <summary>The last dispose's close: it leaves the game, then yields the client kept for the menu, or null.</summary>
    private static Task<OnlineClient?>? s_closing;
    private static readonly object s_closingLock = new();
    /// <summary>How long a returned socket lives when nobody reuses it.</summary>
    private const int ReturnedClientKeepMs = 20_000;
    /// <summary>The client last taken by <see cref="TakeReturnedClientAsync"/>; <see cref="DropReturned"/> leaves it alone.</summary>
    private static OnlineClient? s_taken;

    private OnlineMatch(OnlineClient client, RelayTransport relay, HybridTransport link, NetMatchSession net, GameCard game)
    {
        Client = client;
        Relay = relay;
        Link = link;
        Net = net;
        Game = game;
        Members = game.Members.ToList();
        // Read from the relay on every call, so the values stay current.
        net.LocalPingMs = () => relay.PingMs;
        net.LinkAlive = () => relay.RelayAlive;
        net.CanMigrate = client.ServerAtLeast(MigrateSinceServer);
        // Each match starts from the static default; callers may change it before Dispose.
        ReturnClient = ReturnClientsToMenus;
        client.EventReceived += OnServerEvent;
        if (game.Info.Served)
        {
            TurnNote = "served";
            // A served game has no TURN link and no host migration.
            net.CanMigrate = false;
        }
        else
        {
            _ = Task.Run(StartTurnAsync);
        }
        // The first report comes after 30 s, then every 30 s. The task is discarded, so the timer
        // never waits on a slow request.
        _usageTimer = new System.Threading.Timer(state => _ = ReportTurnUsageAsync(), null, UsageEveryMs, UsageEveryMs);
    }

    private void OnServerEvent(OnlineMsg msg)
    {
        // Checked first and returns, so an event carrying both Owner and HostSlot is handled only
        // as an owner change.
        if (msg is MemberEvent { Owner: { } owner } moved && moved.GameId == Game.Id)
        {
            MatchLog?.Invoke($"lobby owner: {owner} now (slot {moved.Slot} left)");
            // True only when the new owner is this client.
            Net.OwnerMoved(owner == Client.Me.Code);
            return;
        }
        if (msg is MemberEvent { HostSlot: { } slot } migrated && migrated.GameId == Game.Id)
        {
            MatchLog?.Invoke($"host migration: slot {slot} hosts now (slot {migrated.Slot} left)");
            PlayerCard? host = Game.Members.FirstOrDefault(m => m.Slot == slot);
            if (host is not null)
            {
                Game.Host = host;
            }
            Net.HostMoved(slot);
            return;
        }
        if (msg is MemberEvent { Joined: true, MaxPlayers: { } max } joined && joined.GameId == Game.Id)
        {
            // Capacity only grows here; a smaller count never shrinks the card.
            if (max > Game.Info.MaxPlayers)
            {
                MatchLog?.Invoke($"lobby: {max} players now (an invited player joined a full game)");
                Game.Info.MaxPlayers = max;
            }
            if (Net.IsHost)
            {
                Net.GrowPeople(max);
            }
            return;
        }
        if (msg is GameClosedEvent closed && closed.GameId == Game.Id)
        {
            Net.CanMigrate = false;
        }
    }

    private static int HostSlotOf(GameCard game)
    {
        if (game.Info.Served)
        {
            return 0;
        }
        // A host not found among the members falls back to slot 0, the same slot a served game
        // uses.
        return game.Members.FirstOrDefault(m => m.Code == game.Host.Code)?.Slot ?? 0;
    }

    private async Task StartTurnAsync()
    {
        (TurnClient? turn, string? error) = await RequestTurnAsync(Client);
        if (turn is null)
        {
            TurnNote = error;
            return;
        }
        // A match disposed during allocation, or a link that refuses the TURN client, means the
        // allocation is released here and not leaked.
        if (_disposed || !Link.Attach(turn))
        {
            turn.Dispose();
            TurnNote = "closed";
            return;
        }
        TurnNote = null;
        MatchLog?.Invoke($"TURN allocated on {turn.Server}");
    }

    public static async Task<(TurnClient?, string?)> RequestTurnAsync(OnlineClient client)
    {
        if (!client.ServerAtLeast("0.4.0"))
        {
            return (null, "server too old for TURN");
        }
        try
        {
            TurnCredsMsg creds = await client.RequestAsync<TurnCredsMsg>(new TurnCredsReq());
            if (creds.UseRelay)
            {
                // An empty reason is reported as "relay only".
                return (null, creds.Reason.Length > 0 ? creds.Reason : "relay only");
            }
            IPEndPoint? endPoint = TurnClient.Resolve(creds.Urls);
            if (endPoint is null)
            {
                return (null, "no usable TURN URL");
            }
            TurnClient turn = new(endPoint, creds.Username, creds.Credential);
            // Allocate blocks, so it runs on the thread pool instead of the caller's thread.
            if (!await Task.Run(() => turn.Allocate(4000)))
            {
                string error = turn.Error ?? "no allocation";
                turn.Dispose();
                return (null, error);
            }
            return (turn, null);
        }
        catch (Exception ex) when (ex is OnlineException or WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException or SocketException)
        {
            return (null, $"TURN: {ex.Message}");
        }
    }

    private async Task ReportTurnUsageAsync()
    {
        TurnClient? turn = Link.Turn;
        if (turn is null || !Client.ServerAtLeast("0.4.0"))
        {
            return;
        }
        long total = turn.BytesIn;
        // Exchange stores the new total and returns the total last reported, so only the growth is
        // sent. For example, 1,000 bytes reported before and 1,500 now sends 500 and stores 1,500.
        // The counter moves even if the request below fails.
        long bytes = total - Interlocked.Exchange(ref _usageReported, total);
        if (bytes <= 0)
        {
            return;
        }
        try
        {
            await Client.RequestAsync<OkMsg>(new TurnUsageReq { Bytes = bytes });
        }
        catch (Exception ex) when (ex is OnlineException or WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>Take the screen for the match. The returned token gives it back by disposing the match, unless <see cref="EndMatch"/> released it first.</summary>
    public IDisposable TakeScreenHold()
    {
        // A new hold means the screen is taken again, so the match is no longer handed back.
        HandedBack = false;
        return _hold = new ScreenHold(this);
    }

    /// <summary>The match is over: the screen hold is released and the session ends its match.</summary>
    public void EndMatch()
    {
        if (_disposed)
        {
            return;
        }
        if (_hold is not null)
        {
            _hold.Released = true;
        }
        HandedBack = true;
        Net.EndMatch();
    }

    /// <summary>The host pressed start again after a match it gave back.</summary>
    public void Rearm() => HandedBack = false;
    /// <summary>Not in a match any more: the card goes back to the deciding state.</summary>
    public void BackToLobby()
    {
        Net.LobbyChanged();
        _ = Task.Run(async () =>
        {
            try
            {
                await Client.RequestAsync<OkMsg>(new StartGameReq { Started = false });
            }
            catch (Exception ex) when (ex is OnlineException or WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
        });
    }
    /// <summary>The version a game is posted and matched under.</summary>
    public static string VersionKey(string romKey) => $"{romKey}/22";

    public static async Task<OnlineMatch> HostAsync(OnlineClient client, Uri server, MatchSettings template, string romKey,
        int maxPlayers, bool isPublic = true, bool friends = true, bool rivals = true, bool askServed = true)
    {
        GameInfo info = new()
        {
            MaxPlayers = maxPlayers, Public = isPublic, Friends = friends, Rivals = rivals, Version = VersionKey(romKey),
            Served = askServed && client.ServerAtLeast(ServedSinceServer),
        };
        CardRules(info, template);
        GameMsg reply = await client.RequestAsync<GameMsg>(new HostGameReq { Info = info });
        RelayTransport relay = RelayTransport.For(reply.Relay, server);
        HybridTransport link = new(relay, null);
        if (reply.Game.Info.Served)
        {
            MatchLog?.Invoke($"served game {reply.Game.Id}: this device owns its lobby (relay slot {reply.Relay.Slot})");
            // Served games use host slot 0, matching HostSlotOf.
            OnlineMatch owned = new(client, relay, link, NetMatchSession.Client(link, romKey, 0), reply.Game);
            owned.Net.IsOwner = true;
            try
            {
                // The creator joins like any other player.
                MatchPlayer me = template.Players[0];
                // A refused join throws, and the catch disposes the half-built match (which leaves
                // the game) before rethrowing.
                if (!await Task.Run(() => owned.Net.Join(me.Hunter, me.Nickname ?? "", me.RankLevel, 15000, me.Character, me.Skin, me.ColourPick)))
                {
                    throw new OnlineException("refused", owned.Net.Status);
                }
                await owned.OwnerSetupAsync(template);
            }
            catch
            {
                owned.Dispose();
                throw;
            }
            return owned;
        }
        // Bots take seats on top of the human count. For example, 4 players with 2 bots makes 6
        // seats.
        int seats = maxPlayers + template.Players.Count(p => p.Bot);
        NetMatchSession net = NetMatchSession.Host(link, template, romKey, seats);
        // The capacity stands from the start; before the server card is live, 'next to show' is just the chosen count.
        net.SetSeats(null, maxPlayers);
        return new OnlineMatch(client, relay, link, net, reply.Game);
    }

    /// <summary>A served card's owner: until the lobby reports the creator's rules, hand them over again, every 250 ms for up to 20 tries.</summary>
    private async Task OwnerSetupAsync(MatchSettings template)
    {
        int bots = template.Players.Count(p => p.Bot);
        // 20 tries at 250 ms each is the 5 s named in the log below. When OwnerLobby is still
        // null, nothing is resent but the wait goes on.
        for (int i = 0; i < 20; i++)
        {
            MatchSettings? now = Net.OwnerLobby();
            if (now is not null)
            {
                if (now.Mode == template.Mode && now.Arena == template.Arena && now.TimeLimitSeconds == template.TimeLimitSeconds
                    && now.Players.Count(p => p.Bot) == bots)
                {
                    return;
                }
                // Resent only when the lobby differs in mode, arena, time limit or bot count.
                Net.OwnerRules(template, true);
            }
            await Task.Delay(250);
        }
        MatchLog?.Invoke($"served game: the lobby didn't take the creator's rules in 5 s");
    }

    /// <summary>Put what a card is picked on: mode, arena, the round length, and the extras it uses.</summary>
    private static void CardRules(GameInfo info, MatchSettings template)
    {
        info.Mode = $"{template.Mode}";
        info.Arena = template.Arena;
        // No time limit gives no Rules text; 300 seconds gives "300 s".
        info.Rules = template.TimeLimitSeconds is { } s ? $"{s:0} s" : null;
        info.ExtraPickups = template.PirateBlaster != false;
        // A null PirateBlaster counts as on. Extra characters need both settings not false.
        info.ExtraCharacters = template.PirateBlaster != false && template.ExtraCharacters != false;
        info.ExtraArena = ExtraArenas.IsExtra(template.Arena);
    }

    /// <summary>Change the card while it's waiting.</summary>
    public async Task UpdateGameAsync(MatchSettings template, int? maxPlayers = null, (bool Public, bool Friends, bool Rivals)? who = null)
    {
        GameInfo cur = Game.Info;
        // Fields the caller leaves null keep the card's current values.
        GameInfo info = new()
        {
            MaxPlayers = maxPlayers ?? cur.MaxPlayers, Public = who?.Public ?? cur.Public, Friends = who?.Friends ?? cur.Friends,
            Rivals = who?.Rivals ?? cur.Rivals, Version = cur.Version, Mods = cur.Mods,
        };
        CardRules(info, template);
        GameMsg reply = await Client.RequestAsync<GameMsg>(new UpdateGameReq { Info = info });
        // The server's reply, not the sent info, becomes the card.
        Game.Info = reply.Game.Info;
    }

    /// <summary>Join a game someone else posted: the given one, or, with no id, the best open one for this version, favourites first and then most crowded.</summary>
    public static async Task<OnlineMatch> JoinAsync(OnlineClient client, Uri server, string romKey, string gameId,
        bool noExtraPickups = false, bool noExtraCharacters = false)
    {
        string version = VersionKey(romKey);
        if (string.IsNullOrEmpty(gameId))
        {
            GamesMsg open = await client.RequestAsync<GamesMsg>(new ListGamesReq());
            string? best = open.Games
                // Games with extras this copy can't take are skipped.
                .Where(g => g.Info.Version == version && (!noExtraPickups || g.Info.ExtraPickups != true) && (!noExtraCharacters || g.Info.ExtraCharacters != true))
                .OrderBy(g => g.Host.Friend ? 0 : g.Host.Rival ? 1 : 2).ThenByDescending(g => g.Players).FirstOrDefault()?.Id;
            if (best is null)
            {
                // The message tells an empty server apart from one with games only for other
                // versions.
                throw new OnlineException("no_games", open.Games.Count == 0
                    ? "no open games on the server"
                    : $"{open.Games.Count} open game(s), none for this game version ({version})");
            }
            gameId = best;
        }
        GameMsg reply = await client.RequestAsync<GameMsg>(new JoinGameReq { GameId = gameId, Version = version, Served = true });
        RelayTransport relay = RelayTransport.For(reply.Relay, server);
        HybridTransport link = new(relay, null);
        return new OnlineMatch(client, relay, link, NetMatchSession.Client(link, romKey, HostSlotOf(reply.Game)), reply.Game);
    }

    /// <summary>Come back into the lobby this client is already in: the join is sent with an empty game id.</summary>
    public static async Task<OnlineMatch> RejoinAsync(OnlineClient client, Uri server, string romKey)
    {
        GameMsg reply = await client.RequestAsync<GameMsg>(new JoinGameReq { GameId = "", Version = VersionKey(romKey), Served = true });
        RelayTransport relay = RelayTransport.For(reply.Relay, server);
        HybridTransport link = new(relay, null);
        return new OnlineMatch(client, relay, link, NetMatchSession.Client(link, romKey, HostSlotOf(reply.Game)), reply.Game);
    }

    /// <summary>Broadcast the start, and as host mark the card started.</summary>
    public void Start()
    {
        Net.SendStart();
        if (Net.IsHost)
        {
            // Not awaited: Start returns without waiting for the server to mark the card.
            _ = Client.RequestAsync<OkMsg>(new StartGameReq { Started = true });
        }
    }
    /// <summary>Whether <see cref="Dispose"/> keeps a still-connected client for <see cref="TakeReturnedClientAsync"/> instead of closing it.</summary>
    public bool ReturnClient { get; set; }

    /// <summary>The value <see cref="ReturnClient"/> starts with on each new match.</summary>
    public static bool ReturnClientsToMenus { get; set; }
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // A newer match set as Current is left in place.
        if (ReferenceEquals(Current, this))
        {
            Current = null;
        }
        // Unsubscribed first so server events stop reaching the session being disposed.
        Client.EventReceived -= OnServerEvent;
        Net.Dispose();
        _usageTimer.Dispose();
        // Started before Link.Dispose, so the TURN byte count is read while the link still holds
        // it. The close below awaits it, so the usage report goes out before LeaveGameReq.
        Task usage = ReportTurnUsageAsync();
        Link.Dispose();
        Task<OnlineClient?> closing = Task.Run<OnlineClient?>(async () =>
        {
            await usage;
            try
            {
                await Client.RequestAsync<OkMsg>(new LeaveGameReq());
            }
            catch (Exception ex) when (ex is OnlineException or WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
            {
                MatchLog?.Invoke($"leave game: {ex.Message}");
            }
            // A client that lost its connection is always closed, whatever ReturnClient says.
            if (ReturnClient && Client.Connected)
            {
                // Kept for the menu; dropped after the keep time if nobody took it.
                _ = Task.Delay(ReturnedClientKeepMs).ContinueWith(_ => DropReturned(Client));
                return Client;
            }
            await Client.DisposeAsync();
            return null;
        });
        // Only the newest close is kept; a later Dispose of another match replaces an earlier one.
        lock (s_closingLock)
        {
            s_closing = closing;
        }
    }

    /// <summary>Close a kept client if it is still the pending close's result and nobody has taken it.</summary>
    private static void DropReturned(OnlineClient client)
    {
        lock (s_closingLock)
        {
            // A kept client is closed only if nobody took it and the completed pending close still
            // yields this client. Otherwise a newer close or a taker owns it now.
            if (!ReferenceEquals(s_taken, client) && s_closing is { IsCompleted: true } done && ReferenceEquals(done.Result, client))
            {
                // Cleared under the lock so TakeReturnedClientAsync can't hand out a client that
                // is about to be closed.
                s_closing = null;
            }
            else
            {
                return;
            }
        }
        _ = client.DisposeAsync().AsTask();
    }

    /// <summary>Wait for the pending close and take its client for the main menu; <c>null</c> when there is none or it is no longer connected.</summary>
    public static async Task<OnlineClient?> TakeReturnedClientAsync(int waitMs = 16000)
    {
        Task<OnlineClient?>? closing;
        lock (s_closingLock)
        {
            closing = s_closing;
        }
        if (closing is null)
        {
            return null;
        }
        // The wait stops at waitMs even if the close is still running.
        await Task.WhenAny(closing, Task.Delay(waitMs));
        lock (s_closingLock)
        {
            // Returns null if the close is still running after the wait or a newer Dispose
            // replaced it. In that case s_closing stays as it is.
            if (!closing.IsCompleted || !ReferenceEquals(s_closing, closing))
            {
                return null;
            }
            s_closing = null;
            OnlineClient? client = closing.Result;
            // Recorded even when null or disconnected, so the pending DropReturned timer leaves
            // this client alone.
            s_taken = client;
            if (client is null || !client.Connected)
            {
                _ = client?.DisposeAsync().AsTask();
                return null;
            }
            return client;
        }
    }

    /// <summary>Disposes the match when released, unless <see cref="EndMatch"/> released it already.</summary>
    private sealed class ScreenHold(OnlineMatch match) : IDisposable
    {
        /// <summary>
        /// EndMatch sets this, so a later Dispose of the hold leaves the match running.
        /// </summary>
        public bool Released;
        public void Dispose()
        {
            if (!Released)
            {
                Released = true;
                match.Dispose();
            }
        }
    }
}
