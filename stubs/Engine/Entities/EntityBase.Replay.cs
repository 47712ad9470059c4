// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Whether an entity takes part in the frame, and whether it has been set up in its scene.
namespace MphRead.Entities;

public abstract partial class EntityBase
{
    public bool Active { get; set; } = true;

    public bool Initialized => _scene != null;
}
