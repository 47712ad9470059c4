namespace MphRecomp.Config;

public static class ConfigManager
{
    /// <summary>The tuning values the game starts with.</summary>
    public static GameConfig Default() => new();
}
