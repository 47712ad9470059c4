// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Entity records as the room's entity files lay them out: each starts with the header (type, id, position, up
// and facing in 20.12 fixed point), then its own fields. The program writes and reads them byte for byte.
using System.Runtime.InteropServices;
using OpenTK.Mathematics;

namespace MphRead;

[StructLayout(LayoutKind.Sequential)]
public struct EntityDataHeader
{
    public ushort Type;
    public short EntityId;
    public Vector3Fx Position;
    public Vector3Fx UpVector;
    public Vector3Fx FacingVector;

    public EntityDataHeader(ushort type, short id, Vector3 position, Vector3 up, Vector3 facing)
    {
        Type = type;
        EntityId = id;
        Position = position.ToVector3Fx();
        UpVector = up.ToVector3Fx();
        FacingVector = facing.ToVector3Fx();
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct ItemSpawnEntityData
{
    public EntityDataHeader Header;
    public int ParentId;
    public ItemType ItemType;
    public byte Enabled;
    public byte HasBase;
    public byte AlwaysActive;
    public byte Padding;
    public ushort MaxSpawnCount;
    public ushort SpawnInterval;
    public ushort SpawnDelay;
    public short NotifyEntityId;
    public uint CollectedMessage;
    public int CollectedParam1;
    public int CollectedParam2;
}

[StructLayout(LayoutKind.Sequential)]
public struct PlayerSpawnEntityData
{
    public EntityDataHeader Header;
    public byte Availability;
    public byte Active;
    public sbyte TeamIndex;
}

[StructLayout(LayoutKind.Sequential)]
public struct OctolithFlagEntityData
{
    public EntityDataHeader Header;
    public byte TeamId;
}

[StructLayout(LayoutKind.Sequential)]
public struct FlagBaseEntityData
{
    public EntityDataHeader Header;
    public uint TeamId;
    public RawCollisionVolume Volume;
}

[StructLayout(LayoutKind.Sequential)]
public struct NodeDefenseEntityData
{
    public EntityDataHeader Header;
    public RawCollisionVolume Volume;
}

/// <summary>A jump pad: its trigger volume, the launch (a direction in the pad's own frame, and a speed), how long
/// the launched player has no control, which model it shows and what triggers it.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct JumpPadEntityData
{
    public EntityDataHeader Header;
    public uint Unused28;
    public RawCollisionVolume Volume;
    public Vector3Fx BeamVector;
    public Fixed Speed;
    public ushort ControlLockTime;
    public ushort ModelId;
    public TriggerFlags TriggerFlags;
}

/// <summary>A First Hunt item spawner's record.</summary>
public struct FhItemSpawnEntityData
{
    public EntityDataHeader Header;
    public FhItemType ItemType;
}

/// <summary>An entity as read from an entity file, and its record.</summary>
public class Entity
{
    public Entity(EntityType type, short id) => (Type, EntityId) = (type, id);

    public EntityType Type { get; }
    public short EntityId { get; }
    public Vector3 Position { get; internal set; }
    public Vector3 UpVector { get; internal set; }
    public Vector3 FacingVector { get; internal set; }
}

public class Entity<T> : Entity where T : struct
{
    public Entity(EntityType type, short id, T data) : base(type, id) => Data = data;

    public T Data { get; }
}
