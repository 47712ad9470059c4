namespace MphRecomp.Assets;

/// <summary>The project's asset folders as one file system: a relative path is read from the first folder that
/// has it.</summary>
public sealed class AssetVfs
{
    private readonly string[] _roots;

    public AssetVfs(params string[] roots) => _roots = roots;

    /// <summary>The file's bytes, or null when no folder has it (a path leading out of its folder counts as none).</summary>
    public byte[]? ReadAllBytes(string path)
    {
        foreach (string root in _roots)
        {
            string dir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(dir, path));
            if (full.StartsWith(dir, StringComparison.Ordinal) && File.Exists(full)) return File.ReadAllBytes(full);
        }
        return null;
    }
}
