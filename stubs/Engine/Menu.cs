// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine's menus: the save slot its last story game was played from (0 for none).
namespace MphRead;

public static class Menu
{
    public static int PreviousSaveSlot;
}
