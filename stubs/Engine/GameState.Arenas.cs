// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The team deaths and lives the arena's gate reads (the team times it reads are in NetQueries.cs); the
// stand-in's modes give teams no lives.
namespace MphRead;

public static partial class GameState
{
    public static readonly int[] TeamDeaths = new int[Seats];
    private static readonly int[] _teamLives = new int[Seats];

    public static int TeamLives(int team) => _teamLives[team];
}
