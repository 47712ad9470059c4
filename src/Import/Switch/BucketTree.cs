using System.Buffers.Binary;

namespace MphRecomp.Import.Switch;

// Nintendo's two-level page tables (BKTR). A BKTR section holds a relocation tree and a subsection
// tree; each is some buckets (16 KiB blocks) plus an offset table with one entry per bucket. A tree
// is parsed up front and used to find where any byte of the section lives.
public sealed class BucketTree
{
    /// <summary>
    /// Compared against the first four header bytes read as a little-endian uint.
    /// </summary>
    public const uint Magic = 0x52544B42;            // "BKTR"
    private const int BlockSize = 0x4000;

    public readonly long[] Offsets;                  // one per entry
    public readonly byte[][] Entries;                // the whole entry, as stored (16 or 20 bytes each)
    public readonly long EndOffset;

    /// <summary>
    /// `table` is the whole table, an L1 block then one block per bucket; `header` is the 16-byte
    /// tree header holding the magic and, at 8, the entry count.
    /// </summary>
    public BucketTree(byte[] table, ReadOnlySpan<byte> header, int entrySize)
    {
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic)
            throw new InvalidDataException("not a BKTR bucket tree");
        int entryCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(header[8..]);

        if (table.Length < BlockSize) throw new InvalidDataException("BKTR: table too small");
        int bucketCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(4));
        EndOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(table.AsSpan(8));

        // One L1 block plus up-to 2046 L2 blocks is what a single OffsetTable holds. Anything
        // bigger needs a second level.
        const int maxBuckets = (BlockSize - 16) / 8;
        if (bucketCount < 1 || bucketCount > maxBuckets)
            throw new NotSupportedException($"BKTR: {bucketCount} buckets (multi-level trees are not supported yet)");

        Offsets = new long[entryCount];
        Entries = new byte[entryCount][];
        int written = 0;
        for (int b = 0; b < bucketCount; b++)
        {
            // Bucket b sits at block b + 1, so bucket 0 starts at 0x4000.
            int pos = BlockSize * (1 + b);               // past the L1 block
            if (pos + BlockSize > table.Length) throw new InvalidDataException("BKTR: bucket outside the table");
            int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(pos + 4));
            // A bucket's 16-byte header plus its entries must fit in one 16 KiB block.
            if (count < 0 || 16 + count * entrySize > BlockSize || written + count > entryCount)
                throw new InvalidDataException("BKTR: bad bucket");
            for (int i = 0; i < count; i++, written++)
            {
                Entries[written] = table.AsSpan(pos + 16 + i * entrySize, entrySize).ToArray();
                Offsets[written] = (long)BinaryPrimitives.ReadUInt64LittleEndian(Entries[written]);
                // Entries must be ascending across all buckets, because Find relies on a binary
                // search.
                if (written > 0 && Offsets[written] < Offsets[written - 1])
                    throw new InvalidDataException("BKTR: entries out of order");
            }
        }
        // The header count and the buckets must agree, or Offsets would keep trailing zero slots.
        if (written != entryCount)
            throw new InvalidDataException($"BKTR: {written} entries in the buckets, header says {entryCount}");
    }

    // Which entry covers this virtual offset: the last one whose offset is <= it. Offsets below
    // the first entry or at/after the end are errors.
    public int Find(long offset)
    {
        // With offsets [0, 0x1000, 0x5000], 0x2000 is not found: ~i is 2, so entry 1 is used.
        int i = Array.BinarySearch(Offsets, offset);
        if (i < 0) i = ~i - 1;
        if (i < 0 || offset >= EndOffset)
            throw new InvalidDataException($"BKTR: offset 0x{offset:X} outside the tree");
        return i;
    }

    /// <summary>
    /// A range ends where the next entry starts; the last one ends at EndOffset.
    /// </summary>
    public long End(int i) => i + 1 < Offsets.Length ? Offsets[i + 1] : EndOffset;

    public int Count => Offsets.Length;
}
