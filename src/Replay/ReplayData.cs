using MphRead;
using MphRecomp.Arenas;

namespace MphRecomp.Replay;

// a replay has to simulate against the recording's world. the arena fingerprint reads through the
// same path resolution the arena load reads, so a difference in it is a difference in the world.

public static class ReplayData
{
    // where the kept copies live: null keeps them beside the game files; otherwise they go under
    // replays/data in this root
    public static string? ReplaysRoot;
    public static string KeepDir => ReplaysRoot == null ? InternalKeepDir
        : Path.Combine(ReplaysRoot, "replays", "data");
    // beside the FileSystem tree, not inside it
    private static string InternalKeepDir => Path.Combine(Path.GetDirectoryName(
        Paths.FileSystem.TrimEnd('/', '\\')) ?? Paths.FileSystem, "replaydata");

    private static string? KeptFile(string what, string value)
    {
        // Only collision and bot-path files are copied, and a missing file has nothing to copy.
        if (Array.IndexOf(s_kept, what) < 0 || value == "missing")
        {
            return null;
        }
        // The value holds a '/', so "1f2e3d4c/4096" for collision becomes
        // "collision_1f2e3d4c_4096.bin".
        string name = what + "_" + value.Replace('/', '_') + ".bin";
        // KeepDir is searched first, but copies kept beside the game files are still found after
        // ReplaysRoot is set.
        foreach (string dir in new[] { KeepDir, InternalKeepDir })
        {
            string path = Path.Combine(dir, name);
            if (File.Exists(path))
            {
                return path;
            }
        }
        return null;
    }

    // the files a kept copy can stand in for
    private static readonly string[] s_kept = ["collision", "nodes"];

    // copies of the files the recording's world read, named by their fingerprint part so no two
    // recordings clash
    public static void Keep(string arena, GameMode mode, string print)
    {
        RoomMetadata? meta = Metadata.GetRoomByName(arena).Item1;
        if (meta == null)
        {
            return;
        }
        var parts = Parse(print);
        try
        {
            foreach ((string what, string? rel) in RelPaths(meta, mode))
            {
                // A kept copy is named by its fingerprint value, so an existing one already holds
                // the same contents and is not copied again.
                if (rel == null || !parts.TryGetValue(what, out string? value)
                    || value == "missing" || KeptFile(what, value) != null)
                {
                    continue;
                }
                Directory.CreateDirectory(KeepDir);
                string dest = Path.Combine(KeepDir, what + "_" + value.Replace('/', '_') + ".bin");
                // Copying to a temporary name and then moving means KeptFile never finds a
                // half-written copy under the final name if the copy fails partway.
                File.Copy(Source(meta, what, rel), dest + ".tmp", overwrite: true);
                File.Move(dest + ".tmp", dest, overwrite: true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // a lost copy only means a replay of this play cannot be checked; the play goes on
        }
    }

    // points the loads at kept copies wherever this device's files differ from the recording's;
    // disposing the result clears the redirects
    public static IDisposable Use(string recorded, string arena, GameMode mode)
    {
        // Redirects left by an earlier Use are dropped first, so each playback sees only its own.
        Paths.Redirects.Clear();
        RoomMetadata? meta = Metadata.GetRoomByName(arena).Item1;
        if (meta != null && recorded.Length > 0)
        {
            var r = Parse(recorded);
            var hereParts = Parse(Fingerprint(arena, mode));
            foreach ((string what, string? rel) in RelPaths(meta, mode))
            {
                // A part the recording lacks, or one that already matches this device, needs no
                // redirect.
                if (rel == null || !r.TryGetValue(what, out string? value)
                    || hereParts.TryGetValue(what, out string? here) && here == value)
                {
                    continue;
                }
                string? kept = KeptFile(what, value);
                // Without a kept copy the load reads this device's file, and Compare reports the
                // difference.
                if (kept != null)
                {
                    Paths.Redirects[Paths.RedirectKey(rel)] = kept;
                }
            }
        }
        return new Clear();
    }
    /// <summary>
    /// This clears every redirect, not only the ones this Use set.
    /// </summary>
    private sealed class Clear : IDisposable { public void Dispose() => Paths.Redirects.Clear(); }

    private static IEnumerable<(string What, string? Rel)> RelPaths(RoomMetadata meta, GameMode mode)
    {
        yield return ("collision", meta.CollisionPath);
        yield return ("nodes", NodePath(meta, mode));
    }

    // where the load reads the file from: collision for FH and hybrid rooms comes from the FH tree
    private static string Source(RoomMetadata meta, string what, string rel)
        => Paths.Combine(what == "collision" && (meta.FirstHunt || meta.Hybrid)
            ? Paths.FhFileSystem : Paths.FileSystem, rel);

    private static string? NodePath(RoomMetadata meta, GameMode mode)
    {
        // CTF in rooms with an override and these custom modes in this room read a different node
        // file, and the fingerprint and the copies must use the same one.
        if (mode == GameMode.SurvivalCtf && Metadata.CtfNodeDataOverrides.TryGetValue(meta.Id, out string? ovr))
        {
            return ovr;
        }
        if ((mode == GameMode.SurvivalCustomKOTH || mode == GameMode.SurvivalCustomSoccer
            || mode == GameMode.SurvivalCustomHunters || mode == GameMode.SurvivalCustomBounty) && meta.Id == 107)
        {
            return "levels\\nodeData\\mp14_KOTH_node.bin";
        }
        return meta.NodePath;
    }

    // key=value parts separated by ';'
    private static Dictionary<string, string> Parse(string print)
    {
        var parts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string item in print.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = item.IndexOf('=');
            if (eq > 0)
            {
                // Only the first '=' splits, a later duplicate key wins, and items with no key are
                // dropped.
                parts[item[..eq]] = item[(eq + 1)..];
            }
        }
        return parts;
    }

    private static readonly Dictionary<string, (long Ticks, long Size, string Part)> s_parts
        = new(StringComparer.Ordinal);

    private static string Part(string what, string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return what + "=missing";
        }
        long ticks = info.LastWriteTimeUtc.Ticks;
        long size = info.Length;
        lock (s_parts)
        {
            // A cached part is reused only while the file's write time and size are unchanged,
            // which saves rereading the file for every fingerprint.
            if (s_parts.TryGetValue(path, out var hit) && hit.Ticks == ticks && hit.Size == size)
            {
                return what + hit.Part;
            }
        }
        byte[] data = File.ReadAllBytes(path);
        // The CRC is 8 lowercase hex digits, followed by the byte count, as in "=0000abcd/512".
        string built = $"={ReplayFile.Crc32(data):x8}/{data.Length}";
        lock (s_parts)
        {
            s_parts[path] = (ticks, size, built);
        }
        return what + built;
    }

