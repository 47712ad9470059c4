// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A First Hunt match's kills, by killer and victim seat; the stand-in fights no match, so they stay as set.
namespace MphRead;

public static class FirstHuntMission
{
    public static readonly int[,] KillTable = new int[4, 4];
}
