namespace MphRecomp.Replay;

/// <summary>
/// A match as it's happening, told down to a watcher in pieces that each carry a small header of their own.
/// </summary>
public static class ReplayLive
{
    /// <summary>Bumps when the container (<see cref="Blob"/>) or the file inside it stops reading the same way.</summary>
    public const byte Version = 1;

    /// <summary>The first piece of a round.</summary>
    public const byte PartHead = 0;

    /// <summary>
    /// More of the round behind it.
    /// </summary>
    public const byte PartRecords = 1;

    public const byte PartEnd = 2;

    /// <summary>Version, part, generation, sequence — all little-endian.</summary>
    public const int HeadBytes = 10;

    /// <summary>How often a prefix bigger than anything sent so far goes out.</summary>
    public const int SendEvery = 120;

    /// <summary>Most of a round a live blob will carry.</summary>
    public const int MaxRecordBytes = 4 * 1024 * 1024;

    /// <summary>Most steps one reassembled blob is allowed to claim.</summary>
    public const int MaxBlobSteps = 3600;

    /// <summary>
    /// One live blob: the <see cref="HeadBytes"/> header (version, part, stream, sequence) followed by the payload.
    /// </summary>
    internal static byte[] Blob(byte part, uint stream, uint seq, ReadOnlySpan<byte> payload)
    {
        var blob = new byte[HeadBytes + payload.Length];
        blob[0] = Version;
        blob[1] = part;
        // Byte 0 is the version, byte 1 the part, bytes 2–5 the stream and bytes 6–9 the sequence:
        // 1 + 1 + 4 + 4 = HeadBytes.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(2), stream);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(6), seq);
        // The payload is copied, so the caller's span may be reused once this returns.
        payload.CopyTo(blob.AsSpan(HeadBytes));
        return blob;
    }
}
