using System.Security.Cryptography;

namespace MphRecomp.Import.Disc;

// A Wii partition's data, decrypted: each 0x8000-byte cluster holds 0x400 bytes of hashes, then 0x7C00 of data in
// AES-128-CBC under the partition's title key, with the IV at 0x3D0 of the (still encrypted) hashes.
internal sealed class WiiPartition : IDiscBlob
{
    private const int Cluster = 0x8000;
    private const int Hashes = 0x400;
    private const int Data = 0x7C00;

    private readonly IDiscBlob _disc;
    private readonly long _offset;
    private readonly Aes _aes = Aes.Create();
    private readonly byte[] _cluster = new byte[Cluster];
    private readonly byte[] _plain = new byte[Data];
    private long _cached = -1;

    public WiiPartition(IDiscBlob disc, long offset, long size, byte[] titleKey)
    {
        _disc = disc;
        _offset = offset;
        _aes.Key = titleKey;
        Size = size / Cluster * Data;
    }

    public long Size { get; }

    public void Read(long offset, Span<byte> dst)
    {
        lock (_cluster)
        {
            while (dst.Length > 0)
            {
                var cluster = offset / Data;
                var within = (int)(offset % Data);
                if (cluster != _cached)
                {
                    _disc.Read(_offset + cluster * Cluster, _cluster);
                    _aes.DecryptCbc(_cluster.AsSpan(Hashes), _cluster.AsSpan(0x3D0, 16), _plain, PaddingMode.None);
                    _cached = cluster;
                }
                var n = Math.Min(dst.Length, Data - within);
                _plain.AsSpan(within, n).CopyTo(dst);
                dst = dst[n..];
                offset += n;
            }
        }
    }
}
