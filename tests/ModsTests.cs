/*
 * Tests the mod system: version comparison and dependency references, typed mod settings, the
 * generated Lua API file, manifest checks, how the mods folder is found, ordered and resolved, the
 * ModHost sandbox (instruction limits, kind checks, saved data), cosmetic file mounting, and
 * gameplay mods inside matches and replays. Most folder tests write real mods into a fresh temp
 * directory with WriteMod and read them back through Discover, which takes the same order of steps
 * as the live loader. Tests that change static state (Paths.FileSystem, ModContent, LiveMods) undo
 * it in finally blocks, so later tests start from nothing.
 */
using System.Text;
using System.Text.Json;
using MphRead;
using MphRecomp.Campaign;
using MphRecomp.Config;
using MphRecomp.Frontend;
using MphRecomp.Mods;
using MphRecomp.Multiplayer;
using MphRecomp.Replay;
using MphRecomp.Save;
using Xunit;

namespace MphRecomp.Tests;

public class ModsTests
{
    [Fact]
    public void VersionsCompareByTheirThreeNumbers()
    {
        // Missing parts count as zero, a leading v or V and any -suffix or +suffix are dropped,
        // and a part that is not a number reads as 0, so "1.x" equals "1.0.0".
        Assert.Equal(0, ModVersion.Compare("1.3", "1.3.0"));
        Assert.Equal(0, ModVersion.Compare("1.3.2-beta+x", "v1.3.2"));
        Assert.Equal(0, ModVersion.Compare("1.x", "1"));
        // Parts compare as numbers, not text, so 10 beats 9; for "V2.1" against "2.0.9" the first
        // parts tie and 1 > 0 decides it at the second.
        Assert.True(ModVersion.Compare("1.10", "1.9") > 0);
        Assert.True(ModVersion.Compare("V2.1", "2.0.9") > 0);
        Assert.True(ModVersion.Compare("-1", "0.0.1") < 0);   // a sign does not parse: 0
    }

    [Fact]
    public void DependencyReferenceParsesNameAndConstraints()
    {
        // The surrounding spaces are trimmed, the name ends at the first operator, and each
        // space-separated constraint becomes an (operator, version) pair.
        var (id, cs) = ModVersion.ParseRef(" cap>=1.0 <2.0 ")!.Value;
        Assert.Equal("cap", id);
        Assert.Equal([(">=", "1.0"), ("<", "2.0")], cs);
        // "==" is read as "=", and a bare name yields an empty constraint list rather than null.
        Assert.Equal([("=", "1.2")], ModVersion.ParseRef("cap==1.2")!.Value.Constraints);
        Assert.Empty(ModVersion.ParseRef("cap")!.Value.Constraints);
        Assert.Equal(">=1.0 <2.0", ModVersion.Describe(cs));
        Assert.Null(ModVersion.ParseRef(">=1.0"));      // no name
        Assert.Null(ModVersion.ParseRef("cap>="));      // no version
        Assert.Null(ModVersion.ParseRef("cap ~1.0"));   // no operator
        // With >=1.0 and <2.0, 1.5 passes both; 2.0 fails the upper bound and 0.9 fails the lower
        // one.
        Assert.True(ModVersion.Satisfies("1.5", cs));
        Assert.False(ModVersion.Satisfies("2.0", cs));
        Assert.False(ModVersion.Satisfies("0.9", cs));
        // "=" compares by the three numbers, so 1.2.0 matches 1.2, and an empty list accepts any
        // version.
        Assert.True(ModVersion.Satisfies("1.2.0", [("=", "1.2")]));
        Assert.True(ModVersion.Satisfies("9", []));
    }

    [Fact]
    public void BoolSettingReadsAnySpellingAndShowsOnOff()
    {
        // The type name is matched without regard to case ("Bool" here, "bool" below), and the
        // input is trimmed and case-folded, so " YES " reads as true.
        var s = new ModSetting { Type = "Bool", Default = "on" };
        Assert.Equal("true", s.Normalize(" YES "));
        Assert.Equal("false", s.Normalize("0"));
        Assert.Equal("true", s.Normalize("maybe"));   // unreadable: the default
        // Next on a bool flips the value whatever dir is.
        Assert.Equal("false", s.Next("true", 1));
        Assert.Equal(("ON", "OFF"), (s.Display("1"), s.Display("no")));
        Assert.Equal(true, s.Typed("on"));
        // A default that reads as neither true nor false becomes "false".
        Assert.Equal("false", new ModSetting { Type = "bool", Default = "sometimes" }.DefaultValue);
    }

