/*
 * Turns captured snapshots into compact packets by delta-encoding each tick against an earlier
 * tick the receiver already holds, and rebuilds whole ticks on the receiving side. Encode cuts a
 * Snapshot into a fixed layout of header, 62-byte seats and variable blocks. Write compares that
 * layout with a chosen base, sending only changed seat groups and marking each block as unchanged,
 * full or XOR-run encoded. Receiver.Read reverses this over its stored copy of the base, keeps the
 * rebuilt tick in a bounded history so later packets can name it as a base, and decodes it. A
 * packet whose base is absent is dropped and counted.
 */
using System.Buffers.Binary;

namespace MphRecomp.Multiplayer.Net;

public static class SnapshotDelta
{
    /// <summary>
    /// Number of rebuilt ticks the receiver keeps as bases; past this the tick that arrived first
    /// is evicted.
    /// </summary>
    public const int History = 128;

    // [tick:4][baseTick:4][inputAck:2 (0xFFFF = none)][held:1] = 11 bytes.
    public const int PacketHeader = 11;

    /// <summary>
    /// Thirteen low bits set, one per SeatGroups entry, so a seat sent without a base carries every
    /// group.
    /// </summary>
    private const ushort AllGroups = 8191;

    public static Encoded Encode(Snapshot snap)
    {
        // Eight spare bytes beyond Size as headroom; only the len bytes actually written are kept,
        // copied into a fresh array.
        var buf = new byte[snap.Size + 8];
        int len = snap.Write(buf);
        var enc = Encoded.From(buf.AsSpan(0, len).ToArray());
        enc.Extras = snap.Extras?.ToBytes() ?? System.Array.Empty<byte>();
        enc.Handoff = snap.Handoff?.ToBytes() ?? System.Array.Empty<byte>();
        return enc;
    }

    /// <summary>One captured tick, pre-encoded into the byte form a packet carries.
    /// Extras and Handoff are the snapshot's sidecar blocks, carried as their own bytes.
    /// SeatCount is the seat-array length the block was cut at. Delta encoding only runs
    /// between equal seat counts; a tick at a foreign count goes out whole.</summary>
    public sealed class Encoded
    {
        public uint Tick;
        public int SeatCount;
        public byte[] Bytes = System.Array.Empty<byte>();        // [tick:4][header:5][seatCount:1]{seat:62}[items][objective]
        public byte[] Extras = System.Array.Empty<byte>();
        public byte[] Handoff = System.Array.Empty<byte>();
        public int ItemsStart;      // offset of the items run, right after the seats
        public int ObjectiveStart;
        public long SentAt;

        public static Encoded From(byte[] bytes)
        {
            // Byte 9 is the seat count; seats start at offset 10, 62 bytes each.
            int seats = bytes[9];
            int itemsStart = 10 + seats * 62;
            int count = bytes[itemsStart];
            // An items run is one byte when its first byte is zero, else two bytes plus 17 per
            // unit of its second byte; a second byte of 3 gives 2 + 51 = 53 bytes, and the
            // objective takes everything after.
            int objectiveStart = itemsStart + (count == 0 ? 1 : 2 + bytes[itemsStart + 1] * 17);
            return new Encoded
            {
                Tick = BinaryPrimitives.ReadUInt32LittleEndian(bytes),
                Bytes = bytes,
                SeatCount = seats,
                ItemsStart = itemsStart,
                ObjectiveStart = objectiveStart,
            };
        }

        public ReadOnlySpan<byte> Seat(int i) => Bytes.AsSpan(10 + i * 62, 62);

        // Items run, between the seats and the objective.
        public ReadOnlySpan<byte> Items => Bytes.AsSpan(ItemsStart, ObjectiveStart - ItemsStart);
        public ReadOnlySpan<byte> Objective => Bytes.AsSpan(ObjectiveStart);
    }

    /// <summary>
    /// Byte ranges inside a 62-byte seat, contiguous and covering it exactly from 0 to 62; bit g of
    /// a seat mask stands for entry g, so both ends must use this table in this order.
    /// </summary>
    private static readonly (int Off, int Len)[] SeatGroups =
    {
        (0, 1),
        (1, 12),
        (13, 12),
        (25, 6),
        (31, 6),
        (37, 4),
        (41, 1),
        (42, 2),
        (44, 3),
        (47, 4),
        (51, 2),
        (53, 6),
        (59, 3),
    };

