// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine reads each game file by its full path under Paths.FileSystem, asking HostReadFile first.
namespace MphRead;

public static partial class Read
{
    /// <summary>Asked first for every game file read, with the file's full path: bytes to use in its place, or null
    /// to read the file itself.</summary>
    public static Func<string, byte[]?>? HostReadFile;

    /// <summary>A game file by its path under the file-system root.</summary>
    public static byte[] ReadFile(string path)
    {
        string full = Paths.Combine(Paths.FileSystem, path);
        return HostReadFile?.Invoke(full) ?? File.ReadAllBytes(full);
    }
}
