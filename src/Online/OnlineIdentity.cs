using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace MphRecomp.Online;

/// <summary>
/// Who this player is online, rebuilt from the 128-bit seed their restore code spells: the P-256 key that signs the
/// hub's challenge, the friend code read off its public half, and keys for other uses derived from the seed by label.
/// </summary>
public sealed class OnlineIdentity
{
    /// <summary>The restore code, kept in the data folder.</summary>
    public const string FileName = "online_identity.txt";

    readonly byte[] _seed;
    readonly BigInteger _scalar;

    OnlineIdentity(byte[] seed)
    {
        _seed = seed;
        _scalar = P256.ScalarFromSeed(seed);
        (byte[] x, byte[] y) = P256.MultiplyBase(_scalar);
        PublicKey = [0x04, .. x, .. y];
        FriendCode = FriendCodes.FromKey(PublicKey);
    }

    /// <summary>The public point uncompressed: 0x04, then X and Y big-endian, 65 bytes.</summary>
    public byte[] PublicKey { get; }

    public string FriendCode { get; }

    /// <summary>ECDSA P-256 over SHA-256: r and s, 64 bytes.</summary>
    public byte[] Sign(ReadOnlySpan<byte> data) => P256.Sign(_scalar, data);

    /// <summary>A 32-byte key: HKDF-SHA256 over the seed, the label as its info.</summary>
    public byte[] DeriveKey(string label) => HKDF.DeriveKey(HashAlgorithmName.SHA256, _seed, 32, info: Encoding.UTF8.GetBytes(label));

    /// <summary>The identity whose restore code is kept in <paramref name="dir"/>, or null when there is none or it doesn't read back.</summary>
    public static OnlineIdentity? Load(string? dir)
    {
        string? path = dir is null ? null : Path.Combine(dir, FileName);
        return path is not null && File.Exists(path) && BackupCodes.TryDecode(File.ReadAllText(path).Trim(), out byte[] seed)
            ? new OnlineIdentity(seed) : null;
    }
}
