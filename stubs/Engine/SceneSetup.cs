// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
using MphRead.Entities;

namespace MphRead;

public static partial class SceneSetup
{
    /// <summary>Called as a room loads, with its entities; returns the entities the room gets.</summary>
    public static Func<Scene, int, IReadOnlyList<EntityBase>, IReadOnlyList<EntityBase>>? HostExtraEntities;
}
