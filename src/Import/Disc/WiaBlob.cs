using System.Buffers.Binary;

namespace MphRecomp.Import.Disc;

// A WIA or RVZ image (Dolphin's formats). The disc outside the Wii partitions is in raw data entries, the partitions'
// data, decrypted (0x7C00 bytes a sector), in partition entries; both are cut into groups of the chunk size, each
// stored as is, purged (WIA) or compressed. A partition's group starts with its hash exception lists. RVZ may pack a
// group: runs of stored bytes and runs of junk given by the seed of the discs' padding generator.
// Images compressed with bzip2, LZMA or Zstandard are refused: the BCL has none of them.
internal sealed class WiaBlob : IDiscBlob
{
    private const int Sector = 0x8000;
    private const int SectorData = 0x7C00;
    private static readonly string[] Compressions = ["none", "purge", "bzip2", "LZMA", "LZMA2", "Zstandard"];

    private readonly IDiscBlob _file;
    private readonly bool _rvz;
    private readonly bool _purge;
    private readonly long _chunk;
    private readonly byte[] _header;
    private readonly List<(long Offset, long Size, int Group)> _raw = [];
    private readonly List<(long Sector, long Sectors, int Group)[]> _partitions = [];
    private readonly byte[] _groups;
    private (int Index, byte[] Data) _cached = (-1, []);

    public WiaBlob(IDiscBlob file)
    {
        _file = file;
        var h1 = Bytes(0, 0x48);
        _rvz = Be.U32(h1, 0) == 0x52565A01;
        var h2 = Bytes(0x48, (int)Be.U32(h1, 0x0C));
        var compression = Be.U32(h2, 0x04);
        if (compression > 1)
        {
            throw new NotSupportedException($"this {(_rvz ? "rvz" : "wia")} file is compressed with {(compression < Compressions.Length ? Compressions[compression] : $"method {compression}")}, " +
                "which this version can't read: convert it with dolphin to an uncompressed rvz or an iso");
        }
        _purge = compression == 1;
        Size = (long)BinaryPrimitives.ReadUInt64BigEndian(h1.AsSpan(0x24));
        _chunk = Be.U32(h2, 0x0C);
        _header = h2[0x10..0x90];

        var count = (int)Be.U32(h2, 0x90);
        var size = (int)Be.U32(h2, 0x94);
        var entries = Bytes((long)BinaryPrimitives.ReadUInt64BigEndian(h2.AsSpan(0x98)), count * size);
        for (var p = 0; p < count; p++)
        {
            // after the 16-byte title key, two runs of sectors: first sector, sectors, first group, groups
            _partitions.Add([.. Enumerable.Range(0, 2).Select(k => p * size + 16 + k * 16)
                .Select(e => ((long)Be.U32(entries, e), (long)Be.U32(entries, e + 4), (int)Be.U32(entries, e + 8)))]);
        }

        count = (int)Be.U32(h2, 0xB4);
        var raw = Table(Bytes((long)BinaryPrimitives.ReadUInt64BigEndian(h2.AsSpan(0xB8)), (int)Be.U32(h2, 0xC0)), count * 24);
        for (var i = 0; i < count; i++)
        {
            // The groups start at the sector the entry starts in.
            var offset = (long)BinaryPrimitives.ReadUInt64BigEndian(raw.AsSpan(i * 24));
            var skipped = offset % Sector;
            _raw.Add((offset - skipped, (long)BinaryPrimitives.ReadUInt64BigEndian(raw.AsSpan(i * 24 + 8)) + skipped, (int)Be.U32(raw, i * 24 + 16)));
        }

        count = (int)Be.U32(h2, 0xC4);
        _groups = Table(Bytes((long)BinaryPrimitives.ReadUInt64BigEndian(h2.AsSpan(0xC8)), (int)Be.U32(h2, 0xD0)), count * (_rvz ? 12 : 8));
    }

    public long Size { get; }

    private byte[] Bytes(long offset, int length)
    {
        var b = new byte[length];
        _file.Read(offset, b);
        return b;
    }

    private byte[] Table(byte[] stored, int length) => _purge ? Purge(stored, length) : stored;

    // WIA's purge: (offset, size, bytes) segments over zeros, then a SHA-1 of them.
    private static byte[] Purge(ReadOnlySpan<byte> data, long length)
    {
        var output = new byte[length];
        var at = 0;
        while (at + 20 < data.Length)
        {
            var size = (int)Be.U32(data, at + 4);
            data.Slice(at + 8, size).CopyTo(output.AsSpan((int)Be.U32(data, at)));
            at += 8 + size;
        }
        return output;
    }

    // The group's bytes: length of them, the first at dataOffset in the disc's (or the partition's data's) space.
    private byte[] Group(int index, long length, bool partition, long dataOffset)
    {
        lock (_groups)
        {
            if (_cached.Index == index)
            {
                return _cached.Data;
            }
            var e = index * (_rvz ? 12 : 8);
            var offset = Be.U32(_groups, e) * 4L;
            var stored = (int)(Be.U32(_groups, e + 4) & 0x7FFFFFFF);
            var packed = _rvz ? Be.U32(_groups, e + 8) : 0;
            var data = stored == 0 ? new byte[length] : Bytes(offset, stored);
            if (stored != 0)
            {
                var at = 0;
                if (partition)
                {
                    // one exception list (a count, then 22 bytes each) a 2 MiB of the chunk, padded to 4 bytes
                    for (var list = Math.Max(1, _chunk / 0x200000); list > 0; list--)
                    {
                        at += 2 + Be.U16(data, at) * 22;
                    }
                    at = (at + 3) & ~3;
                }
                data = _purge ? Purge(data.AsSpan(at), length) : packed != 0 ? Unpack(data.AsSpan(at), length, dataOffset) : data[at..];
            }
            _cached = (index, data);
            return data;
        }
    }

