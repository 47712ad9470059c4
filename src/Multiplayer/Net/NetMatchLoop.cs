using MphRead;
using MphRead.Entities;
using MphRecomp.Campaign;

namespace MphRecomp.Multiplayer.Net;

/// <summary>
/// A started network match, a frame at a time. The host steps the match for everyone: each guest's input goes to its
/// seat before the step; after it the host's checks of its guests run and a snapshot goes out. A guest steps its own
/// copy with its own input, sends that input with where its body stands, and takes the host's snapshots: the clock and
/// the scores, the other seats (drawn a little in the past) and its own (corrected where the host disagrees).
/// </summary>
public sealed class NetMatchLoop : IDisposable
{
    // the view a match is set up for: the DS's two screens
    private const int ViewWidth = 256, ViewHeight = 384;

    private readonly LanSession? _lan;
    private readonly bool _ownsNet;
    private readonly ClientPrediction _prediction = new();
    private readonly RemoteSmoothing _smoothing = new();
    private int _seq;
    private uint _view;

    /// <summary>Runs the match of a session that has started (its settings are the match's).</summary>
    public NetMatchLoop(NetMatchSession net) : this(net, null, false)
    {
    }

    private NetMatchLoop(NetMatchSession net, LanSession? lan, bool ownsNet)
    {
        Net = net;
        _lan = lan;
        _ownsNet = ownsNet;
        MatchSettings settings = net.Settings;
        Game = CampaignHost.StartMatch(settings, collectDrawItems: false, ViewWidth, ViewHeight);
        for (int seat = 0; seat < settings.Players.Count; seat++)
        {
            PlayerEntity.Players[seat].HostRemote = settings.Players[seat].Remote;
        }

        HitClaims.Start(net);
        PickupClaims.Start(net);
        ShotCheck.Start(net);
        ShotReport.Start(net);
        SeatPings.Start(net);
        ClientPosition.Start(net, Game);
    }

    /// <summary>
    /// The match of a LAN lobby that has started, for the launch's role (host or client), which must be this device's
    /// side of the lobby. The match session is set up over the lobby's datagrams: the host waits (up to
    /// <paramref name="timeoutMs"/>) for the lobby's joiners to join it, then starts it; a joiner joins the host's
    /// and waits for its start.
    /// </summary>
    public static NetMatchLoop Lan(string role, LanSession lan, int timeoutMs = 10000)
    {
        if (!lan.Started || lan.Settings is not { } start)
        {
            throw new InvalidOperationException("the LAN lobby hasn't started");
        }

        if (role != (lan.IsHost ? "host" : "client"))
        {
            throw new InvalidOperationException($"this device is the LAN lobby's {(lan.IsHost ? "host" : "client")}, not its {role}");
        }

        NetMatchSession net;
        if (lan.IsHost)
        {
            // the host's own seats and the bots; the joiners take theirs as they join
            MatchSettings template = MatchClient.ForSeat(start, start.LocalSeat);
            template.IsClient = false;
            template.Players.RemoveAll(p => p.Remote);
            int joiners = start.Players.Count(p => p.Remote);
            net = NetMatchSession.Host(lan, template, lan.RomKey, start.Players.Count);
            net.SetSeats(null, start.Players.Count(p => !p.Bot));
            long until = Environment.TickCount64 + timeoutMs;
            while (net.Joined < joiners && Environment.TickCount64 < until)
            {
                Thread.Sleep(5);
            }

            // each joiner keeps the team the lobby gave it
            for (int seat = 0; seat < net.Settings.Players.Count; seat++)
            {
                MatchPlayer p = net.Settings.Players[seat];
                if (p.Remote && start.Players.FirstOrDefault(l => l.Remote && l.Nickname == p.Nickname) is { } seated && seated.Team != p.Team)
                {
                    net.SetTeam(seat, seated.Team);
                }
            }

            net.SendStart();
        }
        else
        {
            MatchPlayer me = start.Players[start.LocalSeat];
            net = NetMatchSession.Client(lan, lan.RomKey, 0);
            if (!net.Join(me.Hunter, me.Nickname ?? "", me.RankLevel, timeoutMs, me.Character, me.Skin, me.ColourPick)
                || !net.WaitForStart(timeoutMs))
            {
                string status = net.Status;
                net.Dispose();
                throw new InvalidOperationException("the LAN match didn't start: " + status);
            }
        }

        return new NetMatchLoop(net, lan, true);
    }

    public NetMatchSession Net { get; }

    /// <summary>This device's copy of the match.</summary>
    public CampaignHost Game { get; }

    /// <summary>Over: the match ended, or a guest's host is gone.</summary>
    public bool Ended => Game.Ended || !Net.IsHost && (Net.HostLeft || Net.Kicked != null);

    /// <summary>One frame with this device's input.</summary>
    public void Step(in CampaignInput input)
    {
        if (Net.IsHost)
        {
            HostStep(in input);
        }
        else
        {
            GuestStep(in input);
        }
    }

