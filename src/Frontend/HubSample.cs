/*
 * Produces repeatable sample data for the online hub: a 12-character player code from a name, a
 * serialized hunter license, a hub summary, per-category leaderboards and player stats. The code's
 * last six digits reduce to a seed from 0 to 96, which License and StatsFor scale into their
 * numbers, so one name always yields the same values. Build keeps the current player's leaderboard
 * rows consistent with its own StatsMsg. StatsFor derives another player's stats from that
 * StatsMsg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MphRead;
using MphRecomp.Online;

namespace MphRecomp.Frontend;

/// <summary>Deterministic sample hub, leaderboards and stats seeded by profile name.</summary>
internal static class HubSample
{
    private const string CodePrefix = "919191";

    internal static string CodeOf(string name)
    {
        // 32-bit FNV-1a over the name's UTF-16 chars; only the low six decimal digits are kept, so
        // hash 1234567890 gives "919191567890".
        uint hash = 2166136261u;
        foreach (char ch in name)
        {
            hash = (hash ^ ch) * 16777619u;
        }

        return CodePrefix + (hash % 1000000).ToString("D6");
    }

    internal static bool IsSample(string code)
    {
        // Twelve characters is the prefix plus the six digits CodeOf appends.
        return code != null && code.Length == 12 && code.StartsWith(CodePrefix, StringComparison.Ordinal);
    }

    internal static string License(string name)
    {
        // A name that parses case-insensitively as a Hunter value up to 6 picks that hunter.
        // Otherwise length and first char choose one from 0 to 6, so "Bob" gives (3 * 7 + 66) % 7
        // = 3.
        var hunter = Enum.TryParse<Hunter>(name, true, out var parsed) && (byte)parsed <= 6
            ? (byte)parsed
            : (byte)((name.Length * 7 + name[0]) % 7);
        string code = CodeOf(name);
        // With seed 10, RankPoints is 190, RankLevel 3 and WifiBestKillStreak 15.
        int seed = (int)(uint.Parse(code.Substring(CodePrefix.Length)) % 97);
        return JsonSerializer.Serialize(new HunterLicense
        {
            RankPoints = 120 + seed * 7,
            RankLevel = 1 + seed % 4,
            WifiWins = 20 + seed,
            OnlineMatches = 60 + seed * 2,
            BipedKills = 300 + seed * 9,
            AltFormKills = 40 + seed,
            HeadshotKills = 60 + seed * 2,
            WifiBestWinStreak = 3 + seed % 9,
            WifiBestKillStreak = 5 + seed % 13,
            WifiSeconds = 40000 + seed * 900,
            TotalSeconds = 90000 + seed * 1500,
            FavoriteHunter = hunter,
            FavoriteWeapon = (byte)(seed % 9),
            FavoriteMode = (byte)(seed % 7),
            LuckyArena = (byte)(100 + seed % 8)
        });
    }

    internal static (HubMsg, Dictionary<string, LeadersMsg>, StatsMsg) Build(
        string meCode, string meName, int meTag, System.Func<string, string> codeOf = null)
    {
        codeOf ??= CodeOf;
        LeaderRow L(int place, string name, int tag, long value, int rank = 0)
        {
            // A row named SAMUS stands for the current player and takes the caller's code, name
            // and tag, keeping the given place, value and rank.
            return name == "SAMUS"
                ? new LeaderRow { Place = place, Code = meCode, Name = meName, Tag = meTag, Value = value, Rank = rank }
                : new LeaderRow { Place = place, Code = codeOf(name), Name = name, Tag = tag, Value = value, Rank = rank };
        }

        ShareRow Share(string key, int share) => new ShareRow { Key = key, Share = share };
        var hub = new HubMsg
        {
            Leaders = new Dictionary<string, LeaderRow>
            {
                ["points"] = L(1, "KANDEN", 4412, 9840, 4),
                ["games"] = L(1, "ZEPHYR", 2207, 2140),
                ["win_rate"] = L(1, "SAMUS", 815, 871),
                ["win_streak"] = L(1, "NOXUS", 193, 31),
                ["kill_streak"] = L(1, "VESPER", 3318, 24),
                ["biped_kills"] = L(1, "ZEPHYR", 2207, 48210),
                ["headshots"] = L(1, "MAGMOOR", 42, 9934),
                ["alt_kills"] = L(1, "RAVEN", 7781, 3120)
            },
            Hunters = new List<ShareRow>
            {
                Share("samus", 284), Share("kanden", 191),
                Share("noxus", 140), Share("trace", 102)
            },
            Weapons = new List<ShareRow>
            {
                Share("power_beam", 301), Share("imperialist", 177),
                Share("shock_coil", 125)
            },
            Modes = new List<ShareRow>
            {
                Share("battle", 512), Share("capture", 160), Share("survival", 91)
            },
            Arenas = new List<ShareRow>
            {
                Share("mp1_sanctorus", 230), Share("mp7_processor_core", 188),
                Share("mp9_cryochasm", 75)
            },
            Recent = new List<LeaderRow>
            {
                L(0, "ZEPHYR", 2207, 9230, 4), L(0, "SAMUS", 815, 942, 3),
                L(0, "NOXUS", 193, 6120, 4), L(0, "BLITZ", 6604, 310, 1),
                L(0, "ECHO", 2961, 88), L(0, "NOVA", 1050, 1405, 2),
                L(0, "RAVEN", 7781, 2210, 3), L(0, "LUMINA", 7710, 640, 2),
                L(0, "KANDEN", 4412, 9840, 4)
            },
            Players = 1284,
            Matches = 20431
        };

        var names = new[]
        {
            "KANDEN", "ZEPHYR", "NOXUS", "VESPER", "RAVEN",
            "MAGMOOR", "LUMINA", "NOVA", "BLITZ", "AURORA"
        };
        var leaders = new Dictionary<string, LeadersMsg>();
        void Set(string cat, string scope, List<LeaderRow> rows, LeaderRow mine)
        {
            leaders[cat + "/" + scope] = new LeadersMsg
            {
                Category = cat,
                Scope = scope,
                Rows = rows,
                Mine = mine
            };
        }

        // Place i + 1 with value 9840 - 610i, except index 3, which takes 8620 to tie index 2
        // (9840 - 1220) and shares place 3. Rank drops by one every three rows, reaching 1 at the
        // tenth.
        Set("points", "all", names.Select((n, i) => L(i == 3 ? 3 : i + 1, n, 100 + i,
            i == 3 ? 8620 : 9840 - i * 610, 4 - i / 3)).ToList(), L(27, "SAMUS", 815, 942, 3));
        Set("points", "friends", new List<LeaderRow>
        {
            L(1, "KANDEN", 4412, 9840, 4), L(2, "ZEPHYR", 2207, 9230, 4),
            L(3, "SAMUS", 815, 942, 3), L(4, "AURORA", 5530, 310, 1)
        }, L(3, "SAMUS", 815, 942, 3));
        // SAMUS heads this board, followed by the first nine names; values fall by 41 from 871 to
        // 502.
        Set("win_rate", "all", new[] { "SAMUS" }.Concat(names.Take(9)).Select((n, i) => L(i + 1, n, 815,
            871 - i * 41)).ToList(), L(1, "SAMUS", 815, 871));
        // Keeps the hub leader for cat as place 1, then the other names in list order, each step
        // lower, up to ten rows. For games that gives ZEPHYR 2140, KANDEN 2020 and NOXUS 1900.
        List<LeaderRow> Seconds(string cat, long step)
        {
            var first = hub.Leaders[cat];
            return new[] { first.Name }.Concat(names.Where(n => n != first.Name)).Take(10)
                .Select((n, i) => i == 0 ? first : L(i + 1, n, 100 + i, first.Value - i * step))
                .ToList();
        }
        // Each Mine row matches the current player's Places and Totals below, such as place 88
        // with 140 games.
        Set("games", "all", Seconds("games", 120), L(88, "SAMUS", 815, 140));
        Set("win_streak", "all", Seconds("win_streak", 2), L(140, "SAMUS", 815, 7));
        Set("kill_streak", "all", Seconds("kill_streak", 1), L(61, "SAMUS", 815, 11));
        Set("alt_kills", "all", Seconds("alt_kills", 180), L(412, "SAMUS", 815, 121));
        Set("biped_kills", "all", Seconds("biped_kills", 2900), L(203, "SAMUS", 815, 905));
        var heads = Seconds("headshots", 1215);
        // The ninth row would be BLITZ at 9934 - 8 * 1215 = 214, so the current player takes it at
        // that value. The tenth would be -1001; it keeps AURORA's name and tag but is set to 190
        // to stay below.
        heads[8] = L(9, "SAMUS", 815, 214);
        heads[9] = L(10, heads[9].Name, heads[9].Tag, 190);
        Set("headshots", "all", heads, L(9, "SAMUS", 815, 214));
        var me = new StatsMsg
        {
            Code = meCode,
            Name = meName,
            Tag = meTag,
            Totals = new Dictionary<string, long>
            {
                ["points"] = 942,
                ["rank_points"] = 512,
                ["games"] = 140,
                ["win_rate"] = 871,
                ["wins"] = 122,
                ["kills"] = 1240,
                ["deaths"] = 988,
                ["seconds"] = 151200,
                ["win_streak"] = 7,
                ["kill_streak"] = 11,
                ["alt_kills"] = 121,
                ["biped_kills"] = 905,
                ["headshots"] = 214,
                ["shots"] = 18420
            },
            Hunters = new Dictionary<string, int>
                { ["samus"] = 70, ["kanden"] = 41, ["trooper"] = 18, ["noxus"] = 11 },
            Weapons = new Dictionary<string, int>
            {
                ["power_beam"] = 520, ["imperialist"] = 310, ["missile"] = 205,
                ["shock_coil"] = 140, ["judicator"] = 65
            },
            Modes = new Dictionary<string, int>
                { ["battle"] = 90, ["capture"] = 30, ["bounty"] = 20 },
            Arenas = new Dictionary<string, int>
            {
                ["mp1_sanctorus"] = 44, ["mp4_highground"] = 39, ["mp9_cryochasm"] = 31,
                ["mp6_headshot"] = 26
            },
            Places = new Dictionary<string, int>
                { ["points"] = 27, ["games"] = 88, ["win_rate"] = 1, ["win_streak"] = 140, ["kill_streak"] = 61, ["alt_kills"] = 412, ["biped_kills"] = 203, ["headshots"] = 9 }
        };
        return (hub, leaders, me);
    }

    internal static StatsMsg StatsFor(PlayerCard c, StatsMsg mine)
    {
        // The code must be in sample form, since the part after the prefix is parsed as a number
        // before taking it mod 97.
        var seed = (int)(uint.Parse(c.Code[CodePrefix.Length..]) % 97);
        string[] guns = new[] { "samus", "kanden", "spire", "trace", "noxus", "sylux", "weavel", "trooper", "dark_samus" };
        var actualHunter = Enum.TryParse<Hunter>(c.Name, true, out var parsed) && (byte)parsed <= 6 ? parsed.ToString().ToLowerInvariant() : guns[seed % guns.Length];

        // Win rate becomes 300 + 5 * seed and other totals scale by (60 + seed) / 100 with integer
        // division; seed 10 turns 140 games into 98. A later Hunters key overwrites an equal
        // earlier one. Weapons are re-sorted by (key length * 5 + seed) % 7 and valued 400 - 70i +
        // seed. Arenas take the reverse enumeration order at 50, 42, 34, 26. Places become 1 +
        // (place * 7 + seed) % 300, so seed 10 turns place 27 into 200.
        return new StatsMsg
        {
            Code = c.Code,
            Name = c.Name,
            Tag = c.Tag,
            Totals = mine.Totals.ToDictionary(t => t.Key, t => t.Key == "win_rate" ? 300 + seed * 5 : t.Value * (60 + seed) / 100),
            Hunters = new Dictionary<string, int> { [actualHunter] = 60 + seed, [guns[(seed + 3) % guns.Length]] = 30, [guns[(seed + 5) % guns.Length]] = 12 },
            Weapons = mine.Weapons.OrderBy(w => (w.Key.Length * 5 + seed) % 7).Select((w, i) => (w.Key, 400 - i * 70 + seed)).ToDictionary(w => w.Item1, w => w.Item2),
            Modes = new Dictionary<string, int> { ["battle"] = 50 + seed, ["survival"] = 20, ["capture"] = 9 },
            Arenas = mine.Arenas.Reverse().Select((a, i) => (a.Key, 50 - i * 8)).ToDictionary(a => a.Item1, a => a.Item2),
            Places = mine.Places.ToDictionary(p => p.Key, p => 1 + (p.Value * 7 + seed) % 300)
        };
    }
}