    private static byte[] Unpack(ReadOnlySpan<byte> data, long length, long dataOffset)
    {
        var output = new byte[length];
        var at = 0;
        var o = 0;
        while (o < length)
        {
            var size = Be.U32(data, at);
            var n = (int)(size & 0x7FFFFFFF);
            at += 4;
            if ((size & 0x80000000) != 0)
            {
                new Lfg(data.Slice(at, 68), (dataOffset + o) % Sector).Fill(output.AsSpan(o, n));
                at += 68;
            }
            else
            {
                data.Slice(at, n).CopyTo(output.AsSpan(o));
                at += n;
            }
            o += n;
        }
        return output;
    }

    public void Read(long offset, Span<byte> dst)
    {
        while (dst.Length > 0)
        {
            int n;
            if (offset < 0x80)
            {
                n = (int)Math.Min(dst.Length, 0x80 - offset);
                _header.AsSpan((int)offset, n).CopyTo(dst);
            }
            else if (_raw.FirstOrDefault(r => offset >= r.Offset && offset < r.Offset + r.Size) is { Size: > 0 } raw)
            {
                var g = (offset - raw.Offset) / _chunk;
                var start = raw.Offset + g * _chunk;
                var data = Group(raw.Group + (int)g, Math.Min(_chunk, raw.Offset + raw.Size - start), false, start);
                var within = (int)(offset - start);
                n = Math.Min(dst.Length, data.Length - within);
                data.AsSpan(within, n).CopyTo(dst);
            }
            else
            {
                // the partitions' encrypted sectors aren't stored: their data is read decrypted through Partition
                n = (int)Math.Min(dst.Length, Sector - offset % Sector);
                dst[..n].Clear();
            }
            dst = dst[n..];
            offset += n;
        }
    }

    // The decrypted data of the partition whose data starts at that disc offset.
    public IDiscBlob Partition(long dataOffset)
    {
        var runs = _partitions.FirstOrDefault(p => p[0].Sector * Sector == dataOffset)
            ?? throw new InvalidDataException("the image lacks its game partition's data");
        return new PartitionData(this, runs);
    }

    private sealed class PartitionData(WiaBlob wia, (long Sector, long Sectors, int Group)[] runs) : IDiscBlob
    {
        public long Size => runs.Sum(r => r.Sectors) * SectorData;

        public void Read(long offset, Span<byte> dst)
        {
            var perGroup = wia._chunk / Sector;
            while (dst.Length > 0)
            {
                var sector = runs[0].Sector + offset / SectorData;
                var run = runs.First(r => sector >= r.Sector && sector < r.Sector + r.Sectors);
                var g = (sector - run.Sector) / perGroup;
                var first = run.Sector + g * perGroup;
                var data = wia.Group(run.Group + (int)g, Math.Min(perGroup, run.Sector + run.Sectors - first) * SectorData, true, (first - runs[0].Sector) * SectorData);
                var within = (int)((sector - first) * SectorData + offset % SectorData);
                var n = Math.Min(dst.Length, data.Length - within);
                data.AsSpan(within, n).CopyTo(dst);
                dst = dst[n..];
                offset += n;
            }
        }
    }
}

// The lagged Fibonacci generator of the discs' junk padding: 17 seed words grown to 521, each word given out as its
// bytes with bits 18..25 in place of 16..23, stepped 4 times before the first.
internal sealed class Lfg
{
    private const int K = 521;
    private const int J = 32;

    private readonly uint[] _b = new uint[K];
    private long _at;

    public Lfg(ReadOnlySpan<byte> seed, long skip)
    {
        for (var i = 0; i < 17; i++)
        {
            _b[i] = Be.U32(seed, i * 4);
        }
        for (var i = 17; i < K; i++)
        {
            _b[i] = (_b[i - 17] << 23) ^ (_b[i - 16] >> 9) ^ _b[i - 1];
        }
        for (var i = 0; i < K; i++)
        {
            _b[i] = (_b[i] & 0xFF00FFFF) | ((_b[i] >> 2) & 0x00FF0000);
        }
        for (var i = 0; i < 4; i++)
        {
            Forward();
        }
        for (_at = skip; _at >= K * 4; _at -= K * 4)
        {
            Forward();
        }
    }

    private void Forward()
    {
        for (var i = 0; i < J; i++)
        {
            _b[i] ^= _b[i + K - J];
        }
        for (var i = J; i < K; i++)
        {
            _b[i] ^= _b[i - J];
        }
    }

    public void Fill(Span<byte> dst)
    {
        for (var i = 0; i < dst.Length; i++)
        {
            dst[i] = (byte)(_b[_at >> 2] >> (24 - 8 * (int)(_at & 3)));
            if (++_at == K * 4)
            {
                Forward();
                _at = 0;
            }
        }
    }
}
