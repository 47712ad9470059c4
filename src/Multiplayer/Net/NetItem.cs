using System.Buffers.Binary;
using OpenTK.Mathematics;
namespace MphRecomp.Multiplayer.Net;
/// <summary>
/// An item the host put into the world, as it is sent to the other peers.
/// </summary>
public struct NetItem
{
    /// <summary>Flag bit carried in the top bit of Type.</summary>
    public const byte FhFlag = 0x80;
    public ushort Id;
    /// <summary>
    /// Because FhFlag takes the top bit, the type itself fits in the low seven bits.
    /// </summary>
    public byte Type;
    public short Spawner;
    public Vector3 Position;

    /// <summary>
    /// 2 (Id) + 1 (Type) + 2 (Spawner) + 3 × 4 (Position) = 17 bytes, little-endian.
    /// </summary>
    public const int Size = 17;

    public readonly void Write(Span<byte> d)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(d, Id);
        d[2] = Type;
        BinaryPrimitives.WriteInt16LittleEndian(d[3..], Spawner);
        BinaryPrimitives.WriteSingleLittleEndian(d[5..], Position.X);
        BinaryPrimitives.WriteSingleLittleEndian(d[9..], Position.Y);
        BinaryPrimitives.WriteSingleLittleEndian(d[13..], Position.Z);
    }

    /// <summary>
    /// The span must hold at least Size bytes; a shorter one throws.
    /// </summary>
    public static NetItem Read(ReadOnlySpan<byte> d) => new()
    {
        Id = BinaryPrimitives.ReadUInt16LittleEndian(d),
        Type = d[2],
        Spawner = BinaryPrimitives.ReadInt16LittleEndian(d[3..]),
        Position = new Vector3(
            BinaryPrimitives.ReadSingleLittleEndian(d[5..]),
            BinaryPrimitives.ReadSingleLittleEndian(d[9..]),
            BinaryPrimitives.ReadSingleLittleEndian(d[13..])),
    };
}
