namespace MphRecomp.Replay;

/// <summary>Getting a host's replay file ready to watch: building the sidecar of keyframes a watcher
/// joins it at.</summary>
public static class ReplayPrep
{
    /// <summary>A keyframe every this many steps.</summary>
    public const int Every = 60;
    /// <summary>A whole keyframe every this many steps; the ones between are written against the last whole one.</summary>
    public const int WholeEvery = 600;
    /// <summary>Shorter recordings get no sidecar.</summary>
    public const int MinSteps = 600;
    public const string Extension = ".mphkf";
    public const int KeySteps = 300;
    public const ulong HashSeed = 14695981039346656037;
    /// <summary>How much of the keyframe cache is kept.</summary>
    public const long KeepBytes = 200L * 1024 * 1024;
    public static string Dir(string dataDir) => Path.Combine(dataDir, "replays", "keyframes");
    /// <summary>The builds of MphRead's module and of this one: two processes only produce
    /// interchangeable keyframes if they agree on both.</summary>
    public static string BuildId { get; } = string.Join("+",
        typeof(MphRead.Scene).Module.ModuleVersionId.ToString("N")[..12],
        typeof(ReplayPrep).Module.ModuleVersionId.ToString("N")[..12]);
    /// <summary>Which keyframe file a recording gets: the BuildId plus a hash of what decides how the
    /// match runs: its build, seeds, data, setup and first steps.</summary>
    public static string Key(ReplayFile file)
    {
        // FNV-1a over the build, the seeds, the data, the setup and the step checksums.
        ulong h = HashSeed;
        static void Mix(ReadOnlySpan<byte> b, ref ulong h)
        {
            foreach (byte x in b)
                h = (h ^ x) * 1099511628211;
        }
        Mix(System.Text.Encoding.UTF8.GetBytes(BuildId), ref h);
        Mix(System.Text.Encoding.UTF8.GetBytes(file.Build), ref h);
        Mix(BitConverter.GetBytes(file.Rng1), ref h);
        Mix(BitConverter.GetBytes(file.Rng2), ref h);
        Mix(BitConverter.GetBytes(file.AiAspect), ref h);
        Mix(System.Text.Encoding.UTF8.GetBytes(file.Data), ref h);
        // the setup the match starts from: the arena, the mode and how many played; then the
        // checksums of the first steps
        Mix(System.Text.Encoding.UTF8.GetBytes(file.Settings.Arena + "/" + file.Settings.Mode + "/" + file.Settings.Players.Count), ref h);
        // Only the first 300 checksums count. A recording that grows past them keeps its key, so
        // the live copy and the final file map to the same sidecar. A streamed head always holds
        // at least 300 steps.
        int n = Math.Min(KeySteps, file.Steps.Count);
        for (int i = 0; i < n; i++)
            Mix(BitConverter.GetBytes(file.Steps[i].Checksum), ref h);
        return h.ToString("x16");
    }
    /// <summary>The hash of all the file's steps.</summary>
    public static ulong StepsHash(ReplayFile file) => PrefixHash(file, file.Steps.Count);
    /// <summary>One more step on the hash: FNV-1a over the four bytes of its checksum.</summary>
    public static ulong HashStep(ulong h, uint checksum)
    {
        for (int i = 0; i < 4; i++)
            h = (h ^ unchecked((byte)(checksum >> (8 * i)))) * 1099511628211;
        return h;
    }
    public static ulong PrefixHash(ReplayFile file, int steps)
    {
        ulong h = HashSeed;
        for (int i = 0; i < steps; i++)
            h = HashStep(h, file.Steps[i].Checksum);
        return h;
    }
    /// <summary>
    /// The steps-hash at every keyframe step from zero:
    /// index <c>k</c> is the hash of the first <c>k * Every</c> steps.
    /// </summary>
    public static ulong[] PrefixHashes(ReplayFile file)
    {
        int n = file.Steps.Count;
        // One entry per whole Every steps, plus step 0. For example, 150 steps give 3 entries (0,
        // 60, 120); the last 30 steps are in none.
        var hashes = new ulong[n / Every + 1];
        ulong h = HashSeed;
        hashes[0] = h;
        for (int i = 0; i < n; i++)
        {
            h = HashStep(h, file.Steps[i].Checksum);
            if ((i + 1) % Every == 0)
                hashes[(i + 1) / Every] = h;
        }
        return hashes;
    }
    /// <summary>Where a recording's sidecar goes.</summary>
    public static string SidecarPath(string dataDir, ReplayFile file) => Path.Combine(Dir(dataDir), Key(file) + Extension);
    /// <summary>A recording worth making a sidecar of: long enough, and not modded.</summary>
    public static bool Worth(ReplayFile file) => file.Steps.Count >= MinSteps && file.Mods.Count == 0;
    /// <summary>Whether a recording's sidecar still has to be prepared: not if one already covers it
    /// (a live prepare always goes on), nor while another process holds its lock.</summary>
    /// <param name="file">the recording the sidecar has to cover; without it, a complete sidecar will do.</param>
    public static bool NeedsPrep(string path, ReplayFile file = null, bool live = false)
    {
        try
        {
            using KeyframeSidecar side = KeyframeSidecar.Open(path);
            // A failure to open or read the sidecar is taken as nothing to prepare.
            if (!live && side != null && (file != null ? side.Covers(file) : side.Complete))
                return false;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        if (!File.Exists(path))
            return true;
        // A sidecar that exists but doesn't cover the recording is prepared, unless another
        // process holds its lock.
        return !Busy(path);
    }
    /// <summary>Whether another process holds the lock of this sidecar.</summary>
    public static bool Busy(string path)
    {
        try
        {
            // OpenOrCreate leaves a .lock file behind even when no prepare runs. The lock is free
            // only if this process can open it with no sharing.
            using (new FileStream(Path.ChangeExtension(path, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                return false;
        }
        catch (DirectoryNotFoundException) { return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
    /// <summary>Start a live prepare now, or, if an earlier prepare of the match holds the lock, once it
    /// lets go, waiting at most <paramref name="waitMs"/>.</summary>
    /// <param name="start">What starts it: on the caller's thread now, or on a pool thread later.</param>
    public static void StartLive(string sidecar, Action start, Action<string> log = null, int waitMs = 45000)
    {
        // When the lock is free, start runs on the caller's thread and its exceptions reach the
        // caller. Later, they are only logged.
        if (!Busy(sidecar))
        {
            start();
            return;
        }
        log?.Invoke("keyframes: an earlier prepare of this match is finishing; this one goes on from it when it's done");
        _ = Task.Run(async () =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < waitMs)
            {
                // The lock is asked for every 250 ms until waitMs has passed.
                await Task.Delay(250);
                if (!Busy(sidecar))
                {
                    try { start(); }
                    catch (Exception ex) { log?.Invoke("no live keyframes for this match: " + ex.Message); }
                    return;
                }
            }
            log?.Invoke($"no live keyframes for this match: the earlier prepare held it {waitMs / 1000} s");
        });
    }
    public static void Prune(string dataDir, long keepBytes = KeepBytes)
    {
        try
        {
            string keyframes = Dir(dataDir);
            if (!Directory.Exists(keyframes))
                return;
            long used = 0;
            // Newest first: files are kept until their running total passes keepBytes. The file
            // that passes it, and every older one, is deleted. With 200 MB kept and files of 150,
            // 40 and 30 MB, the 30 MB one goes.
            foreach (var fi in new DirectoryInfo(keyframes)
                .GetFiles("*" + Extension).OrderByDescending(f => f.LastWriteTimeUtc))
            {
                used += fi.Length;
                if (used > keepBytes)
                {
                    try
                    {
                        fi.Delete();
                        // File.Delete doesn't throw on a missing file, so a sidecar without a
                        // lock, walk or viewer file still goes.
                        File.Delete(Path.ChangeExtension(fi.FullName, ".lock"));
                        File.Delete(ReplayKeyframes.WalkPath(fi.FullName));
                        File.Delete(fi.FullName + ".walk-viewer");
                    }
                    catch (IOException) { /* in use, or again next time round */ }
                }
            }
            string feeds = ReplayFeed.Dir(dataDir);
            if (Directory.Exists(feeds))
            {
                // a replay's feed files go once they're a day old
                foreach (var fi in new DirectoryInfo(feeds).GetFiles())
                {
                    // Any file in the feeds folder last written a day or more ago is deleted.
                    if (fi.LastWriteTimeUtc <= DateTime.UtcNow.AddDays(-1))
                    {
                        try { fi.Delete(); }
                        catch (IOException) { /* a watcher still on it, or again next time round */ }
                    }
                }
            }
        }
        catch (Exception) { /* it's a cache; a file that won't go stays until next time round */ }
    }
    /// <summary>Keyframes are Brotli-compressed, at its fastest level.</summary>
    public static byte[] Compress(byte[] data)
    {
        var ms = new MemoryStream(data.Length / 4 + 64);
        using (var br = new System.IO.Compression.BrotliStream(ms, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            br.Write(data);
        return ms.ToArray();
    }
    public static byte[] Decompress(byte[] data, int rawLength)
    {
        var raw = new byte[rawLength];
        using var br = new System.IO.Compression.BrotliStream(new MemoryStream(data, writable: false),
            System.IO.Compression.CompressionMode.Decompress);
        int at = 0;
        while (at < rawLength)
        {
            int rn = br.Read(raw, at, rawLength - at);
            // A stream that ends before rawLength bytes counts as a broken keyframe. Bytes past
            // rawLength are not read.
            if (rn <= 0)
                throw new InvalidDataException("short keyframe");
            at += rn;
        }
        return raw;
    }
    /// <summary>Prepare the sidecar of a recording, through to its end.</summary>
    /// <param name="path"><see cref="SidecarPath"/>; one prepare at a time holds its lock.</param>
    /// <param name="cancel">Asked before every step: true stops the prepare.</param>
    /// <param name="more">Asked when the player has played all the recording has: true when more steps
    /// were added to it.</param>
    /// <returns><c>null</c> when the sidecar is written or already covered the recording; anything else is why not.</returns>
    public static string Run(ReplayFile file, string path, Func<bool> cancel = null, Func<bool> more = null,
        Action<string> log = null)
    {
        string refused = ReplayPlayer.CheckBeforeStart(file);
        if (refused != null)
            return "refused: " + refused;
        // The folder has to exist before the lock file can be created in it.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // the .lock file, held open with FileShare.None, is the lock: two prepares of the same match
        // never run at once, and the kernel drops it with a process that's killed.
        FileStream guard;
        try
        {
            guard = new FileStream(Path.ChangeExtension(path, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return "another process is preparing it";
        }
        using (guard)
        {
            // a fresh prepare whose sidecar already covers the recording has nothing to do
            if (more == null)
            {
                var existing = KeyframeSidecar.Open(path);
                if (existing != null)
                {
                    bool complete = existing.Covers(file);
                    existing.Dispose();
                    if (complete)
                        return null;
                }
            }
            string result = RunLocked(file, path, cancel, more, log, resume: true, out bool resumed);
            // Only a resumed run that ended with "differs" is tried again, from step 0 without
            // resuming. There the sidecar is written fresh.
            if (resumed && result is { } stopped && stopped.StartsWith("differs", StringComparison.Ordinal))
            {
                log?.Invoke("the resumed prepare stopped (" + stopped + "): from step 0");
                return RunLocked(file, path, cancel, more, log, resume: false, out _);
            }
            return result;
        }
    }

    /// <summary>
    /// Where a resumed prepare goes on: the last whole keyframe of the old sidecar whose hashes the
    /// recording still matches. -1 if the old sidecar can't host the run: then the prepare starts
    /// from step 0.
    /// </summary>
    private static int ResumeStep(KeyframeSidecar old, SimSnapshot.KeyframeBase kbase, ReplayFile file, Func<bool> more)
    {
        // the old sidecar has to have been built on the same base
        if (old.ObjectCount != kbase.ObjectCount || old.LeafCount != kbase.LeafCount
            || old.Signature != kbase.Signature)
            return -1;
        // a keyframe past the recording's end can only be checked once the recording has grown that
        // far: ask for more until it has, or until there's no more
        int eligible = old.LastWholeStep;
        // With no whole keyframe past step 0 there is nothing to go on from.
        if (eligible <= 0)
            return -1;
        // Blocks for as long as more() keeps adding steps short of that keyframe.
        while (more != null && file.Steps.Count < eligible && more())
        {
        }
        return old.LastWhole(PrefixHashes(file));
    }

    private static string RunLocked(ReplayFile file, string path, Func<bool> cancel, Func<bool> more,
        Action<string> log, bool resume, out bool resumed)
    {
        resumed = false;
        var player = new ReplayPlayer(file);
        var host = player.Start(collectDrawItems: false, 256, 192);
        try
        {
            string refused = player.CheckAfterStart();
            if (refused != null)
                return "refused: " + refused;
            SimSnapshot.KeyframeBase kbase = ReplayCheckpoints.KeyframeBase(host);
            var writer = new SimSnapshot.KeyframeWriter(kbase);
            SimSnapshot prev = kbase.Snap;
            SimSnapshot full = null;
            KeyframeSidecar side = null;
            if (resume)
            {
                KeyframeSidecar old = KeyframeSidecar.Open(path);
                if (old != null)
                {
                    using (old)
                    {
                        int at = ResumeStep(old, kbase, file, more);
                        // At step 0, or at -1, the prepare starts a fresh sidecar.
                        if (at > 0)
                        {
                            var hashes = PrefixHashes(file);
                            // the keyframe has to load in this build: one that doesn't sends the
                            // prepare back to step 0
                            string failure = new SimSnapshot.KeyframeLoader(kbase, null).Load(old.Read(at, hashes));
                            if (failure != null)
                            {
                                // Set even on failure, so Run knows to start again from step 0.
                                resumed = true;
                                return $"differs: the keyframe at step {at} didn't load ({failure})";
                            }
                            player.Rewind(at);
                            resumed = true;
                            log?.Invoke($"going on from the keyframe at step {at} (of {old.Count} prepared)");
                        }
                    }
                    if (resumed)
                        side = KeyframeSidecar.Append(path);
                }
            }
            if (side == null)
            {
                ReplayKeyframes.WriteWalk(path, kbase);
                side = KeyframeSidecar.Create(path, kbase);
            }
            using (side)
            {
                var sw = new System.Diagnostics.Stopwatch();
                double ms = 0;
                long compressedBytes = 0;
                int prepared = 0;
                // The hash of the steps already played. Each step's checksum is then chained on,
                // so it always equals PrefixHash at the player's position.
                ulong hash = PrefixHash(file, player.Position);
                if (resumed)
                {
                    int at = player.Position;
                    // On resume, the keyframe at the resume step is written whole. It becomes the
                    // base the next keyframes are written against, up to the next multiple of 600.
                    SimSnapshot snap = SimSnapshot.Take(at, ReplayCheckpoints.Roots(host), prev);
                    byte[] rawR = writer.Write(snap, null);
                    if (writer.Refused.Count > 0)
                        return "can't write " + string.Join(", ", writer.Refused);
                    byte[] compR = Compress(rawR);
                    side.Append(at, -1, rawR.Length, compR, hash);
                    compressedBytes += compR.Length;
                    prepared++;
                    full = snap;
                    prev = snap;
                }
                while (true)
                {
                    if (cancel != null && cancel())
                        return "cancelled";
                    if (host.Ended)
                        break;
                    if (player.Finished)
                    {
                        // the player has played all the recording has so far: ask for more, and stop
                        // when there's none
                        if (more == null || !more())
                            break;
                        // more() can report new steps that aren't playable yet; then it is asked
                        // again, after the cancel check.
                        if (player.Finished)
                            continue;
                    }
                    if (!player.TryNext(out var input))
                        break;
                    sw.Restart();
                    host.Step(in input);
                    // every step has to come out as it did in the recording: one that doesn't makes the
                    // keyframes worthless
                    if (!player.Check(host.Scene))
                        return $"differs from the recording at step {player.FailedAt}";
                    int step = player.Position;
                    // Position already counts the step just played, hence step - 1.
                    hash = HashStep(hash, file.Steps[step - 1].Checksum);
                    if (step % Every == 0)
                    {
                        SimSnapshot snap = SimSnapshot.Take(step, ReplayCheckpoints.Roots(host), prev);
                        // The first keyframe of a run is whole, and so is every 600th step; the
                        // rest are written against the last whole one. For example, 120 to 540
                        // against 60, then 660 to 1140 against 600. A base of -1 marks a whole
                        // keyframe.
                        bool whole = full == null || step % WholeEvery == 0;
                        byte[] raw = writer.Write(snap, whole ? null : full);
                        if (writer.Refused.Count > 0)
                            return "can't write " + string.Join(", ", writer.Refused);
                        byte[] comp = Compress(raw);
                        side.Append(step, whole ? -1 : full.Step, raw.Length, comp, hash);
                        compressedBytes += comp.Length;
                        prepared++;
                        if (whole)
                            full = snap;
                        prev = snap;
                    }
                    // Only stepping and keyframe work is timed, not the wait for more steps.
                    ms += sw.Elapsed.TotalMilliseconds;
                }
                side.Finish(file.Steps.Count, StepsHash(file));
                log?.Invoke($"prepared {prepared} keyframes to step {player.Position}: {compressedBytes / 1024} KB, " +
                    $"{ms / 1000.0:0.0} s of work ({ms / Math.Max(1, player.Position):0.00} ms a step)");
                return null;
            }
        }
        finally
        {
            // The host is disposed on every return, refusals and failures included.
            host.Dispose();
        }
    }
}
