using MphRecomp.Import.Disc;

namespace MphRecomp.Import.Switch;

// A readable stream over a fixed byte range of another one (an NCA section's range of its NSP;
// an entry's range of its PFS0). Nested NCA in NSP in XCI? Two SubBlobs and a CtrBlob.
public sealed class SubBlob : IDiscBlob
{
    private readonly IDiscBlob _blob;
    private readonly long _start;

    public SubBlob(IDiscBlob blob, long start, long size)
    {
        _blob = blob; _start = start; Size = size;
    }

    public long Size { get; }

    public void Read(long offset, Span<byte> dst)
    {
        // A read that crosses the end is cut short, and everything past Size is zero-filled rather
        // than rejected.
        int n = offset >= Size ? 0 : (int)Math.Min(dst.Length, Size - offset);
        if (n > 0) _blob.Read(_start + offset, dst[..n]);
        dst[n..].Clear();
    }
}
