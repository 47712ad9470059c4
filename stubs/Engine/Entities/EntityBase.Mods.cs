// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
namespace MphRead.Entities;

public abstract partial class EntityBase
{
    /// <summary>Lets go of what the entity holds as it leaves the scene; the stand-in's entities hold nothing.</summary>
    public virtual void Destroy()
    {
    }
}