    // one entry per file that shapes the run, in a fixed order
    public static string Fingerprint(string arena, GameMode mode)
    {
        RoomMetadata? meta = Metadata.GetRoomByName(arena).Item1;
        if (meta == null)
        {
            // An unknown arena gives an empty fingerprint, which Use skips and Compare accepts
            // because it has no parts.
            return "";
        }
        var parts = new List<string>();
        // the entity file, when the room has one, from the tree the room load reads it from
        if (meta.EntityPath != null)
        {
            parts.Add(Part("entities", Paths.Combine(meta.FirstHunt ? Paths.FhFileSystem : Paths.FileSystem,
                meta.EntityPath)));
        }
        parts.Add(Part("collision", Paths.Combine(meta.FirstHunt || meta.Hybrid ? Paths.FhFileSystem : Paths.FileSystem,
            meta.CollisionPath)));
        string? nodes = NodePath(meta, mode);
        if (nodes != null)
        {
            parts.Add(Part("nodes", Paths.Combine(Paths.FileSystem, nodes)));
        }
        string? placed = PlacedPickups.FileFingerprint(meta.Id);
        if (placed != null)
        {
            // This part names no file, so it never has a kept copy and any mismatch is reported.
            parts.Add("placed=" + placed);
        }
        return string.Join(';', parts);
    }

    // null when every part the recording names matches this device's world or has a kept copy;
    // otherwise the reason it does not
    public static string? Compare(string recorded, string here)
    {
        var r = Parse(recorded);
        var h = Parse(here);
        foreach ((string key, string value) in r)
        {
            // Only the recording's parts are checked, so a part present only on this device does
            // not count as a mismatch.
            if (!h.TryGetValue(key, out string? mine) || mine != value)
            {
                if (KeptFile(key, value) != null)
                {
                    continue; // a kept copy of the recording's file stands in
                }
                string what = key switch
                {
                    "collision" => "collision",
                    "nodes" => "bot paths",
                    "entities" => "objects",
                    "placed" => "placed spawns and pickups",
                    _ => key,
                };
                return mine == "missing"
                    ? "this arena's " + what + " file is missing on this device"
                    : "this arena's " + what + " file on this device differs from the recording's (another import or game version)";
            }
        }
        return null;
    }
}
