// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
namespace MphRead;

public static partial class Read
{
    /// <summary>The entities of an entity file; the stand-in reads no entity files, so none.</summary>
    public static IReadOnlyList<Entity> GetEntitiesFromPath(string path, int layer, bool firstHunt, bool editor) => [];
}

public static partial class Paths
{
    /// <summary>The folders the engine reads from.</summary>
    public static IReadOnlyList<string> AllPaths => [FileSystem, FhFileSystem];
}
