using System.Buffers.Binary;
using System.IO.Compression;

namespace MphRecomp.Replay;

/// <summary>The results screen's end of it: the host's record arriving as blobs.</summary>
public sealed class ReplayLiveMirror : IDisposable
{
    /// <summary>How far a gap in the stream is tolerated before it counts as one that's lost.</summary>
    private const int MaxWaiting = 64;
    /// <summary>The header in front of every blob's payload.</summary>
    private const int Overhead = 10;
    private readonly object _lock = new();
    private readonly string _dataDir;
    /// <summary>
    /// Blobs past _next, keyed by seq; a repeated seq replaces the one already waiting.
    /// </summary>
    private readonly SortedDictionary<uint, byte[]> _waiting = [];
    private readonly List<byte[]> _early = [];
    /// <summary>The stream the host's head came on. <c>null</c> until it arrives.</summary>
    private uint? _stream;
    private ReplayFile _file;
    private ReplayFeed _feed;
    /// <summary>The next blob that can go in; the ones after it wait for their turn.</summary>
    private uint _next;
    private bool _ended;
    public int Steps { get { lock (_lock) return _file?.Steps.Count ?? 0; } }
    /// <summary>Raised when the player can start from what's here: the replay's path and its sidecar's.</summary>
    public event Action<string, string> Begun;
    /// <summary>One-line record of what the stream did.</summary>
    public event Action<string> Log;
    public ReplayLiveMirror(string dataDir) { _dataDir = dataDir; }
    /// <summary>Called off the socket's reader thread, one blob at a time, in whatever order they landed.</summary>
    public void Receive(byte[] blob)
    {
        (string path, string sidecar)? raised = null;
        lock (_lock)
        {
            // A blob shorter than the header is dropped without stopping the stream. The header
            // is: version, part, stream (4 bytes LE), seq (4 bytes LE).
            if (_ended || blob.Length < Overhead)
                return;
            if (blob[0] != 1)
            {
                Stop($"a stream version {blob[0]} this build doesn't read");
                return;
            }
            uint stream = BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(2));
            uint seq = BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(6));
            // No stream until the head's: a blob that turns up ahead of it is set aside until the head
            // names the stream.
            if (_stream == null)
            {
                // Only part File with seq 0 can open a stream.
                if (blob[1] != ReplayLive.PartHead || seq != 0)
                {
                    // At most 64 early blobs are kept; any beyond that are dropped.
                    if (_early.Count < MaxWaiting)
                        _early.Add(blob);
                    return;
                }
                _stream = stream;
                // the blobs of this stream that came in before the head wait for their turn; the rest
                // were an earlier stream's
                foreach (byte[] b in _early)
                    if (BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(2)) == stream)
                        _waiting[BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(6))] = b;
                _early.Clear();
            }
            // Blobs of another stream, and seqs already applied, are ignored, so duplicates are
            // harmless.
            if (stream != _stream!.Value || seq < _next)
                return;
            _waiting[seq] = blob;
            // Nothing is asked for again: once more than 64 are waiting, the missing one is taken
            // as lost and the mirror stops for good.
            if (_waiting.Count > MaxWaiting)
            {
                Stop($"blob {_next} never came");
                return;
            }
            // Blobs go in strictly by seq. Stop sets _ended, which ends this loop at once.
            while (!_ended && _waiting.Remove(_next, out byte[] next))
            {
                _next++;
                try
                {
                    if (Apply(next))
                        raised = (_feed.ReplayPath, _feed.Sidecar);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException
                    or InvalidOperationException or UnauthorizedAccessException)
                {
                    Stop(ex.Message);
                    break;
                }
            }
        }
        // Raised once the lock is released, so the handler's work doesn't hold up other callers of
        // the mirror.
        if (raised is { path: { } path, sidecar: { } sidecar })
            Begun?.Invoke(path, sidecar);
    }
    /// <summary>One blob in its turn, in the lock: the file's head, a deflated share of what happened
    /// since, or the tail. True when the feed began.</summary>
    private bool Apply(byte[] blob)
    {
        byte part = blob[1];
        ReadOnlySpan<byte> payload = blob.AsSpan(Overhead);
        if (part == ReplayLive.PartHead)
        {
            if (_file != null)
                throw new InvalidDataException("a second head");
            // The head's first byte must match this build's step layout; the file itself starts
            // after that byte.
            if (payload.Length < 1 || payload[0] != 37)
                throw new InvalidDataException("the host's step layout isn't this build's");
            ReplayFile f = ReplayFile.Read(new MemoryStream(blob, Overhead + 1,
                payload.Length - 1, writable: false));
            if (f.Mods.Count > 0)
                throw new InvalidDataException("a modded match");
            string why = ReplayPlayer.CheckBeforeStart(f);
            if (why != null)
                throw new InvalidDataException("refused: " + why);
            _file = f;
            _feed = new ReplayFeed(f, _dataDir);
            // The feed can begin on the head alone, if it already holds enough steps.
            bool begun = _feed.Step();
            Log?.Invoke($"the host's recording streams in from step {f.Steps.Count}");
            return begun;
        }
        if (_file == null || _feed == null)
            throw new InvalidDataException("records before the head");
        if (part == ReplayLive.PartRecords)
        {
            using DeflateStream d = new(new MemoryStream(blob, Overhead, payload.Length,
                writable: false), CompressionMode.Decompress);
            MemoryStream raw = new();
            byte[] buf = new byte[16384];
            int rn;
            while ((rn = d.Read(buf, 0, buf.Length)) > 0)
            {
                raw.Write(buf, 0, rn);
                // Checked after each write, so the cap of 4 MiB can be passed by at most one 16
                // KiB read before it throws.
                if (raw.Length > 4 * 1024 * 1024)
                    throw new InvalidDataException("records too big");
            }
            raw.Position = 0;
            ReadRecords(new BinaryReader(raw), raw.Length, _file);
            return _feed.Step();
        }
        if (part == ReplayLive.PartEnd)
        {
            // the tail: the host's step count, which the copy here has to match
            int n = BitConverter.ToInt32(payload);
            if (n != _file.Steps.Count)
                throw new InvalidDataException($"ended at {n} steps, {_file.Steps.Count} came");
            Log?.Invoke($"the host's recording streamed in whole: {n} steps");
            // End can be called from inside the lock, since it is re-entrant on this thread. It
            // sets _ended, so the Receive loop stops.
            End();
            return false;
        }
        throw new InvalidDataException($"part {part}");
    }
    private static void ReadRecords(BinaryReader r, long length, ReplayFile file)
    {
        while (r.BaseStream.Position < length)
        {
            byte tag = r.ReadByte();
            if (tag == 0)
                file.Steps.Add(ReplayFeed.ReadStep(r));
            else if (tag == 1)
            {
                int step = r.ReadInt32();
                byte idx = r.ReadByte();
                ReplayNetKind kind = (ReplayNetKind)r.ReadByte();
                ushort n = r.ReadUInt16();
                // Length ushort.MaxValue stands for an event with no bytes at all.
                byte[] bytes = n == ushort.MaxValue ? null : r.ReadBytes(n);
                // ReadBytes returns fewer bytes at the end of the data rather than throwing, hence
                // this check.
                if (bytes != null && bytes.Length != n)
                    throw new InvalidDataException("a cut-off event");
                // an event always arrives ahead of the step it belongs to
                if (step < file.Steps.Count)
                    throw new InvalidDataException("an event for a step already played");
                file.NetEvents.Add(new ReplayNetEvent(step, idx, kind, bytes));
            }
            else
                throw new InvalidDataException($"record tag {tag}");
        }
    }
    /// <summary>The match is over and the host's whole file is here: if what streamed in is its start,
    /// the rest of it is added on; if not, the mirror stops.</summary>
    public void Complete(ReplayFile whole)
    {
        lock (_lock)
        {
            // Nothing streamed in, or the mirror already stopped: the whole file is not used to
            // start one.
            if (_ended || _file == null || _feed == null)
            {
                End();
                return;
            }
            int have = _file.Steps.Count, haveEv = _file.NetEvents.Count;
            // the file as streamed in has to be the whole one's own start: anything else means the
            // stream and the file come from different matches, and then nothing of either is used.
            int shared = Math.Min(have, whole.Steps.Count);
            bool same = true;
            for (int i = 0; same && i < shared; i++)
                same = whole.Steps[i].Checksum == _file.Steps[i].Checksum;
            if (!same)
            {
                Stop("the host's file doesn't start with what streamed in");
                return;
            }
            // The stream's copy is kept as it is and nothing is added from the file.
            if (whole.Steps.Count < have) // the stream went further than the file
            {
                Log?.Invoke($"the host's file ends at step {whole.Steps.Count}, the stream at {have}: its keyframes fit it");
                End();
                return;
            }
            if (whole.NetEvents.Count < haveEv)
            {
                Stop("the host's file has fewer network events than streamed in");
                return;
            }
            if (whole.Steps.Count > have || whole.NetEvents.Count > haveEv)
                Log?.Invoke($"filled the stream from the host's file: steps {have} -> {whole.Steps.Count}");
            // Events go in before steps, the same order ReadRecords keeps.
            for (int i = haveEv; i < whole.NetEvents.Count; i++)
                _file.NetEvents.Add(whole.NetEvents[i]);
            for (int i = have; i < whole.Steps.Count; i++)
                _file.Steps.Add(whole.Steps[i]);
            End();
        }
    }
    private void Stop(string why)
    {
        Log?.Invoke("live keyframes stopped: " + why);
        End();
    }
    /// <summary>Stop mirroring: nothing more is taken in, and the feed is ended.</summary>
    public void End()
    {
        lock (_lock)
        {
            // Idempotent, so Stop, Complete and Dispose can all end the mirror.
            if (_ended)
                return;
            _ended = true;
            _waiting.Clear();
            _early.Clear();
            _feed?.End();
        }
    }
    public void Dispose() => End();
}
