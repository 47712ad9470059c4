using System;
using System.Collections.Generic;
using MphRead;
using MphRecomp.Campaign;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;

namespace MphRecomp.Replay;

/// <summary>Plays a recording back through the same stepping loop a match runs on.
/// The match behind it is started exactly as the recording remembers: the seed it started on, the
/// settings and the arena data, so the bots and the pick-ups and the damage all come out the way
/// they did.</summary>
/// <remarks>Every step's checksum is verified as it plays. The same input on a different build
/// silently goes somewhere else, so a mismatch stops at the first divergent step instead of leaving a
/// match that no longer means anything.</remarks>
public sealed class ReplayPlayer
{
    public ReplayFile File { get; }
    public int Position { get; private set; }
    public string? Failure { get; private set; }
    public bool Finished => Position >= File.Steps.Count;

    private CampaignHost? _host;
    private int _event;

    /// <summary>Checks that the mods this recording was played with are present right now, and
    /// returns a message for the first that isn't, or null when they all are. Null when no check
    /// is installed.</summary>
    public static Func<IReadOnlyList<ReplayMod>, string>? ModsCheck;

    /// <summary>The step at which the match lost sync, or -1 when it played through.</summary>
    public int FailedAt { get; private set; } = -1;

    /// <summary>
    /// The player reads the file and never changes it. Position, FailedAt and Failure are its only
    /// progress.
    /// </summary>
    public ReplayPlayer(ReplayFile file) => File = file;

    /// <summary>Why a recording can't be played back here, or null when it can.
    /// Only what can be told from the file header and this build; the rest is in
    /// <see cref="CheckAfterStart"/>.</summary>
    public static string? CheckBeforeStart(ReplayFile file)
    {
        // These say the game that recorded it isn't the game about to play it.
        if (file.SimVersion != 22)
            return $"recorded with game logic version {file.SimVersion}; this build plays version {22}";
        if (file.OldTrooper)
            return "recorded with an older Trooper; this build's Trooper plays differently";
        if (file.OldEchoesWater)
            return "recorded with Pipeline's older water; this build's water plays differently";
        if (file.OldNetInput)
            return "recorded with another version of the network match input";
        if (file.AiAspect != Scene.HostAiAspect)
            return "bot vision differs in this build";
        if (!MatchArenas.IsArena(file.Settings.Arena))
            return "the arena " + file.Settings.Arena + " isn't on this device (import it first)";
        if (file.Mods.Count > 0)
        {
            // A recording that names mods is refused outright when no ModsCheck is installed.
            if (ModsCheck == null)
                return "missing mod " + file.Mods[0].Id + " " + file.Mods[0].Version;
            // The order of checks above decides which single reason is reported when several
            // apply.
            return ModsCheck(file.Mods); // message, null when they all check out
        }
        return null;
    }

    /// <summary>Sets the world up exactly the way the recording was made, and starts the match.</summary>
    public CampaignHost Start(bool collectDrawItems = false, int viewWidth = 256,
        int viewHeight = 192)
    {
        _event = 0;
        // With PreviousSaveSlot at 0, RngAtStart takes the live rng, so the seed set just below is
        // the one in play, as it was when recording.
        Menu.PreviousSaveSlot = 0;
        // The seed has to be set before StartMatch, because starting the match draws from the rng.
        Rng.SetRng1(File.Rng1);
        Rng.SetRng2(File.Rng2);
        Position = 0;
        FailedAt = -1;
        Failure = null;
        // The recorded arena data has to be in place while the match starts, since the match
        // is built from it before the first step ever runs.
        CampaignHost host;
        using (ReplayData.Use(File.Data, File.Settings.Arena, File.Settings.Mode))
        {
            host = CampaignHost.StartMatch(ReplayFile.CopySettings(File.Settings), collectDrawItems, viewWidth, viewHeight);
        }
        host.Scene.HostDrawFreeSim = true;
        // Names are hidden on the recorder's own human seats; bots and everyone else show theirs.
        for (int i = 0; i < File.Settings.Players.Count && i < GameState.HiddenNames.Length; i++)
            GameState.HiddenNames[i] = !File.Settings.Players[i].Bot && File.IsOwnSeat(i);
        _host = host;
        return host;
    }

