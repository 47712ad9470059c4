using System.Security.Cryptography;
using System.Text;

namespace MphRecomp.Mods;

/// <summary>One installed mod: its manifest and its folder under mods/. A folder whose mod.json can't be used
/// stays listed with the reason in LoadProblem.</summary>
public sealed class ModEntry
{
    public ModManifest Manifest { get; init; } = new();
    public string Folder { get; init; } = "";
    public string? LoadProblem { get; init; }

    /// <summary>A file of the mod's own folder as text (a relative path), or null when it isn't there or lies
    /// outside the folder.</summary>
    public string? ReadFile(string rel)
    {
        string root = Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, rel));
        return full.StartsWith(root, StringComparison.Ordinal) && File.Exists(full) ? File.ReadAllText(full) : null;
    }

    /// <summary>The entry script's text.</summary>
    public string ReadSource() => File.ReadAllText(Path.Combine(Folder, Manifest.Entry));

    /// <summary>SHA-256 over every file of the folder (relative path and bytes, in path order), lowercase hex: equal
    /// exactly when the mod's bytes are.</summary>
    public string ComputeSha()
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (string rel in Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories)
                     .Select(f => Path.GetRelativePath(Folder, f).Replace('\\', '/')).Order(StringComparer.Ordinal))
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(Folder, rel));
            sha.AppendData(Encoding.UTF8.GetBytes(rel + "\n" + bytes.Length + "\n"));
            sha.AppendData(bytes);
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }
}
