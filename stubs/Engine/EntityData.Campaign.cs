// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The campaign's entity records (enemy spawners and doors) as the room's entity files lay them out: each starts
// with the header (EntityData.cs), then its own fields. The program patches the spawners' records byte for byte at the
// offsets of their fields, so each keeps its fields in these places.
using System.Runtime.InteropServices;

namespace MphRead;

/// <summary>A hunter spawner's fields: the hunter, its colour, the player slot it had, its health in percent.</summary>
[StructLayout(LayoutKind.Explicit, Size = 20)]
public struct HunterSpawnFields
{
    [FieldOffset(0)] public byte HunterId;
    [FieldOffset(4)] public int HunterColor;
    [FieldOffset(8)] public int PlayerIndex;
    [FieldOffset(19)] public byte HealthPercent;
}

/// <summary>An enemy spawner's own fields, which read as each kind of enemy's; S09 is the hunter spawner's.</summary>
[StructLayout(LayoutKind.Explicit, Size = 64)]
public struct EnemySpawnFields
{
    [FieldOffset(0)] public HunterSpawnFields S09;
}

/// <summary>An enemy spawner: what it spawns and how many (in all, at once, at a time), whether it is active, how near
/// a player comes before it wakes, its node, and the entities it links to and the messages it sends them.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct EnemySpawnEntityData
{
    public EntityDataHeader Header;
    public EnemyType EnemyType;
    public EnemySpawnFields Fields;
    public short LinkedEntityId;
    public ushort SpawnerHealth;
    public byte SpawnTotal;
    public byte SpawnLimit;
    public byte SpawnCount;
    public byte Active;
    public byte AlwaysActive;
    public byte ItemChance;
    public int ActiveDistance;
    public int EnemyActiveDistance;
    public fixed byte NodeName[16];
    public short EntityId1;
    public Message Message1;
    public short EntityId2;
    public Message Message2;
    public short EntityId3;
    public Message Message3;
    public ItemType ItemType;
}

/// <summary>A First Hunt enemy spawner; from EmptyMessage on, only its messages and links.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct FhEnemySpawnEntityData
{
    public EntityDataHeader Header;
    public FhEnemyType EnemyType;
    public byte SpawnTotal;
    public byte SpawnLimit;
    public byte SpawnCount;
    public short StartFrame;
    public fixed byte NodeName[16];
    public short ParentId;
    public FhItemType ItemType;
    public int EmptyMessage;
    public int LinkedEntityId;
}

/// <summary>A door, and whether it starts locked.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DoorEntityData
{
    public EntityDataHeader Header;
    public uint PaletteId;
    public int Locked;
}

/// <summary>A teleporter, the artifact it asks for and whether it is hidden.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct TeleporterEntityData
{
    public EntityDataHeader Header;
    public int ArtifactId;
    public int Invisible;
}
