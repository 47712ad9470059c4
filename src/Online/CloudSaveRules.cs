using System.Security.Cryptography;

namespace MphRecomp.Online;

/// <summary>
/// Limits and blob framing for cloud profile saves.
/// </summary>
public static class CloudSaveRules
{
    /// <summary>Our own cap on a blob's size.</summary>
    public const int MaxBlob = 40_000;

    /// <summary>Minimum seconds between our own saves.</summary>
    public const int PutGapSeconds = 30;

    /// <summary>Ceiling on our own saves a day.</summary>
    public const int PutsPerDay = 100;

    /// <summary>Server history window; informational, nothing here relies on the length.</summary>
    public const int KeepDays = 365;

    public const int MinMatches = 1;

    /// <summary>HKDF label the profile key is derived under.</summary>
    public const string KeyLabel = "SecondHunt profile v1";

    /// <summary>
    /// Blob framing: 1 byte version, 12 bytes nonce, ciphertext, 16 bytes tag.
    /// </summary>
    public const byte BlobVersion = 1;
    /// <summary>
    /// 12 bytes is the standard AES-GCM nonce size; 16 is the full tag.
    /// </summary>
    public const int NonceBytes = 12;
    public const int TagBytes = 16;
    /// <summary>
    /// 1 + 12 + 16 = 29, which is exactly what an empty plaintext seals to.
    /// </summary>
    public const int MinBlob = 1 + NonceBytes + TagBytes;

    /// <summary>
    /// Must stay equal to CloudGetReq.SinceServer.
    /// </summary>
    public static bool Supported(OnlineClient c) => c.ServerAtLeast("0.11.0");

    /// <summary>
    /// This checks framing only; authenticity is decided by CloudSeal.Open.
    /// </summary>
    public static bool LooksSealed(byte[] blob) => blob.Length >= MinBlob && blob.Length <= MaxBlob && blob[0] == BlobVersion;
}