    [Fact]
    public void NumberSettingsClampAndSnapToTheirStep()
    {
        // Values are clamped to Min..Max and snapped to the nearest multiple of Step: 10 snaps to
        // 9, because 12 would pass Max.
        var i = new ModSetting { Type = "int", Min = 0, Max = 10, Step = 3 };
        Assert.Equal("9", i.Normalize("10"));
        Assert.Equal("0", i.Normalize("-4"));
        Assert.Equal("0", i.Normalize("NaN"));
        // Unlike a list, a number does not wrap: at 9 a further step would pass 10, so the value
        // stays 9.
        Assert.Equal("9", i.Next("9", 1));           // stops at the end
        Assert.Equal("6", i.Next("9", -5));          // one step whatever the size of dir
        // Without Min and Max a range runs from 0 to 100; 1.3 over step 0.5 is 2.6 steps, which
        // rounds to 3, giving 1.5.
        var r = new ModSetting { Type = "range", Step = 0.5, Default = "50" };
        Assert.Equal("1.5", r.Normalize("1.3"));
        Assert.Equal("100", r.Normalize("1e9"));     // 0..100 without Min/Max
        // A null current value starts from the default 50, so one step up gives 50.5, and Typed
        // returns it as a double.
        Assert.Equal(50.5, r.Typed(r.Next(null, 1)));
        // When Min is above Max, the result is Min.
        Assert.Equal("10", new ModSetting { Type = "range", Min = 10, Max = 5 }.Normalize("7"));
    }

    [Fact]
    public void ListSettingWrapsAndUnknownTypesAreLists()
    {
        // An unrecognised type that has Values behaves as a list; a value not in the list
        // normalises to the first entry, and Next wraps at both ends.
        var l = new ModSetting { Type = "colour", Values = ["red", "green", "blue"] };
        Assert.Equal("list", l.Kind);
        Assert.Equal("red", l.Normalize("purple"));
        Assert.Equal("blue", l.Next("red", -1));
        Assert.Equal("red", l.Next("blue", 1));
        Assert.Equal("green", l.Typed("green"));
        // A setting with no type and no values is not usable, and Next on it returns the empty
        // string.
        Assert.False(new ModSetting().Usable);
        Assert.Equal("", new ModSetting().Next("x", 1));
    }

    [Fact]
    public void ApiFileListsEveryEventAndFilterTheSameEachTime()
    {
        // Generate must give the same text on every call, use only \n line endings and start with
        // the ---@meta header; the checks cover an event alias entry, the documented tick
        // signature, the enemy string filter on enemy_spawn and the mod.on stub.
        string api = ModApiMeta.Generate();
        Assert.StartsWith("---@meta\n", api);
        Assert.DoesNotContain('\r', api);
        Assert.Equal(api, ModApiMeta.Generate());
        Assert.Contains("---| '\"tick\"'\n", api);
        Assert.Contains("--- * tick(frame_time: number, frame_count: integer)\n", api);
        Assert.Contains("--- * start()\n", api);
        Assert.Contains("---| '\"enemy_spawn\"' # enemy string", api);
        Assert.Contains("function mod.on(event, fn) end", api);
        // the event alias ends before the filter alias begins
        Assert.True(api.IndexOf("\n\n---@alias ModFilter", StringComparison.Ordinal) > api.IndexOf("'\"octolith_capture\"'", StringComparison.Ordinal));
    }

    /// <summary>
    /// Uses the default JsonSerializer options, so the test JSON spells properties exactly as the
    /// manifest class names them.
    /// </summary>
    private static ModManifest Manifest(string json) => JsonSerializer.Deserialize<ModManifest>(json)!;

