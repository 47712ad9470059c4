using System.Text;

namespace MphRecomp.Import.Disc;

// The files of a GameCube disc or of a Wii disc's game partition, by their path in its file system table (FST):
// 12-byte entries (a directory flag and a name offset; a file's offset and length, or a directory's parent and the
// index past its last entry), then the names. In a Wii partition the header's and the FST's offsets count 4-byte
// words (shift 2).
internal sealed class DiscFiles : IFileSource
{
    private readonly IDiscBlob _data;
    private readonly IDisposable _owner;
    private readonly Dictionary<string, (long Offset, long Length)> _files = new(StringComparer.OrdinalIgnoreCase);

    public DiscFiles(IDiscBlob data, byte[] header, int shift, IDisposable owner)
    {
        _data = data;
        _owner = owner;
        GameId = Encoding.ASCII.GetString(header, 0, 6);
        Title = Be.CString(header, 0x20, out _);
        var fst = new byte[(long)Be.U32(header, 0x428) << shift];
        data.Read((long)Be.U32(header, 0x424) << shift, fst);
        var count = (int)Be.U32(fst, 8);
        Walk(fst, 1, count, count * 12, "", shift);
    }

    private void Walk(byte[] fst, int i, int end, int names, string prefix, int shift)
    {
        while (i < end)
        {
            var e = i * 12;
            var path = prefix + Be.CString(fst, names + (int)(Be.U32(fst, e) & 0xFFFFFF), out _);
            if (fst[e] == 0)
            {
                _files[path] = ((long)Be.U32(fst, e + 4) << shift, Be.U32(fst, e + 8));
                i++;
                continue;
            }
            var next = (int)Be.U32(fst, e + 8);
            if (next <= i || next > end)
            {
                throw new InvalidDataException($"the disc's file table is damaged at {path}");
            }
            Walk(fst, i + 1, next, names, path + "/", shift);
            i = next;
        }
    }

    public string GameId { get; }

    public string Title { get; }

    public IEnumerable<string> Paths => _files.Keys;

    private (long Offset, long Length) Find(string path) =>
        _files.TryGetValue(path.Replace('\\', '/').TrimStart('/'), out var f) ? f : throw new FileNotFoundException($"{path}: not on the disc");

    public bool Contains(string path) => _files.ContainsKey(path.Replace('\\', '/').TrimStart('/'));

    public long Length(string path) => Find(path).Length;

    public byte[] ReadFile(string path)
    {
        var (offset, length) = Find(path);
        var data = new byte[length];
        _data.Read(offset, data);
        return data;
    }

    public Stream OpenRead(string path)
    {
        var (offset, length) = Find(path);
        return new RangeStream(length, (at, buffer) => { _data.Read(offset + at, buffer); return buffer.Length; });
    }

    public void Dispose() => _owner.Dispose();
}
