using MphRead;
using MphRecomp.Frontend;
using MphRecomp.Multiplayer;
using Xunit;

namespace MphRecomp.Tests;

public class FrontendTests
{
    [Fact]
    public void ControlCaptionPrefersTheKeyboardWordingWhenAsked()
    {
        Assert.Equal("move the mouse forward to look up.", ControlHints.For("lookinvert.off", keys: true));
        Assert.Equal("push the right stick up to look up.", ControlHints.For("lookinvert.off"));
        Assert.Equal(ControlHints.All["sensitivity"], ControlHints.For("sensitivity", keys: true));   // no keyboard wording
        Assert.Equal("", ControlHints.For("Lookinvert.off"));
    }

    [Fact]
    public void SettingHintTriesTheValueThenTheLabelWithBuildVariantsFirst()
    {
        var table = new Dictionary<string, string>
        {
            ["scale.100%"] = "full", ["scale"] = "bare", ["scale.public"] = "pub", ["scale.desktop"] = "desk", ["log.desktop"] = "folder",
        };
        Assert.Equal("full", SettingHints.For(table, "scale", "100%", publicBuild: true, desktop: true));
        Assert.Equal("bare", SettingHints.For(table, "scale", "50%", false, false));
        Assert.Equal("pub", SettingHints.For(table, "scale", "50%", true, true));
        Assert.Equal("desk", SettingHints.For(table, "scale", "50%", false, true));
        Assert.Equal("folder", SettingHints.For(table, "log", "On", true, true));
        Assert.Null(SettingHints.For(table, "log", "on", false, false));
        Assert.Null(SettingHints.For(table, "Scale", "50%", false, false));
        Assert.Equal(SettingHints.All["online.voicechat.on"], SettingHints.Online("voice chat", "on", "own"));
        Assert.Equal("own", SettingHints.Online("Voice Chat", "on", "own"));
    }

    [Fact]
    public void DiscordWordmarkIsWhiteWithCoverageInAlpha()
    {
        var (w, h, px) = DiscordLogo.Draw(DiscordLogo.TexelsHigh);
        Assert.Equal((267, 42), (w, h));
        Assert.Equal(w * h * 4, px.Length);
        Assert.All(Enumerable.Range(0, w * h), i => Assert.Equal(255, px[i * 4 + 1]));
        Assert.Contains(Enumerable.Range(0, w * h), i => px[i * 4 + 3] == 255);
        Assert.All(Enumerable.Range(0, h), y => Assert.Equal(0, px[y * w * 4 + 3]));   // the margin column
    }

    [Fact]
    public void SaveDataButtonIsAnOrangeRingWithArrowsOnBlack()
    {
        var (w, h, px) = SaveDataPicture.Draw();
        Assert.Equal((32, 32), (w, h));
        byte[] At(int x, int y) => px.AsSpan((y * 32 + x) * 4, 4).ToArray();
        Assert.Equal([0xE6, 0x63, 0x08, 255], At(11, 15));   // the up arrow's shaft
        Assert.Equal([0, 0, 0, 255], At(16, 16));            // the black disc
        Assert.Equal([0xE6, 0x63, 0x08, 0], At(0, 0));       // outside: orange, transparent
    }

    [Fact]
    public void ImportCardPictureDrawsItsLayersAndGreysWhenOff()
    {
        var (w, _, px) = ImportCardPictures.Draw(ImportCardPictures.Alert, 64, 2);
        byte[] At(byte[] p, int x, int y) => p.AsSpan((y * w + x) * 4, 4).ToArray();
        Assert.Equal([255, 255, 255, 255], At(px, 32, 20));   // the exclamation mark
        Assert.Equal([220, 24, 24, 255], At(px, 10, 32));     // the red plate
        Assert.Equal([0, 0, 0, 0], At(px, 0, 0));
        var (_, _, off) = ImportCardPictures.Draw(ImportCardPictures.Alert, 64, 2, off: true);
        Assert.Equal([35, 35, 35, 255], At(off, 10, 32));
        Assert.Null(ImportCardPictures.SuitFromMedal(40, 40, new byte[40 * 40 * 4]));
        Assert.Null(ImportCardPictures.SuitFromMedal(100, 100, new byte[100 * 100 * 4]));   // nothing opaque to trace
    }

