using System.Collections.Concurrent;
using MphRead;
using MphRead.Entities;
using MphRecomp.Config;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;
using MphRecomp.Online;
using MphRecomp.Profile;
using MphRecomp.Replay;

namespace MphRecomp.Frontend;

/// <summary>
/// The online screen the multiplayer door opens, in the menus' pop-up: signs in to the hub the settings name with the
/// profile's online identity, then hosts a game (set up on the lobby pages) or joins one (the hunter picked on the
/// hunter page) through <see cref="OnlineMatch"/>, and asks for the match once it starts. Signing in takes the replays
/// shared through the hub (<see cref="SharedReplays"/>): this account's own at once, others' when the player says so;
/// with cloud save on, it brings the hub's newest profile pack in and keeps <see cref="CloudSync.Current"/> on the hub.
/// The network work runs off the frame; what it ends in is shown on the next tick.
/// </summary>
public sealed class OnlineScreen(MultiplayerMenu multiplayer, MenuPopup popup, string dataDir, RecompSettings settings)
{
    private readonly ConcurrentQueue<Action> _posted = new();
    private OnlineClient? _client;
    private Uri? _hub;
    private bool _hosting, _settingUp, _waiting;
    /// <summary>Counts the sign-outs, so that work finishing after one is let go.</summary>
    private int _session;

    private static string RomKey => LanSession.RomKeyFor(Paths.MphKey);

    /// <summary>The hub this player is signed in to, and the connection, while there is one.</summary>
    public (OnlineClient Client, Uri Hub)? SignedIn => _client is { Connected: true } client ? (client, _hub!) : null;

    public void Open(MenuEngine menu)
    {
        SignOut();
        OnlineIdentity? identity = OnlineIdentity.Load(dataDir);
        if (identity == null)
        {
            popup.Inform($"this profile has no online identity.\n\nput your restore code in {OnlineIdentity.FileName} in the data folder.");
            return;
        }
        if (!Uri.TryCreate(settings.Hub, UriKind.Absolute, out Uri? hub))
        {
            popup.Inform("no hub to sign in to.\n\nset \"Hub\" in recomp_settings.json.");
            return;
        }
        var stop = new CancellationTokenSource();
        popup.BusyCancel("signing in...", () => { stop.Cancel(); popup.Close(); });
        Run(async () =>
        {
            OnlineClient client = await OnlineClient.ConnectAsync(hub, identity, multiplayer.License.Name, ReplayPrep.BuildId, stop.Token);
            client.EventReceived += e => { if (e is ReplayOfferEvent offer) SharedReplays.OnOffer(offer, client, hub, dataDir); };
            await SharedReplays.SyncAsync(client, dataDir, hub);
            CloudSync? cloud = settings.CloudSave && CloudSaveRules.Supported(client) ? new CloudSync(client, identity, dataDir, ReplayPrep.BuildId) : null;
            return (client, cloud, pack: cloud == null ? null : await cloud.GetAsync());
        }, signed =>
        {
            OnlineClient client = signed.client;
            (_client, _hub, CloudSync.Current) = (client, hub, signed.cloud);
            StreamerPrivacy.SetOnline(client.Me.Name, client.Me.Tag, client.Me.Code);
            signed.cloud?.Take(signed.pack, multiplayer.License, settings);
            string signedIn = $"signed in as {StreamerPrivacy.Display(client.Me.Name, client.Me.Tag)}."
                + (signed.pack != null ? " your cloud save is in." : "");
            int shared = SharedReplays.Waiting.Count;
            if (shared == 0)
                AskHost(menu, signedIn);
            else
                popup.Ask($"{signedIn}\n\n{shared} replays were shared with you. take them into your replays?", take =>
                {
                    if (take)
                        TakeShared(menu, signedIn);
                    else
                        AskHost(menu, signedIn);
                });
        });
    }

    private void AskHost(MenuEngine menu, string said) => popup.Ask($"{said}\n\nhost a game? (no: join one)", host =>
    {
        (_hosting, _settingUp) = (host, true);
        multiplayer.BeginOnlineSetup(menu, RecompMenus.StartPage, RecompMenus.StartPage, fresh: host);
    });

    /// <summary>The replays others shared, each saved to the library's shared replays and dropped on the hub.</summary>
    private void TakeShared(MenuEngine menu, string signedIn)
    {
        popup.BusyCancel("taking the shared replays...", Stop);
        Run(async () =>
        {
            foreach (ReplayOffer offer in SharedReplays.Waiting)
                await SharedReplays.DownloadAsync(_client!, _hub!, dataDir, offer);
            return signedIn;
        }, said => AskHost(menu, $"{said} the shared replays are in your replays."));
    }