    /// <summary>
    /// dest must hold at least MaxSize(cur) bytes. The trailing pace byte is written only when pace
    /// is non-negative, and Read takes it only if bytes remain after the four blocks.
    /// </summary>
    public static int Write(Span<byte> dest, Encoded cur, Encoded? baseSnap, int inputAck, int held, int pace = -1)
    {
        // Bases cut at a different seat count are incomparable: fall back to a whole tick.
        if (baseSnap != null && baseSnap.SeatCount != cur.SeatCount)
            baseSnap = null;
        BinaryPrimitives.WriteUInt32LittleEndian(dest, cur.Tick);
        // A base tick of 0 tells Receiver.Read the packet needs no base.
        BinaryPrimitives.WriteUInt32LittleEndian(dest[4..], baseSnap != null ? baseSnap.Tick : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[8..], inputAck < 0 ? (ushort)0xFFFF : (ushort)inputAck);
        // held is clamped to fit one byte, so 300 goes out as 255.
        dest[10] = (byte)Math.Clamp(held, 0, 255);
        int off = PacketHeader;
        // Header bytes after the tick, then per-seat group masks, then the variable-length blocks.
        cur.Bytes.AsSpan(4, 6).CopyTo(dest[off..]); off += 6;
        for (int i = 0; i < cur.SeatCount; i++)
        {
            var seat = cur.Seat(i);
            // Without a base every group is sent, letting the receiver build the seat from zeros.
            ushort mask = AllGroups;
            if (baseSnap != null)
            {
                var baseSpan = baseSnap.Seat(i);
                // Only groups that differ from the base seat set a bit; an unchanged seat costs
                // just its two mask bytes.
                mask = 0;
                for (int g = 0; g < SeatGroups.Length; g++)
                {
                    var (off2, len) = SeatGroups[g];
                    if (!seat.Slice(off2, len).SequenceEqual(baseSpan.Slice(off2, len)))
                        mask |= (ushort)(1 << g);
                }
            }
            BinaryPrimitives.WriteUInt16LittleEndian(dest[off..], mask);
            off += 2;
            for (int g = 0; g < SeatGroups.Length; g++)
            {
                if ((mask & (1 << g)) == 0) continue;
                var (off2, len) = SeatGroups[g];
                seat.Slice(off2, len).CopyTo(dest[off..]);
                off += len;
            }
        }
        // Items and objective are copied to arrays because WriteBlock takes its base as an array;
        // a null base forces full mode.
        off += WriteBlock(dest[off..], cur.Items, baseSnap?.Items.ToArray());
        off += WriteBlock(dest[off..], cur.Objective, baseSnap?.Objective.ToArray());
        off += WriteBlock(dest[off..], cur.Extras, baseSnap?.Extras);
        off += WriteBlock(dest[off..], cur.Handoff, baseSnap?.Handoff);
        if (pace >= 0) dest[off++] = (byte)pace;
        return off;
    }

    // Worst-case packet size for cur.
    public static int MaxSize(Encoded cur) => PacketHeader + 6 + cur.SeatCount * 64 + 12 + cur.Bytes.Length
        + cur.Extras.Length + cur.Handoff.Length + 1;