    [Fact]
    public void MatchSetupLineRoundTripsAndBecomesLaunchArguments()
    {
        var s = new MatchSettings { Mode = GameMode.BountyTeams, Arena = "Combat Hall; 2", LocalSeat = 1, TimeLimitSeconds = 90.5f, FriendlyFire = false };
        s.Players.Add(new MatchPlayer { Hunter = Hunter.Kanden, Team = 1, Bot = true, BotLevel = 3 });
        s.Players.Add(new MatchPlayer { Hunter = Hunter.Spire, Nickname = "Sam", ColourPick = 3 });
        string line = MatchSetupText.Write(s) + ";" + MatchSetupText.TryPart;
        MatchSettings back = MatchSetupText.Read(line);
        Assert.Equal(line, MatchSetupText.Write(back) + ";" + MatchSetupText.TryPart);
        Assert.Equal((GameMode.BountyTeams, "Combat Hall; 2", 90.5f, false, (int?)null), (back.Mode, back.Arena, back.TimeLimitSeconds, back.FriendlyFire, back.PointGoal));
        Assert.Equal((Hunter.Spire, "Sam", (string?)null, 3), (back.Players[1].Hunter, back.Players[1].Nickname, back.Players[1].Skin, back.Players[1].ColourPick));
        var args = MatchSetupText.LaunchArgs(line);
        Assert.Equal(("Spire", "1", line), (args["hunter"], args["try"], args[MatchSetupText.ArgName]));
        args = MatchSetupText.LaunchArgs(MatchSetupText.Write(s, "host"));
        Assert.Equal(("host", "1", false), (args["net"], args["menu"], args.ContainsKey(MatchSetupText.ArgName)));
    }

    [Theory]
    [InlineData("mode=Battle;arena")]
    [InlineData("mode=Battle;p=Samus,0,0")]
    [InlineData("mode=Nope")]
    [InlineData("mode=Battle;p=Samus,0,0,0,0,0,;local=3")]
    public void MalformedSetupLineIsRefused(string line)
    {
        Assert.ThrowsAny<Exception>(() => MatchSetupText.LaunchArgs(line));
    }

    // --- hunter license ---

    private static string LicenseFile(string dir) => Path.Combine(dir, HunterLicense.FileName);

    [Fact]
    public void SignedLicenseLoadsAndAnEditedOneIsSetAsideForTheSignedCopy()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        new HunterLicense { Name = "SAMUS", LocalMatches = 5 }.Save(dir);
        Assert.Equal(("SAMUS", 5), (HunterLicense.Load(dir).Name, HunterLicense.Load(dir).LocalMatches));
        string edited = File.ReadAllText(LicenseFile(dir)).Replace("\"LocalMatches\": 5", "\"LocalMatches\": 500");
        File.WriteAllText(LicenseFile(dir), edited);
        Assert.Equal(HunterLicense.FileCheck.Edited, HunterLicense.Check(edited));

        HunterLicense loaded = HunterLicense.Load(dir);

        Assert.Equal(5, loaded.LocalMatches);   // from the signed .bak
        Assert.Equal(edited, File.ReadAllText(Directory.GetFiles(dir, HunterLicense.FileName + ".edited-*").Single()));
        Assert.Equal(HunterLicense.FileCheck.Signed, HunterLicense.Check(File.ReadAllText(LicenseFile(dir))));
    }

    [Fact]
    public void EditedLicenseWithoutAGoodCopyKeepsOnlyTheProfile()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        new HunterLicense { Name = "SAMUS", LocalMatches = 5, Hunters = 127 }.Save(dir);
        File.Delete(LicenseFile(dir) + ".bak");
        File.WriteAllText(LicenseFile(dir), File.ReadAllText(LicenseFile(dir)).Replace("\"LocalMatches\": 5", "\"LocalMatches\": 500"));

        HunterLicense loaded = HunterLicense.Load(dir);

        Assert.Equal(("SAMUS", 127, 0), (loaded.Name, loaded.Hunters, loaded.LocalMatches));
        Assert.Equal(HunterLicense.FileCheck.Unreadable, HunterLicense.Check("{ not json"));
        Assert.Equal(HunterLicense.FileCheck.Unsigned, HunterLicense.Check("{}"));
    }

    [Fact]
    public void AfterMatchCountsAWinAsAnExtraCharacterIntoTheLicense()
    {
        var license = new HunterLicense();
        var record = new HunterLicense.MatchRecord(false, GameMode.Battle, 104, 300, Hunter.Weavel, 0, false, 0,
            [new HunterLicense.Opponent(Hunter.Trace, 1, false, 0, 2)], Characters.Trooper.Name, "MP1IceTrooper");
        var kills = new HunterLicense.MatchKills();
        kills.Kill(altForm: false, headshot: true, beam: 3);

        string opened = license.AfterMatch(record, kills);

        Assert.Equal("Trace", opened);
        Assert.Equal((1, 1, 1, 1, 1), (license.LocalMatches, license.WirelessWins, license.ArenaWins[104], license.HunterMatches[6], license.HeadshotKills));
        Assert.Equal(7, license.RankPoints);   // level 0 beating level 2
        Assert.Equal((1, 1), (license.CharacterMatches["Trooper"], license.SkinMatches["Trooper/MP1IceTrooper"]));
        Assert.Equal("MP1IceTrooper", license.SkinOf("Trooper"));
        Assert.Equal((6, "Trooper"), license.HunterOfChoice());
        Assert.Equal(0, license.OwnMatches(6, null));   // Weavel's own matches less the Trooper's
    }
}
