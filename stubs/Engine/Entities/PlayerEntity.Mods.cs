// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial class PlayerEntity
{
    /// <summary>Asked for a bot's objective by its slot: where it heads when it would otherwise wander, or null.
    /// The stand-in's bots don't move.</summary>
    public static Func<int, Vector3?>? HostBotObjective;
}
