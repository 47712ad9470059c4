// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine reads the game's files from the folder FileSystem names; the program sets it to the folder the
// user's game files are in.
namespace MphRead;

public static partial class Paths
{
    /// <summary>The folder holding the game's files.</summary>
    public static string FileSystem = "";

    public static string Combine(string path1, string path2) => Path.Combine(path1, path2);
}
