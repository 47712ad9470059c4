/*
 * Appends respawning large ammo spawners to a room's entity list, taking positions from a fixed
 * per-room table. Extra leaves the list untouched unless the static Enabled flag is set, the game
 * is multiplayer and the room has table entries. For maps a match setting to on or off, and
 * SpotsFor exposes the same table read-only.
 */
using MphRead;
using MphRead.Entities;
using MphRead.Formats;
using MphRecomp.Multiplayer;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

// Adds large ammo pickup spawners at fixed spots in the extra arenas, on top of the room's own
// entities. The spawners are only added in multiplayer while the feature is enabled.

public static class EchoesAmmo {
    public const ItemType Item = ItemType.UABig;

    public const int RespawnSeconds = 10;

    public static bool Enabled { get; set; }

    /// <summary>
    /// A match setting left null counts as on.
    /// </summary>
    public static bool For(MatchSettings settings) => settings.EchoesAmmo ?? true;

    private static readonly Dictionary<int, Vector3[]> Spots = new Dictionary<int, Vector3[]> {
        [1001] = new[] {
            new Vector3(-50.46f, 0.12f, 53.50f), new Vector3(50.07f, 0.12f, 53.41f),
            new Vector3(-0.09f, 0.09f, -23.38f),
            new Vector3(11.06f, 12.92f, -19.35f), new Vector3(-11.06f, 13.04f, -19.35f),
        },
        [1002] = new[] {
            new Vector3(-7.76f, 2.10f, -104.34f), new Vector3(8.44f, 4.44f, 72.15f),
            new Vector3(12.43f, 2.08f, -86.27f), new Vector3(-5.89f, 4.44f, 50.68f),
        },
        [1003] = new[] {
            new Vector3(-4.41f, 0.21f, 35.24f), new Vector3(-4.01f, 0.22f, -59.08f),
            new Vector3(6.74f, -1.29f, -6.65f),
            new Vector3(-5.77f, 0.32f, 16.2f),
        },
        [1004] = new[] {
            new Vector3(33.59f, 2.18f, -28.10f), new Vector3(33.59f, 2.18f, 28.11f),
            new Vector3(-7.84f, -0.59f, -31.45f), new Vector3(-7.84f, -0.28f, 31.03f),
        },
        [1005] = new[] {
            new Vector3(29.29f, 5.10f, 13.81f), new Vector3(-20.57f, 5.09f, -6.23f),
            new Vector3(-22.55f, 6.53f, 21.02f), new Vector3(8.76f, 8.07f, 28.61f),
        },
        [1006] = new[] {
            new Vector3(19.40f, 8.30f, -11.01f), new Vector3(-19.30f, 8.30f, -11.00f),
            new Vector3(13.84f, 2.71f, -46.12f), new Vector3(0.05f, 8.30f, -25.01f),
        },
    };

    /// <summary>
    /// Rooms missing from the table get an empty list rather than null.
    /// </summary>
    public static IReadOnlyList<Vector3> SpotsFor(int roomId) =>
        Spots.TryGetValue(roomId, out Vector3[]? spots) ? spots : Array.Empty<Vector3>();

    public static IReadOnlyList<EntityBase> Extra(Scene scene, int roomId, IReadOnlyList<EntityBase> entities) {
        // On any failed check the caller's own list instance comes back, not a copy.
        if (!Enabled || !GameState.Multiplayer || !Spots.TryGetValue(roomId, out Vector3[]? spots)) {
            return entities;
        }
        // Copying leaves the caller's list unchanged; the room's entities stay first and spawners
        // follow in table order.
        var list = new List<EntityBase>(entities);
        // New ids start above the highest existing id, so none collide; an empty list starts at 0.
        // With a maximum id of 57, room 1001's five spots get ids 58 to 62.
        int next = entities.Count == 0 ? 0 : entities.Max(e => e.Id) + 1;
        foreach (Vector3 pos in spots) {
            // The interval is RespawnSeconds times 30, so 10 gives 300.
            ItemSpawnEntityData spawner = PickupPlacement.SpawnerData(
                next++, Item, pos, false, interval: RespawnSeconds * 30);
            list.Add(new ItemSpawnEntity(spawner, "rmMain", scene));
        }
        // Make sure the pickup's model is loaded so the spawned items can be drawn.
        scene.LoadModel(Metadata.Items[(int)Item], false);
        return list;
    }
}
