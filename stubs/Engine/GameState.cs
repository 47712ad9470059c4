// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
namespace MphRead;

public static class GameState
{
    public static bool HideLocalName;
}
