// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine reads First Hunt's files from the folder FhFileSystem names; the program sets it to the folder
// the user's First Hunt files are in.
namespace MphRead;

public static partial class Paths
{
    /// <summary>The folder holding First Hunt's files (the cart's data folder).</summary>
    public static string FhFileSystem = "";
}
