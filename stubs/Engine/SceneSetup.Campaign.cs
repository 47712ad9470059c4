// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
using MphRead.Entities;

namespace MphRead;

public static partial class SceneSetup
{
    /// <summary>Loads the models and animations a spawner's enemies need; the stand-in draws nothing, so none.</summary>
    public static void LoadEnemyResources(EnemySpawnEntity spawner, Scene scene)
    {
    }
}