    [Fact]
    public void GameplayModAddsAModeOnAGameModeBase()
    {
        // Kind is read without regard to case, and Base "prime hunter" maps to
        // GameMode.PrimeHunter despite the space and lower case; Validate returns null when
        // nothing is wrong.
        var m = Manifest("""{ "Id": "ctf", "Kind": "Gameplay", "Modes": [ { "Id": "hunt", "Base": "prime hunter" } ] }""");
        Assert.Null(m.Validate());
        Assert.Equal(GameMode.PrimeHunter, m.Modes[0].BaseMode);
    }

    [Fact]
    public void ModeOnAnUnknownBaseIsRefused()
    {
        // A Base that names no allowed game mode leaves BaseMode null, and Validate names the mode
        // and the rejected Base.
        var m = Manifest("""{ "Id": "ctf", "Kind": "gameplay", "Modes": [ { "Id": "hunt", "Base": "Adventure" } ] }""");
        Assert.Null(m.Modes[0].BaseMode);
        Assert.StartsWith("mode 'hunt': unknown Base 'Adventure'", m.Validate());
    }

    // --- mods folder, loading and the match ---

    /// <summary>Writes mods/&lt;folder&gt;/mod.json and main.lua, plus any other files of the mod.</summary>
    private static void WriteMod(string mods, string folder, string manifest, string lua, params (string Path, string Text)[] files)
    {
        // mod.json and main.lua are appended after the extra files, so every mod gets both; the
        // directory of each path is created first, so nested files such as lib/names.lua can be
        // written.
        string dir = Path.Combine(mods, folder);
        foreach ((string path, string text) in files.Append(("mod.json", manifest)).Append(("main.lua", lua)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllText(Path.Combine(dir, path), text);
        }
    }

    /// <summary>The mods folder read with the settings' order and turned-off mods, as LiveMods.Discover does.</summary>
    private static ModManager Discover(string mods, RecompSettings settings)
    {
        // The order matters: folders are found first, then the saved order is applied, then
        // disabled mods are switched off.
        var manager = new ModManager();
        manager.Discover(mods);
        manager.SetOrder(settings.ModOrder);
        foreach (string id in settings.DisabledMods) manager.SetEnabled(id, false);
        return manager;
    }

    [Fact]
    public void ModsFolderIsDiscoveredOrderedAndLoaded()
    {
        // alpha's main.lua pulls lib/names.lua in through require, which reaches the mod's own
        // folder via entry.ReadFile; ModOrder puts beta first, and gamma is disabled, so Resolve
        // leaves it out.
        string mods = Directory.CreateTempSubdirectory().FullName;
        WriteMod(mods, "alpha", """{ "Id": "alpha" }""", "mod.log('a ' .. require('lib.names').first)", ("lib/names.lua", "return { first = 'x' }"));
        WriteMod(mods, "beta", """{ "Id": "beta" }""", "mod.log('b')");
        WriteMod(mods, "gamma", """{ "Id": "gamma" }""", "mod.log('c')");
        Directory.CreateDirectory(Path.Combine(mods, "not-a-mod"));
        List<ModEntry> resolved = Discover(mods, new RecompSettings { ModOrder = ["beta"], DisabledMods = ["gamma"] }).Resolve();
        var log = new List<string>();
        var host = new ModHost((id, text) => log.Add(id + ": " + text));
        foreach (ModEntry entry in resolved) host.LoadFromSource(entry.Manifest, entry.ReadSource(), readFile: entry.ReadFile);
        // Load order follows the resolved order, and each main.lua runs while loading, so the log
        // shows beta's line before alpha's.
        Assert.Equal(["beta", "alpha"], host.Mods.Select(m => m.Manifest.Id));
        Assert.All(host.Mods, m => Assert.True(m.Enabled));
        Assert.Equal(["beta: b", "alpha: a x"], log);
    }

    [Fact]
    public void ModWithABadManifestIsReportedAndSkipped()
    {
        // twin reuses good's Id, broken holds invalid JSON, and odd names an unknown Kind; only
        // good resolves.
        string mods = Directory.CreateTempSubdirectory().FullName;
        WriteMod(mods, "good", """{ "Id": "good" }""", "");
        WriteMod(mods, "broken", "{ not json", "");
        WriteMod(mods, "odd", """{ "Id": "odd", "Kind": "sound" }""", "");
        WriteMod(mods, "twin", """{ "Id": "good" }""", "");
        ModManager manager = Discover(mods, new RecompSettings());
        Assert.Equal(["good"], manager.Resolve().Select(e => e.Manifest.Id));
        // Problems are reported under the mod id ("good" for the duplicate) or under the folder
        // name when no id could be read.
        Assert.Equal(3, manager.Available.Count);   // the twin's id is taken
        Assert.Collection(manager.Problems,
            p => Assert.Equal(("good", "another folder has the same Id (twin left out)"), p),
            p => Assert.StartsWith("broken: bad mod.json: ", p.Id + ": " + p.Text),
            p => Assert.Equal(("odd", "unknown Kind 'sound' (cosmetic or gameplay)"), p));
    }

    [Fact]
    public void ModsWithoutTheirRequirementsOrInConflictDoNotLoad()
    {
        string mods = Directory.CreateTempSubdirectory().FullName;
        // base is 1.4, so needy's >=2.0 fails and rival's conflict with base<2 applies; chained
        // drops only after needy is gone, so its problem comes last, and lonely needs a mod that
        // is not installed.
        WriteMod(mods, "base", """{ "Id": "base", "Version": "1.4" }""", "");
        WriteMod(mods, "needy", """{ "Id": "needy", "Requires": ["base>=2.0"] }""", "");
        WriteMod(mods, "chained", """{ "Id": "chained", "Requires": ["needy"] }""", "");   // drops once needy has
        WriteMod(mods, "rival", """{ "Id": "rival", "Conflicts": ["base<2"] }""", "");
        WriteMod(mods, "lonely", """{ "Id": "lonely", "Requires": ["gone"] }""", "");
        ModManager manager = Discover(mods, new RecompSettings());
        Assert.Equal(["base"], manager.Resolve().Select(e => e.Manifest.Id));
        Assert.Equal([("lonely", "needs the mod gone"), ("needy", "needs base >=2.0 (installed 1.4)"),
            ("rival", "conflicts with base 1.4"), ("chained", "needs the mod needy")], manager.Problems);
    }

    [Fact]
    public void RunawayLuaLoopIsStoppedByTheInstructionLimit()
    {
        // spin's tick hook never ends, so the per-hook limit stops it and turns off that mod
        // alone; calm still runs its hook, so n is 1. The top-level chunk of hang is bounded
        // separately by LoadInstructionLimit.
        var host = new ModHost();
        ModInstance spin = host.LoadFromSource(new ModManifest { Id = "spin" }, "mod.on('tick', function() while true do end end)");
        ModInstance calm = host.LoadFromSource(new ModManifest { Id = "calm" }, "n = 0 mod.on('tick', function() n = n + 1 end)");
        host.Fire("tick");
        Assert.False(spin.Enabled);
        Assert.Equal($"hook 'tick' ran too long (over {host.HookInstructionLimit} steps)", spin.Error);
        Assert.True(calm.Enabled);
        Assert.Equal(1, calm.Script.Globals.Get("n").Number);
        ModInstance hang = host.LoadFromSource(new ModManifest { Id = "hang" }, "while true do end");
        Assert.Equal($"script ran too long while loading (over {host.LoadInstructionLimit} steps)", hang.Error);
    }

    [Fact]
    public void GameplayCallFromACosmeticModTurnsItOff()
    {
        // A manifest without a Kind is cosmetic, so calling score.set from its hook turns the mod
        // off with an error that names the missing setting.
        var host = new ModHost { Game = LiveGame.Instance };
        ModInstance sly = host.LoadFromSource(new ModManifest { Id = "sly" }, "mod.on('tick', function() score.set(0, 99) end)");
        host.Fire("tick");
        Assert.False(sly.Enabled);
        Assert.Equal("score.set needs \"Kind\": \"gameplay\" in mod.json", sly.Error);
        // A syntax error fails the load, and the error text starts with the mod id because the
        // chunk is named by it.
        ModInstance bad = host.LoadFromSource(new ModManifest { Id = "bad" }, "mod.on('tick', function(");
        Assert.False(bad.Enabled);
        Assert.StartsWith("bad:", bad.Error);   // the chunk is named by the mod's id
    }

    [Fact]
    public void ModHookChangesTheScoreInAMatchTheStartPlays()
    {
        // The goal is set to 30 and seat 1 gains 2 points each tick, so the match ends with seat 1
        // on exactly 30, seat 0 on 0 and Seconds at 0; RunMatch returns 0.
        string data = Directory.CreateTempSubdirectory().FullName;
        WriteMod(Path.Combine(data, "mods"), "tally", """{ "Id": "tally", "Kind": "gameplay" }""",
            "mode.setup(function() match.set_point_goal(30) end) mode.tick(function() score.add(1, 2) mode.vanilla() end)");
        var printed = new StringWriter();
        Assert.Equal(0, Program.RunMatch("mode=Battle;arena=ARENA93;local=0;p=Samus,0,0,0,0,0,;p=Noxus,0,0,1,0,0,", data,
            new Stubs.HeadlessWindow(new StringReader(""), printed), printed));
        MatchResults r = MatchResults.Last!;
        Assert.Equal((0, 30, 0), (r.Rows.Single(p => p.Seat == 0).Points, r.Rows.Single(p => p.Seat == 1).Points, r.Seconds));
    }

    [Fact]
    public void ModDataIsSavedAndReadBackByTheNextRun()
    {
        // mod.save marks the instance Dirty; SaveDataTo copies mod data into the SaveData object
        // that SaveManager writes to disk, and the second host is handed the loaded save when the
        // mod loads.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "mod_data.json");
        var first = new ModHost();
        ModInstance m = first.LoadFromSource(new ModManifest { Id = "keep" }, "mod.save('best', { 3, 'x' })");
        Assert.True(m.Dirty);
        var save = new SaveData();
        first.SaveDataTo(save);
        SaveManager.Save(save, path);
        var next = new ModHost();
        next.LoadFromSource(new ModManifest { Id = "keep" }, "best = mod.load('best') missing = mod.load('none', 7)", SaveManager.Load(path));
        MoonSharp.Interpreter.Table best = next.Get("keep")!.Script.Globals.Get("best").Table;
        // The Lua array comes back with indices starting at 1, and numbers come back as doubles;
        // mod.load returns its second argument, 7, when the key was never saved.
        Assert.Equal((3.0, "x", 7.0), (best.Get(1).Number, best.Get(2).String, next.Get("keep")!.Script.Globals.Get("missing").Number));
        // A table that refers to itself is refused with an error, not walked for ever.
        ModInstance loop = first.LoadFromSource(new ModManifest { Id = "loop" }, "t = {} t.me = t mod.save('loop', t)");
        Assert.Contains("a table that contains itself can't be saved", loop.Error);   // refused, not followed for ever
    }

    [Fact]
    public void CosmeticFileReplacementIsReadThroughTheEngine()
    {
        // Paths.FileSystem points the engine at a temp game folder; the mod replaces one file
        // under stringTables and one under models.
        string game = Directory.CreateTempSubdirectory().FullName, mods = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(game, "models"));
        File.WriteAllText(Path.Combine(game, "models", "Samus.bin"), "game model");
        WriteMod(mods, "look", """{ "Id": "look" }""", "", ("files/stringTables/Hud.bin", "mod text"), ("files/models/Samus.bin", "mod model"));
        var notes = new List<string>();
        Paths.FileSystem = game;
        try
        {
            // Only the string table is mounted; the model is skipped and reported once, with its
            // path lower-cased. SourceMod matches paths regardless of case and of \ versus /.
            ModContent.MountCosmetic(Discover(mods, new RecompSettings()).Resolve(), (id, text) => notes.Add(id + ": " + text));
            Assert.Equal("mod text", Encoding.UTF8.GetString(Read.ReadFile("stringTables/Hud.bin")));
            Assert.Equal("game model", Encoding.UTF8.GetString(Read.ReadFile("models/Samus.bin")));   // only text and HUD pictures
            Assert.StartsWith("look: 1 file(s) under files/ skipped (e.g. models/samus.bin)", Assert.Single(notes));
            Assert.Equal("look", ModContent.SourceMod("StringTables\\HUD.bin"));
        }
        finally
        {
            ModContent.Clear();
            Paths.FileSystem = "";
        }
        // Clearing ModContent also removes the host read hook, so Read.HostReadFile is null again.
        Assert.Null(Read.HostReadFile);
    }

