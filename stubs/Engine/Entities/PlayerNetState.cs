// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The records a player's net state travels in: what the engine captures from a player and applies to one.
using System.Buffers.Binary;
using OpenTK.Mathematics;

namespace MphRead.Entities;

/// <summary>One seat in a snapshot: its body, aim, health and weapons, and what the score line needs.</summary>
public partial struct PlayerNetState
{
    public byte Flags;
    public Vector3 Position;
    public Vector3 Speed;
    public Vector3 Facing;
    public Vector3 Up;
    public float Yaw;
    public float Pitch;
    public byte AimEpoch;
    public ushort Health;
    public sbyte Weapon;
    public ushort Weapons;
    public short Ammo0;
    public short Ammo1;
    public ushort Controls;
    public sbyte LastAttacker;
    public sbyte LastBeam;
    public byte LastFlags;
    public ushort Generation;
    public ushort LifeId;
    public bool HasThrow;
    public Vector3 ThrowSpeed;
    public Vector3 ThrowPush;
    public bool HasDeathPose;
    public NetDeathPose DeathPose;
}

/// <summary>How a seat's body fell: where, facing which way, its animations' frames and where it came to rest.</summary>
public struct NetDeathPose
{
    public bool HasRest;
    public bool OnFoot;
    public bool RestFromHips;
    public bool RestNoHeading;
    public Vector3 Position;
    public Vector3 Facing;
    public float LateralX;
    public float LateralZ;
    public Vector3 Gun;
    public byte LegsAnim;
    public ushort LegsFrame;
    public byte TorsoAnim;
    public ushort TorsoFrame;
    public Vector3 RestPelvis;
    public short RestHeading;
}

/// <summary>A seat's timed effects: frozen, disrupted, burning (and by whom), double damage, cloak, death alt, turret.</summary>
public struct PlayerNetExtras
{
    public ushort Frozen;
    public ushort Disrupted;
    public ushort Burn;
    public sbyte BurnedBy;
    public ushort DoubleDamage;
    public ushort Cloak;
    public ushort Deathalt;
    public ushort Turret;
}

/// <summary>A seat's wall cling.</summary>
public struct PlayerNetCling
{
    public bool Clinging;
    public byte Timer;
    public byte Chain;
    public sbyte NormalX;
    public sbyte NormalZ;
}

/// <summary>A seat's scout drone.</summary>
public struct PlayerNetDrone
{
    public byte FireState;
    public byte FireFrame;
    public byte Cooldown;
    public byte LaserFrame;
    public byte LaserPattern;
    public ushort LaserWait;
    public byte LaserDist;
}

/// <summary>
/// One shot a player fired, as its machine reports it: 31 bytes, little-endian: [seq u16][input seq u16][weapon]
/// [origin 3 x f32][direction 3 x f32]. Seq 0 is no shot.
/// </summary>
public sealed class NetShotEvent
{
    public const int Size = 31;

    public ushort Seq { get; set; }
    public ushort InputSeq { get; set; }
    public sbyte Weapon { get; set; }
    public Vector3 Origin { get; set; }
    public Vector3 Direction { get; set; }

    public void Write(Span<byte> d)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(d, Seq);
        BinaryPrimitives.WriteUInt16LittleEndian(d[2..], InputSeq);
        d[4] = (byte)Weapon;
        WriteVec(d[5..], Origin);
        WriteVec(d[17..], Direction);
    }

    public static NetShotEvent Read(ReadOnlySpan<byte> d) => new()
    {
        Seq = BinaryPrimitives.ReadUInt16LittleEndian(d),
        InputSeq = BinaryPrimitives.ReadUInt16LittleEndian(d[2..]),
        Weapon = (sbyte)d[4],
        Origin = ReadVec(d[5..]),
        Direction = ReadVec(d[17..]),
    };

    internal static void WriteVec(Span<byte> d, Vector3 v)
    {
        BinaryPrimitives.WriteSingleLittleEndian(d, v.X);
        BinaryPrimitives.WriteSingleLittleEndian(d[4..], v.Y);
        BinaryPrimitives.WriteSingleLittleEndian(d[8..], v.Z);
    }

    internal static Vector3 ReadVec(ReadOnlySpan<byte> d) => new(BinaryPrimitives.ReadSingleLittleEndian(d),
        BinaryPrimitives.ReadSingleLittleEndian(d[4..]), BinaryPrimitives.ReadSingleLittleEndian(d[8..]));
}

/// <summary>
/// The shots the host ran for its guests at one frame, a 76-byte slot each: the seat, the shot's event and the
/// 44 bytes the engine keeps of the host's own run of it, which this stand-in leaves zero.
/// </summary>
public sealed class NetHostShotBlock(ushort frame, (byte, NetShotEvent)[] events)
{
    public const int SlotSize = 76;

    public ushort Frame { get; } = frame;
    public (byte, NetShotEvent)[] Events { get; } = events;
    public int SeatCount => Events.Length;

    public void WriteSlots(Span<byte> d, int count)
    {
        d[..(count * SlotSize)].Clear();
        for (int i = 0; i < count; i++)
        {
            d[i * SlotSize] = Events[i].Item1;
            Events[i].Item2.Write(d[(i * SlotSize + 1)..]);
        }
    }

    public static (byte, NetShotEvent)[] ReadSlots(ReadOnlySpan<byte> d, int count)
    {
        var events = new (byte, NetShotEvent)[count];
        for (int i = 0; i < count; i++)
            events[i] = (d[i * SlotSize], NetShotEvent.Read(d[(i * SlotSize + 1)..]));
        return events;
    }
}
