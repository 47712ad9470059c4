// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The reader of the game's files and models.
namespace MphRead;

public static partial class Read
{
    /// <summary>Asked for extra recolours as a model's recolours are built: the model's name and its own recolours
    /// in, the recolours to append (or null) out.</summary>
    public static Func<string, IReadOnlyList<Recolor>, IEnumerable<Recolor>?>? HostExtraRecolors;

    /// <summary>Drops a loaded model so that its next load builds it again.</summary>
    public static void RemoveModel(string name, bool resetProgs)
    {
        lock (_modelCache)
        {
            _modelCache.Remove(name);
        }
    }
}
