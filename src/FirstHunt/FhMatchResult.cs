using System;
using System.Collections.Generic;
using System.Globalization;

namespace MphRecomp.FirstHunt;

/// <summary>
/// A finished First Hunt match as the scoreboard sees it: per-slot identity and settlement counters
/// plus the killer -> victim table, captured from the engine's arrays when the match closed. It can
/// be written to a single line and parsed back so that other machines can show the same scoreboard.
/// </summary>
public sealed class FhMatchResult
{
    /// <summary>Slot of the local player.</summary>
    public int LocalSlot { get; init; }
    /// <summary>Whether the local session was the host.</summary>
    public bool Host { get; init; }
    /// <summary>Player names as prepared for the match, one per slot.</summary>
    public string[] Names { get; init; } = [];
    /// <summary>Kills per slot.</summary>
    public int[] Kills { get; init; } = [];
    public int[] Deaths { get; init; } = [];
    /// <summary>Points per slot, used for placement.</summary>
    public int[] Points { get; init; } = [];
    /// <summary>Placement per slot, 0 is first; ties share placement.</summary>
    public int[] Ranks { get; init; } = [];
    public int Players => Names.Length;
    /// <summary>
    /// A local slot outside the ranks reports first place (0).
    /// </summary>
    public int LocalRank => LocalSlot >= 0 && LocalSlot < Ranks.Length ? Ranks[LocalSlot] : 0;
    /// <summary>Kill table, killer row then victim column.</summary>
    public int[,] KillTable { get; init; } = new int[4, 4];

    /// <summary>
    /// Snapshot of the live settlement arrays. Each player's placement is the number of players
    /// with more points, so tied players share a placement.
    /// </summary>
    public static FhMatchResult Capture(int players, int localSlot, bool host)
    {
        // Clamped to 1..4, so a zero or negative count still captures slot 0, and slots stay
        // inside the 4x4 kill table.
        players = System.Math.Clamp(players, 1, FhLobby.MaxPlayers);
        string[] names = new string[players];
        int[] kills = new int[players];
        int[] deaths = new int[players];
        int[] points = new int[players];
        int[] ranks = new int[players];
        // Always 4x4 whatever the player count; only the players-by-players corner is filled.
        int[,] kill_table = new int[FhLobby.MaxPlayers, FhLobby.MaxPlayers];
        for (int slot = 0; slot < players; slot++)
        {
            names[slot] = MphRead.GameState.Nicknames[slot] ?? "";
            kills[slot] = MphRead.GameState.Kills[slot];
            deaths[slot] = MphRead.GameState.Deaths[slot];
            points[slot] = MphRead.GameState.Points[slot];
            for (int victim = 0; victim < players; victim++)
            {
                kill_table[slot, victim] = MphRead.FirstHuntMission.KillTable[slot, victim];
            }
        }
        // Rank counts only players with strictly more points, so points 5, 9, 5, 2 give ranks 1,
        // 0, 1, 3 and no slot is ranked 2.
        for (int slot = 0; slot < players; slot++)
        {
            for (int other = 0; other < players; other++)
            {
                if (points[other] > points[slot])
                {
                    ranks[slot]++;
                }
            }
        }
        return new FhMatchResult { LocalSlot = localSlot, Host = host, Names = names, Kills = kills, Deaths = deaths, Points = points, Ranks = ranks, KillTable = kill_table };
    }

    /// <summary>One-line form for transport: counters per player, then the kill table.</summary>
    public string ToLine()
    {
        // Header is tag, local slot, host flag and player count. Numbers use invariant culture so
        // the text does not depend on the sender's locale.
        List<string> fields =
        [
            "mp",
            LocalSlot.ToString(CultureInfo.InvariantCulture),
            Host ? "1" : "0",
            Players.ToString(CultureInfo.InvariantCulture),
        ];
        for (int slot = 0; slot < Players; slot++)
        {
            // Names are percent-escaped so a space in a name cannot split it into extra fields.
            fields.Add(System.Uri.EscapeDataString(Names[slot]));
            fields.Add(Kills[slot].ToString(CultureInfo.InvariantCulture));
            fields.Add(Deaths[slot].ToString(CultureInfo.InvariantCulture));
            fields.Add(Points[slot].ToString(CultureInfo.InvariantCulture));
            fields.Add(Ranks[slot].ToString(CultureInfo.InvariantCulture));
        }
        // Only players-by-players cells are written, which Parse's field count relies on.
        for (int killer = 0; killer < Players; killer++)
        {
            for (int victim = 0; victim < Players; victim++)
            {
                fields.Add(KillTable[killer, victim].ToString(CultureInfo.InvariantCulture));
            }
        }
        return string.Join(' ', fields);
    }

    /// <summary>True for a match line, so transports can route it before command dispatch.</summary>
    public static bool IsMatchLine(string line) => line.TrimStart().StartsWith("mp ", StringComparison.Ordinal);

    /// <summary>Parse a match line; null when malformed or from an incompatible seat count.</summary>
    public static FhMatchResult? Parse(string line)
    {
        string[] fields = line.Trim().Split(' ');
        // Splitting on single spaces means a doubled inner space yields an empty field, changing
        // the count so the line is rejected.
        if (fields.Length < 4 || fields[0] != "mp")
        {
            return null;
        }
        // Expected length is 4 header fields, 5 per player and one per kill-table cell: 4 players
        // gives 4 + 20 + 16 = 40.
        if (!int.TryParse(fields[1], out int local) || !int.TryParse(fields[3], out int players)
            || players < 1 || players > FhLobby.MaxPlayers
            || fields.Length != 4 + players * 5 + players * players)
        {
            return null;
        }
        string[] names = new string[players];
        int[] kills = new int[players];
        int[] deaths = new int[players];
        int[] points = new int[players];
        int[] ranks = new int[players];
        int[,] kill_table = new int[FhLobby.MaxPlayers, FhLobby.MaxPlayers];
        int field = 4;
        for (int slot = 0; slot < players; slot++)
        {
            // Reverses the escaping done in ToLine.
            names[slot] = System.Uri.UnescapeDataString(fields[field++]);
            if (!int.TryParse(fields[field++], out kills[slot])
                || !int.TryParse(fields[field++], out deaths[slot])
                || !int.TryParse(fields[field++], out points[slot])
                || !int.TryParse(fields[field++], out ranks[slot]))
            {
                return null;
            }
        }
        for (int killer = 0; killer < players; killer++)
        {
            for (int victim = 0; victim < players; victim++)
            {
                if (!int.TryParse(fields[field++], out kill_table[killer, victim]))
                {
                    return null;
                }
            }
        }
        // The sender's slot is clamped into range, the host flag is true only for "1", and ranks
        // are taken as sent rather than recomputed.
        return new FhMatchResult
        {
            LocalSlot = System.Math.Clamp(local, 0, players - 1),
            Host = fields[2] == "1",
            Names = names,
            Kills = kills,
            Deaths = deaths,
            Points = points,
            Ranks = ranks,
            KillTable = kill_table,
        };
    }
}
