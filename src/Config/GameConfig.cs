namespace MphRecomp.Config;

/// <summary>The game's tuning values, which mods read by dotted path through mod.config. No tuning value is
/// exposed yet, so every path reads the mod's default.</summary>
public sealed class GameConfig
{
}