    [Fact]
    public void GameplayModsJoinTheMatchTheyAreRecordedWithAndAChangedOneFailsTheRecording()
    {
        // LiveMods is static, so Detach in the finally block is what stops the mods leaking into
        // other tests.
        string data = Directory.CreateTempSubdirectory().FullName, mods = Path.Combine(data, "mods");
        WriteMod(mods, "hud", """{ "Id": "hud" }""", "mod.log('hud up')");
        WriteMod(mods, "rules", """{ "Id": "rules", "Kind": "gameplay", "Version": "1.0" }""", "mod.on('start', function() mod.log('match on') end)");
        var log = new List<string>();
        try
        {
            // Attach returns 1 here, and the gameplay mod's start hook has not yet run.
            Assert.Equal(1, LiveMods.Attach(data, null, log.Add, match: true));   // the match's gameplay mods wait for it
            Assert.DoesNotContain("[rules] match on", log);
            // StartMatch records each gameplay mod's id and version and supplies a nonzero seed;
            // the start hook runs only after MatchSetup and Poll.
            List<ReplayMod> recorded = LiveMods.StartMatch(null, out ulong seed);
            LiveMods.MatchSetup();
            LiveMods.Poll();
            Assert.Equal(("rules", "1.0"), (Assert.Single(recorded).Id, recorded[0].Version));
            Assert.NotEqual(0UL, seed);
            Assert.Contains("[rules] match on", log);
            Assert.Contains("[hud] hud up", log);
            Assert.Null(LiveMods.CheckRecorded(recorded));
            // Adding a Lua comment leaves the version unchanged, yet CheckRecorded reports a
            // change, so it compares more than the version string.
            File.AppendAllText(Path.Combine(mods, "rules", "main.lua"), "\n-- changed");
            Assert.StartsWith("the mod rules changed since the match", LiveMods.CheckRecorded(recorded));
        }
        finally
        {
            LiveMods.Detach();
        }
        Assert.Equal("it needs the mod rules, and no mods are installed", LiveMods.CheckRecorded([new ReplayMod { Id = "rules" }]));
    }

