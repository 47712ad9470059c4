using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRead.Entities;
using MphRecomp.Config;
using MphRecomp.Multiplayer;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

// The movement rules of the custom arena rooms in multiplayer: the arena movement itself,
// ledge jumps, pads, Spider Ball, bot unsticking and navigation, and the rooms' water and
// hop zones, all handed to the player entity when a room is set up.
public static class EchoesMovement
{
    /// <summary>
    /// Off unless set. For() only reads a match's own setting.
    /// </summary>
    public static bool Enabled { get; set; }

    // Whether a match's own settings turn the movement on (on when they don't say).
    public static bool For(MatchSettings settings) => settings.EchoesMoves ?? true;

    public static bool IsArena(int roomId) => EchoesArena.All.Any(d => d.Id == roomId);

    // The rooms' water boxes and hop zones, set from the room's info (EchoesArena.SetRoom:
    // Info.Fluids and Info.HopZones), each as its boxes' min and max corners.
    static readonly Dictionary<int, (Vector3 Min, Vector3 Max)[]> _water = new();
    static readonly Dictionary<int, (Vector3 Min, Vector3 Max)[]> _hop = new();

    internal static void SetRoom(int roomId, EchoesArena.Info info)
    {
        // This one lock guards _water, _hop and _swim.
        lock (_water)
        {
            (Vector3, Vector3)[] ws = (info?.Fluids ?? new())
                .Where(f => f.Kind == "water")
                .Select(f => (new Vector3(f.Min[0], f.Min[1], f.Min[2]),
                    new Vector3(f.Max[0], f.Max[1], f.Max[2])))
                .ToArray();
            // An empty list removes the entry, so the room then gets no water instead of the
            // previous one's.
            if (ws.Length == 0)
            {
                _water.Remove(roomId);
            }
            else
            {
                _water[roomId] = ws;
            }

            (Vector3, Vector3)[] hs = (info?.HopZones ?? new())
                .Select(z => (new Vector3(z[0], z[1], z[2]), new Vector3(z[3], z[4], z[5]))).ToArray();
            if (hs.Length == 0)
            {
                _hop.Remove(roomId);
            }
            else
            {
                _hop[roomId] = hs;
            }
        }
    }

    // Swimming water for rooms outside the arenas, given directly; null or empty clears it.
    static readonly Dictionary<int, (Vector3 Min, Vector3 Max)[]> _swim = new();

    public static void SetSwimWater(int roomId, (Vector3 Min, Vector3 Max)[] boxes)
    {
        lock (_water)
        {
            if (boxes == null || boxes.Length == 0)
            {
                _swim.Remove(roomId);
            }
            else
            {
                _swim[roomId] = boxes;
            }
        }
    }

    public static IReadOnlyList<EntityBase> Extra(Scene scene, int roomId,
        IReadOnlyList<EntityBase> entities)
    {
        // Every host flag is reassigned on each room set-up, so none carries over from the last
        // room.
        bool arena = Enabled && GameState.Multiplayer && IsArena(roomId);
        PlayerEntity.HostEchoesMoves = arena;
        PlayerEntity.HostEchoesLedgeJump = arena && LedgeJump;
        PlayerEntity.HostEchoesPadNoFall = arena && PadNoFall;
        // Spider Ball ignores Enabled and only needs multiplayer in an arena room.
        PlayerEntity.HostSpiderBall = !RecompSettings.PublicBuild && GameState.Multiplayer && IsArena(roomId);
        PlayerEntity.HostCeilingPushCap = CeilingPushCap && !RecompSettings.PublicBuild;
        PlayerEntity.HostBotUnstick = GameState.Multiplayer && ArenaNav.Unstick(roomId);
        PlayerEntity.HostBotMoves = PlayerEntity.HostBotUnstick && BotMoves;
        PlayerEntity.HostNavLinks = PlayerEntity.HostBotMoves ? ArenaNav.Links(roomId) : null;
        lock (_water)
        {
            // Water needs the arena movement, while hop zones only need multiplayer.
            PlayerEntity.HostWater = arena && _water.TryGetValue(roomId, out var ws) ? ws : null;
            PlayerEntity.HostAltHopZones = GameState.Multiplayer && _hop.TryGetValue(roomId, out var hs) ? hs : null;
            PlayerEntity.HostSwimWater = false;
            // Swim water applies only outside the arenas, and there it replaces HostWater.
            if (!arena && _swim.TryGetValue(roomId, out var swims))
            {
                PlayerEntity.HostSwimWater = true;
                PlayerEntity.HostWater = swims;
            }
        }

        // This reads HostWater as just set, so it must come after the block above. For an arena it
        // reflects only the room's own water.
        PlayerEntity.HostIntroBanner = !arena
            ? null
            : PlayerEntity.HostWater != null
                ? "Space Jump and Gravity Boost are active!"
                : "Space Jump is active!";
        // Nothing is added, and only the player's host flags change.
        return entities;
    }

    public static bool LedgeJump { get; set; } = true;
    public static bool BotMoves { get; set; } = true;
    public static bool PadNoFall { get; set; } = true;

    // Whether the ceiling push cap is on (never in a public build).
    public static bool CeilingPushCap = true;
}
