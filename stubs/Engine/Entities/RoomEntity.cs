// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The room a scene has loaded.
namespace MphRead.Entities;

public partial class RoomEntity : EntityBase
{
    public RoomEntity(RoomMetadata meta) : base(EntityType.Room)
    {
        Meta = meta;
        SetUpModel(meta.Name);
    }

    public RoomMetadata Meta { get; }
}
