using System.Security.Cryptography;
using System.Text;

namespace MphRecomp.Online;

/// <summary>
/// Seals a profile bundle before it leaves the machine and opens it again. AES-GCM with the
/// friend code as associated data, so a blob sealed for one player doesn't open for another.
/// </summary>
public static class CloudSeal
{
    /// <summary>Whether AES-GCM is usable on this platform.</summary>
    public static bool Available => AesGcm.IsSupported;

    public static byte[] Seal(OnlineIdentity id, byte[] plain)
    {
        // The key is derived on each call and zeroed in finally, whatever happens.
        byte[] key = id.DeriveKey(CloudSaveRules.KeyLabel);
        try
        {
            // The blob is 29 bytes longer than plain; a 1000-byte bundle seals to 1029.
            byte[] blob = new byte[CloudSaveRules.MinBlob + plain.Length];
            blob[0] = CloudSaveRules.BlobVersion;
            Span<byte> nonce = blob.AsSpan(1, CloudSaveRules.NonceBytes);
            // A fresh random nonce for every seal; reusing a nonce under the same key breaks GCM's
            // guarantees.
            RandomNumberGenerator.Fill(nonce);
            using var aead = new AesGcm(key, CloudSaveRules.TagBytes);
            // Offset 13 is 1 + NonceBytes. The ciphertext is as long as plain, and the tag fills
            // the last 16 bytes. The friend code is authenticated but not encrypted.
            aead.Encrypt(nonce, plain, blob.AsSpan(13, plain.Length), blob.AsSpan(blob.Length - CloudSaveRules.TagBytes),
                Encoding.UTF8.GetBytes(id.FriendCode));
            return blob;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Null when the blob is unrecognizable, the friend code doesn't match, or the framing is short.</summary>
    public static byte[]? Open(OnlineIdentity id, byte[] blob)
    {
        // The version and length are checked before any key is derived.
        if (blob.Length < CloudSaveRules.MinBlob || blob[0] != CloudSaveRules.BlobVersion)
        {
            return null;
        }
        byte[] key = id.DeriveKey(CloudSaveRules.KeyLabel);
        try
        {
            // This can be zero for an empty bundle.
            var plain = new byte[blob.Length - CloudSaveRules.MinBlob];
            using var aead = new AesGcm(key, CloudSaveRules.TagBytes);
            // Uses the same offsets as Seal; the friend code must match byte for byte as UTF-8.
            aead.Decrypt(blob.AsSpan(1, CloudSaveRules.NonceBytes), blob.AsSpan(13, plain.Length),
                blob.AsSpan(blob.Length - CloudSaveRules.TagBytes), plain, Encoding.UTF8.GetBytes(id.FriendCode));
            return plain;
        }
        catch (CryptographicException)
        {
            // A wrong code, a wrong key or an altered blob fails the tag check and comes back as
            // null.
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
