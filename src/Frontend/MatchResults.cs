using MphRead;
using MphRead.Entities;
using MphRecomp.Multiplayer;
using MphRecomp.Online;

namespace MphRecomp.Frontend;

// Snapshot of the tabulated match results. The game's display strings live in process dynamic
// memory (restored each reset), so the capture must happen while the match is still live.
public sealed class MatchResults
{
    /// <summary>
    /// BestWeapon values past the beam indices 0 to 8.
    /// </summary>
    public const int AltForm = 9;
    public const int None = 10;

    public static MatchResults? Last { get; set; }

    public GameMode Mode { get; init; }
    public bool Teams { get; init; }
    public bool FriendlyFire { get; init; }

    // the seat of the player this device controls, so offline results can mark it
    public int LocalSeat { get; init; }
    public string? Arena { get; init; }
    public IReadOnlyList<Player> Rows { get; init; } = Array.Empty<Player>();
    public int Seconds { get; init; }

    public Player? Local
    {
        get
        {
            foreach (Player row in Rows)
            {
                // Null when the local seat is not among the rows.
                if (row.Seat == LocalSeat)
                {
                    return row;
                }
            }
            return null;
        }
    }

    // 'settings' is the online roster; it names an account-synced player whose name was never
    // added to Retail's built-in name table
    public static MatchResults Capture(int localSeat, string? arena = null, MatchSettings? settings = null)
    {
        // stats come off the last simulated frame, so the final tick must have been recorded
        GameState.UpdateState(doStep: false);
        var active = new List<int>();
        for (int i = 0; i < PlayerEntity.MaxPlayers; ++i)
        {
            if (PlayerEntity.Players[i].LoadFlags.TestFlag(LoadFlags.HasSlot))
            {
                active.Add(i);
            }
        }
        // result slots hold the rank order, so listed players come first
        var rows = new List<Player>();
        // Only the first active.Count result slots are read; slots naming an inactive seat or an
        // already listed seat are skipped.
        for (int i = 0; i < active.Count; ++i)
        {
            int slot = GameState.ResultSlots[i];
            if (active.Contains(slot) && !rows.Exists(p => p.Seat == slot))
            {
                rows.Add(Read(slot, settings));
            }
        }
        // Active seats missing from the ranked slots are appended in seat order, so every active
        // seat appears exactly once.
        foreach (int slot in active)
        {
            if (!rows.Exists(p => p.Seat == slot))
            {
                rows.Add(Read(slot, settings));
            }
        }
        return new MatchResults
        {
            Mode = GameState.Mode,
            Teams = MatchSettings.IsTeamMode(GameState.Mode),
            FriendlyFire = GameState.FriendlyFire,
            LocalSeat = localSeat,
            Arena = arena,
            Seconds = (int)GameState.MatchSeconds,
            Rows = rows
        };
    }

    // board key for this match's mode; null when the mode has no hub board
    public string? ModeKey => ContentKeys.ModeKey(HunterLicense.ModeIndex(Mode));

    // arena key in the server's namespace
    public string? ArenaKey => Arena == null ? null : ContentKeys.ArenaKey(Arena);

    public static ResultStats HubStats(Player p) => new()
    {
        Hunter = ContentKeys.HunterKey(p.Character, $"{p.Hunter}"),
        Kills = p.Kills,
        Deaths = p.Deaths,
        Headshots = p.HeadshotKills,
        AltKills = p.AltFormKills,
        BestStreak = p.BestStreak,
        Shots = p.Shots,
        // the dictionaries are read-only views, so copy
        Weapons = p.WeaponKills == null ? [] : new Dictionary<string, int>(p.WeaponKills)
    };

