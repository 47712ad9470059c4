// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. What a network match reads of the scene and the game state: the objectives and the mode's own tallies;
// and a fixed-point value.
using MphRead.Entities;

namespace MphRead;

public partial class Scene
{
    public IEnumerable<OctolithFlagEntity> GetOctolithFlagEntities() => _entities.OfType<OctolithFlagEntity>();

    public IEnumerable<NodeDefenseEntity> GetNodeDefenseEntities() => _entities.OfType<NodeDefenseEntity>();
}

public static partial class GameState
{
    /// <summary>The seat that is the prime hunter; -1 none.</summary>
    public static int PrimeHunter = -1;
    public static readonly float[] TeamTime = new float[Seats];
    public static readonly int[] KillStreak = new int[Seats];
}

/// <summary>A 20.12 fixed-point value.</summary>
