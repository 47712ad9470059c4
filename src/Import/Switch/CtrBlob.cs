using MphRecomp.Import.Disc;

namespace MphRecomp.Import.Switch;

// A readable stream that decrypts on the fly (AES-128-CTR): reads of the underlying blob come back
// decrypted at the offsets they were asked for, so everything downstream - PFS0 parsing, RomFS
// walking - just sees a file.
public sealed class CtrBlob : IDiscBlob, IDisposable
{
    private readonly IDiscBlob _raw;
    private readonly CtrCipher _ctr;
    /// <summary>
    /// Counters count from _base + offset, so a SubBlob'd section still decrypts at its offsets in
    /// the file.
    /// </summary>
    private readonly ulong _iv;      // upper half of the counter
    private readonly long _base;
    private readonly object _lock = new();

    public CtrBlob(IDiscBlob raw, byte[] key, ulong upperIv, long counterBase)
    {
        _raw = raw;
        _iv = upperIv;
        _base = counterBase;
        _ctr = new CtrCipher(key);
    }

    public long Size => _raw.Size;

    public void Read(long offset, Span<byte> dst) => Read(offset, dst, _iv);

    // Per-read counter (CTR-EX sub-sections carry a different one at the same offsets); the
    // CtrCipher is only touched under the lock, everything else is per-call state.
    public void Read(long offset, Span<byte> dst, ulong upperIv)
    {
        _raw.Read(offset, dst);
        // The raw read happens outside the lock; only the shared cipher state is serialized.
        lock (_lock) _ctr.Transform(upperIv, _base + offset, dst);
    }

    public void Dispose() => _ctr.Dispose();
}
