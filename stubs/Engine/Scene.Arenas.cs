// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The room's nodes by name and by place, an arena's own item spawners, and the entity lists the arena add-ons look
// through.
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRead;

public partial class Scene
{
    /// <summary>Asked whether a room is drawn without fog.</summary>
    public static Func<RoomMetadata, bool>? HostClearFogRoom;

    /// <summary>While set, the effects spawned are hidden.</summary>
    public bool HostSpawnHidden { get; set; }

    /// <summary>The room part whose node has the name; none when the room's model has no such node.</summary>
    public NodeRef GetNodeRefByName(string name)
    {
        IReadOnlyList<Node>? nodes = Room?.GetModels().FirstOrDefault()?.Model.Nodes;
        int index = nodes == null ? -1 : nodes.ToList().FindIndex(n => n.Name == name);
        return index < 0 ? NodeRef.None : new NodeRef(nodes![index].RoomPartId, nodes[index].ChildIndex, 0);
    }

    /// <summary>The room part holding a point: the stand-in's room parts have no volumes, so none.</summary>
    public NodeRef GetNodeRefByPosition(Vector3 position) => NodeRef.None;

    public NodeRef GetNodeRefContaining(Vector3 position) => NodeRef.None;

    /// <summary>The item spawners of one of the engine's own arenas, from its entity file among the game files when
    /// they hold one.</summary>
    private IEnumerable<EntityBase> ArenaItems(RoomMetadata room)
        => room.Multiplayer && room.HostFolder == null && File.Exists(Paths.Combine(Paths.FileSystem, room.EntityPath!))
            ? Read.GetEntities(room.EntityPath!, -1).OfType<Entity<ItemSpawnEntityData>>().Select(e => new ItemSpawnEntity(e.Data, null, this))
            : [];

    public IReadOnlyList<BombEntity> GetBombEntities() => _entities.OfType<BombEntity>().ToList();
    public IReadOnlyList<ItemSpawnEntity> GetItemSpawnEntities() => _entities.OfType<ItemSpawnEntity>().ToList();
    public IReadOnlyList<PlayerSpawnEntity> GetPlayerSpawnEntities() => _entities.OfType<PlayerSpawnEntity>().ToList();
}
