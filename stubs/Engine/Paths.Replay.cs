// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Files the engine reads from another place than the game's folder: a replay points a room's files at the
// copies kept with it. Keys are a file's path under the folder, as RedirectKey gives them.
namespace MphRead;

public static partial class Paths
{
    public static readonly Dictionary<int, string> Redirects = new();

    /// <summary>A path's key, whichever way its slashes lean or its letters are cased.</summary>
    public static int RedirectKey(string rel) => StringComparer.OrdinalIgnoreCase.GetHashCode(rel.Replace('\\', '/'));
}
