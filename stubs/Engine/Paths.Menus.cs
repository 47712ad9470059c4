// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
namespace MphRead;

public static partial class Paths
{
    /// <summary>The key of the copy of the game whose files the engine reads; null until one is read.</summary>
    public static string? MphKey;
}
