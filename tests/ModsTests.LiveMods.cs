using MphRecomp.Mods;
using MphRecomp.Replay;
using Xunit;

namespace MphRecomp.Tests;

public partial class ModsTests
{
    [Fact]
    public void GameplayModsJoinTheMatchTheyAreRecordedWithAndAChangedOneFailsTheRecording()
    {
        string data = Directory.CreateTempSubdirectory().FullName, mods = Path.Combine(data, "mods");
        WriteMod(mods, "hud", """{ "Id": "hud" }""", "mod.log('hud up')");
        WriteMod(mods, "rules", """{ "Id": "rules", "Kind": "gameplay", "Version": "1.0" }""", "mod.on('start', function() mod.log('match on') end)");
        var log = new List<string>();
        try
        {
            Assert.Equal(1, LiveMods.Attach(data, null, log.Add, match: true));   // the match's gameplay mods wait for it
            Assert.DoesNotContain("[rules] match on", log);
            List<ReplayMod> recorded = LiveMods.StartMatch(null, out ulong seed);
            LiveMods.MatchSetup();
            LiveMods.Poll();
            Assert.Equal(("rules", "1.0"), (Assert.Single(recorded).Id, recorded[0].Version));
            Assert.NotEqual(0UL, seed);
            Assert.Contains("[rules] match on", log);
            Assert.Contains("[hud] hud up", log);
            Assert.Null(LiveMods.CheckRecorded(recorded));
            File.AppendAllText(Path.Combine(mods, "rules", "main.lua"), "\n-- changed");
            Assert.StartsWith("the mod rules changed since the match", LiveMods.CheckRecorded(recorded));
        }
        finally
        {
            LiveMods.Detach();
        }
        Assert.Equal("it needs the mod rules, and no mods are installed", LiveMods.CheckRecorded([new ReplayMod { Id = "rules" }]));
    }
}
