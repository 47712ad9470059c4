// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The hunters' body scales: the engine's table is not here, so every hunter is drawn at its model's size.
namespace MphRead;

public static partial class Metadata
{
    public static readonly IReadOnlyDictionary<Hunter, float> HunterScales = Enum.GetValues<Hunter>().ToDictionary(h => h, _ => 1f);
}