    private static Player Read(int s, MatchSettings? settings)
    {
        PlayerEntity p = PlayerEntity.Players[s];
        // the hunter look falls back to the online roster entry for this seat
        string? host = p.HostCharacterName
            ?? (settings != null && s < settings.Players.Count
                ? LookAlikes.CharacterName(settings.Players[s]) : null);
        int max = GameState.BeamDamageMax[s];
        // Percentage of the beam damage ceiling actually dealt, e.g. 45 of 60 gives 75; the long
        // multiply keeps 100 times a large total from overflowing int, and a zero ceiling yields 0
        // instead of dividing by zero.
        int accuracy = max == 0 ? 0 : (int)(100L * GameState.BeamDamageDealt[s] / max);
        // most kills made with any one weapon, alt form included
        int bestKills = GameState.AltDamageCount[s];
        int bestWeapon = AltForm;
        for (int i = 0; i < 9; ++i)
        {
            if (GameState.BeamKills[s, i] > bestKills)
            {
                bestKills = GameState.BeamKills[s, i];
                bestWeapon = i;
            }
        }
        // A player with no kills at all reports None rather than alt form or beam 0.
        if (bestKills == 0)
        {
            bestWeapon = None;
        }
        var weaponKills = new Dictionary<string, int>();
        // alt form kills are keyed by the hunter whose form made them
        if (GameState.AltDamageCount[s] > 0)
        {
            // One entry for the player's own form, so every alt form kill lands under a single
            // key.
            weaponKills[ContentKeys.AltFormKey(ContentKeys.HunterKey(host, $"{p.Hunter}"))!] =
                GameState.AltDamageCount[s];
        }
        for (int i = 0; i < 16; ++i)
        {
            // Indices 9 to 15 are read from ExtraBeamKills at the same index.
            int kills = i < 9 ? GameState.BeamKills[s, i] : GameState.ExtraBeamKills[s, i];
            if (kills > 0)
            {
                string? key = ContentKeys.WeaponKey(i);
                // Weapons with no key are left out of the map, so its totals can fall short of
                // Kills.
                if (key != null)
                {
                    weaponKills[key] = kills;
                }
            }
        }
        // per-mode sub-tabs: nodes, prime hunter kills, octolith scores
        int primary = GameState.Mode switch
        {
            GameMode.Nodes or GameMode.NodesTeam => GameState.NodesCaptured[s],
            GameMode.PrimeHunter => GameState.KillsAsPrime[s],
            _ => GameState.OctolithScores[s]
        };
        // Every mode other than the nodes and prime hunter modes reports octolith values.
        int secondary = GameState.Mode switch
        {
            GameMode.Nodes or GameMode.NodesTeam => GameState.NodesLost[s],
            GameMode.PrimeHunter => GameState.PrimesKilled[s],
            _ => GameState.OctolithDrops[s]
        };
        return new Player(
            s,
            p.Hunter,
            GameState.Nicknames[s] ?? "",
            p.IsBot,
            p.TeamIndex,
            GameState.Standings[s],
            GameState.Points[s],
            GameState.Time[s],
            GameState.Kills[s],
            GameState.Deaths[s],
            GameState.Suicides[s],
            GameState.DamageCount[s],
            GameState.HeadshotKills[s],
            GameState.AltDamageCount[s],
            GameState.FriendlyKills[s],
            GameState.OctolithStops[s],
            primary,
            secondary,
            accuracy,
            bestWeapon,
            host,
            GameState.BestKillStreak[s],
            weaponKills,
            GameState.ShotsFired[s]);
    }

    public sealed record Player(
        int Seat,
        Hunter Hunter,
        string Nickname,
        bool Bot,
        int Team,
        int Place,
        int Points,
        float Time,
        int Kills,
        int Deaths,
        int SelfDestructs,
        int DamageDealt,
        int HeadshotKills,
        int AltFormKills,
        int FriendKills,
        int Interceptions,
        int Field260,
        int Field268,
        int Efficiency,
        int BestWeapon,
        // hunter look the player chose
        string? Character = null,
        // consecutive kills without a death, as the board reports them
        int BestStreak = 0,
        // kill counts per weapon, keyed by server validator label
        IReadOnlyDictionary<string, int>? WeaponKills = null,
        // shots fired during the round
        int Shots = 0);
}
