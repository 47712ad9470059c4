using System.Text.Json;
using MphRead;
using MphRecomp.Mods;
using Xunit;

namespace MphRecomp.Tests;

public class ModsTests
{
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
