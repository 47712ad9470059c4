using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;

namespace MphRecomp.Replay;

/// <summary>This end is the host's: it watches the file grow and keeps every watcher's copy of it
/// whole. It never touches the sim.</summary>
public sealed class ReplayLiveSender
{
    /// <summary>Blobs on the wire at once, per watcher. More than this is a watcher that isn't reading;
    /// it's left out until it catches up.</summary>
    private const int MaxOut = 4;
    private readonly ReplayFile _file;
    private readonly IReplayLiveLink _link;
    /// <summary>One per watcher: a reconnect starts their copy over, everyone else's carries on.</summary>
    private readonly Dictionary<int, Seat> _seats = [];
    private byte[] _head;
    private int _headSteps;
    private int _headEvents;
    private readonly MemoryStream _raw = new();
    /// <summary>The deflated shares since one point, by the point, for one send: every watcher at the
    /// same point gets the same bytes.</summary>
    private readonly Dictionary<(int steps, int events), (byte[] z, int steps, int events)> _records = [];
    private bool _ended;
    public long Bytes { get; private set; }
    public int Blobs { get; private set; }
    public ReplayLiveSender(ReplayFile file, IReplayLiveLink link) { _file = file; _link = link; }
    /// <summary>On the host's frame thread: every so many steps, blobs out for every watcher that wants
    /// them, from where its copy ends to what the file has now. A watcher that's MaxOut blobs behind
    /// is left out this time.</summary>
    public void Step()
    {
        if (_ended)
            return;
        int steps = _file.Steps.Count;
        // Nothing goes out before step 300, and after that only on multiples of 120, so the first
        // send is at step 360, then 480, 600 and so on.
        if (steps < 300 || steps % 120 != 0)
            return;
        Send(end: false);
    }
    /// <summary>The match is over and the file whole: everything still unsent, then the tail.</summary>
    public void End()
    {
        if (_ended)
            return;
        _ended = true;
        // A match that ends under 300 steps never streamed anything, so there is no tail to send
        // either.
        if (_file.Steps.Count >= 300)
            Send(end: true);
    }
    private void Send(bool end)
    {
        // A modded recording is never streamed; the mirror would refuse its head anyway.
        if (_file.Mods.Count > 0)
            return;
        int steps = _file.Steps.Count, events = _file.NetEvents.Count;
        // Every watcher that wants it gets the same bytes, not its own copy: the deflate is the
        // expensive part of this, and a stream with a watcher on it normally has more than one.
        _records.Clear();
        foreach ((int index, int generation) in _link.SeatsWantingLive)
        {
            try
            {
                // An unknown seat or a new generation starts the watcher over with seq 0 and a new
                // stream number. Blobs of its old stream are then ignored by the mirror.
                if (!_seats.TryGetValue(index, out Seat seat) || seat.Generation != generation)
                    _seats[index] = seat = new Seat
                    {
                        Generation = generation, Stream = unchecked((uint)(Environment.TickCount ^ (generation << 20))),
                        Steps = -1,
                    };
                // Only at the end is the in-flight limit ignored, so that every watcher still gets
                // its tail.
                if (_link.LiveInFlight(index) >= MaxOut && !end)
                    continue;
                if (seat.Steps < 0)
                {
                    // the head is built once and given to every watcher that has none yet; the same
                    // bytes serve those who reconnect, since a reconnect is a new stream and starts empty again
                    if (_head == null)
                    {
                        using MemoryStream ms = new();
                        ms.WriteByte(37);
                        _file.Write(ms);
                        _head = ms.ToArray();
                        _headSteps = steps;
                        _headEvents = events;
                    }
                    Queue(index, seat, ReplayLive.PartHead, _head);
                    // The seat goes on from where the head was built, not from now. A head built
                    // earlier is followed by records from that point.
                    seat.Steps = _headSteps;
                    seat.Events = _headEvents;
                }
                while (steps > seat.Steps || events > seat.Events)
                {
                    // one share at a time, each deflated on its own; the records at a point are the
                    // same bytes whichever watcher asks, so a later one at a point gets the first one's.
                    // Only at the end does a watcher get every share still missing at once.
                    byte[] z = Records(seat.Steps, seat.Events, out int ss, out int se);
                    Queue(index, seat, ReplayLive.PartRecords, z);
                    seat.Steps = ss;
                    seat.Events = se;
                    // Outside the end, a watcher gets at most one share per send, so catching up
                    // is spread over several sends.
                    if (!end)
                        break;
                }
                // the tail: the count of steps the file has, so the watcher can tell whether its own
                // copy ended up whole
                if (end)
                    Queue(index, seat, ReplayLive.PartEnd, BitConverter.GetBytes(steps));
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                // One seat's failure is logged and skipped; the other watchers still get theirs.
                Console.Error.WriteLine($"replay live: seat {index}: {ex.Message}");
            }
        }
    }
    private void Queue(int seatIndex, Seat seat, byte part, byte[] payload)
    {
        // Seq counts every blob of the seat from 0, head first. The mirror needs exactly that
        // order with no gaps.
        byte[] blob = ReplayLive.Blob(part, seat.Stream, seat.Seq++, payload);
        _link.SendLive(seatIndex, blob);
        Bytes += blob.Length;
        Blobs++;
    }
    /// <summary>The deflated records from this point on: up to 3600 steps, and the network events that
    /// go with them.</summary>
    private byte[] Records(int fromStep, int fromEvent, out int toSteps, out int toEvents)
    {
        int total = _file.Steps.Count;
        if (_records.TryGetValue((fromStep, fromEvent), out var hit))
        {
            toSteps = hit.steps;
            toEvents = hit.events;
            return hit.z;
        }
        // For example, from step 360 in a 5000-step file the share ends at 3960; from 3960 it ends
        // at 5000.
        toSteps = Math.Min(total, fromStep + 3600);
        toEvents = fromEvent;
        // the events before the share's end go with it, the rest with the next one; a share that
        // reaches the end of the file takes all of them
        while (toEvents < _file.NetEvents.Count && (toSteps == total || _file.NetEvents[toEvents].Step < toSteps))
            toEvents++;
        _raw.SetLength(0);
        using (BinaryWriter w = new(_raw, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // Events go ahead of the steps in the share. The mirror refuses an event whose step it
            // already has, so this order can't be swapped.
            for (int i = fromEvent; i < toEvents; i++)
                ReplayFeed.WriteEvent(w, _file.NetEvents[i]);
            for (int i = fromStep; i < toSteps; i++)
            {
                // Tag 0 marks a step in the mirror's reader.
                w.Write((byte)0);
                ReplayFeed.WriteStep(w, _file.Steps[i]);
            }
        }
        MemoryStream ms = new(unchecked((int)_raw.Length / 3 + 64));
        using (DeflateStream d = new(ms, CompressionLevel.Fastest, leaveOpen: true))
            d.Write(_raw.GetBuffer(), 0, unchecked((int)_raw.Length));
        byte[] z = ms.ToArray();
        _records[(fromStep, fromEvent)] = (z, toSteps, toEvents);
        return z;
    }
    private sealed class Seat
    {
        public int Generation;
        public uint Stream;
        public uint Seq;
        public int Steps;
        public int Events;
    }
}
