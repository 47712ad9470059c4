using System;
using System.Collections.Generic;
using System.IO;
using MphRead;
using MphRecomp.Campaign;
using MphRecomp.Multiplayer.Net;

namespace MphRecomp.Replay;

/// <summary>Records a solo-vs-bots match as it plays.
/// The game core is deterministic, so that one compact input per step is the whole match: the same
/// abilities, the same kills, the same scores when it plays back.</summary>
/// <remarks>Attach this AFTER <see cref="CampaignHost.StartMatch"/> and <see cref="CampaignHost.StartScene"/>,
/// so the roster and the arena are the real ones rather than the requested ones.</remarks>
public sealed class ReplayRecorder
{
    /// <summary>
    /// Every step and network event is appended to this file as it happens; Partial and End read
    /// and write it in place.
    /// </summary>
    public ReplayFile File { get; }

    private readonly ReplayMarkTracker _marks = new();

    public ReplayRecorder(Multiplayer.MatchSettings settings, string build)
    {
        // RngAtStart is public so a caller can read the same seed before anything else draws from
        // the rng.
        var rng = RngAtStart();
        File = new ReplayFile
        {
            Build = build,
            Settings = ReplayFile.CopySettings(settings),
            Rng1 = rng.Rng1, Rng2 = rng.Rng2,
            AiAspect = Scene.HostAiAspect,
        };
    }

    /// <summary>The seed the match starts from.
    /// Captured before the match begins, because starting it draws from the rng and advances it.
    /// When a save slot was used before, the match starts from a fixed seed.</summary>
    public static (uint Rng1, uint Rng2) RngAtStart()
        => Menu.PreviousSaveSlot == 0
            ? (Rng.Rng1, Rng.Rng2)
            : (1038686107u, 0u);

    /// <summary>Called once the match has started: captures the settings and the arena's fingerprint
    /// into the recording.</summary>
    public void Started(Scene scene)
    {
        // Options and fingerprint are taken once the match is running, so they describe the arena
        // and settings actually in play.
        scene.HostDrawFreeSim = true;
        CaptureOptions(File.Options);
        // Keep gets the same bytes that go into the recording, so the live arena data and the file
        // agree.
        File.Data = ReplayData.Fingerprint(File.Settings.Arena, File.Settings.Mode);
        ReplayData.Keep(File.Settings.Arena, File.Settings.Mode, File.Data);
    }

    /// <summary>A network match: take its remote inputs and events as they arrive.
    /// Each is recorded at the step it came in on, so playing back applies it at the same point.</summary>
    public void Started(CampaignHost host, string net)
    {
        // The taps are hooked after the solo setup. An event that arrives before the first Step is
        // stamped step 0 and replays before step 0 runs.
        Started(host.Scene);
        File.Net = net;
        host.RemoteInputTap = RemoteInput;
        host.SeatDropTap = SeatDropped;
        host.SeatRejoinTap = SeatRejoined;
        host.ClaimedHitTap = ClaimedHit;
        host.ClientPositionTap = ClientPositionTaken;
        host.PickupClaimTap = ClaimedPickup;
        host.ShotEventTap = ShotEvents;
        host.TrueAimTap = RemoteTrueAim;
    }

    /// <summary>
    /// Each event is stamped with Steps.Count, the index of the step about to be recorded. Playback
    /// applies it when Position equals that index, just before that step's input.
    /// </summary>
    public void RemoteInput(int seat, NetInput input)
    {
        // WriteRecord fills exactly this 18-byte buffer, and NetInput.ReadRecord reads the same
        // buffer back on playback.
        var bytes = new byte[18];
        input.WriteRecord(bytes);
        File.NetEvents.Add(new ReplayNetEvent(File.Steps.Count, (byte)seat, ReplayNetKind.Input, bytes));
    }

    public void SeatDropped(int seat)
        => File.NetEvents.Add(new ReplayNetEvent(File.Steps.Count, (byte)seat, ReplayNetKind.Drop, null));

