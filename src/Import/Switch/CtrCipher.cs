using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MphRecomp.Import.Switch;

// AES-128-CTR at any byte offset: the 16-byte counter is the upper IV then offset / 16, both big-endian.
// Not thread-safe: it keeps its buffers between calls.
public sealed class CtrCipher : IDisposable
{
    private readonly Aes _aes = Aes.Create();
    private readonly byte[] _counters = new byte[0x10000];
    private readonly byte[] _stream = new byte[0x10000];

    public CtrCipher(byte[] key) => _aes.Key = key;

    // Encrypts or decrypts (the same thing) data that sits at `offset` in the counter's stream.
    public void Transform(ulong upperIv, long offset, Span<byte> data)
    {
        while (data.Length > 0)
        {
            int skip = (int)(offset & 15);
            int n = Math.Min(data.Length, _stream.Length - skip);
            int blocks = (skip + n + 15) / 16;
            for (int i = 0; i < blocks; i++)
            {
                BinaryPrimitives.WriteUInt64BigEndian(_counters.AsSpan(i * 16), upperIv);
                BinaryPrimitives.WriteUInt64BigEndian(_counters.AsSpan(i * 16 + 8), (ulong)(offset >> 4) + (ulong)i);
            }
            _aes.EncryptEcb(_counters.AsSpan(0, blocks * 16), _stream, PaddingMode.None);
            for (int i = 0; i < n; i++) data[i] ^= _stream[skip + i];
            data = data[n..];
            offset += n;
        }
    }

    public void Dispose() => _aes.Dispose();
}
