using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MphRecomp.Replay;

/// <summary>A file of keyframes beside a replay: a header naming the build and
/// the walk the frames were taken against, then one record per frame at whole
/// seconds, and an end mark from each process that finished on the replay's
/// steps. Only the build that wrote it can open it.</summary>
public sealed class KeyframeSidecar : IDisposable
{
    private const int Version = 4;
    /// <summary>
    /// A frame record's head is step 4, anchor 4, raw length 4, data length 4 and prefix 8, giving
    /// 24 bytes. An end record takes the same 24 bytes.
    /// </summary>
    private const int HeadBytes = 8 + 4 + 8 + 4;
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MPHKFS1\0");

    private readonly FileStream _fs;
    /// <summary>
    /// Frames are keyed by step and prefix, so frames written at one step for replays with
    /// different histories are kept apart. A later record with the same key replaces the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<(int Step, ulong Prefix), (int Anchor, int RawLength, long Start, int Length)> _records = [];
    /// <summary>
    /// This holds the prefix of the latest frame read at each step, used when no prefixes are
    /// given.
    /// </summary>
    private readonly SortedList<int, ulong> _latest = [];
    private readonly List<(int Steps, ulong Hash)> _ends = [];
    private readonly bool _writing;
    private long _scanned;
    private int _lastWhole = -1;

    /// <summary>The build that wrote the sidecar.</summary>
    public string Build { get; private set; } = "";

    public int ObjectCount { get; private set; }
    public int LeafCount { get; private set; }
    public ulong Signature { get; private set; }

    /// <summary>The number of frames read.</summary>
    public int Count => _records.Count;

    /// <summary>Every frame, in the order it was written.</summary>
    public IEnumerable<(int Step, int Anchor, int RawLength, int Length)> Records =>
        _records.OrderBy(r => r.Value.Start).Select(r => (r.Key.Step, r.Value.Anchor, r.Value.RawLength, r.Value.Length));

    /// <summary>The size of the sidecar file.</summary>
    public long Length => _fs.Length;

    /// <summary>The walk the frames were taken against, which lets a process
    /// whose own walk differs match them by name.</summary>
    public SimSnapshot.KeyframeIdentity? Identity { get; private set; }

    public bool Complete { get; private set; }
    public int EndSteps => _ends.Count == 0 ? 0 : _ends[^1].Steps;

    /// <summary>Whether the sidecar has frames for all of <paramref name="file"/>:
    /// a process finished on exactly its steps, or there are frames to within
    /// two seconds of its end.</summary>
    public bool Covers(ReplayFile file) => Covers(file, ReplayPrep.PrefixHashes(file));

    /// <summary><paramref name="prefixes"/> is <see cref="ReplayPrep.PrefixHashes"/>'s
    /// answer, taken once per replay rather than once per frame offered.</summary>
    public bool Covers(ReplayFile file, ulong[] prefixes)
    {
        int steps = file.Steps.Count;
        if (steps < 3 * ReplayFile.KeyframeInterval)
            return Complete; // too short to have frames
        ulong whole = ReplayPrep.StepsHash(file);
        foreach (var (count, hash) in _ends)
            if (count == steps && hash == whole)
                return true;
        // For example, with an interval of k steps and 10.5k steps, the floor is 10k, so a usable
        // frame at 8k or later counts as covering.
        return Before(steps, prefixes) >= (steps / ReplayFile.KeyframeInterval * ReplayFile.KeyframeInterval) - 2 * ReplayFile.KeyframeInterval;
    }

    /// <summary>Whether a process finished on exactly the steps of
    /// <paramref name="file"/>.</summary>
    public bool Fits(ReplayFile file)
    {
        ulong whole = ReplayPrep.StepsHash(file);
        return _ends.Any(e => e.Steps == file.Steps.Count && e.Hash == whole);
    }

    /// <summary>The last step a frame was read at, or -1.</summary>
    public int LastStep => _latest.Count == 0 ? -1 : _latest.Keys[^1];

    /// <summary>The last step with a frame that needs no anchor, or -1.</summary>
    public int LastWholeStep => _lastWhole;

    private KeyframeSidecar(FileStream fs, bool writing)
    {
        _fs = fs;
        _writing = writing;
    }