    /// <summary>Each frame: what the network work ended in, the end of the setup pages, and the game's next step.</summary>
    public void Tick(MenuEngine menu)
    {
        while (_posted.TryDequeue(out Action? post))
            post();
        if (_settingUp && menu.Page?.Index == RecompMenus.StartPage && menu.PendingPage < 0)
        {
            // back at the door: from the hunter page once picked, else the player backed out
            _settingUp = false;
            if (!MultiplayerMenu.OnlineHunterPicked)
                SignOut();
            else if (_hosting)
                Host();
            else
                Join();
        }
        if (!_waiting || OnlineMatch.Current is not { } match)
            return;
        if (match.Net.IsHost && match.Net.Joined > 0)
        {
            _waiting = false;
            string joined = string.Join(", ", match.Net.Settings.Players.Where(p => p.Remote).Select(p => p.Nickname));
            popup.Ask($"{joined} joined.\n\nstart the match?", yes =>
            {
                if (yes)
                    Play(menu, match, "host");
                else
                    SignOut();
            });
        }
        else if (!match.Net.IsHost && match.Net.Started)
        {
            _waiting = false;
            popup.Close();
            Play(menu, match, "client");
        }
        else if (!match.Net.IsHost && match.Net.HostLeft)
        {
            popup.Inform("the host left.");
            SignOut();
        }
    }

    private void Host()
    {
        MatchSettings template = MultiplayerMenu.BuildMatch();
        // every seat the bots leave is open to people, as a LAN lobby opens them
        int people = PlayerEntity.MaxPlayers - template.Players.Count(p => p.Bot);
        popup.BusyCancel("posting the game...", Stop);
        Run(() => OnlineMatch.HostAsync(_client!, _hub!, template, RomKey, people), match =>
        {
            Wait(match);
            popup.BusyCancel($"hosting {template.Mode} in {template.Arena}: waiting for someone to join...", Stop);
        });
    }

    private void Join()
    {
        (Hunter hunter, string? skin, string? character) = MultiplayerMenu.MyLook;
        HunterLicense me = multiplayer.License;
        int colour = MultiplayerMenu.MyColour;
        popup.BusyCancel("joining a game...", Stop);
        Run(async () =>
        {
            OnlineMatch match = await OnlineMatch.JoinAsync(_client!, _hub!, RomKey, "");
            if (!match.Net.Join(hunter, me.Name, me.RankLevel, 15000, character, skin, colour))
            {
                string why = match.Net.Status;
                match.Dispose();
                throw new OnlineException("refused", why);
            }
            return match;
        }, match =>
        {
            Wait(match);
            popup.BusyCancel($"in {match.Game.Host.Name}'s game: waiting for the host to start...", Stop);
        });
    }

    /// <summary>The game is this device's online match now; the ticks watch it.</summary>
    private void Wait(OnlineMatch match)
    {
        OnlineMatch.Current = match;
        _waiting = true;
    }

    /// <summary>The lead-in, then the match the start plays through <see cref="OnlineMatch.Current"/>, in this device's role.</summary>
    private void Play(MenuEngine menu, OnlineMatch match, string role)
    {
        multiplayer.ArmOnlineMatch(match.Net.Settings, RecompMenus.StartPage);
        // off the results page: another game, or back at the door still signed in
        multiplayer.OnlineResultsDone = (menu, again) =>
        {
            if (again)
                Open(menu);
            else
                menu.GoTo(RecompMenus.StartPage);
        };
        multiplayer.BeginIntoGame(menu, () =>
        {
            if (match.Net.IsHost)
                match.Start();
            multiplayer.Request?.Invoke(new FrontendRequest(FrontendRequestKind.StartMatch, -1, MatchSetupText.Write(match.Net.Settings, role)));
        });
    }

    /// <summary>
    /// Runs the work off the frame; its result, or its failure as a message, is taken on the next tick, unless the
    /// player signed out meanwhile (a game it made is left then).
    /// </summary>
    private void Run<T>(Func<Task<T>> work, Action<T> then)
    {
        int session = _session;
        Task.Run(work).ContinueWith(done => _posted.Enqueue(() => Done(done, session, then)));
    }

    private void Done<T>(Task<T> done, int session, Action<T> then)
    {
        if (session != _session)
            (done.IsCompletedSuccessfully ? done.Result as IDisposable : null)?.Dispose();
        else if (done.IsCompletedSuccessfully)
            then(done.Result);
        else if (!done.IsCanceled)
        {
            popup.Inform(done.Exception!.InnerException!.Message);
            SignOut();
        }
    }

    private void Stop()
    {
        popup.Close();
        SignOut();
    }

    /// <summary>Leaves the game and the hub.</summary>
    private void SignOut()
    {
        _session++;
        _settingUp = _waiting = false;
        CloudSync.Current = null;
        if (OnlineMatch.Current is { } match)
            match.Dispose();
        else if (_client != null)
            _ = _client.DisposeAsync().AsTask();
        _client = null;
    }
}
