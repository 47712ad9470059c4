// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine's own room table is not here: this one holds plain multiplayer arenas under the room ids the
// program's menus list (named ARENA<id>), and the rooms the program adds.
namespace MphRead;

public partial class RoomMetadata
{
    public RoomMetadata(int id, string name, string inGameName, bool multiplayer)
        => (Id, Name, InGameName, Multiplayer) = (id, name, inGameName, multiplayer);

    public int Id { get; }
    public string Name { get; }
    public string InGameName { get; }
    public bool Multiplayer { get; }
    /// <summary>A battle's time limit in frames.</summary>
    public int BattleTimeLimit { get; init; } = 18000;
}

public static partial class Metadata
{
    private static readonly int[] ArenaIds = [29, .. Enumerable.Range(93, 27)];

    private static readonly Dictionary<string, RoomMetadata> _rooms = ArenaIds
        .Select(id => new RoomMetadata(id, $"ARENA{id}", $"Arena {id}", multiplayer: true))
        .ToDictionary(r => r.Name);

    public static IReadOnlyDictionary<string, RoomMetadata> RoomMetadata => _rooms;
    public static IEnumerable<RoomMetadata> RoomList => _rooms.Values;

    public static (RoomMetadata?, int) GetRoomByName(string name)
        => _rooms.TryGetValue(name, out RoomMetadata? room) ? (room, room.Id) : (null, -1);

    public static RoomMetadata? GetRoomById(int id, bool autoAdd = false) => _rooms.Values.FirstOrDefault(r => r.Id == id);
}
