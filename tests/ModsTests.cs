using System.Text.Json;
using MphRead;
using MphRecomp.Mods;
using Xunit;

namespace MphRecomp.Tests;

public class ModsTests
{
    [Fact]
    public void VersionsCompareByTheirThreeNumbers()
    {
        Assert.Equal(0, ModVersion.Compare("1.3", "1.3.0"));
        Assert.Equal(0, ModVersion.Compare("1.3.2-beta+x", "v1.3.2"));
        Assert.Equal(0, ModVersion.Compare("1.x", "1"));
        Assert.True(ModVersion.Compare("1.10", "1.9") > 0);
        Assert.True(ModVersion.Compare("V2.1", "2.0.9") > 0);
        Assert.True(ModVersion.Compare("-1", "0.0.1") < 0);   // a sign does not parse: 0
    }

    [Fact]
    public void DependencyReferenceParsesNameAndConstraints()
    {
        var (id, cs) = ModVersion.ParseRef(" cap>=1.0 <2.0 ")!.Value;
        Assert.Equal("cap", id);
        Assert.Equal([(">=", "1.0"), ("<", "2.0")], cs);
        Assert.Equal([("=", "1.2")], ModVersion.ParseRef("cap==1.2")!.Value.Constraints);
        Assert.Empty(ModVersion.ParseRef("cap")!.Value.Constraints);
        Assert.Equal(">=1.0 <2.0", ModVersion.Describe(cs));
        Assert.Null(ModVersion.ParseRef(">=1.0"));      // no name
        Assert.Null(ModVersion.ParseRef("cap>="));      // no version
        Assert.Null(ModVersion.ParseRef("cap ~1.0"));   // no operator
        Assert.True(ModVersion.Satisfies("1.5", cs));
        Assert.False(ModVersion.Satisfies("2.0", cs));
        Assert.False(ModVersion.Satisfies("0.9", cs));
        Assert.True(ModVersion.Satisfies("1.2.0", [("=", "1.2")]));
        Assert.True(ModVersion.Satisfies("9", []));
    }

    [Fact]
    public void BoolSettingReadsAnySpellingAndShowsOnOff()
    {
        var s = new ModSetting { Type = "Bool", Default = "on" };
        Assert.Equal("true", s.Normalize(" YES "));
        Assert.Equal("false", s.Normalize("0"));
        Assert.Equal("true", s.Normalize("maybe"));   // unreadable: the default
        Assert.Equal("false", s.Next("true", 1));
        Assert.Equal(("ON", "OFF"), (s.Display("1"), s.Display("no")));
        Assert.Equal(true, s.Typed("on"));
        Assert.Equal("false", new ModSetting { Type = "bool", Default = "sometimes" }.DefaultValue);
    }

    [Fact]
    public void NumberSettingsClampAndSnapToTheirStep()
    {
        var i = new ModSetting { Type = "int", Min = 0, Max = 10, Step = 3 };
        Assert.Equal("9", i.Normalize("10"));
        Assert.Equal("0", i.Normalize("-4"));
        Assert.Equal("0", i.Normalize("NaN"));
        Assert.Equal("9", i.Next("9", 1));           // stops at the end
        Assert.Equal("6", i.Next("9", -5));          // one step whatever the size of dir
        var r = new ModSetting { Type = "range", Step = 0.5, Default = "50" };
        Assert.Equal("1.5", r.Normalize("1.3"));
        Assert.Equal("100", r.Normalize("1e9"));     // 0..100 without Min/Max
        Assert.Equal(50.5, r.Typed(r.Next(null, 1)));
        Assert.Equal("10", new ModSetting { Type = "range", Min = 10, Max = 5 }.Normalize("7"));
    }

    [Fact]
    public void ListSettingWrapsAndUnknownTypesAreLists()
    {
        var l = new ModSetting { Type = "colour", Values = ["red", "green", "blue"] };
        Assert.Equal("list", l.Kind);
        Assert.Equal("red", l.Normalize("purple"));
        Assert.Equal("blue", l.Next("red", -1));
        Assert.Equal("red", l.Next("blue", 1));
        Assert.Equal("green", l.Typed("green"));
        Assert.False(new ModSetting().Usable);
        Assert.Equal("", new ModSetting().Next("x", 1));
    }

    [Fact]
    public void ApiFileListsEveryEventAndFilterTheSameEachTime()
    {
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

    private static ModManifest Manifest(string json) => JsonSerializer.Deserialize<ModManifest>(json)!;

    [Fact]
    public void GameplayModAddsAModeOnAGameModeBase()
    {
        var m = Manifest("""{ "Id": "ctf", "Kind": "Gameplay", "Modes": [ { "Id": "hunt", "Base": "prime hunter" } ] }""");
        Assert.Null(m.Validate());
        Assert.Equal(GameMode.PrimeHunter, m.Modes[0].BaseMode);
    }

    [Fact]
    public void ModeOnAnUnknownBaseIsRefused()
    {
        var m = Manifest("""{ "Id": "ctf", "Kind": "gameplay", "Modes": [ { "Id": "hunt", "Base": "Adventure" } ] }""");
        Assert.Null(m.Modes[0].BaseMode);
        Assert.StartsWith("mode 'hunt': unknown Base 'Adventure'", m.Validate());
    }
}
