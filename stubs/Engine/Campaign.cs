// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The cut-scene camera, the bots' personalities and the game's feature switches, as the campaign reaches them.
using MphRead.Entities;

namespace MphRead;

/// <summary>A camera sequence playing; the stand-in plays none.</summary>
public class CameraSequence
{
    public static CameraSequence? Current { get; set; }
}

public static class AiPersonality
{
    /// <summary>Gives a bot the personality of its hunter in a mode; the stand-in's bots don't think.</summary>
    public static void Load(PlayerEntity player, GameMode mode, int slot)
    {
    }
}

public static partial class Features
{
    /// <summary>A hunter enemy in the main player's hunter and colour takes the other colour.</summary>
    public static bool AlternateHunters1P;
}

public static class CampaignTypeExtensions
{
    public static bool TestAny<T>(this T value, T flags) where T : struct, Enum
        => (Convert.ToInt64(value) & Convert.ToInt64(flags)) != 0;
}
