using MphRecomp.Anim;
using MphRecomp.Campaign;
using MphRecomp.Campaign.Retro;
using MphRecomp.Arenas;
using MphRecomp.Config;
using MphRecomp.Holiday;
using MphRecomp.Frontend;
using MphRecomp.Input;
using MphRecomp.Mods;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;
using MphRecomp.PrimeMusic;
using MphRecomp.Replay;
using Stubs;

namespace MphRecomp;

/// <summary>
/// The start: reads the launch arguments, takes the data folder from the working directory, loads and applies the
/// settings, sets up the parts that live for the whole run, and runs the window: a match when the arguments carry
/// one, the campaign, First Hunt or the import screen when they ask for it, else the frontend until the input ends.
/// </summary>
internal static partial class Program
{
    public const string SettingsFile = "recomp_settings.json";
    /// <summary>What the audio stand-in played during the last match.</summary>
    public const string MusicFile = "match_music.wav";

    /// <summary>The view a match is set up for: the DS's two screens.</summary>
    private const int ViewWidth = 256, ViewHeight = 384;

    private static int Main(string[] args)
    {
        Dictionary<string, string> launch = LaunchArgs(args);
        if (launch.TryGetValue("hub", out string? port))
            return RunHub(port, Console.In, Console.Out);
        string dataDir = Environment.CurrentDirectory;
        RecompSettings settings = RecompSettings.Load(Path.Combine(dataDir, SettingsFile));
        Apply(settings, dataDir);
        MphRead.Paths.FileSystem = dataDir;
        HudMiniMap.Install(dataDir);
        CharacterPictures.HostRenders = true;
        EchoesArena.ImportRoot = dataDir;
        EchoesArena.EnsureRegistered();
        FirstHuntArena.EnsureRegistered();
        foreach (EchoesArena.Def d in EchoesArena.All)
            if (EchoesArena.HdDir(d.Room) is string hd && ArenaThumbnail.Stale(hd))
                ArenaThumbnail.RefreshStale(hd, () => [], Console.Error.WriteLine);
        RetroEnemies.Root = Path.Combine(dataDir, "enemies");
        EnemyPlacement.Install(Path.Combine(dataDir, "enemy_placements"));
        var window = new HeadlessWindow(Console.In, Console.Out);
        ImportHost.Pick = Picker(window);
        if (launch.TryGetValue(MatchSetupText.ArgName, out string? setup))
            return RunMatch(setup, dataDir, window, Console.Out);
        if (launch.ContainsKey("campaign"))
            return RunCampaign(dataDir, settings, window, Console.Out);
        if (launch.ContainsKey("firsthunt"))
            return RunFirstHunt(dataDir, window, Console.Out, launch["firsthunt"]);
        if (launch.ContainsKey("import"))
            return RunImport(dataDir, window, Console.Out);
        if (launch.TryGetValue("profile", out string? pack))
            return RunProfile(dataDir, pack, window, Console.Out);
        StartVoice(dataDir);
        return RunFrontend(dataDir, settings, window, Console.Out);
    }

    /// <summary>
    /// The frontend: the game's menu data (from the game files in the data folder) run until the window closes, each
    /// input followed by what the screen shows; a match the menus ask for is played, then the menus go on.
    /// </summary>
    internal static int RunFrontend(string dataDir, RecompSettings settings, HeadlessWindow window, TextWriter output)
    {
        MphRead.Paths.FileSystem = dataDir;
        MenuBackdropShots.LoadPicked(dataDir);
        RecompMenus menus;
        try
        {
            menus = new RecompMenus(MenuFile.Load(), dataDir, settings) { Log = Console.Error.WriteLine };
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            output.WriteLine($"no menus: {e.Message}");
            return 1;
        }
        FrontendRequest? asked = null;
        menus.Request = request => asked = request;
        LiveMods.Attach(dataDir, null, Console.Error.WriteLine);
        window.Show(menus.Screen);
        while (window.Next(out WindowInput input))
        {
            if (Talk(input))
                continue;
            menus.Input(input.Key, input.X, input.Y);
            LiveMods.Poll();
            StandinPictures.RenderQueued();
            if (asked is { Kind: FrontendRequestKind.StartMatch, Arg: { } line })
            {
                asked = null;
                RunMatch(line, dataDir, window, output);
                menus.MatchOver();
                LiveMods.Attach(dataDir, null, Console.Error.WriteLine);
            }
            window.Show(menus.Screen);
        }
        LiveMods.Detach();
        return 0;
    }

