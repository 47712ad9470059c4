using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;

namespace MphRecomp.FirstHunt;

/// <summary>
/// First Hunt multiplayer frontend wiring. The lobby rides MphRecomp.Multiplayer.Net, so First Hunt
/// sessions share the same browser as the other games, gated on their own RomKey.
/// </summary>
public static class FhLobby
{
    /// <summary>Network identity used to tell First Hunt lobbies apart.</summary>
    public const string RomKey = "FIRST HUNT";
    /// <summary>Most players a First Hunt lobby seats.</summary>
    public const int MaxPlayers = 4;

    /// <summary>Arenas offered by the lobby, as room names, in menu order.</summary>
    public static readonly string[] Arenas = ["Level MP1", "Level MP2", "Level MP3"];
    /// <summary>Index in <see cref="Arenas"/> for a room name, or -1.</summary>
    public static int ArenaIndex(string room) => System.Array.IndexOf(Arenas, room);
    /// <summary>In-game display name for an arena, falling back to the room name.</summary>
    public static string ArenaName(int arena) =>
        arena < 0 || arena >= Arenas.Length ? "" : Metadata.GetRoomByName(Arenas[arena]).Item1?.InGameName ?? Arenas[arena];

    /// <summary>
    /// Settings template for a match on the given arena. The caller supplies the local player's name;
    /// the arena index is clamped to the offered range.
    /// </summary>
    public static MatchSettings Template(int arena, string name)
    {
        // An out-of-range index falls to the nearest arena, so 5 becomes 2 ("Level MP3").
        // ArenaName instead returns an empty string for such an index.
        MatchSettings settings = MatchSettings.Quick(GameMode.Deathmatch, Arenas[System.Math.Clamp(arena, 0, Arenas.Length - 1)], Hunter.Samus);
        settings.Players[0].Nickname = name;
        return settings;
    }

    /// <summary>The live LAN session, if any.</summary>
    public static LanSession? Lan => LanSession.Current;

    /// <summary>Stop networking and forget the session. First Hunt keeps one at most.</summary>
    public static void End()
    {
        LanSession.EndCurrent();
    }

    /// <summary>Host a lobby for the given arena and register as the live session.</summary>
    public static LanSession Host(int arena, string name)
    {
        // End the old session first so a previous host or browse stops before Current is replaced.
        // Only one session is kept.
        End();
        LanSession lan = LanSession.Host(Template(arena, name), RomKey, name, MaxPlayers);
        LanSession.Current = lan;
        return lan;
    }

    /// <summary>Start listening for First Hunt lobbies and register the session.</summary>
    public static LanSession Browse()
    {
        End();
        LanSession lan = LanSession.Browse(RomKey);
        LanSession.Current = lan;
        return lan;
    }

    /// <summary>Joinable lobbies from the last browse: First Hunt only, in the lobby rather than mid-match.</summary>
    public static List<LanHostInfo> Games(LanSession lan)
    {
        // A lobby counts as full at the smaller of the host's seat limit and MaxPlayers. For
        // example, a host advertising 8 seats with 4 taken is hidden.
        return lan.Hosts.Where(h => h.RomKey == RomKey && !h.Running && h.Seats < System.Math.Min(h.MaxSeats, MaxPlayers)).ToList();
    }

    /// <summary>Seat names in join order for a hosted lobby, at most <see cref="MaxPlayers"/>.</summary>
    public static List<string> HostSeats(LanSession lan, string name)
    {
        // The host always takes seat 0. Joiners who left leave no gap, joiners past the fourth
        // seat are dropped, and a null nickname shows as empty.
        List<string> seats = [name];
        foreach (LanJoinerInfo joiner in lan.Joiners)
        {
            if (!joiner.Left && seats.Count < MaxPlayers)
            {
                seats.Add(joiner.Player.Nickname ?? "");
            }
        }
        return seats;
    }
}
