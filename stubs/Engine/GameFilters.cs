// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Before the engine uses a filtered value (damage, a kill's points, a respawn time…) it hands the fields to
// the program's filter when that filter name is set; the stand-in simulates none of those moments.
namespace MphRead;

public static class GameFilters
{
    /// <summary>The filter points the engine offers.</summary>
    public static readonly string[] Names =
        ["damage", "kill", "respawn_time", "spawn_point", "pickup", "player_values", "enemy_damage", "enemy_spawn"];

    private static HashSet<string> _set = new();
    private static Func<string, Dictionary<string, object>, bool>? _apply;

    /// <summary>The names to filter and the filter: fields in, true when it changed them.</summary>
    public static void Set(HashSet<string> names, Func<string, Dictionary<string, object>, bool> apply) => (_set, _apply) = (names, apply);

    public static void Clear() => (_set, _apply) = (new(), null);
}
