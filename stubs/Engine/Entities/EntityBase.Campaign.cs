// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. An entity's node, colour, whether it is active and set up, and what the targeting and the program ask of it.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public abstract partial class EntityBase
{
    protected EntityBase(EntityType type, Scene scene) : this(type) => _scene = scene;

    public NodeRef NodeRef { get; set; } = NodeRef.None;
    public int Recolor { get; set; }
    public bool Active { get; private set; } = true;
    /// <summary>Whether the entity has been set up in its scene; the program clears it to have it set up again.</summary>
    public bool Initialized { get; set; }

    public void SetActive(bool active) => Active = active;

    public virtual bool GetTargetable() => false;

    public virtual void GetPosition(out Vector3 position) => position = Position;
}