    private void HostStep(in CampaignInput input)
    {
        foreach (int seat in Net.RemoteSeats)
        {
            if (Net.TryTakeInput(seat, out NetInput remote))
            {
                Game.SetRemoteInput(seat, in remote);
                ClientPosition.HostOffer(Game, seat, in remote);
            }
            else
            {
                ClientPosition.HostHold(Game, seat);
            }
        }

        ClientPosition.HostPin(Game);
        Game.Step(in input);
        Game.NetHostFrame();
        ClientPosition.HostStep(Game);
        HitClaims.HostStep(Game);
        PickupClaims.HostStep(Game);
        ShotCheck.HostStep(Game);
        SeatPings.HostTick(Net);
        Net.SendSnapshot(Capture());
    }

    private void GuestStep(in CampaignInput input)
    {
        int local = Net.Settings.LocalSeat;
        PlayerEntity me = PlayerEntity.Players[local];
        _seq++;
        var sent = new NetInput
        {
            Seq = (ushort)_seq,
            Buttons = input.Buttons,
            MoveX = (sbyte)Math.Round(Math.Clamp(input.Move.X, -1f, 1f) * 127),
            MoveY = (sbyte)Math.Round(Math.Clamp(input.Move.Y, -1f, 1f) * 127),
            SelectWeapon = input.SelectWeapon,
            Yaw = me.Yaw,
            Pitch = me.Pitch,
            Touching = input.TouchDown,
            TouchDx = input.TouchDx,
            TouchDy = input.TouchDy,
            MovePush = input.MovePush,
            MoveDir = input.MoveDir,
            ReportBasis = _view,
            Report = me.Position,
            ReportAlt = me.IsAltForm,
        };
        Net.SendInput(in sent);
        Net.ReconnectTick();
        _prediction.PreStep(me);
        Game.Step(in input);
        _prediction.Record(_seq, me, ClientPrediction.KeyOf(in sent));
        if (Net.TryTakeSnapshot(out Snapshot snap))
        {
            Apply(snap, local, me);
        }

        _smoothing.Apply(Game.Frame, local);
        HitClaims.GuestStep(Net, local, _seq, _view, Game.Frame);
        ShotCheck.GuestStep(Net, local, _seq, _view, Game.Frame);
        PickupClaims.GuestStep(Net, Game, _view, Game.Frame);
        ShotReport.GuestTick(Net, local);
    }

    // the host's match as a snapshot: the clock, each seat and its score, the objectives, the arena, the abilities and
    // the seats' timed effects and tallies
    private Snapshot Capture()
    {
        int seats = Net.Settings.Players.Count;
        var snap = new Snapshot
        {
            Tick = (uint)Game.Frame,
            MatchTime = GameState.MatchTime,
            MatchState = (byte)GameState.MatchState,
            Seats = new PlayerNetState[seats],
            Points = new short[seats],
            Kills = new short[seats],
            Deaths = new short[seats],
            Objective = NetObjective.Capture(Game.Scene),
            Abilities = SeatAbilities.Capture(seats),
            World = NetWorld.Capture(Game.Scene),
            Extras = SeatExtras.Capture(seats),
        };
        for (int seat = 0; seat < seats; seat++)
        {
            snap.Seats[seat] = PlayerEntity.Players[seat].NetCapture();
            snap.Points[seat] = (short)GameState.Points[seat];
            snap.Kills[seat] = (short)GameState.Kills[seat];
            snap.Deaths[seat] = (short)GameState.Deaths[seat];
        }

        return snap;
    }

    private void Apply(Snapshot snap, int local, PlayerEntity me)
    {
        _view = snap.Tick;
        GameState.MatchTime = snap.MatchTime;
        // the time played is the host's too: a frame of the match for each of its steps
        GameState.MatchSeconds = snap.Tick * Game.Scene.FrameTime;
        GameState.MatchState = (MatchState)snap.MatchState;
        for (int seat = 0; seat < snap.Seats.Length && seat < PlayerEntity.MaxPlayers; seat++)
        {
            GameState.Points[seat] = snap.Points[seat];
            GameState.Kills[seat] = snap.Kills[seat];
            GameState.Deaths[seat] = snap.Deaths[seat];
            PlayerEntity.Players[seat].NetApply(in snap.Seats[seat]);
        }

        _smoothing.Add(snap, local, Game.Frame);
        if (local < snap.Seats.Length && _prediction.Reconcile(snap, local, me) == ReconcileResult.Snap)
        {
            PlayerNetState mine = snap.Seats[local];
            me.NetSetPose(mine.Position, mine.Speed, mine.Facing, mine.Up, mine.Yaw, mine.Pitch);
        }

        snap.Objective?.Apply(Game.Scene);
        snap.World?.Apply(Game.Scene);
        snap.Abilities?.Apply(local);
        snap.Extras?.Apply();
    }

    /// <summary>Ends this device's part of the match: a session this loop set up is closed (its peers told), one it
    /// was given goes back to its lobby; a LAN lobby is ready for its next start.</summary>
    public void Dispose()
    {
        Game.Dispose();
        if (_ownsNet)
        {
            Net.Dispose();
        }
        else
        {
            Net.EndMatch();
        }

        _lan?.MatchOver();
    }
}