    [Fact]
    public void ReplayOfAModdedMatchPlaysBackExactFromTheReplays()
    {
        // The mod's points come from math.random, so replay can only be exact if the recorded
        // random state is played back as well.
        string data = Directory.CreateTempSubdirectory().FullName;
        WriteMod(Path.Combine(data, "mods"), "tally", """{ "Id": "tally", "Kind": "gameplay", "Version": "1.0" }""",
            "mode.tick(function(dt) score.add(0, math.random(0, 1)) end)");
        Directory.CreateDirectory(Path.Combine(data, "menus"));
        // The frontend needs its menu data file in the data folder before RunFrontend can open the
        // replays.
        File.WriteAllBytes(Path.Combine(data, MenuFile.DataFile), FrontendTests.LocalPlayMenuData());
        Assert.Equal(0, Program.RunMatch("mode=Battle;arena=ARENA95;local=0;tl=2;p=Samus,0,0,0,0,0,;p=Kanden,0,0,1,0,3,", data,
            new Stubs.HeadlessWindow(new StringReader(""), TextWriter.Null), TextWriter.Null));
        Assert.NotEqual(0, MatchResults.Last!.Rows.Single(r => r.Seat == 0).Points);   // the mod's points

        var printed = new StringWriter();
        // The scripted input drives the frontend to the recorded match, and the popup must report
        // an exact playback.
        Program.RunFrontend(data, new RecompSettings(), new Stubs.HeadlessWindow(new StringReader("touch 165 305\nA\nA\n"), printed), printed);

        Assert.Matches(@"popup: exact, \d+ steps .* \[OK\]", printed.ToString());
    }
}