    public void SeatRejoined(int seat)
        => File.NetEvents.Add(new ReplayNetEvent(File.Steps.Count, (byte)seat, ReplayNetKind.Rejoin, null));

    public void ClaimedHit(int shooter, byte[] record)
        => File.NetEvents.Add(new ReplayNetEvent(File.Steps.Count, (byte)shooter, ReplayNetKind.Hit, record));

    public void ClientPositionTaken(int seat, byte[] record)
        => File.NetEvents.Add(new ReplayNetEvent(File.Steps.Count, (byte)seat, ReplayNetKind.Position, record));

    public void ClaimedPickup(int seat, byte[] record)
        => File.NetEvents.Add(new ReplayNetEvent(File.Steps.Count, (byte)seat, ReplayNetKind.Pickup, record));

    public void ShotEvents(int seat, byte[] record)
        => File.NetEvents.Add(new ReplayNetEvent(File.Steps.Count, (byte)seat, ReplayNetKind.Shot, record));

    /// <summary>
    /// Little-endian: code 0x1234 is stored as [0x34, 0x12]. BeforeStep rebuilds it in that order.
    /// </summary>
    public void RemoteTrueAim(int seat, ushort code)
        => File.NetEvents.Add(new ReplayNetEvent(File.Steps.Count, (byte)seat, ReplayNetKind.AimCam,
            [(byte)code, (byte)(code >> 8)]));

    public void Step(in CampaignInput input, Scene scene)
    {
        // The checksum is the state as it stands when Step is called, compared against the state
        // ReplayPlayer.Check sees at the same point.
        File.Steps.Add(new ReplayStep { Input = input, Checksum = ReplayState.Capture(scene).Checksum });
        // Observe runs after the step is added, so its marks carry the count including this step:
        // the first step's marks say 1.
        _marks.Observe(File.Steps.Count, File.Marks);
    }

    /// <summary>Finish the recording: marks whether the match was played to its end.</summary>
    public void End(bool complete) => File.Complete = complete;

    /// <summary>The recording so far, as the bytes of a <c>.mphreplay</c>.
    /// Nothing here changes the recording: it is written as incomplete with the given identities added,
    /// and both are put back afterwards.</summary>
    public byte[] Partial(IEnumerable<ReplaySeatIdentity> identities)
    {
        bool complete = File.Complete;
        int listed = File.Identities.Count;
        // The finally block restores Complete and removes only the identities added here, even
        // when Write throws.
        try
        {
            File.Complete = false;
            File.Identities.AddRange(identities);
            using var bytes = new MemoryStream();
            File.Write(bytes);
            return bytes.ToArray();
        }
        finally
        {
            File.Identities.RemoveRange(listed, File.Identities.Count - listed);
            File.Complete = complete;
        }
    }

    /// <summary>Every setting a recording can depend on, by area and by name.
    /// Everything in these three sets either changes how the world plays or changes what the menus hand
    /// the match, and a recording made with one value will not survive being replayed with another.</summary>
    internal static void CaptureOptions(SortedDictionary<string, string> into)
    {
        // Cleared first so a stale key from an earlier capture can't survive into this one.
        into.Clear();
        // Each name is prefixed with its area, so the same name in two areas gives two distinct
        // keys.
        foreach (var (name, value) in Bugfixes.Commit()) into["bugfixes." + name] = value;
        foreach (var (name, value) in Features.Commit())
        {
            // Display-only features don't change how the match plays, so they are left out.
            if (DisplayOnlyFeatures.Contains(name)) continue;
            into["features." + name] = value;
        }
        foreach (var (name, value) in Cheats.Commit()) into["cheats." + name] = value;
    }

    /// <summary>Features that change how a match is presented, not what happens in it.</summary>
    internal static readonly HashSet<string> DisplayOnlyFeatures = new(StringComparer.Ordinal)
    {
        "HelmetOpacity", "VisorOpacity", "HudOpacity", "ReticleOpacity", "TopScreenTargetInfo",
        "TargetInfoSway", "LogSpatialAudio", "HudSway", "DamageDiagonals", "DamageTrueDirection",
    };
}
