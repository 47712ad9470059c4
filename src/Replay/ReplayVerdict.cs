using System;
using System.IO;

namespace MphRecomp.Replay;

/// <summary>When a recording failed to play back, written down so the next attempt can refuse it
/// without playing it again.
/// Keyed on this build, the recording's build, the file's size and time, and its seed.</summary>
public static class ReplayVerdict
{
    private static string? Dir
    {
        get
        {
            string? data = ReplayData.ReplaysRoot;
            return data is null ? null : Path.Combine(data, "replays", "verdicts");
        }
    }

    private static string Key(string path, ReplayFile header)
    {
        // Size and last-write time are part of the key, so rewriting or re-copying the file with a
        // new timestamp clears its verdict. A new BuildId does the same for every verdict.
        var info = new FileInfo(path);
        ulong h = 14695981039346656037UL;
        void Mix(ReadOnlySpan<byte> b)
        {
            // FNV-1a 64 over bytes. BitConverter uses the machine's byte order, so keys are only
            // stable on one kind of machine.
            foreach (byte x in b) h = (h ^ x) * 1099511628211UL;
        }
        Mix(System.Text.Encoding.UTF8.GetBytes(ReplayPrep.BuildId));
        Mix(System.Text.Encoding.UTF8.GetBytes(header.Build));
        Mix(BitConverter.GetBytes(info.Length));
        Mix(BitConverter.GetBytes(info.LastWriteTimeUtc.Ticks));
        Mix(BitConverter.GetBytes(header.Rng1));
        Mix(BitConverter.GetBytes(header.Rng2));
        return h.ToString("x16");
    }

    /// <summary>The remembered reason, or null when this file was never refused on this build.</summary>
    public static string? Refused(string path, ReplayFile header)
    {
        // An unreadable verdict reads as never refused: the file is simply played again.
        try
        {
            string? dir = Dir;
            // A missing replay is never reported as refused, even if an old verdict file is still
            // there.
            if (dir == null || !File.Exists(path)) return null;
            string mark = Path.Combine(dir, Key(path, header) + ".txt");
            return File.Exists(mark) ? File.ReadAllText(mark) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Remember that this file doesn't play back exactly here.
    /// The first divergence is enough, since it already decided it.</summary>
    public static void MarkFailed(string path, ReplayFile header, int step)
    {
        try
        {
            string? dir = Dir;
            // Failures to write are swallowed. The cost is only that the next attempt plays the
            // file again.
            if (dir == null || !File.Exists(path)) return;
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Key(path, header) + ".txt"),
                "it doesn't play exactly as recorded on this build (differs from " + Clock(step) + ")");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A step as the time it happened at: sixty to a second.</summary>
    public static string Clock(int step)
    {
        // At 60 steps a second, step 3725 is 62 seconds and reads "1:02". Minutes don't roll over
        // into hours: 3600 seconds reads "60:00".
        int seconds = step / 60;
        return $"{seconds / 60}:{seconds % 60:00}";
    }
}
