/*
 * Tests the program's start paths: loading and applying the settings file, reading launch
 * arguments, and running a match from a setup line headlessly, with results, license count and a
 * saved replay that verifies exact. They also cover the text-driven frontend over menu data in a
 * data folder, and the exit code 1 with a printed reason for each refused setup or a missing menu
 * file.
 */
using MphRecomp.Config;
using MphRecomp.Frontend;
using MphRecomp.Replay;
using MphRecomp.Input;
using Xunit;

namespace MphRecomp.Tests;

public class StartTests
{
    [Fact]
    public void SettingsFileIsLoadedAndApplied()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(dir, Program.SettingsFile);
        // The keys differ in letter case, and a dead zone of 25 is applied as 0.25.
        File.WriteAllText(path, """{ "leftStickDeadZone": 25, "ShowName": false, "ZoomSensitivity": 15 }""");
        RecompSettings settings = RecompSettings.Load(path);
        Program.Apply(settings, dir);
        Assert.Equal(0.25f, StickShape.LeftDeadZone);
        Assert.True(StreamerPrivacy.HideName);
        Assert.Equal(15, ZoomAim.PadLevel);
        // The settings are static, so defaults are applied again afterward for the tests that
        // follow.
        Program.Apply(new RecompSettings(), dir);
    }

    [Fact]
    public void BrokenSettingsFileGivesTheDefaults()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, Program.SettingsFile);
        File.WriteAllText(path, "{ not json");
        Assert.Equal(StickShape.DefaultDeadZone, RecompSettings.Load(path).LeftStickDeadZone);
    }

    [Fact]
    public void LaunchArgumentsAreReadByKey()
    {
        // "stray" has no -- key and is dropped, which leaves two entries.
        var launch = Program.LaunchArgs(["--setup=mode=battle;p=samus", "--menu=1", "stray"]);
        Assert.Equal("mode=battle;p=samus", launch["setup"]);
        Assert.Equal("1", launch["menu"]);
        Assert.Equal(2, launch.Count);
    }

    private static (int Code, string Printed) Run(string setup, string dataDir)
    {
        var printed = new StringWriter();
        // The same writer takes both the window's output and the program's printed lines.
        int code = Program.RunMatch(setup, dataDir, new Stubs.HeadlessWindow(new StringReader(""), printed), printed);
        return (code, printed.ToString());
    }

    [Fact]
    public void TimedMatchFromASetupLinePlaysToItsEndAndCountsIntoTheLicense()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        new HunterLicense().Save(dir);
        (int code, string printed) = Run("mode=Battle;arena=ARENA95;local=1;tl=2;p=Kanden,0,0,1,0,3,;p=Samus,0,0,0,0,0,Sam", dir);
        Assert.Equal(0, code);
        MatchResults r = MatchResults.Last!;
        Assert.Equal((MphRead.GameMode.Battle, "ARENA95", 2, 1), (r.Mode, r.Arena, r.Seconds, r.LocalSeat));
        Assert.Equal([(0, MphRead.Hunter.Kanden, true), (1, MphRead.Hunter.Samus, false)], r.Rows.Select(p => (p.Seat, p.Hunter, p.Bot)).OrderBy(p => p.Seat));
        Assert.Equal("Sam", r.Local!.Nickname);
        Assert.Contains("match over: Battle in ARENA95", printed);
        // The match is counted into the license saved in the same folder beforehand.
        Assert.Equal(1, HunterLicense.Load(dir).LocalMatches);
    }

    [Theory]
    [InlineData("mode=Battle;arena", "bad part")]
    [InlineData("mode=Battle;arena=ARENA95;p=Samus,0", "bad seat")]
    [InlineData("mode=Battle;arena=NOWHERE;p=Samus,0,0,0,0,0,", "no arena")]
    [InlineData("mode=Battle;arena=ARENA95;local=2;p=Samus,0,0,0,0,0,", "local seat")]
    public void UnplayableSetupLineIsRefused(string setup, string why)
    {
        (int code, string printed) = Run(setup, Directory.CreateTempSubdirectory().FullName);
        Assert.Equal(1, code);
        Assert.Contains(why, printed);
    }

    [Fact]
    public void FrontendRunsTheMenuDataFromTheDataFolderUntilTheInputEnds()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "menus"));
        File.WriteAllBytes(Path.Combine(dir, MenuFile.DataFile), FrontendTests.DoorMenuData());
        var printed = new StringWriter();
        // The script presses Down, then Up, then A: focus moves to REPLAYS and back to LOCAL PLAY,
        // then A opens page 26. One line is printed at the start and one after each key.
        int code = Program.RunFrontend(dir, new RecompSettings(), new Stubs.HeadlessWindow(new StringReader("Down\nUp\nA\n"), printed), printed);
        Assert.Equal(0, code);
        Assert.Equal(["page 25 | focus: LOCAL PLAY", "page 25 | focus: REPLAYS", "page 25 | focus: LOCAL PLAY", "page 26 | focus: none"],
            printed.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')));
    }

    [Fact]
    public void FrontendWithoutMenuDataIsRefused()
    {
        var printed = new StringWriter();
        int code = Program.RunFrontend(Directory.CreateTempSubdirectory().FullName, new RecompSettings(), new Stubs.HeadlessWindow(new StringReader(""), printed), printed);
        Assert.Equal(1, code);
        Assert.StartsWith("no menus:", printed.ToString());
    }

    [Fact]
    public void EveryMatchTheStartPlaysIsSavedAsAReplayThatPlaysBackExact()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(0, Run("mode=Battle;arena=ARENA95;local=0;tl=1;p=Samus,0,0,0,0,0,;p=Kanden,0,0,1,0,3,", dir).Code);
        // Exactly one replay is saved for the one match played.
        string saved = Assert.Single(Directory.GetFiles(Path.Combine(dir, "replays"), "*.mphreplay"));
        ReplayVerify.Result verdict = ReplayVerify.Run(ReplayFile.Load(saved));
        Assert.True(verdict.Exact, verdict.Verdict);
    }
}
