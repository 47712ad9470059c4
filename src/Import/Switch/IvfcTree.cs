using System.Buffers.Binary;
using System.Security.Cryptography;
using MphRecomp.Import.Disc;

namespace MphRecomp.Import.Switch;

public sealed class IvfcTree
{
    public const uint Magic = 0x43465649; // "IVFC"

    public int Levels => Offset.Length;

    public long DataOffset => Offset[^1];

    public long DataSize => Size[^1];

    // `Offset` is relative to the section; the master hash is read out of the header itself.
    
    public readonly long[] Offset, Size;

    public readonly int[] BlockLog;

    public readonly byte[] MasterHash;

    private readonly IDiscBlob _section;

    private readonly HashSet<(int Level, long Block)> _good = new();

    private readonly object _lock = new();

    public IvfcTree(IDiscBlob section, ReadOnlySpan<byte> hashData)
    {
        _section = section;
        if (BinaryPrimitives.ReadUInt32LittleEndian(hashData) != Magic)
        {
            throw new InvalidDataException("RomFS section: no IVFC hash header");
        }
        
        var levels = (int)BinaryPrimitives.ReadUInt32LittleEndian(hashData[12..]) - 1;
        if (levels is < 1 or > 6)
        {
            throw new InvalidDataException($"IVFC: {levels + 1} layers");
        }
        Offset = new long[levels];
        Size = new long[levels];
        BlockLog = new int[levels];
        for (var i = 0; i < levels; i++)
        {
            var d = hashData.Slice(16 + i * 24, 24);
            Offset[i] = (long)BinaryPrimitives.ReadUInt64LittleEndian(d);
            Size[i] = (long)BinaryPrimitives.ReadUInt64LittleEndian(d[8..]);
            BlockLog[i] = (int)BinaryPrimitives.ReadUInt32LittleEndian(d[16..]);
            if (BlockLog[i] is < 4 or > 24)
            {
                throw new InvalidDataException($"IVFC: level {i} block size 2^{BlockLog[i]}");
            }
        }
        var master = hashData.Slice(192, 32);
        MasterHash = master.ToArray();
    }

    // Every block the read crosses is hashed, and each is checked against ITS hash block one level up, up to the header's own.
    // Blocks already checked are not checked again.
    
    public void Check(long offset, long length)
    {
        var leaf = Levels - 1;
        if (length <= 0)
        {
            return;
        }
        var first = offset >> BlockLog[leaf];
        var last = (offset + length - 1) >> BlockLog[leaf];
        lock (_lock)
        {
            for (var block = first; block <= last; block++)
            {
                CheckBlock(leaf, block);
            }
        }
    }

    // How many blocks actually got checked.
    public int CheckedBlocks
    {
        get { lock (_lock) { return _good.Count; } }
    }

    private void CheckBlock(int level, long block)
    {
        if (_good.Contains((level, block)))
        {
            return;
        }
        var bs = 1 << BlockLog[level];
        var pos = block << BlockLog[level];
        if (pos >= Size[level])
        {
            throw new InvalidDataException($"IVFC: block {block} past level {level}");
        }
        var len = checked((int)Math.Min(bs, Size[level] - pos));
        var hashed = new byte[level == 0 ? len : bs];
        _section.Read(Offset[level] + pos, hashed.AsSpan(0, len));
        var computed = SHA256.HashData(hashed);
        byte[] expected;
        if (level == 0)
        {
            expected = MasterHash;
        }
        else
        {
            var hashOffset = block * 32;
            CheckBlock(level - 1, hashOffset >> BlockLog[level - 1]);
            expected = new byte[32];
            _section.Read(Offset[level - 1] + hashOffset, expected);
        }
        if (!computed.AsSpan().SequenceEqual(expected))
        {
            throw new InvalidDataException(
                $"IVFC hash mismatch: level {level}, block {block} (0x{Offset[level] + pos:X} in the section): wrong key or damaged file");
        }
        _good.Add((level, block));
    }
}
