/*
 * Connects to the hub and then carries request and reply traffic over one websocket. ConnectAsync
 * runs the login handshake: it reads a challenge, signs its nonce in a hello, and copies the
 * welcome's card and chat state before it starts the receive loop. RequestAsync gives each request
 * a fresh id and parks a completion source in _pending. The loop completes that source when a
 * message carries a matching id, and sends every other message to the notice, the chat log or
 * Events. Sends go one at a time through _sendLock, and after login only the loop reads from the
 * socket.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace MphRecomp.Online;

/// <summary>
/// One connection to the hub.
/// </summary>
public sealed class OnlineClient : IAsyncDisposable
{
    public PlayerCard Me { get; private set; } = new();
    /// <summary>What version string the hub introduced itself with, empty when it never did</summary>
    public string ServerVersion { get; private set; } = "";
    /// <summary>True when that string is at least that version.</summary>
    public bool ServerAtLeast(string version)
        => Version.TryParse(ServerVersion, out Version mine) && Version.TryParse(version, out Version at) && mine >= at;
    public bool Findable { get; private set; }
    public int ChatLeft { get; private set; }
    public long ChatMutedUntil { get; private set; }
    public ChatLog Chat { get; } = new();
    /// <summary>Messages nothing is waiting on, in order, apart from notices and chat</summary>
    public ConcurrentQueue<OnlineMsg> Events { get; } = new();
    public event Action<OnlineMsg>? EventReceived;

    /// <summary>The card the hub sent along with its welcome.</summary>
    public GameCard? Held { get; set; }

    /// <summary>
    /// Needs an open socket and a loop that hasn't finished, so it reads false until ConnectAsync
    /// has set _loop.
    /// </summary>
    public bool Connected => _ws.State == WebSocketState.Open && _loop is { IsCompleted: false };
    /// <summary>Why the connection ended, or null while it's still up.</summary>
    public string? CloseReason { get; private set; }
    /// <summary>The last maintenance notice, or null once one was cancelled.</summary>
    public ServerNoticeEvent? Notice { get; private set; }
    /// <summary>When <see cref="Notice"/> last changed, by this machine's tick count (no shared clock here).</summary>
    public long NoticeAt { get; private set; }
    /// <summary>True when the hub closed the connection for a restart.</summary>
    public bool ClosedForRestart => CloseReason?.Contains("restarting", StringComparison.OrdinalIgnoreCase) == true;

    readonly ClientWebSocket _ws = new();
    readonly ConcurrentDictionary<int, TaskCompletionSource<OnlineMsg>> _pending = new();
    readonly SemaphoreSlim _sendLock = new(1, 1);
    readonly CancellationTokenSource _cts = new();
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    Task? _loop;
    int _nextId;

    /// <summary>
    /// Private, so every client comes out of ConnectAsync already logged in.
    /// </summary>
    OnlineClient()
    {
    }

    public static async Task<OnlineClient> ConnectAsync(
        Uri server, OnlineIdentity identity, string name, string app, CancellationToken ct = default,
        string? device = null, bool cloudOnly = false)
    {
        OnlineClient c = new();
        try
        {
            c._ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            await c._ws.ConnectAsync(server, ct);
            ChallengeMsg challenge = await OnlineProtocol.ReceiveAsync(c._ws, ct) as ChallengeMsg
                ?? throw new OnlineException("bad_server", "no challenge");
            // The protocol number is checked before anything is sent, so a mismatched hub never
            // sees this player's key.
            if (challenge.Proto != 2)
                throw new OnlineException("old_version", $"server protocol {challenge.Proto}, this game speaks {2}: update the game");
            c.ServerVersion = challenge.Server;
            // A cloud-only login stops here when the hub's version is older than 0.11.0 or doesn't
            // parse.
            if (cloudOnly && !c.ServerAtLeast("0.11.0"))
                throw new OnlineException("old_server", "this server has no cloud save");
            byte[] nonce = Convert.FromBase64String(challenge.Nonce);
            await c.SendAsync(new HelloMsg
            {
                Key = Convert.ToBase64String(identity.PublicKey),
                Sig = Convert.ToBase64String(identity.Sign(OnlineProtocol.LoginPayload(nonce))),
                App = app,
                Proto = 2,
                Name = name,
                Device = device ?? DeviceTag.Current,
                Notices = true,
                CloudOnly = cloudOnly,
            }, ct);
            // The reply to the hello is read here directly because the loop doesn't exist yet, so
            // nothing else can take it.
            OnlineMsg first = await OnlineProtocol.ReceiveAsync(c._ws, ct);
            if (first is ErrorMsg e)
                throw new OnlineException(e.Code, e.Text);
            WelcomeMsg welcome = first as WelcomeMsg ?? throw new OnlineException("bad_server", "no welcome");
            c.Me = welcome.Me;
            c.Findable = welcome.Findable;
            c.ChatLeft = welcome.ChatLeft;
            c.ChatMutedUntil = welcome.ChatMutedUntil;
            c.Held = welcome.Held;
            // A restart the hub had already scheduled at login becomes a notice, the same as one
            // arriving later as an event.
            if (welcome.Restart > 0)
                c.SetNotice(new ServerNoticeEvent { Kind = "restart", Seconds = welcome.Restart });
            // Started last: from this point the loop is the only reader of the socket.
            c._loop = Task.Run(c.ReceiveLoop);
            return c;
        }
        catch
        {
            // On any failure during login the socket is disposed and the exception rethrown, and
            // the client is never handed out.
            c._ws.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sends a request and waits (up to 15s) for the hub's answer to that exact request; an answer carrying this
    /// player's own card updates <see cref="Me"/>. Server-side refusals come back as <see cref="OnlineException"/>;
    /// an unexpected answer type is "bad_reply".
    /// </summary>
    public async Task<T> RequestAsync<T>(OnlineMsg request, CancellationToken ct = default) where T : OnlineMsg
    {
        // Interlocked keeps ids unique across requests made at the same time; the first id is 1.
        int id = Interlocked.Increment(ref _nextId);
        request.Id = id;
        TaskCompletionSource<OnlineMsg> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply that arrives quickly still finds its waiter.
        _pending[id] = reply;
        try
        {
            if (!Connected)
                throw new OnlineException("disconnected", CloseReason ?? "not connected");
            await SendAsync(request, ct);
            // WaitAsync throws TimeoutException after 15 seconds, which becomes "timeout"; a
            // cancelled ct comes through as OperationCanceledException.
            OnlineMsg answer = await reply.Task.WaitAsync(RequestTimeout, ct);
            if (answer is ErrorMsg error)
                throw new OnlineException(error.Code, error.Text);
            if (answer is not T match)
                throw new OnlineException("bad_reply", "expected " + typeof(T).Name + ", got " + answer.GetType().Name);
            // Me is replaced only when the returned card has this player's own code, not when it
            // is someone else's card.
            if (match is PlayerMsg player && player.Player.Code == Me.Code)
                Me = player.Player;
            return match;
        }
        catch (TimeoutException)
        {
            throw new OnlineException("timeout", "the server didn't answer");
        }
        finally
        {
            // Removed on every outcome, so a reply that turns up after a timeout finds no waiter
            // and the loop queues it as an ordinary event.
            _pending.TryRemove(id, out _);
        }
    }

    private async Task SendAsync(OnlineMsg msg, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct); // requests may send at the same time, the loop only receives
        try
        {
            await OnlineProtocol.SendAsync(_ws, msg, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                OnlineMsg msg = await OnlineProtocol.ReceiveAsync(_ws, _cts.Token);
                // A null from ReceiveAsync means the socket closed, and a reason set earlier, such
                // as a kick's, is kept.
                if (msg == null)
                {
                    if (CloseReason == null)
                        CloseReason = _ws.CloseStatusDescription ?? "closed by the server";
                    break;
                }
                // TrySetResult quietly ignores a second reply that carries the same id.
                if (msg.Id is int id && _pending.TryGetValue(id, out TaskCompletionSource<OnlineMsg>? tcs))
                    tcs.TrySetResult(msg);
                else
                {
                    // a kick names why the connection is about to end
                    if (msg is KickedEvent kicked)
                        CloseReason = kicked.Reason;
                    if (msg is ServerNoticeEvent notice)
                    {
                        SetNotice(notice);
                        EventReceived?.Invoke(msg);
                    }
                    else if (msg is ChatEvent chat)
                    {
                        Chat.Add(chat);
                        EventReceived?.Invoke(msg);
                    }
                    else
                    {
                        Events.Enqueue(msg);
                        EventReceived?.Invoke(msg);
                    }
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or OnlineException)
        {
            // ??= keeps a kick's reason rather than the exception text that follows it.
            CloseReason ??= e.Message;
        }
        // Every request still waiting gets an ErrorMsg, which RequestAsync turns into an
        // OnlineException with code "disconnected" instead of waiting out the timeout.
        foreach (TaskCompletionSource<OnlineMsg> tcs in _pending.Values)
            tcs.TrySetResult(new ErrorMsg { Code = "disconnected", Text = CloseReason ?? "disconnected" });
    }

    private void SetNotice(ServerNoticeEvent notice)
    {
        // This is the local tick count, so NoticeAt is only useful to compare against
        // Environment.TickCount64 on the same machine.
        NoticeAt = Environment.TickCount64;
        Notice = notice.Kind == "cancel" ? null : notice;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The close handshake gets at most two seconds, and a hub that doesn't answer is
            // ignored.
            if (_ws.State == WebSocketState.Open)
            {
                using CancellationTokenSource close = new(TimeSpan.FromSeconds(2));
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", close.Token);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
        // Cancelling ends the loop's pending ReceiveAsync, and the loop is awaited before the
        // socket is disposed so it never reads a disposed socket.
        _cts.Cancel();
        if (_loop != null)
        {
            try
            {
                await _loop;
            }
            catch (Exception)
            {
            }
        }
        _ws.Dispose();
        _cts.Dispose();
    }
}
