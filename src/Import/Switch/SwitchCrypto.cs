using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MphRecomp.Import.Switch;

public static class SwitchCrypto
{
    // AES-128-XTS decryption in place, sector by sector from `sector` on; key is the two 16-byte keys
    // (data, tweak). The Switch writes the sector number into the tweak big-endian.
    public static void XtsDecrypt(byte[] key, Span<byte> data, long sector, int sectorSize)
    {
        using var dataKey = Aes.Create();
        using var tweakKey = Aes.Create();
        dataKey.Key = key[..16];
        tweakKey.Key = key[16..32];
        var tweaks = new byte[sectorSize];
        for (int at = 0; at < data.Length; at += sectorSize, sector++)
        {
            var tweak = new byte[16];
            BinaryPrimitives.WriteInt64BigEndian(tweak.AsSpan(8), sector);
            var t = BinaryPrimitives.ReadUInt128LittleEndian(tweakKey.EncryptEcb(tweak, PaddingMode.None));
            for (int b = 0; b < sectorSize; b += 16)
            {
                BinaryPrimitives.WriteUInt128LittleEndian(tweaks.AsSpan(b), t);
                t = (t << 1) ^ ((t >> 127) * 0x87);   // times x in GF(2^128)
            }
            var s = data.Slice(at, sectorSize);
            Xor(s, tweaks);
            dataKey.DecryptEcb(s, s, PaddingMode.None);
            Xor(s, tweaks);
        }
    }

    public static byte[] EcbDecrypt(byte[] key, ReadOnlySpan<byte> data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptEcb(data, PaddingMode.None);
    }

    private static void Xor(Span<byte> data, byte[] with)
    {
        for (int i = 0; i < data.Length; i++) data[i] ^= with[i];
    }
}
