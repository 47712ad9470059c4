// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The story's rooms (27 to 92, but for the arena 29): the planets' landing rooms under the names the program's
// ship navigation gives them, the others as ROOM<id>; each reads its entities from entities/<name>.bin under the game's
// files. A room's area is its planet's first. The engine's tables of hunters, gun animations and beam effectiveness are
// not here: every hunter has the same values, no gun state has an animation, and every beam hurts every enemy.
using MphRead.Entities;

namespace MphRead;

public partial class RoomMetadata
{
    private readonly string? _entityPath;

    /// <summary>The room's entity file under the game's files: the stand-in's arenas name it after the room.</summary>
    public string? EntityPath { get => _entityPath ?? $"levels/entities/{Name}_Ent.bin"; init => _entityPath = value; }
    /// <summary>First Hunt rooms, and hybrids with First Hunt collision, read from Paths.FhFileSystem.</summary>
    public bool FirstHunt { get; init; }
}

public static partial class Metadata
{
    // the landing rooms of the five planets, and the first area of each
    private static readonly (int Id, string Name, int Area)[] Landings =
        [(27, "UNIT1_LAND", 0), (45, "UNIT2_LAND", 2), (65, "UNIT3_LAND", 4), (77, "UNIT4_LAND", 6), (89, "UNIT5_LAND", 8)];

    static Metadata()
    {
        foreach (int id in Enumerable.Range(27, 66).Where(id => id != 29))
        {
            string name = Landings.FirstOrDefault(l => l.Id == id).Name ?? $"ROOM{id}";
            _rooms[name] = new RoomMetadata(id, name, name, multiplayer: false) { EntityPath = $"entities/{name}.bin" };
        }
        AddFirstHuntRooms();
    }

    public static readonly IReadOnlyList<PlayerEntity.HunterValues> PlayerValues =
        Enum.GetValues<Hunter>().Select(_ => new PlayerEntity.HunterValues()).ToList();

    /// <summary>Per hunter, gun state and slot, the gun model's animation; -1 for none.</summary>
    public static readonly int[,,] GunAnimationIds = NoGunAnimations();

    private static int[,,] NoGunAnimations()
    {
        var ids = new int[8, 16, 2];
        foreach (int i in Enumerable.Range(0, ids.Length))
            ids[i / 32, i / 2 % 16, i % 2] = -1;
        return ids;
    }

    /// <summary>Fills how well each beam hurts an enemy type.</summary>
    public static void LoadEffectiveness(EnemyType type, Effectiveness[] effectiveness)
        => Array.Fill(effectiveness, Effectiveness.Normal);

    /// <summary>The area a story room lies in; -1 for other rooms.</summary>
    public static int GetAreaInfo(int roomId)
        => roomId is >= 27 and <= 92 && roomId != 29 ? Landings.Last(l => l.Id <= roomId).Area : -1;
}
