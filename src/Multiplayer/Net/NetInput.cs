using System.Buffers.Binary;
using MphRead;
using MphRecomp.Campaign;
using OpenTK.Mathematics;

namespace MphRecomp.Multiplayer.Net;

/// <summary>
/// One frame of a guest's input as the host applies it to the guest's seat. It travels as an 18-byte record:
/// [seq u16][buttons u16, the move push in the top four bits][move x][move y][weapon][yaw f32][pitch f32]
/// [touching in bit 0, the move direction above it][touch dx][touch dy], little-endian. Records before the touch
/// stick were the first 15 bytes. The position report rides after the records (ClientPosition's trailer).
/// </summary>
public struct NetInput
{
    public const int RecordSize = 18;
    public const int OldRecordSize = 15;

    public ushort Seq;
    public CampaignButtons Buttons;
    public sbyte MoveX, MoveY;
    public BeamType SelectWeapon;
    public float Yaw, Pitch;
    public bool Touching;
    public sbyte TouchDx, TouchDy;
    public byte MovePush, MoveDir;

    // where the guest's body stood at host frame ReportBasis (0: no report)
    public uint ReportBasis;
    public Vector3 Report;
    public bool ReportAlt;
    public bool ReportPushes;
    public Vector3 ReportSpeed;

    public readonly void WriteRecord(Span<byte> d)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(d, Seq);
        BinaryPrimitives.WriteUInt16LittleEndian(d[2..], (ushort)((int)Buttons & 0x0FFF | (MovePush & 15) << 12));
        d[4] = (byte)MoveX;
        d[5] = (byte)MoveY;
        d[6] = (byte)(sbyte)SelectWeapon;
        BinaryPrimitives.WriteSingleLittleEndian(d[7..], Yaw);
        BinaryPrimitives.WriteSingleLittleEndian(d[11..], Pitch);
        d[15] = (byte)((Touching ? 1 : 0) | MoveDir << 1);
        d[16] = (byte)TouchDx;
        d[17] = (byte)TouchDy;
    }

    public static NetInput ReadRecord(ReadOnlySpan<byte> d)
    {
        ushort buttons = BinaryPrimitives.ReadUInt16LittleEndian(d[2..]);
        return new NetInput
        {
            Seq = BinaryPrimitives.ReadUInt16LittleEndian(d),
            Buttons = (CampaignButtons)(buttons & 0x0FFF),
            MovePush = (byte)(buttons >> 12),
            MoveX = (sbyte)d[4],
            MoveY = (sbyte)d[5],
            SelectWeapon = (BeamType)(sbyte)d[6],
            Yaw = BinaryPrimitives.ReadSingleLittleEndian(d[7..]),
            Pitch = BinaryPrimitives.ReadSingleLittleEndian(d[11..]),
            Touching = (d[15] & 1) != 0,
            MoveDir = (byte)(d[15] >> 1),
            TouchDx = (sbyte)d[16],
            TouchDy = (sbyte)d[17],
        };
    }

    /// <summary>A 15-byte record from before the touch stick, as an 18-byte one with the stick at rest.</summary>
    public static byte[] UpgradeOldRecord(byte[] old)
    {
        var record = new byte[RecordSize];
        old.AsSpan(0, OldRecordSize).CopyTo(record);
        return record;
    }
}
