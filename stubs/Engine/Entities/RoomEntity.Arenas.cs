// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The room's collision and its bots' nodes: the stand-in reads no collision or node files, so the room's
// collision has no surfaces and it has no node data.
using MphRead.Formats;
using MphRead.Formats.Collision;

namespace MphRead.Entities;

public partial class RoomEntity
{
    /// <summary>Asked, as the room is drawn, for a model to draw over it; the stand-in draws nothing.</summary>
    public static Func<RoomEntity, ModelInstance?>? HostOverlay;

    private IReadOnlyList<CollisionInstance>? _collision;

    public IReadOnlyList<CollisionInstance> RoomCollision => _collision ??= [Collision.GetCollision(Meta, Meta.NodeLayer)];
    public NodeData? NodeData => null;
}
