// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. An enemy in the room: its kind, its health and the spawner that owns it.
namespace MphRead.Entities;

public readonly record struct EnemyInstanceEntityData(EnemyType Type, EntityBase? Spawner);

/// <summary>A node of the room's model an entity is placed under: its room part, and the part's first child.</summary>
public readonly struct NodeRef
{
    public static readonly NodeRef None = new(-1, -1, 0);

    public NodeRef(int partIndex, int nodeIndex, int modelIndex) => (PartIndex, NodeIndex, ModelIndex) = (partIndex, nodeIndex, modelIndex);

    public readonly int PartIndex;
    public readonly int NodeIndex;
    public readonly int ModelIndex;
}

public partial class EnemyInstanceEntity : EntityBase
{
    public EnemyInstanceEntity(EnemyInstanceEntityData data, NodeRef nodeRef, Scene scene) : base(EntityType.EnemyInstance)
    {
        EnemyType = data.Type;
        Owner = data.Spawner;
        _scene = scene;
    }

    public EnemyType EnemyType { get; }
    public EntityBase? Owner { get; }
    protected ushort _health;
    protected ushort _healthMax;
    public int Health => _health;
    public int HealthMax => _healthMax;
}
