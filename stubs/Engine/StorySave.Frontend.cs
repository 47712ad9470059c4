// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A story file's logbook and room states: the logbook has a bit per scan, by the scan's id in the scan log; a
// story room (27 on) has a byte of state per entity id below 60, the first story room's in RoomState[0].
namespace MphRead;

public partial class StorySave
{
    public bool CheckLogbook(StringTableEntry entry)
        => entry.Id < Logbook.Length * 8 && (Logbook[entry.Id / 8] & 1 << (int)(entry.Id % 8)) != 0;

    /// <summary>An entity's state in a story room; -1 for a room or an entity the save holds no state for.</summary>
    public int GetRoomState(int roomId, int entityId)
    {
        int room = roomId - 27;
        return room >= 0 && room < RoomState.Length && entityId >= 0 && entityId < RoomState[room].Length
            ? RoomState[room][entityId] : -1;
    }
}
