using System.Buffers.Binary;
using System.Text;
using MphRecomp.Import.Disc;

namespace MphRecomp.Import.Switch;

// A RomFS section's hash table is a fraction of its own size, so a block of it is read again and again: keep recently read chunks around instead of re-reading them.
public sealed class BlockCache : IDiscBlob
{
    private const int ChunkLog = 16;
    private const int Slots = 16;
    private readonly IDiscBlob _inner;
    private readonly byte[][] _data = new byte[Slots][];
    private readonly long[] _chunk = new long[Slots];
    private readonly long[] _stamp = new long[Slots];
    private long _clock;
    private readonly object _lock = new();

    public BlockCache(IDiscBlob inner)
    {
        _inner = inner;
        for (var i = 0; i < Slots; i++)
        {
            _data[i] = new byte[1 << ChunkLog];
            _chunk[i] = -1;
        }
    }

    public long Size => _inner.Size;

    public void Read(long offset, Span<byte> dst)
    {
        if (dst.Length >= 1 << ChunkLog)
        {
            // Not going to pretend a whole asset fits in the cache.
            _inner.Read(offset, dst);
            return;
        }
        lock (_lock)
        {
            while (dst.Length > 0)
            {
                var chunk = offset >> ChunkLog;
                var into = (int)(offset & ((1 << ChunkLog) - 1));
                var part = Math.Min(dst.Length, (1 << ChunkLog) - into);
                Load(chunk).AsSpan(into, part).CopyTo(dst);
                dst = dst[part..];
                offset += part;
            }
        }
    }

    private byte[] Load(long chunk)
    {
        var victim = 0;
        for (var i = 0; i < Slots; i++)
        {
            if (_chunk[i] == chunk)
            {
                _stamp[i] = ++_clock;
                return _data[i];
            }
            if (_stamp[i] < _stamp[victim])
            {
                victim = i;
            }
        }
        _chunk[victim] = -1;
        _inner.Read(chunk << ChunkLog, _data[victim]);
        _chunk[victim] = chunk;
        _stamp[victim] = ++_clock;
        return _data[victim];
    }
}

// A Switch game's files, straight off the RomFS section of the game's game card or title.
//
// `verify` checks every block read against the IVFC hash tree.
public sealed class SwitchRomFs : IFileSource, IDisposable
{
    public string GameId => "";

    public string Title { get; }

    public ulong TitleId { get; }

    public bool Patched { get; }

    public IEnumerable<string> Paths => _files.Keys;

    private readonly Dictionary<string, (long Offset, long Length)> _files = new(StringComparer.Ordinal);

    // Finds a file's exact path regardless of case.
    private readonly Dictionary<string, string> _folded = new(StringComparer.OrdinalIgnoreCase);

    // The IVFC tree of this RomFS.
    public IvfcTree Ivfc => _ivfc;

    // The total size of the RomFS data level.
    public long DataSize => _data.Size;

    public SwitchRomFs(IDiscBlob section, ReadOnlySpan<byte> hashData, ulong titleId, bool patched, bool verify = false, IDisposable? owner = null)
    {
        _owner = owner;
        var cache = new BlockCache(section);
        _ivfc = new IvfcTree(cache, hashData);
        _verify = verify;
        TitleId = titleId;
        Patched = patched;
        Title = $"{titleId:X16}{(patched ? " (updated)" : "")}";
        if (_ivfc.DataOffset + _ivfc.DataSize > section.Size)
        {
            throw new InvalidDataException("RomFS: the data level lies outside its section");
        }
        _data = new SubBlob(cache, _ivfc.DataOffset, _ivfc.DataSize);
        var header = new byte[80];
        ReadData(0, header);
        if (BinaryPrimitives.ReadUInt64LittleEndian(header) != 0x50)
        {
            throw new SwitchKeyRequiredException(
                "the RomFS doesn't decrypt (wrong title key or key area key in your keys?)");
        }
        long ReadLong(int o) => (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(o));
        var dirTable = ReadLong(24);
        var dirSize = ReadLong(32);
        var fileTable = ReadLong(56);
        var fileSize = ReadLong(64);
        var dataStart = ReadLong(72);
        if (dirSize > 256 << 20 || fileSize > 256 << 20
            || dirTable + dirSize > _data.Size || fileTable + fileSize > _data.Size)
        {
            throw new InvalidDataException("RomFS: implausible tables");
        }
        var dirs = new byte[dirSize];
        var files = new byte[fileSize];
        ReadData(dirTable, dirs);
        ReadData(fileTable, files);
        Walk(dirs, files, 0, "", dataStart, 0);
    }