    public static KeyframeSidecar Create(string path, SimSnapshot.KeyframeBase kbase)
    {
        // FileMode.Create truncates any sidecar already at the path.
        var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        var sidecar = new KeyframeSidecar(fs, writing: true);
        using var w = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: true);
        w.Write(Magic);
        w.Write(Version);
        w.Write(ReplayPrep.BuildId);
        w.Write(kbase.ObjectCount);
        w.Write(kbase.LeafCount);
        w.Write(kbase.Signature);
        w.Write(ReplayFile.KeyframeInterval);
        // This value is written here and checked back by Open; a sidecar with any other value here
        // is not opened.
        w.Write(600);
        // The walk's names, so a process whose walk differs can match the
        // frames by name.
        SimSnapshot.KeyframeIdentity.Of(kbase).Write(w);
        w.Flush();
        // The header is flushed so a reader opening the file finds it whole.
        fs.Flush();
        return sidecar;
    }

    /// <summary>Goes on writing after the last whole record a killed writer
    /// left: whatever is past it is cut off.</summary>
    public static KeyframeSidecar Append(string path)
    {
        long scanned;
        // Open scans up to the end of the last whole record. It returns null for a missing sidecar
        // or one another build made.
        using (var reading = Open(path) ?? throw new InvalidDataException("no sidecar to go on with"))
            scanned = reading._scanned;
        var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Refresh stops at a partial record, so anything appended after one would never be read;
        // the partial tail is cut off first.
        if (fs.Length > scanned)
            fs.SetLength(scanned);
        fs.Position = scanned;
        return new KeyframeSidecar(fs, writing: true);
    }

    public void Append(int step, int anchor, int rawLength, byte[] data, ulong prefix)
    {
        // The head and data are written and flushed per record. A reader that sees only part of a
        // record waits, since Refresh checks the data length before taking it.
        byte[] head = new byte[HeadBytes];
        BitConverter.TryWriteBytes(head.AsSpan(0), step);
        BitConverter.TryWriteBytes(head.AsSpan(4), anchor);
        BitConverter.TryWriteBytes(head.AsSpan(8), rawLength);
        BitConverter.TryWriteBytes(head.AsSpan(12), data.Length);
        BitConverter.TryWriteBytes(head.AsSpan(16), prefix);
        _fs.Write(head);
        _fs.Write(data);
        _fs.Flush();
    }

    /// <summary>Called by a process that will not be giving any more: how many
    /// steps it finished on and what they hash to.</summary>
    public void Finish(int steps, ulong hash)
    {
        byte[] head = new byte[HeadBytes];
        // A negative step marks an end record, with steps at 4, the hash at 8, and bytes 16 to 23
        // left zero.
        BitConverter.TryWriteBytes(head.AsSpan(0), -1);
        BitConverter.TryWriteBytes(head.AsSpan(4), steps);
        BitConverter.TryWriteBytes(head.AsSpan(8), hash);
        _fs.Write(head);
        _fs.Flush();
    }

    /// <returns><c>null</c> if there is no sidecar, or none this build made.</returns>
    public static KeyframeSidecar? Open(string path)
    {
        if (!File.Exists(path))
            return null;
        FileStream fs;
        try
        {
            fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        }
        catch (IOException)
        {
            return null;
        }
        var sidecar = new KeyframeSidecar(fs, writing: false);
        try
        {
            using var r = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true);
            // A short or mismatched header throws, and the catch below turns that into null.
            if (!Magic.AsSpan().SequenceEqual(r.ReadBytes(Magic.Length)) || r.ReadInt32() != Version)
                throw new InvalidDataException();
            sidecar.Build = r.ReadString();
            if (sidecar.Build != ReplayPrep.BuildId)
                throw new InvalidDataException();
            sidecar.ObjectCount = r.ReadInt32();
            sidecar.LeafCount = r.ReadInt32();
            sidecar.Signature = r.ReadUInt64();
            if (r.ReadInt32() != ReplayFile.KeyframeInterval || r.ReadInt32() != 600)
                throw new InvalidDataException();
            sidecar.Identity = SimSnapshot.KeyframeIdentity.Read(r);
            // Frames are scanned from just after the header.
            sidecar._scanned = fs.Position;
            sidecar.Refresh();
            return sidecar;
        }
        catch (Exception)
        {
            sidecar.Dispose();
            return null;
        }
    }

    /// <summary>Reads whatever's been appended since the last look, up to the
    /// last whole record.</summary>
    public void Refresh()
    {
        // The writer's stream is write-only, so a writer never scans.
        if (_writing)
            return;
        byte[] head = new byte[HeadBytes];
        while (true)
        {
            long length = _fs.Length;
            if (_scanned + HeadBytes > length)
                return;
            _fs.Position = _scanned;
            _fs.ReadExactly(head);
            int step = BitConverter.ToInt32(head, 0);
            if (step < 0)
            {
                _ends.Add((BitConverter.ToInt32(head, 4), BitConverter.ToUInt64(head, 8)));
                Complete = true;
                _scanned += HeadBytes;
                continue;
            }
            int anchor = BitConverter.ToInt32(head, 4);
            int rawLength = BitConverter.ToInt32(head, 8);
            int dataLength = BitConverter.ToInt32(head, 12);
            ulong prefix = BitConverter.ToUInt64(head, 16);
            // A record that can't be a frame stops the scan. _scanned stays on it, so every later
            // Refresh stops there too.
            if (dataLength < 0 || step % ReplayFile.KeyframeInterval != 0)
                return;
            if (_scanned + HeadBytes + dataLength > length)
                return; // mid-write: picked up once it's whole
            _records[(step, prefix)] = (anchor, rawLength, _scanned + HeadBytes, dataLength);
            _latest[step] = prefix;
            // A negative anchor marks a frame that needs no other frame to load.
            if (anchor < 0)
                _lastWhole = Math.Max(_lastWhole, step);
            // A frame read after an end record makes the sidecar incomplete again until another
            // end is read.
            Complete = false;
            _scanned += HeadBytes + dataLength;
        }
    }

    /// <summary>The last whole-second step at or before <paramref name="step"/>
    /// with a frame whose anchor is here too, or -1. With
    /// <paramref name="prefixes"/> only the frames of those prefixes count;
    /// without, the latest frame written at each step.</summary>
    public int Before(int step, ulong[]? prefixes = null)
    {
        // The search starts at the whole second at or below step and never reaches step 0.
        for (int target = step / ReplayFile.KeyframeInterval * ReplayFile.KeyframeInterval; target > 0;
            target -= ReplayFile.KeyframeInterval)
            if (Find(target, prefixes, out var rec))
            {
                // A frame counts only if the frame it is taken against can also be found under the
                // same prefixes. Only that one level is checked.
                if (rec.Anchor < 0 || Find(rec.Anchor, prefixes, out _))
                    return target;
            }
        return -1;
    }

    /// <summary>The last step within <paramref name="prefixes"/> with a frame
    /// that needs no anchor, or -1.</summary>
    public int LastWhole(ulong[] prefixes)
    {
        // Find rejects steps at or past prefixes.Length intervals, so the search starts no higher
        // than the last prefix's step.
        for (int target = Math.Min(_lastWhole, (prefixes.Length - 1) * ReplayFile.KeyframeInterval);
            target > 0; target -= ReplayFile.KeyframeInterval)
            if (Find(target, prefixes, out var rec) && rec.Anchor < 0)
                return target;
        return -1;
    }

    /// <summary>The step of the frame the one at <paramref name="step"/> is
    /// taken against, or a negative number if it needs none.</summary>
    public int AnchorOf(int step, ulong[]? prefixes = null)
        => Find(step, prefixes, out var rec)
            ? rec.Anchor
            : throw new KeyNotFoundException($"no keyframe at step {step}");

    public byte[] Read(int step, ulong[]? prefixes = null)
    {
        if (!Find(step, prefixes, out var rec))
            throw new KeyNotFoundException($"no keyframe at step {step}");
        byte[] data = new byte[rec.Length];
        // The shared stream is repositioned for each read.
        _fs.Position = rec.Start;
        _fs.ReadExactly(data);
        return ReplayPrep.Decompress(data, rec.RawLength);
    }

    /// <summary>The record at <paramref name="step"/>: with
    /// <paramref name="prefixes"/> the one of that step's prefix, otherwise the
    /// latest written.</summary>
    private bool Find(int step, ulong[]? prefixes, out (int Anchor, int RawLength, long Start, int Length) rec)
    {
        rec = default;
        ulong prefix;
        if (prefixes is not null)
        {
            // prefixes[k] is the prefix for the step k intervals in. Steps between whole seconds
            // have no frame.
            int k = step / ReplayFile.KeyframeInterval;
            if (step % ReplayFile.KeyframeInterval != 0 || k >= prefixes.Length)
                return false;
            prefix = prefixes[k];
        }
        else if (!_latest.TryGetValue(step, out prefix))
            return false;
        return _records.TryGetValue((step, prefix), out rec);
    }

    public void Dispose() => _fs.Dispose();
}
