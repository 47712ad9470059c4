// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
using System.Numerics;

namespace MphRead;

// A story file's state, as the engine holds it.
public partial class StorySave
{
    // The engine counts the game's scans from its scan list; the stand-in loads no game files, so the total is
    // a plain value the program sets.
    public static int MaxScanCount;

    public int Weapons;
    public int[] WeaponSlots = new int[3];
    public int[] Ammo = new int[2];
    public int[] AmmoMax = new int[2];
    public int Health;
    public int HealthMax;
    public int Areas;
    public int CheckpointRoomId;
    public int CheckpointEntityId;
    public BossFlags BossFlags;
    public uint Artifacts;
    public uint LostOctoliths;
    public int CurrentOctoliths;
    public int FoundOctoliths;
    public byte DefeatedHunters;
    public int ScanCount;
    public int EquipmentCount;
    public byte[] VisitedRooms = new byte[9];
    public byte[][] RoomState = NewBlocks(66, 60);
    public byte[][] EnemyEncounters = NewBlocks(9, 8);
    public byte[] TriggerState = new byte[4];
    public byte[] Logbook = new byte[68];
    public byte[] AreaHunters = new byte[4];
    public StoryStats Stats = new();

    public int GetMaxScanCount() => MaxScanCount;

    // one bit per story room, the first story room (27, as the 66 room states count back from the first arena, 93)
    // in bit 0 of byte 0
    public bool CheckVisitedRoom(int roomId)
    {
        int bit = roomId - 27;
        return bit >= 0 && bit < VisitedRooms.Length * 8 && (VisitedRooms[bit / 8] & 1 << bit % 8) != 0;
    }

    // one bit of FoundOctoliths per octolith
    public int CountFoundOctoliths() => BitOperations.PopCount((uint)FoundOctoliths);

    // scans, equipment and octoliths found, as a whole percent of the scan total, the 27 pieces of equipment
    // and the 8 octoliths
    public int GetCompletionPercentage()
        => (ScanCount + EquipmentCount + CountFoundOctoliths()) * 100 / (GetMaxScanCount() + 27 + 8);

    private static byte[][] NewBlocks(int count, int length)
        => Enumerable.Range(0, count).Select(_ => new byte[length]).ToArray();
}

public class StoryStats
{
    public uint HunterKills;
    public uint EnemyKills;
    public uint EnemyHunterDeaths;
    public uint Deaths;
    public uint Gorea1Time;
    public uint Gorea2Time;
}
