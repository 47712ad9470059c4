using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MphRecomp.Multiplayer;

namespace MphRecomp.Replay;

// Where replays live, how many are kept, and naming them.
public static class ReplayLibrary
{
    // How many of the most recent replays are kept; pinned and shared ones are not counted.
    public const int KeepRecent = 10;

    /// <summary>
    /// Files lists only names ending in this, so ".tmp" files are never listed or pruned.
    /// </summary>
    public const string Extension = ".mphreplay";

    public static string RecentDir(string dataDir) => Path.Combine(dataDir, "replays");                 // pruned to KeepRecent
    public static string PinnedDir(string dataDir) => Path.Combine(dataDir, "replays", "pinned");       // kept until you delete it
    public static string SharedDir(string dataDir) => Path.Combine(dataDir, "replays", "shared");       // handed over by someone else;
                                                                                                        // never pruned

    public static string Save(string dataDir, ReplayFile file, DateTime when)
    {
        ReplayData.ReplaysRoot = dataDir;
        string recent = RecentDir(dataDir);
        Directory.CreateDirectory(recent);
        string arena = MatchArenas.Find(file.Settings.Arena)?.InGameName ?? file.Settings.Arena;
        // The stem begins with a 15-character timestamp, which Describe and Rename parse back out.
        string stem = $"{when:yyyyMMdd-HHmmss} {file.Settings.Mode} {Clean(arena)}";
        string path = Path.Combine(recent, stem + Extension);
        // Collisions get " (2)", " (3)" and so on before the extension.
        int n = 2;
        while (File.Exists(path)) path = Path.Combine(recent, $"{stem} ({n++}){Extension}");    // same arena twice in one second
        // written to a temp file then moved, so a crash in the middle of writing one does not leave a
        // half-written file that then fails to open the next time around.
        string tmp = path + ".tmp";
        file.Save(tmp);
        File.Move(tmp, path);
        // Pruning runs after the move, so the new replay counts among the kept ones.
        Prune(dataDir);
        return path;
    }

    // keeps the newest `keep` in the recent folder and deletes the rest
    public static void Prune(string dataDir, int keep = KeepRecent)
    {
        // Order is by file name, not write time; the timestamp prefix makes that the newest first.
        foreach (string old in Recent(dataDir).Skip(keep))
        {
            // Only IOException is swallowed; other failures reach the caller.
            try { File.Delete(old); }
            catch (IOException) { }     // in use; leave it until next time
        }
    }

    public static IReadOnlyList<string> Recent(string dataDir) => Files(RecentDir(dataDir));
    public static IReadOnlyList<string> Pinned(string dataDir) => Files(PinnedDir(dataDir));
    public static IReadOnlyList<string> Shared(string dataDir) => Files(SharedDir(dataDir));

    // a replay someone shared: the same bytes on disk, but kept with the ones sent to you rather than with
    // yours, so your list stays yours.
    public static string SaveShared(string dataDir, byte[] bytes, string from)
    {
        // only whether it reads; the name it came with is not used
        ReplayFile.Read(new MemoryStream(bytes));
        // and the header, for the name the list shows
        var header = ReplayFile.ReadHeader(new MemoryStream(bytes), out _);
        string dir = SharedDir(dataDir);
        Directory.CreateDirectory(dir);
        // The receipt time is used, not the recording time, so shared replays sort by when they
        // arrived.
        string stem = $"{DateTime.Now:yyyyMMdd-HHmmss} " +
                      Clean($"{header.Settings.Mode} {header.Settings.Arena.ToLowerInvariant()} from {from}");
        string path = Path.Combine(dir, stem + Extension);
        int n = 2;
        while (File.Exists(path)) path = Path.Combine(dir, $"{stem} ({n++}){Extension}");
        // Same temp-then-move as Save, so a half-written file never carries the replay extension.
        File.WriteAllBytes(path + ".tmp", bytes);
        File.Move(path + ".tmp", path);
        return path;
    }

    // one of your own replays that came back another way (through the hub): kept with yours, as Save keeps them
    public static string SaveFork(string dataDir, byte[] bytes) => Save(dataDir, ReplayFile.Read(new MemoryStream(bytes)), DateTime.Now);

    /// <summary>
    /// Compares folders only, ordinally, so a path differing only in case counts as not shared.
    /// </summary>
    public static bool IsShared(string dataDir, string path)
        => string.Equals(Path.GetFullPath(Path.GetDirectoryName(path)!), Path.GetFullPath(SharedDir(dataDir)), StringComparison.Ordinal);

    // the replay you are most likely dropping in on, for one command that needs no name
    public static string? Newest(string dataDir) => Recent(dataDir).Concat(Pinned(dataDir))
        .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();

    public static string Pin(string dataDir, string path)
    {
        string dir = PinnedDir(dataDir);
        Directory.CreateDirectory(dir);
        string to = Path.Combine(dir, Path.GetFileName(path));
        // File.Move does not overwrite, so pinning a name that already exists in the pinned folder
        // throws.
        File.Move(path, to);
        return to;
    }

    public static string Unpin(string dataDir, string path)
    {
        string dir = RecentDir(dataDir);
        Directory.CreateDirectory(dir);
        string to = Path.Combine(dir, Path.GetFileName(path));
        File.Move(path, to);
        // The replay moved back is pruned straight away if it is older than the newest KeepRecent.
        Prune(dataDir);
        return to;
    }

