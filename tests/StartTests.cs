using MphRecomp.Config;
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
        File.WriteAllText(path, """{ "leftStickDeadZone": 25, "ShowName": false, "ZoomSensitivity": 15 }""");
        RecompSettings settings = RecompSettings.Load(path);
        Program.Apply(settings);
        Assert.Equal(0.25f, StickShape.LeftDeadZone);
        Assert.True(StreamerPrivacy.HideName);
        Assert.Equal(15, ZoomAim.PadLevel);
        Program.Apply(new RecompSettings());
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
        var launch = Program.LaunchArgs(["--setup=mode=battle;p=samus", "--menu=1", "stray"]);
        Assert.Equal("mode=battle;p=samus", launch["setup"]);
        Assert.Equal("1", launch["menu"]);
        Assert.Equal(2, launch.Count);
    }
}
