// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The story's state in play, each seat's encounter state, and whether a dialog or a room transition holds the
// game.
namespace MphRead;

public static partial class GameState
{
    public static StorySave StorySave { get; set; } = new();
    public static readonly int[] EncounterState = new int[Seats];
    public static bool DialogPause;
    public static TransitionState TransitionState;
}
