namespace MphRecomp.Import.Disc;

// An IDiscBlob over a seekable stream. Reads may come from several threads, so each seek and read is
// done under a lock.
public sealed class StreamDiscBlob : IDiscBlob, IDisposable
{
    private readonly Stream _stream;
    private readonly bool _leaveOpen;

    public StreamDiscBlob(Stream stream, bool leaveOpen = false)
    {
        _stream = stream;
        _leaveOpen = leaveOpen;
        Size = stream.Length;
    }

    public long Size { get; }

    public void Read(long offset, Span<byte> dst)
    {
        lock (_stream)
        {
            _stream.Position = offset;
            _stream.ReadExactly(dst);
        }
    }

    public void Dispose()
    {
        if (!_leaveOpen) _stream.Dispose();
    }
}