    /// <summary>The things that depend on the world being set up, checked after <see cref="Start"/>:
    /// the arena's fingerprint, when the recording has one, and the settings as this build knows
    /// them.</summary>
    public string? CheckAfterStart()
    {
        // A recording with empty Data skips the fingerprint comparison altogether.
        if (File.Data.Length > 0)
        {
            string? data = ReplayData.Compare(File.Data, ReplayData.Fingerprint(File.Settings.Arena, File.Settings.Mode));
            if (data != null) return data;
        }
        // The comparison runs both ways: a recorded setting missing here and a setting here
        // missing from the recording both refuse. Only the first difference in key order is
        // reported.
        var here = new SortedDictionary<string, string>(StringComparer.Ordinal);
        ReplayRecorder.CaptureOptions(here);
        foreach (var (name, wanted) in File.Options)
        {
            // Display-only features were never part of what the match is made of.
            if (name.StartsWith("features.", StringComparison.Ordinal)
                && ReplayRecorder.DisplayOnlyFeatures.Contains(name["features.".Length..])) continue;
            if (!here.TryGetValue(name, out string? mine))
                return "setting " + name + " doesn't exist in this build";
            if (mine != wanted)
                return $"setting {name} is {mine} here, {wanted} in the replay";
        }
        foreach (string name in here.Keys)
            if (!File.Options.ContainsKey(name))
                return "setting " + name + " is new in this build";
        return null;
    }

    /// <summary>The next input to step with, or false when the recording is spent or has failed.</summary>
    public bool TryNext(out CampaignInput input)
    {
        // Position only moves in Check, so every TryNext must be followed by one step and one
        // Check. Otherwise the same input is returned again, while its network events have already
        // been consumed.
        if (FailedAt >= 0 || Finished)
        {
            input = default;
            return false;
        }
        input = File.Steps[Position].Input;
        BeforeStep();
        return true;
    }

    /// <summary>Feed the remote seats the network events recorded for the step about to run.</summary>
    public void BeforeStep()
    {
        var events = File.NetEvents;
        // Events are in step order. The scan stops at the first event stamped after the current
        // step, and it resumes there next time.
        while (_event < events.Count && events[_event].Step <= Position)
        {
            var ev = events[_event++];
            // Events from before the current step are passed over, not applied.
            if (_host != null && ev.Step >= Position)
            {
                if (ev.Kind == ReplayNetKind.Input)
                {
                    var input = NetInput.ReadRecord(ev.Input);
                    _host.SetRemoteInput(ev.Seat, in input);
                }
                else if (ev.Kind == ReplayNetKind.Drop)
                    _host.DisconnectSeat(ev.Seat);
                else if (ev.Kind == ReplayNetKind.Rejoin)
                    _host.ReconnectSeat(ev.Seat);
                else if (ev.Kind == ReplayNetKind.Hit)
                {
                    var resolved = CampaignHost.ReadClaimRecord(ev.Seat, ev.Input);
                    _host.ClaimHit(in resolved);
                }
                else if (ev.Kind == ReplayNetKind.Position)
                    _host.TakeClientPosition(ev.Seat, ev.Input);
                else if (ev.Kind == ReplayNetKind.Pickup)
                    _host.ClaimPickupRecord(ev.Seat, ev.Input);
                else if (ev.Kind == ReplayNetKind.Shot)
                    _host.SetRemoteShotsRecord(ev.Seat, ev.Input);
                else if (ev.Kind == ReplayNetKind.AimCam)
                    _host.SetRemoteTrueAim(ev.Seat, (ushort)(ev.Input[0] | ev.Input[1] << 8));
            }
        }
    }

    /// <summary>Carry on from <paramref name="step"/>, clearing any failure. Network events recorded
    /// before it are passed over.</summary>
    public void Rewind(int step)
    {
        Position = step;
        FailedAt = -1;
        Failure = null;
        // Restarting the scan at zero lets the guard in BeforeStep pass over every event stamped
        // before the new position.
        _event = 0;
    }

    /// <summary>Compare the stepped match against the recording.
    /// <paramref name="scene"/> is the replay's own, not the app's current one.</summary>
    public bool Check(Scene scene)
    {
        // Older recordings were hashed without the turret's own state.
        uint sum = ReplayState.Capture(scene, turretState: !File.OldTurretHash).Checksum;
        // Position advances even on a mismatch. FailedAt then stops TryNext from handing out
        // another input.
        int index = Position++;
        if (sum != File.Steps[index].Checksum)
        {
            FailedAt = index;
            Failure = $"step {index}: state differs from the recording";
            return false;
        }
        return true;
    }
}