    /// <summary>The `--key=value` arguments that MatchSetupText.LaunchArgs writes, by key.</summary>
    internal static Dictionary<string, string> LaunchArgs(string[] args)
    {
        var launch = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string arg in args)
        {
            if (!arg.StartsWith("--", StringComparison.Ordinal))
                continue;
            int eq = arg.IndexOf('=');
            launch[eq < 0 ? arg[2..] : arg[2..eq]] = eq < 0 ? "" : arg[(eq + 1)..];
        }
        return launch;
    }

    /// <summary>Hands the settings to the parts that read them; the death look is read from the data folder's
    /// settings file, and the First Hunt collapse baked onto the hunters when it is the one chosen.</summary>
    internal static void Apply(RecompSettings settings, string dataDir)
    {
        StickShape.Load(settings);
        ZoomAim.Load(settings);
        StreamerPrivacy.Apply(settings);
        HolidaySnow.Apply(settings.HolidayMode ?? "auto");
        HolidayBells.Apply();
        MatchMusic.Hidden = settings.HiddenSongs;
        MatchMusic.Choice = settings.MusicPicker ? settings.MatchMusic : "";
        DeathCollapse.SetFrom(dataDir);
        if (DeathCollapse.Root is { } firstHunt)
            DeathCollapse.Prepare(firstHunt);
    }

    /// <summary>
    /// Plays the match a setup line describes, a frame at a time with the window's keys, to its end, with the data
    /// folder's mods joined and the match recorded; then saves the replay, takes the results, counts them into the
    /// profile's hunter licence and prints them. A lobby's line (a net role) plays the lobby's match instead. A line
    /// that can't be played is refused.
    /// </summary>
    internal static int RunMatch(string setup, string dataDir, HeadlessWindow window, TextWriter output)
    {
        if (MatchSetupText.NetRole(setup) is { } role)
            return RunNetMatch(role, dataDir, window, output);
        MatchSettings settings;
        ReplayRecorder recorder;
        CampaignHost host;
        using var music = new WavMusicOutput(Path.Combine(dataDir, MusicFile));
        MatchMusic.ImportRoot = dataDir;
        MatchMusic.Attach(music, Console.Error.WriteLine);
        try
        {
            settings = MatchSetupText.Read(setup);
            LiveMods.Attach(dataDir, null, Console.Error.WriteLine, match: true);
            recorder = new ReplayRecorder(settings, ReplayPrep.BuildId);
            recorder.File.Mods.AddRange(LiveMods.StartMatch(null, out ulong modSeed, settings));
            recorder.File.ModSeed = modSeed;
            host = CampaignHost.StartMatch(settings, collectDrawItems: false, ViewWidth, ViewHeight);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidOperationException)
        {
            LiveMods.Detach();
            output.WriteLine(e.Message);
            return 1;
        }
        using (host)
        {
            LiveMods.MatchSetup();
            recorder.Started(host.Scene);
            // the arena editor: a developer's tool, kept from the public build
            PickupPlacement? editor = RecompSettings.Load(Path.Combine(dataDir, SettingsFile)).DeveloperMode && !RecompSettings.PublicBuild
                ? new PickupPlacement(host.Scene, host.Scene.RoomId, Path.Combine(dataDir, PlacementsFolder)) : null;
            while (!host.Ended)
            {
                CampaignInput input = window.Poll(out WindowInput key) && (editor == null || !Edit(editor, key.Key, output)) ? InputOf(key) : default;
                host.Step(in input);
                recorder.Step(in input, host.Scene);
                LiveMods.Poll();
                foreach (string toast in LiveMods.TakeToasts())
                    output.WriteLine(toast);
            }
            recorder.End(host.Ended);
            MatchResults.Last = MatchResults.Capture(settings.LocalSeat, settings.Arena, settings);
        }
        LiveMods.Detach();
        ReplayLibrary.Save(dataDir, recorder.File, DateTime.Now);
        if (File.Exists(Path.Combine(dataDir, HunterLicense.FileName)) && MatchResults.Last.Local is { } me)
        {
            MatchResults r = MatchResults.Last;
            HunterLicense license = HunterLicense.Load(dataDir);
            license.AfterMatch(new HunterLicense.MatchRecord(false, r.Mode, host.Scene.RoomId, r.Seconds,
                me.Hunter, me.Place, r.Teams, me.Team, r.Rows.Where(p => p.Seat != r.LocalSeat)
                    .Select(p => new HunterLicense.Opponent(p.Hunter, p.Place, p.Bot, p.Team, -1)).ToList(),
                me.Character, settings.Players[settings.LocalSeat].Skin), null);
            license.Save(dataDir);
        }
        output.WriteLine(Describe(MatchResults.Last));
        return 0;
    }

    /// <summary>
    /// A lobby's match, this device in the role its setup line names: the online match the menus are in, else their
    /// LAN lobby's, played a frame at a time with the window's keys to its end. The host, which steps the match for
    /// everyone, records it with its guests' inputs and events; then the results are printed.
    /// </summary>
    internal static int RunNetMatch(string role, string dataDir, HeadlessWindow window, TextWriter output)
    {
        (uint Rng1, uint Rng2) seed = ReplayRecorder.RngAtStart();
        NetMatchLoop match;
        try
        {
            match = OnlineMatch.Current is { } online
                ? new NetMatchLoop(online.Net)
                : NetMatchLoop.Lan(role, LanSession.Current ?? throw new InvalidOperationException("no LAN lobby to play the match of"));
        }
        catch (InvalidOperationException e)
        {
            output.WriteLine(e.Message);
            return 1;
        }
        MatchSettings settings = match.Net.Settings;
        ReplayRecorder? recorder = null;
        using (match)
        {
            if (match.Net.IsHost)
            {
                recorder = new ReplayRecorder(settings, ReplayPrep.BuildId);
                (recorder.File.Rng1, recorder.File.Rng2) = seed;
                recorder.Started(match.Game, OnlineMatch.Current != null ? "online" : "lan");
            }
            while (!match.Ended)
            {
                CampaignInput input = window.Poll(out WindowInput key) && !Talk(key) ? InputOf(key) : default;
                match.Step(in input);
                recorder?.Step(in input, match.Game.Scene);
            }
            recorder?.End(match.Game.Ended);
            MatchResults.Last = MatchResults.Capture(settings.LocalSeat, settings.Arena, settings);
        }
        if (recorder != null)
            ReplayLibrary.Save(dataDir, recorder.File, DateTime.Now);
        output.WriteLine(Describe(MatchResults.Last));
        return 0;
    }

    /// <summary>A key held for one frame: a button by its name, or a direction to move in.</summary>
    private static CampaignInput InputOf(WindowInput key)
    {
        var input = new CampaignInput
        {
            Buttons = Enum.TryParse(key.Key, ignoreCase: true, out CampaignButtons button) ? button : CampaignButtons.None,
            Move = key.Key switch
            {
                "Up" => new(0, 1),
                "Down" => new(0, -1),
                "Left" => new(-1, 0),
                "Right" => new(1, 0),
                _ => default,
            },
        };
        StickCurve.Apply(ref input);
        return input;
    }

    private static string Describe(MatchResults results) =>
        $"match over: {results.Mode} in {results.Arena}, {results.Seconds} s\n" + string.Join("\n", results.Rows.Select(r =>
            $"{r.Place + 1}. seat {r.Seat} {r.Hunter} {r.Nickname}: {r.Points} points, {r.Kills} kills, {r.Deaths} deaths"));
}