    // Block = [mode:1]{0 unchanged,1 full,2 xor-rle} + [u16 LE len] + data.
    // XOR-RLE: the block diffed against its own base, which both ends already hold: unchanged runs skip
    // (same:1) and changed bytes ride as ^base (diff:1); anything dense degrades to full.
    private static int WriteBlock(Span<byte> dest, ReadOnlySpan<byte> cur, byte[]? baseBlock)
    {
        if (baseBlock != null && cur.SequenceEqual(baseBlock))
        {
            // Mode 0 carries no length or data; the receiver reuses its own base block.
            dest[0] = 0;
            return 1;
        }
        // XOR-RLE is tried only for equal nonzero lengths, because the receiver patches a copy of
        // the base in place.
        if (baseBlock != null && baseBlock.Length == cur.Length && cur.Length > 0)
        {
            // The fits check keeps p at or below cur.Length, so this scratch never overflows.
            Span<byte> xr = stackalloc byte[cur.Length * 2 + 4];
            int p = 0, i = 0;
            bool fits = true;
            while (i < cur.Length)
            {
                // Each step records a run of up to 255 equal bytes, then up to 255 differing ones,
                // as a (same, diff) pair followed by diff XORed bytes.
                int same = 0;
                while (i + same < cur.Length && same < 255 && cur[i + same] == baseBlock[i + same]) same++;
                i += same;
                int diff = 0;
                while (i + diff < cur.Length && diff < 255 && cur[i + diff] != baseBlock[i + diff]) diff++;
                if (p + 2 + diff > cur.Length) { fits = false; break; }   // worse than full: bail to full below
                xr[p++] = (byte)same; xr[p++] = (byte)diff;
                for (int k = 0; k < diff; k++) xr[p++] = (byte)(cur[i + k] ^ baseBlock[i + k]);
                i += diff;
            }
            // Example: a 10-byte block differing only at index 3 yields [3,1,x] then [6,0], so p
            // is 5 and the block costs 8 bytes instead of 13.
            if (fits)
            {
                dest[0] = 2;
                BinaryPrimitives.WriteUInt16LittleEndian(dest[1..], (ushort)p);
                xr[..p].CopyTo(dest[3..]);
                return 3 + p;
            }
        }
        // Full mode covers no base, differing lengths, and an XOR form longer than the raw bytes.
        dest[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(dest[1..], (ushort)cur.Length);
        cur.CopyTo(dest[3..]);
        return 3 + cur.Length;
    }

    /// <summary>
    /// State persists across Read calls; Reset drops every stored base, after which only packets
    /// with base tick 0 decode.
    /// </summary>
    public sealed class Receiver
    {
        /// <summary>
        /// Maps tick to its rebuilt Encoded; _order holds first arrival order for eviction.
        /// </summary>
        private readonly Dictionary<uint, Encoded> _history = new();
        private readonly Queue<uint> _order = new();

        /// <summary>
        /// Counts packets dropped because their base was absent or held a different seat count.
        /// </summary>
        public int MissingBase { get; private set; }
        public void Reset() { _history.Clear(); _order.Clear(); }

        // One packet as Write made it: the tick rebuilt over its base (which must still be in the history, else it
        // counts as missing and gives null), kept as a base for the packets after it, and decoded.
        public Snapshot? Read(ReadOnlySpan<byte> src)
        {
            uint tick = BinaryPrimitives.ReadUInt32LittleEndian(src);
            uint baseTick = BinaryPrimitives.ReadUInt32LittleEndian(src[4..]);
            ushort ack = BinaryPrimitives.ReadUInt16LittleEndian(src[8..]);
            int held = src[10];
            var header = src.Slice(PacketHeader, 6);
            int seats = header[5];
            Encoded? baseSnap = null;
            // The base must match the packet's seat count, else the per-seat masks would land on
            // the wrong seats.
            if (baseTick != 0 && (!_history.TryGetValue(baseTick, out baseSnap) || baseSnap.SeatCount != seats))
            {
                MissingBase++;
                return null;
            }
            // Rebuilds the Encoded layout: tick, the six header bytes, then each seat.
            var bytes = new List<byte>(10 + seats * 62);
            bytes.AddRange(src[..4].ToArray());
            bytes.AddRange(header.ToArray());
            int off = PacketHeader + 6;
            for (int i = 0; i < seats; i++)
            {
                ushort mask = BinaryPrimitives.ReadUInt16LittleEndian(src[off..]);
                off += 2;
                // Groups absent from the mask keep the base seat's bytes; without a base Write set
                // every bit, so the zero fill is fully overwritten.
                byte[] seat = baseSnap?.Seat(i).ToArray() ?? new byte[62];
                for (int g = 0; g < SeatGroups.Length; g++)
                {
                    if ((mask & (1 << g)) == 0) continue;
                    var (at, len) = SeatGroups[g];
                    src.Slice(off, len).CopyTo(seat.AsSpan(at));
                    off += len;
                }
                bytes.AddRange(seat);
            }
            // Items and objective append to the same byte list so Encoded.From can find their
            // offsets again; extras and handoff get lists of their own.
            off += ReadBlock(src[off..], baseSnap == null ? default : baseSnap.Items, bytes);
            off += ReadBlock(src[off..], baseSnap == null ? default : baseSnap.Objective, bytes);
            var extras = new List<byte>();
            // A null base array becomes an empty span, which suffices because Write only sends
            // full mode when it has no base.
            off += ReadBlock(src[off..], baseSnap?.Extras, extras);
            var handoff = new List<byte>();
            off += ReadBlock(src[off..], baseSnap?.Handoff, handoff);
            var enc = Encoded.From(bytes.ToArray());
            enc.Extras = extras.ToArray();
            enc.Handoff = handoff.ToArray();
            // A repeated tick replaces the stored bytes but keeps its first place in the eviction
            // order.
            if (!_history.ContainsKey(tick)) _order.Enqueue(tick);
            _history[tick] = enc;
            while (_order.Count > History) _history.Remove(_order.Dequeue());
            Snapshot snap = Snapshot.Read(enc.Bytes);
            // 0xFFFF maps back to -1, the value Write turns into 0xFFFF.
            snap.InputAck = ack == 0xFFFF ? -1 : ack;
            snap.InputHeld = held;
            // off now stands past the four blocks, so any byte left is the pace.
            snap.InputPace = off < src.Length ? src[off] : -1;
            snap.Extras = enc.Extras.Length > 0 ? SeatExtras.FromBytes(enc.Extras) : null;
            snap.Handoff = enc.Handoff.Length > 0 ? HostHandoff.FromBytes(enc.Handoff) : null;
            return snap;
        }

        private static int ReadBlock(ReadOnlySpan<byte> src, ReadOnlySpan<byte> baseBlock, List<byte> into)
        {
            byte mode = src[0];
            if (mode == 0) { into.AddRange(baseBlock.ToArray()); return 1; }
            ushort len = BinaryPrimitives.ReadUInt16LittleEndian(src[1..]);
            var data = src.Slice(3, len);
            if (mode == 1) { into.AddRange(data.ToArray()); return 3 + len; }
            // Decoding patches a copy, leaving the stored base unchanged for later packets.
            var outBlk = baseBlock.ToArray();
            int p = 0, i = 0;
            while (p < data.Length)
            {
                // Pairs alternate skip and patch until the data runs out, mirroring WriteBlock's
                // (same, diff) runs.
                i += data[p++];                               // skip same bytes
                int diff = data[p++];
                for (int k = 0; k < diff; k++) outBlk[i + k] ^= data[p++];   // unXOR changed bytes
                i += diff;
            }
            into.AddRange(outBlk);
            return 3 + len;
        }
    }
}
