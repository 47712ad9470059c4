// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public abstract partial class EntityBase
{
    protected Scene _scene = null!;

    protected EntityBase(EntityType type) => Type = type;

    public int Id { get; set; } = -1;
    public EntityType Type { get; }
    public Vector3 Position { get; set; }

    public virtual void Initialize(Scene scene)
    {
        _scene = scene;
        Initialized = true;
    }

    /// <summary>One frame of this entity; false removes it from the scene.</summary>
    public virtual bool Process() => true;
}
