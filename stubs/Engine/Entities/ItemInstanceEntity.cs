// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A pickup lying in the room.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial class ItemInstanceEntity : EntityBase
{
    /// <summary>Asked for the model of a pickup of a type at a position: a model name, or null for the type's own.</summary>
    public static Func<ItemType, Vector3, string?>? HostItemModel;

    public ItemInstanceEntity(ItemType itemType) : base(EntityType.ItemInstance) => ItemType = itemType;

    public ItemType ItemType { get; }
}
