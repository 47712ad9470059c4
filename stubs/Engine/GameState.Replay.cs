// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The seats whose names the HUD hides.
namespace MphRead;

public static partial class GameState
{
    public static readonly bool[] HiddenNames = new bool[Seats];
}
