using MphRead;

namespace MphRecomp.Multiplayer;

/// <summary>The rooms a match can be played in: the engine's multiplayer rooms, the added arenas among them.</summary>
public static class MatchArenas
{
    public static IEnumerable<RoomMetadata> All => Metadata.RoomList.Where(r => r.Multiplayer);

    public static RoomMetadata? Find(string arena) => All.FirstOrDefault(r => r.Name == arena);

    public static bool IsArena(string arena) => Find(arena) != null;
}
