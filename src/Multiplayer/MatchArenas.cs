using MphRead;

namespace MphRecomp.Multiplayer;

/// <summary>The rooms a match can be played in: the engine's multiplayer rooms, the added arenas among them.</summary>
public static class MatchArenas
{
    public static IEnumerable<RoomMetadata> All => Metadata.RoomList.Where(r => r.Multiplayer);

    public static RoomMetadata? Find(string arena) => All.FirstOrDefault(r => r.Name == arena);

    public static bool IsArena(string arena) => Find(arena) != null;

    /// <summary>
    /// Whether the room holds a match of the mode for that many players: a census of its entities in the mode's layer
    /// for that many players finds a spawn point each and the mode's pieces (capture: two octoliths and two bases;
    /// bounty: an octolith and a base to bring it to; defender and nodes: a node).
    /// </summary>
    public static bool Supports(RoomMetadata room, GameMode mode, int players)
    {
        IReadOnlyList<Entity> entities = Read.GetEntities(room.EntityPath!, SceneSetup.GetNodeLayer(mode, room.NodeLayer, players), room.FirstHunt, false);
        int Count(EntityType type) => entities.Count(e => e.Type == type);
        return Count(EntityType.PlayerSpawn) >= players && mode switch
        {
            GameMode.Capture => Count(EntityType.OctolithFlag) >= 2 && Count(EntityType.FlagBase) >= 2,
            GameMode.Bounty or GameMode.BountyTeams => Count(EntityType.OctolithFlag) >= 1 && Count(EntityType.FlagBase) >= 1,
            GameMode.Defender or GameMode.DefenderTeams or GameMode.Nodes or GameMode.NodesTeams => Count(EntityType.NodeDefense) >= 1,
            _ => true,
        };
    }
}
