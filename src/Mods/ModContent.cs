namespace MphRecomp.Mods;

/// <summary>Mod assets: a mod's files/ folder beside its Lua. While any mod
/// carries files, a host read installed on MphRead's Read hands the game the mod's version of
/// a file under the game's file-system root, so the game data never changes on disk. Relative
/// paths only (files/&lt;path&gt; shows as &lt;path&gt;). Cosmetic mods may only replace text and
/// HUD pictures; a gameplay mod's file wins over a cosmetic one.</summary>
public static class ModContent
{
    /// <summary>The folder under a mod's own folder.</summary>
    public const string FolderName = "files";

    /// <summary>What a cosmetic mod may replace: text (stringTables*) and HUD pictures (hud/).
    /// Everything else under files/ is skipped with a note.</summary>
    public static readonly string[] CosmeticFolders = { "stringtables", "hud/" };

    /// <summary>
    /// Both maps use Key() form for their keys. A mount swaps in a new dictionary rather than
    /// editing the old one.
    /// </summary>
    private static Dictionary<string, (string Path, string Mod)> _cosmetic = new();
    private static Dictionary<string, (string Path, string Mod)> _play = new();
    /// <summary>
    /// Null when no mod carries files or the file-system root is not set. HostRead treats null as "read from disc".
    /// </summary>
    private static string? _root;

    public static int CosmeticCount => _cosmetic.Count;
    public static int GameplayCount => _play.Count;

    /// <summary>Whether a relative path is content a cosmetic mod may replace.</summary>
    public static bool CosmeticAllowed(string rel)
    {
        // Key lowercases, so every CosmeticFolders prefix must stay lowercase. "stringtables" has
        // no slash, so it matches files as well as folders starting with that name.
        var key = Key(rel);
        return CosmeticFolders.Any(f => key.StartsWith(f, StringComparison.Ordinal));
    }

    /// <summary>Cosmetic mod set: each path under files/ the mods carry (keys lowercase,
    /// slash-separated, relative to files/). Later mod wins; note(mod, text) says what
    /// was skipped.</summary>
    public static void MountCosmetic(IEnumerable<ModEntry> mods, Action<string, string>? note = null)
    {
        _cosmetic = Index(mods, true, note);
        // Install runs after every mount, so the hook follows the current counts.
        Install();
    }

    /// <summary>Gameplay mod set, indexed the same way with no folder limits.</summary>
    public static void MountGameplay(IEnumerable<ModEntry> mods, Action<string, string>? note = null)
    {
        _play = Index(mods, false, note);
        Install();
    }

    public static void Clear()
    {
        _cosmetic = new();
        _play = new();
        Install();
    }

    /// <summary>The mod's version of a relative path (gameplay wins), else the game's own file
    /// under the file-system root; null when neither exists.</summary>
    public static byte[]? Read(string rel)
    {
        var path = Find(Key(rel));
        if (path != null)
            return File.ReadAllBytes(path);
        // With no file-system root there is nothing to fall back on.
        if (string.IsNullOrEmpty(MphRead.Paths.FileSystem))
            return null;
        try
        {
            var disc = MphRead.Paths.Combine(MphRead.Paths.FileSystem, rel);
            // rel may hold "..". The resolved path must still lie under the root, or null is
            // returned.
            return IsUnder(Path.GetFullPath(disc), BaseRoot()) && File.Exists(disc)
                ? File.ReadAllBytes(disc)
                : null;
        }
        catch (Exception)
        {
            // A bad path or an IO failure answers null, the same as a missing file.
            return null;
        }
    }

    /// <summary>The id of the mod supplying a relative path, or null. Gameplay wins.</summary>
    public static string? SourceMod(string rel)
    {
        var key = Key(rel);
        if (_play.TryGetValue(key, out var play))
            return play.Mod;
        return _cosmetic.TryGetValue(key, out var cosmetic) ? cosmetic.Mod : null;
    }

    private static void Install()
    {
        // The host read is only installed while some mod carries files and the root is set.
        _root = _cosmetic.Count + _play.Count > 0 && !string.IsNullOrEmpty(MphRead.Paths.FileSystem) ? BaseRoot() : null;
        // Clearing the hook lets the game read from disc as before.
        MphRead.Read.HostReadFile = _root != null ? HostRead : null;
    }

    /// <summary>The game's file-system root, ending in a separator.</summary>
    private static string BaseRoot() =>
        Path.GetFullPath(MphRead.Paths.FileSystem)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

    /// <summary>A read inside the game's file-system root through a mod's file; null means a
    /// disc read.</summary>
    private static byte[]? HostRead(string fullPath)
    {
        if (_root == null) return null;
        string full;
        try { full = Path.GetFullPath(fullPath); }
        catch { return null; }
        // Paths outside the root give null and go to the disc read.
        if (!full.StartsWith(_root, StringComparison.OrdinalIgnoreCase)) return null;
        // The tail after the root becomes a key in the same form Index builds.
        var path = Find(Key(full[_root.Length..]));
        return path != null ? File.ReadAllBytes(path) : null;
    }

    private static string? Find(string key)
    {
        if (_play.TryGetValue(key, out var play))
            return play.Path;
        return _cosmetic.TryGetValue(key, out var cosmetic) ? cosmetic.Path : null;
    }

    /// <summary>
    /// For example, "\Hud\Icon.BMP" becomes "hud/icon.bmp".
    /// </summary>
    private static string Key(string rel) =>
        rel.Replace('\\', '/').TrimStart('/').ToLowerInvariant();

    private static bool IsUnder(string full, string root) =>
        full.StartsWith(root, StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, (string Path, string Mod)> Index(
        IEnumerable<ModEntry> mods, bool cosmetic, Action<string, string>? note)
    {
        // Ordinal is enough because Key already lowercases.
        var map = new Dictionary<string, (string Path, string Mod)>(StringComparer.Ordinal);
        if (mods == null) return map;
        foreach (var mod in mods)
        {
            if (mod.Folder == null) continue;
            var dir = Path.Combine(mod.Folder, FolderName);
            if (!Directory.Exists(dir)) continue;
            var root = Path.GetFullPath(dir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var skipped = 0;
            string? why = null;
            foreach (var path in Directory.EnumerateFiles(root, "*",
                                    SearchOption.AllDirectories))
            {
                var full = Path.GetFullPath(path);
                if (!IsUnder(full, root)) continue;
                var key = Key(full[root.Length..]);
                // Cosmetic mods: only text and HUD pictures; every other game file is skipped.
                if (cosmetic && !CosmeticFolders.Any(f => key.StartsWith(f, StringComparison.Ordinal)))
                {
                    skipped++;
                    // Only the first skipped key is kept, as the example in the note.
                    why ??= key;
                    continue;
                }
                // A later mod in the list overwrites an earlier one's entry for the same key.
                map[key] = (full, mod.Manifest.Id);
            }
            // One note per mod, not one per skipped file.
            if (skipped > 0)
                note?.Invoke(mod.Manifest.Id,
                    $"{skipped} file(s) under {FolderName}/ skipped (e.g. {why}): a cosmetic mod may only " +
                    "replace text (stringTables*) and HUD pictures (hud/); make it a gameplay mod to replace other " +
                    "game files");
        }
        return map;
    }
}
