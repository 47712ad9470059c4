// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine's First Hunt rooms that the program names (its arenas' source rooms, the demo's lobby arenas and
// single-player games), as plain rooms from 120 up, named as the program names them, with no fog or lights of their
// own; not multiplayer arenas.
namespace MphRead;

public static partial class Metadata
{
    private static readonly string[] FirstHuntRooms = ["Level MP1", "Level MP2", "Level MP3", "Level MP5",
        "Level SP Regulator", "Level SP Survivor", "Level SP Morphball"];

    private static void AddFirstHuntRooms()
    {
        for (int i = 0; i < FirstHuntRooms.Length; i++)
            _rooms[FirstHuntRooms[i]] = new RoomMetadata(120 + i, FirstHuntRooms[i], FirstHuntRooms[i], multiplayer: false) { FirstHunt = true };
    }
}