    private void Walk(byte[] dirs, byte[] files, uint dir, string prefix, long dataOff, int depth)
    {
        if (depth > 64)
        {
            throw new InvalidDataException("RomFS: directories nested too deep");
        }
        var childDir = BinaryPrimitives.ReadUInt32LittleEndian(dirs.AsSpan((int)dir + 8));
        var childFile = BinaryPrimitives.ReadUInt32LittleEndian(dirs.AsSpan((int)dir + 12));

        var nfiles = 0;
        while (childFile != None)
        {
            if (childFile + 32 > files.Length || nfiles > 1 << 22)
            {
                throw new InvalidDataException("RomFS: bad file table");
            }
            var e = files.AsSpan((int)childFile);
            var offset = (long)BinaryPrimitives.ReadUInt64LittleEndian(e[8..]);
            var length = (long)BinaryPrimitives.ReadUInt64LittleEndian(e[16..]);
            var nameLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(e[28..]);
            var path = prefix + Encoding.UTF8.GetString(e.Slice(32, nameLength));
            if (dataOff + offset + length > _data.Size)
            {
                throw new InvalidDataException($"RomFS: {path} lies outside the RomFS");
            }
            _files[path] = (dataOff + offset, length);
            _folded.TryAdd(path, path);
            childFile = BinaryPrimitives.ReadUInt32LittleEndian(e[4..]);
            nfiles++;
        }

        var ndirs = 0;
        while (childDir != None)
        {
            if (childDir + 24 > dirs.Length || ndirs > 1 << 20)
            {
                throw new InvalidDataException("RomFS: bad directory table");
            }
            var d = dirs.AsSpan((int)childDir);
            var nameLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(d[20..]);
            var name = Encoding.UTF8.GetString(d.Slice(24, nameLength));
            Walk(dirs, files, childDir, prefix + name + "/", dataOff, depth + 1);
            childDir = BinaryPrimitives.ReadUInt32LittleEndian(d[4..]);
            ndirs++;
        }
    }

    // Checked per block only when asked to with that parameter.
    private void ReadData(long offset, Span<byte> dst)
    {
        if (_verify)
        {
            _ivfc.Check(offset, dst.Length);
        }
        _data.Read(offset, dst);
    }

    private bool TryFind(string path, out (long Offset, long Length) f)
    {
        path = path.Replace('\\', '/').TrimStart('/');
        if (_files.TryGetValue(path, out f))
        {
            return true;
        }
        return _folded.TryGetValue(path, out var exact) && _files.TryGetValue(exact, out f);
    }

    private (long Offset, long Length) Find(string path)
    {
        if (!TryFind(path, out var f))
        {
            throw new FileNotFoundException(path + ": not in the game's RomFS");
        }
        return f;
    }

    public bool Contains(string path) => TryFind(path, out _);

    public long Length(string path) => Find(path).Length;

    public long DataOffsetOf(string path) => Find(path).Offset;

    public byte[] ReadFile(string path)
    {
        var (offset, length) = Find(path);
        if (length > Array.MaxLength)
        {
            throw new IOException($"{path}: {length} bytes is too large to read whole; use OpenRead");
        }
        var data = new byte[length];
        ReadData(offset, data);
        return data;
    }

    public Stream OpenRead(string path)
    {
        var f = Find(path);
        var off = f.Offset;
        return new RangeStream(f.Length, (at, buf) => { ReadData(off + at, buf); return buf.Length; });
    }

    private readonly IDisposable? _owner;
    private readonly IDiscBlob _data;
    private readonly IvfcTree _ivfc;
    private readonly bool _verify;
    private const uint None = 0xFFFFFFFF;

    public void Dispose() => _owner?.Dispose();
}