    // Builds the whole list in the background, fire and forget, so the header reads are cached by the time
    // the list is asked for.
    public static void Preload(string dataDir) => System.Threading.Tasks.Task.Run(() => { try { List(dataDir); } catch (Exception) { } });
    public static IReadOnlyList<ReplayInfo> List(string dataDir)
    {
        ReplayData.ReplaysRoot = dataDir;
        var all = new List<ReplayInfo>();
        foreach (var (path, pinned) in Recent(dataDir).Select(p => (p, false)).Concat(Pinned(dataDir).Select(p => (p, true))))
            all.Add(Describe(path, pinned));
        foreach (string path in Shared(dataDir))
            all.Add(Describe(path, false) with { Shared = true });
        // Sorting by name alone interleaves the three folders by timestamp.
        return all
            .OrderByDescending(i => System.IO.Path.GetFileName(i.Path), StringComparer.Ordinal)
            .ToList();
    }

    // Reading and checking a replay costs tenths of a second each, and every listing was paying it for
    // all of them. A file does not change once it is written (a rename writes a new one), so the read is
    // kept by path and redone only when that path's write time or size differ.
    static readonly Dictionary<string, (long WhenTicks, long Length, ReplayFile File, int Offset)> s_headers = new(StringComparer.Ordinal);

    /// <summary>
    /// The read happens outside the lock, so two threads may both read one file; the later store
    /// wins, and both give the same result.
    /// </summary>
    static (ReplayFile File, int Offset) LoadHeaderCached(string path)
    {
        var info = new FileInfo(path);
        // Write time and length are taken before the read, so a change during it is caught on the
        // next call.
        long when = info.LastWriteTimeUtc.Ticks, length = info.Length;
        lock (s_headers)
            if (s_headers.TryGetValue(path, out var hit) && hit.WhenTicks == when && hit.Length == length)
                return (hit.File, hit.Offset);

        var file = ReplayFile.LoadHeader(path, out int offset);
        lock (s_headers) s_headers[path] = (when, length, file, offset);
        return (file, offset);
    }

    public static ReplayInfo Describe(string path, bool pinned)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        DateTime? started = name.Length >= 15 && DateTime.TryParseExact(name[..15], "yyyyMMdd-HHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;
        // Without a timestamp prefix the whole name becomes the title.
        string title = started == null ? name : name[15..].Trim();
        try
        {
            // the refusals that need only the settings, the same as at the start
            var (file, offset) = LoadHeaderCached(path);
            string? why = ReplayPlayer.CheckBeforeStart(file);
            // then the recorded data against the current simulation's fingerprint
            if (why == null && file.Data.Length > 0)
                why = ReplayData.Compare(file.Data, ReplayData.Fingerprint(file.Settings.Arena, file.Settings.Mode));
            // and outcomes: whether this run can be made to arrive where it recorded
            why ??= ReplayVerdict.Refused(path, file);
            return new ReplayInfo(path, pinned, started, title, file, offset, why);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // File is null here; the exception message stands as the reason, so callers must check
            // it before using File.
            return new ReplayInfo(path, pinned, started, title, null!, 0, ex.Message);
        }
    }

    // put the readable title back into the file name, keeping the timestamp in front so the list sorts the same
    public static string Rename(string path, string title)
    {
        string dir = Path.GetDirectoryName(path)!;
        string name = Path.GetFileNameWithoutExtension(path);
        string time = name.Length >= 15 && DateTime.TryParseExact(name[..15], "yyyyMMdd-HHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? name[..15] + " " : "";
        string clean = Clean(title);
        // A title that is empty after cleaning leaves the file as it was.
        if (clean.Length == 0) return path;
        string to = Path.Combine(dir, time + clean + Extension);
        int n = 2;
        // A name equal to the current path stops the loop, so renaming to the same title does not
        // move the file.
        while (File.Exists(to) && !string.Equals(to, path, StringComparison.Ordinal))
            to = Path.Combine(dir, $"{time}{clean} ({n++}){Extension}");
        if (!string.Equals(to, path, StringComparison.Ordinal)) File.Move(path, to);
        return to;
    }

    // a renamed replay is pinned if it is not already, so pruning does not throw it away
    public static string RenameAndKeep(string dataDir, string path, string title)
    {
        string renamed = Rename(path, title);
        // Pinning keeps the renamed file name.
        return IsPinned(dataDir, renamed) ? renamed : Pin(dataDir, renamed);
    }

    public static void Delete(string path) => File.Delete(path);

    public static bool IsPinned(string dataDir, string path)
        => string.Equals(Path.GetFullPath(Path.GetDirectoryName(path)!), Path.GetFullPath(PinnedDir(dataDir)), StringComparison.Ordinal);

    static IReadOnlyList<string> Files(string dir)
    {
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        return Directory.GetFiles(dir, "*" + Extension).OrderByDescending(Path.GetFileName, StringComparer.Ordinal).ToList();
    }

    static string Clean(string arena)
    {
        var s = new System.Text.StringBuilder(arena.Length);
        // Anything but letters, digits, space and hyphen becomes '_', so "a/b" turns into "a_b";
        // the result is then trimmed.
        foreach (char c in arena) s.Append(char.IsLetterOrDigit(c) || c == ' ' || c == '-' ? c : '_');
        return s.ToString().Trim();
    }
}
