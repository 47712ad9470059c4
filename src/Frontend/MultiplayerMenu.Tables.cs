/*
 * Static lookup tables and small helpers for the multiplayer menu. They cover colour palettes
 * keyed by name, per-mode rule lists with stepped value lists for each rule, arena room ids paired
 * with per-mode availability strings, callback-id mappings, and text for results and profile
 * cards. Per-MenuFile caches are held in ConditionalWeakTables, so their entries go away with the
 * file they belong to. Peak and BinColour reduce a set of hue samples to one representative
 * colour. The action helpers copy MenuAction values with a new target page, remapped call ids or a
 * narrowed rectangle, and the music selector uses them to split one hit area into an open-dropdown
 * part and a next-track part.
 */
using System.Runtime.CompilerServices;
using MphRead;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    /// <summary>
    /// The comparer ignores case, so "samus" or "SAMUS" both find the "Samus" row. Each shown row
    /// holds sixteen values packed as 0xRRGGBB with a zero top byte, and ToRgb splits them into
    /// bytes.
    /// </summary>
    private static readonly Dictionary<string, uint[]> s_handBadges = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Samus"] = new[] { 0xdf6500u, 0xf6b14cu, 0x7a4172u, 0x4f8696u, 0x296393u, 0x924c85u, 0x25252au, 0x645870u,
            0xadb5bdu, 0x5296a1u, 0xc5ab3cu, 0xb25d5eu, 0x40b538u, 0x764f98u, 0x293131u, 0xc8af68u },
        ["Kanden"] = new[] { 0x29290cu, 0xeef12au, 0x39124cu, 0x50737fu, 0xc2371fu, 0x71573eu, 0x22265bu, 0x7d3b63u,
            0x134613u, 0x466e65u, 0x62200cu, 0x524e7au, 0x2c071fu, 0x8a8a91u, 0x462c34u, 0x615863u },
        ["Trace"] = new[] { 0xce1717u, 0xfd381fu, 0x2e5962u, 0xfaf45du, 0x7e6f17u, 0x77efd5u, 0x3e319au, 0xff54d7u,
            0x222a75u, 0xeacb51u, 0x2b8b30u, 0xc156cfu, 0x918e9bu, 0x5dd5f0u, 0x343344u, 0xd6b92du },
        ["Sylux"] = new[] { 0x5963b4u, 0x3ff81bu, 0x3a733au, 0xfffc05u, 0x843a94u, 0xff00ffu, 0x52376du, 0x00ffffu,
            0xff7ba5u, 0xff3355u, 0x525ab5u, 0xd4e5d4u, 0xffaf7fu, 0xf97b3eu, 0x6168d2u, 0x0c1d81u },
        ["Noxus"] = new[] { 0x340b6eu, 0x73d4efu, 0x613f80u, 0xf6f565u, 0x243a3du, 0x03a4a1u, 0x4e5767u, 0xc4b8cdu,
            0x6f303cu, 0xe5c061u, 0x62502au, 0x6c0b04u, 0x938b95u, 0x02546du, 0x316e2fu, 0x6a6a01u },
        ["Spire"] = new[] { 0x76503au, 0xefbd10u, 0x5c5129u, 0x219421u, 0x956e64u, 0x9c52a3u, 0x565a5bu, 0x298da6u,
            0x5c3230u, 0xd30000u, 0x5e5664u, 0x0048d4u, 0x81596eu, 0x7b00cfu, 0x7c6961u, 0xc5deefu },
        ["Weavel"] = new[] { 0x76a096u, 0xffc338u, 0xaf1e32u, 0xffa91eu, 0x206094u, 0xff5909u, 0x787612u, 0x00eeeeu,
            0xa8aa9du, 0xd24800u, 0x581891u, 0xffd60bu, 0x127770u, 0xf80093u, 0x57573eu, 0x01ffffu },
        ["MP4Sylux"] = new[] { 0x1d2b48u, 0x4ce3ceu, 0x8c9833u, 0xecfd48u, 0x58237cu, 0xe953fau, 0x2b2e38u, 0x5a6d79u,
            0x862122u, 0xe5473eu, 0x9babdau, 0xe7f8f5u, 0xd36b24u, 0xecd448u, 0x2e43c7u, 0x679cedu },
        ["DarkSamusStandin"] = new[] { 0x1c0038u, 0x9cdeedu, 0x271451u, 0x8f34feu, 0x104410u, 0x29bb30u, 0x4d1313u, 0xfd1919u,
            0x3d3d3du, 0xacb1b3u, 0x12254cu, 0x2b5fffu, 0x482300u, 0xff6a09u, 0x442144u, 0xf66ed4u },
        ["MP2DarkSamus"] = new[] { 0x1f2b36u, 0x6bffffu, 0x5b28a1u, 0xffafffu, 0x1b9024u, 0xdeffa5u, 0xe51f1cu, 0xffe18cu,
            0x4d4e51u, 0xfdc9c9u, 0x064c51u, 0x6fffffu, 0xaf4706u, 0xffff7eu, 0x94437fu, 0xffbeffu },
        ["MP2DarkSamusFinal"] = new[] { 0x254770u, 0x3795f3u, 0x323c84u, 0x9454ffu, 0x164a48u, 0x32e367u, 0x5c273du, 0xc22632u,
            0x657f9cu, 0xffffffu, 0x19597cu, 0x27cdf0u, 0x503739u, 0xd46f45u, 0x5f407au, 0xf085f4u },
        ["MP3DarkSamus"] = new[] { 0x6f778eu, 0x21d4feu, 0x602ca8u, 0xe897feu, 0x289f33u, 0xddf49au, 0xa02020u, 0xe9e28bu,
            0xc1c6ceu, 0xea685eu, 0x0e6770u, 0x71f6feu, 0x7d380eu, 0xe8f37bu, 0x834173u, 0xe99dfeu },
        ["MP1PowerSuit"] = new[] { 0xf8ae5cu, 0xcd342du, 0x793657u, 0xffa1ffu, 0x414761u, 0xa9d2feu, 0x442827u, 0xff472bu,
            0xffffffu, 0xb94637u, 0xfeef63u, 0x4e7fcbu, 0x6ebc5eu, 0xff70a0u, 0x49322eu, 0xb5362eu },
        ["MP1VariaSuit"] = new[] { 0xe19347u, 0xbe9a3eu, 0x9e6690u, 0x67a0a4u, 0x426c9bu, 0xa56891u, 0x45403fu, 0x62575bu,
            0xc7c7cau, 0x75a6aau, 0xdbd547u, 0xbd786fu, 0x57aa46u, 0x9b76aeu, 0x41403du, 0xbfac70u },
        ["MP1GravitySuit"] = new[] { 0x57477fu, 0xbf9f4du, 0x884d98u, 0x568ea1u, 0x4065b7u, 0xa76aa3u, 0x3a2e51u, 0x585061u,
            0xbcb1ddu, 0x7cb6cau, 0xdbc863u, 0xc77f87u, 0x50975du, 0x835fa2u, 0x312b4cu, 0xa8976du },
        ["MP1FusionSuit"] = new[] { 0x1a8798u, 0xbdb352u, 0xb8cf1fu, 0xa85391u, 0x5b4f6eu, 0x469987u, 0xbd7927u, 0xbeb247u,
            0xb6c0c7u, 0x28656du, 0xcdce46u, 0x633979u, 0x307c2eu, 0xdfaf50u, 0x202729u, 0xc2a14bu },
        ["Phazonsuit"] = new[] { 0x2c2c2cu, 0xe5530au, 0x363736u, 0x552c62u, 0x353635u, 0x6599d6u, 0x2c2d2bu, 0x8d7f8cu,
            0x161716u, 0x38503au, 0x111111u, 0xc5ba4au, 0x2b2b2bu, 0x62c158u, 0x262726u, 0xc5b377u },
        ["MP1BetaPhazonSuit"] = new[] { 0x3c4458u, 0x42cdd3u, 0x734f71u, 0xd57ad5u, 0x40638cu, 0xd3b76du, 0x353438u, 0xb44e47u,
            0xeeeef1u, 0xae91bfu, 0xd0cb4fu, 0x7ba2d6u, 0x498843u, 0xfe6fccu, 0x313335u, 0x36c93du },
        ["MP2VariaSuit"] = new[] { 0xde9040u, 0xd8b145u, 0x996585u, 0x78afafu, 0x5c86aau, 0xc07fa3u, 0x28211eu, 0x746564u,
            0xfbf8f5u, 0x8ebfbeu, 0xffff78u, 0x8ec1ffu, 0x68b949u, 0xa87db1u, 0x434139u, 0xf0da97u },
        ["MP2DarkSuit"] = new[] { 0x89543fu, 0x979385u, 0x81f5f8u, 0xf3c3edu, 0xa75688u, 0x638ec0u, 0x1b1818u, 0x5e5349u,
            0xa8dee4u, 0xf7f5f3u, 0xc16a5fu, 0xfffc7au, 0x9e65b0u, 0x7cd15bu, 0xf2df8du, 0x4e493eu },
        ["MP2LightSuit"] = new[] { 0xffffffu, 0xfdfbbeu, 0xf19fe0u, 0xfc71ffu, 0x7ac3e2u, 0xf09d5du, 0x6f6b68u, 0xfc493cu,
            0x93c7beu, 0xc9a2fcu, 0xffff87u, 0xfbfc61u, 0x87e86eu, 0xf1696fu, 0x666963u, 0x52fd47u },
        ["MP3VariaSuit"] = new[] { 0xb27741u, 0xc7ad5fu, 0x874a75u, 0x58a7acu, 0x3c74b1u, 0xc268a1u, 0x473f3fu, 0xbd180bu,
            0xd4d2d7u, 0x73bdbfu, 0xf9e22fu, 0xe77e71u, 0x47b033u, 0xae74cau, 0x545454u, 0xe8cc72u },
        ["MP3PEDSuit"] = new[] { 0xc6fcffu, 0xf1c684u, 0xf388dfu, 0x71f3ffu, 0x51abffu, 0xdd88deu, 0x837a7fu, 0x9e3231u,
            0xa9ffffu, 0xa5acb3u, 0xffff46u, 0xf6968cu, 0x68ff56u, 0xbf91ffu, 0x474f4eu, 0xf8f890u },
        ["MP1PowerTrooper"] = new[] { 0x303539u, 0xfffd8fu, 0x1f2227u, 0x3c75f3u, 0x1f2227u, 0x33ff40u, 0x191c20u, 0xff881bu,
            0x202326u, 0x30e8f4u, 0x25272du, 0xff69aeu, 0x22252bu, 0xbaff25u, 0x22252bu, 0xffba0eu },
        ["MP1IceTrooper"] = new[] { 0x1b1f23u, 0xffffffu, 0x1f2227u, 0x3b74feu, 0x1b1e22u, 0x32fd4cu, 0x1f2227u, 0xfe8725u,
            0x191b20u, 0x30e8ffu, 0x22252bu, 0xfd69b9u, 0x1b1f23u, 0xbaff30u, 0x191b20u, 0xffba1au },
        ["MP1WaveTrooper"] = new[] { 0x202228u, 0xf596ffu, 0x25272du, 0x3c6cffu, 0x22252bu, 0x32f44du, 0x1f2227u, 0xfc7c25u,
            0x1a1e21u, 0x30deffu, 0x1b1e22u, 0xfe5fbau, 0x25272du, 0xb8f330u, 0x1c1e23u, 0xfeaf1au },
        ["MP1PlasmaTrooper"] = new[] { 0x272930u, 0xff5c61u, 0x25272du, 0x3c64efu, 0x202227u, 0x33ee3cu, 0x26282fu, 0xff7715u,
            0x1c1e23u, 0x30d7eeu, 0x25272du, 0xff58aau, 0x25272du, 0xbaef21u, 0x26282fu, 0xffa909u },
        ["ds_MP1PowerTrooper"] = new[] { 0x3d3d3du, 0xfff55cu, 0x484847u, 0x3683ffu, 0x454544u, 0x1dff39u, 0x434343u, 0xff8b13u,
            0x424242u, 0x1cf9ffu, 0x444444u, 0xff68d2u, 0x3e3e3eu, 0xbeff1au, 0x444440u, 0xffc500u },
        ["ds_MP1IceTrooper"] = new[] { 0x2a2e32u, 0x9ce6ffu, 0x484847u, 0x3683ffu, 0x454544u, 0x1dff39u, 0x434343u, 0xff8b13u,
            0x424242u, 0x1cf9ffu, 0x444444u, 0xff68d2u, 0x3e3e3eu, 0xbeff1au, 0x444440u, 0xffc500u },
        ["ds_MP1WaveTrooper"] = new[] { 0x4e4657u, 0xf584ffu, 0x484847u, 0x3683ffu, 0x454544u, 0x1dff39u, 0x434343u, 0xff8b13u,
            0x424242u, 0x1cf9ffu, 0x444444u, 0xff68d2u, 0x3e3e3eu, 0xbeff1au, 0x444440u, 0xffc500u },
        ["ds_MP1PlasmaTrooper"] = new[] { 0x584848u, 0xff773bu, 0x484847u, 0x3683ffu, 0x454544u, 0x1dff39u, 0x434343u, 0xff8b13u,
            0x424242u, 0x1cf9ffu, 0x444444u, 0xff68d2u, 0x3e3e3eu, 0xbeff1au, 0x444440u, 0xffc500u },
    };
    /// <summary>
    /// Keyed weakly by MenuFile: an entry lives only as long as its MenuFile does, so the cache
    /// never keeps a discarded file alive. The inner dictionaries are keyed by int.
    /// </summary>
    private static readonly ConditionalWeakTable<MenuFile, Dictionary<int, PickerItems>> s_pickerBound = new();
    private static readonly ConditionalWeakTable<MenuFile, Dictionary<int, int[]>> s_lobbyBound = new();
    private static int s_onlineNext = -1;
    private static int s_onlineBack = -1;
    /// <summary>
    /// The entries run in the same order as ArenaModeColumns and CardModes: battle, bounty,
    /// capture, defender, nodes, prime hunter, survival. Capture and prime hunter pass the same
    /// GameMode twice, and their rule lists have no Rule.TeamPlay. Every other entry pairs a solo
    /// mode with a distinct team mode and lists TeamPlay last.
    /// </summary>
    private static readonly ModeInfo[] Modes =
    {
        new(2, 103, 28, "battle", GameMode.Battle, GameMode.BattleTeam, new[] { Rule.PointGoal, Rule.TimeLimit, Rule.TeamPlay }, 2, 2),
        new(3, 99, 32, "bounty", GameMode.Bounty, GameMode.BountyTeam, new[] { Rule.OctolithGoal, Rule.TimeLimit, Rule.AutoReset, Rule.TeamPlay }, 2, 5),
        new(4, 104, 34, "capture", GameMode.Capture, GameMode.Capture, new[] { Rule.OctolithGoal, Rule.TimeLimit, Rule.AutoReset }, 4, 5),
        new(5, 102, 31, "defender", GameMode.Defender, GameMode.DefenderTeam, new[] { Rule.TimeGoal, Rule.TimeLimit, Rule.TeamPlay }, 0, 5),
        new(6, 106, 33, "nodes", GameMode.Nodes, GameMode.NodesTeam, new[] { Rule.NodesGoal, Rule.TimeLimit, Rule.TeamPlay }, 3, 5),
        new(7, 105, 29, "prime hunter", GameMode.PrimeHunter, GameMode.PrimeHunter, new[] { Rule.TimeGoal, Rule.TimeLimit }, 0, 5),
        new(8, 101, 30, "survival", GameMode.Survival, GameMode.SurvivalTeam, new[] { Rule.Lives, Rule.TimeLimit, Rule.TeamPlay }, 2, 5),
    };
    /// <summary>
    /// Sorted ascending with uneven gaps (1, 5, 7, 10, ...), so a one-index step does not change
    /// the goal by a fixed amount.
    /// </summary>
    private static readonly int[] BattleGoals = { 1, 5, 7, 10, 15, 20, 25, 30, 40, 50, 60, 70, 80, 90, 100 };
    /// <summary>
    /// Steps of 10 from 40 to 200, except for the 160 to 180 step and the final jump from 200 to
    /// 250.
    /// </summary>
    private static readonly int[] NodesGoals = { 40, 50, 60, 70, 80, 90, 100, 120, 140, 160, 180, 190, 200, 250 };
    private static readonly int[] OctolithGoals = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 15, 20, 25 };
    /// <summary>
    /// The list starts at 0 and counts up by one, so an index here equals the value it selects.
    /// </summary>
    private static readonly int[] LivesValues = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
    /// <summary>
    /// Minutes: odd steps from 3 to 9, then 10, then steps of 5 up to 60.
    /// </summary>
    private static readonly int[] TimeLimitMinutes = { 3, 5, 7, 9, 10, 15, 20, 25, 30, 35, 40, 45, 50, 55, 60 };
    /// <summary>
    /// Seconds from 60 to 600, which is one to ten minutes. The step is 30 seconds up to 300 and 60
    /// seconds after that.
    /// </summary>
    private static readonly int[] TimeGoalSeconds = { 60, 90, 120, 150, 180, 210, 240, 270, 300, 360, 420, 480, 540, 600 };
    /// <summary>
    /// There are 28 room ids, parallel to the 28 strings of VanillaArenaModes: index i here goes
    /// with string i there.
    /// </summary>
    private static readonly int[] VanillaArenaRooms =
    {
        95, 93, 100, 97, 102, 113, 105, 110, 111, 104, 98, 103, 109, 107, 94, 101, 112, 96, 106, 108, 119, 99, 115, 114, 116, 117, 118, 29,
    };
    /// <summary>
    /// Each string has seven characters, one per ArenaModeColumns entry in order. For example, room
    /// 95 pairs with "1001111", which holds '0' in the bounty and capture positions and '1' in the
    /// other five.
    /// </summary>
    private static readonly string[] VanillaArenaModes =
    {
        "1001111", "1011111", "1001111", "1000111", "1011111", "1011111", "1011111", "0111000", "1000111", "1001111", "1000111", "1000111", "1001111", "1011111", "1011111", "1011111", "1111111", "1110111", "1000111", "1110011", "1011111", "1010111", "1001111", "1001111", "1011111", "1011111", "1001111", "1111111",
    };
    /// <summary>
    /// Both fields start as the very same arrays as the vanilla tables, with no copy made. Because
    /// they are not readonly they can be swapped for other tables, and any replacements must stay
    /// parallel in length and order.
    /// </summary>
    private static int[] ArenaRooms = VanillaArenaRooms;
    private static string[] ArenaModes = VanillaArenaModes;
    private static readonly GameMode[] ArenaModeColumns =
        { GameMode.Battle, GameMode.Bounty, GameMode.Capture, GameMode.Defender, GameMode.Nodes, GameMode.PrimeHunter, GameMode.Survival };
    /// <summary>
    /// Covers 27 of the 28 rooms in VanillaArenaRooms; room 29 has no entry, so an indexer lookup
    /// for it would throw KeyNotFoundException. The values range from 2 to 4.
    /// </summary>
    private static readonly Dictionary<int, int> ArenaSize = new()
    {
        [95] = 2, [93] = 3, [100] = 2, [97] = 3, [102] = 3, [113] = 4, [105] = 3, [110] = 4, [111] = 3,
        [104] = 2, [98] = 2, [103] = 2, [109] = 3, [107] = 3, [94] = 4, [101] = 4, [112] = 4, [96] = 4,
        [106] = 4, [108] = 4, [119] = 3, [99] = 4, [115] = 3, [114] = 4, [116] = 4, [117] = 4, [118] = 4,
    };
    /// <summary>
    /// This order differs from Portraits, which puts trace and sylux before nox and spire. An index
    /// into one array therefore does not select the same hunter in the other.
    /// </summary>
    private static readonly Hunter[] HunterOrder = { Hunter.Samus, Hunter.Kanden, Hunter.Spire, Hunter.Trace, Hunter.Noxus, Hunter.Sylux, Hunter.Weavel };
    // hunter -> the bot's name
    private static readonly Dictionary<Hunter, string> BotNames = new()
    {
        [Hunter.Samus] = "sambot", [Hunter.Kanden] = "kanbot", [Hunter.Spire] = "spibot", [Hunter.Trace] = "trabot",
        [Hunter.Noxus] = "noxbot", [Hunter.Sylux] = "sybot", [Hunter.Weavel] = "weabot",
    };
    private static Setup _setup = new();
    /// <summary>
    /// One shared instance, so successive draws continue a single sequence instead of reseeding
    /// each time.
    /// </summary>
    private static readonly Random _random = new();
    public static bool JoinByAddress { get; set; } = true;
    private static int _pendingReturn = -1;
    private static int s_onlineResultsReturn = -1;
    /// <summary>
    /// Weakly keyed by MenuStrings, so the cached string array is dropped along with its
    /// MenuStrings object.
    /// </summary>
    private static readonly ConditionalWeakTable<MenuStrings, string[]> _romText = new();
    /// <summary>
    /// Uses the default comparer and so, unlike s_handBadges, is case-sensitive: "MP1" would not
    /// match "mp1".
    /// </summary>
    private static readonly HashSet<string> StageNames = new()
    {
        "ad1", "ad1_dm1", "ad2", "ad2_dm1", "ctf1", "ctf1_dm1", "e3level", "goreab2", "mp1", "mp2", "mp3", "mp4", "mp4_dm1",
        "mp5", "mp6", "mp7", "mp8", "mp9", "mp10", "mp11", "mp12", "mp13", "mp14", "unit1land", "unit2land", "unit3land", "unit4land",
    };
    // callback id -> the rule it steps and the step direction
    private static readonly Dictionary<int, (Rule Rule, int Step)> RuleCalls = new()
    {
        [107] = (Rule.PointGoal, 1), [108] = (Rule.PointGoal, -1),
        [109] = (Rule.TimeLimit, 1), [110] = (Rule.TimeLimit, -1),
        [111] = (Rule.TeamPlay, 1), [112] = (Rule.TeamPlay, -1),
        [122] = (Rule.TimeGoal, 1), [123] = (Rule.TimeGoal, -1),
        [124] = (Rule.Lives, 1), [125] = (Rule.Lives, -1),
        [126] = (Rule.OctolithGoal, 1), [127] = (Rule.OctolithGoal, -1),
        [128] = (Rule.AutoReset, 1), [129] = (Rule.AutoReset, -1),
        [130] = (Rule.NodesGoal, 1), [131] = (Rule.NodesGoal, -1),
    };
    /// <summary>
    /// Four x positions about 57 apart. Seat8ColumnX holds the same four positions shifted right by
    /// 32 (10 to 42, 67 to 99, 124 to 156, 180 to 212).
    /// </summary>
    private static readonly float[] SeatX = { 10f, 67f, 124f, 180f };
    // the stat tail: stat -> its label
    private static readonly (Stat, string)[] StatTail =
    {
        (Stat.SelfDestructs, "self-\ndestructs"), (Stat.DamageDealt, "damage\ndealt"), (Stat.BestWeapon, "best\nweapon"),
        (Stat.AltFormKills, "alt-form\nkills"), (Stat.HeadshotKills, "headshot kills"), (Stat.FriendKills, "friend kills"),
    };
    /// <summary>
    /// Eleven entries. The first nine abbreviate WeaponNames in the same order (pwr. for power beam
    /// through omg. for omega cannon), and two extra entries, "alt." and "-", follow.
    /// </summary>
    private static readonly string[] WeaponWords = { "pwr.", "vlt.", "msl.", "btl.", "imp.", "jud.", "mag.", "shk.", "omg.", "alt.", "-" };
    /// <summary>
    /// The focused colours of a results row's three name bars (5-bit channels, alpha in the top byte): the solo bar,
    /// the first team's and the second team's.
    /// </summary>
    private static readonly uint[] ResultBars = { 0x1F1F1F1F, 0x1F1F0606, 0x1F06101F };
    /// <summary>
    /// Four place phrases but only three tie phrases, so no text exists for a tie for last place.
    /// </summary>
    private static readonly string[] PlaceWords = { "1st place", "2nd place", "3rd place", "last place" };
    private static readonly string[] TiedWords = { "tied for 1st place", "tied for 2nd place", "tied for 3rd place" };
    private static string _joinFailure = "";
    private static string _typed = "";
    private static string _lastAddress = "";
    /// <summary>
    /// Half of long.MinValue rather than long.MinValue itself. A timestamp t below 2^62 minus this
    /// value then stays within range, whereas t minus long.MinValue overflows for any positive t.
    /// </summary>
    private static long _hintAddressAt = long.MinValue / 2;
    // the three stat columns per card
    private static readonly string[][] CardTitles =
    {
        new[] { "wi-fi win record", "wireless win record", "connection history" },
        new[] { "win ratio", "win streak", "lucky arena" },
        new[] { "favorite weapon", "headshot kills", "favorite mode" },
        new[] { "biped kills", "alt-form kills", "kill streak" },
        new[] { "wi-fi play time", "wireless play time", "total game time" },
    };
    private static readonly string[] WeaponNames =
    {
        "power beam", "volt driver", "missile", "battlehammer", "imperialist",
        "judicator", "magmaul", "shock coil", "omega cannon",
    };
    /// <summary>
    /// The same seven modes in the same order as Modes and ArenaModeColumns.
    /// </summary>
    private static readonly string[] CardModes = { "battle", "bounty", "capture", "defender", "nodes", "prime hunter", "survival" };
    /// <summary>
    /// RankTitles and RankStars are parallel, five entries each, so one index selects both a title
    /// and its star.
    /// </summary>
    private static readonly string[] RankTitles = { "bounty hunter", "super hunter", "elite hunter", "master hunter", "legendary hunter" };
    private static readonly string[] RankStars = { "redstar", "bronzestar", "silverstar", "goldstar", "blackstar" };
    private static readonly string[] Portraits = { "samusmost", "kandenmost", "tracemost", "syluxmost", "noxmost", "spiremost", "weavelmost" };
    private static int _lastArenaRoom = -1;
    /// <summary>
    /// Eight slots, each starting at -1.
    /// </summary>
    private static readonly int[] _seatRanks = Enumerable.Repeat(-1, 8).ToArray();
    /// <summary>
    /// Four y positions about 11 apart, descending. AdvancedY below has five, spaced evenly 9.5
    /// apart (236, 226.5, 217, 207.5, 198).
    /// </summary>
    private static readonly float[] AdvancedRomY = { 233f, 221f, 210f, 199f };
    private static readonly float[] AdvancedY = { 236f, 226.5f, 217f, 207.5f, 198f };
    private static readonly ConditionalWeakTable<MenuFile, ExtraRulesBound> s_extraBound = new();
    private static MphRecomp.Multiplayer.ExtraRules s_extraRules = new();
    private static bool _hostPickups = true;
    private static bool _hostCharacters = true;
    private static readonly ConditionalWeakTable<MenuFile, MatchMusicBound> s_musicBound = new();
    private static readonly ConditionalWeakTable<MenuFile, ModModesBound> s_modBound = new();
    private static List<MphRecomp.Mods.LiveMods.ModeChoice> _modChoices = new();
    private static readonly ConditionalWeakTable<MenuFile, ResultsCopies> s_results8 = new();
    private static readonly float[] Seat8ColumnX = { 42f, 99f, 156f, 212f };
    private static readonly ConditionalWeakTable<MenuFile, Seats8Bound> s_seats8 = new();
    private static readonly ConditionalWeakTable<MenuFile, SideViewBound> s_sideBound = new();
    /// <summary>
    /// Defaults to true only when running on Android. It is a public mutable field, so other code
    /// can override it.
    /// </summary>
    public static bool NumpadPopup = OperatingSystem.IsAndroid();
    /// <summary>
    /// Shifting and casting to byte keeps only the low 8 bits of each shift, so the top byte is
    /// ignored. For example, 0x123456 gives (0x12, 0x34, 0x56).
    /// </summary>
    internal static (byte R, byte G, byte B) ToRgb(uint c) => ((byte)(c >> 16), (byte)(c >> 8), (byte)c);
    /// <summary>
    /// Returns the index with the largest value in by, skipping not and any index whose share is
    /// zero or less. On a tie the lower index wins. Returns -1 when no index qualifies. share
    /// must be at least as long as by.
    /// </summary>
    private static int Peak(float[] by, int not, List<(float Hue, float Sat, float Val, int Bin)> pts, float[] share)
    {
        int best = -1;
        for (int i = 0; i < by.Length; i++)
        {
            if (i == not || share[i] <= 0f)
                continue;
            // Beyond the summary: when both i and not are hue bins (below Hues), any bin within
            // three steps of not around the hue circle is also skipped. Distance wraps, so with
            // not = 0 the bin Hues - 1 is one step away and is skipped. Bins at or above Hues are
            // exempt from this check.
            if (not >= 0 && i < Hues && not < Hues && Math.Min(Math.Abs(i - not), Hues - Math.Abs(i - not)) < 4)
                continue;
            if (best < 0 || by[i] > by[best])
                best = i;
        }
        return best;
    }
    /// <summary>
    /// Builds a HueBin for bin k, collects the samples that fall in it, and averages them into one
    /// RGB colour. An empty bin gives a fixed dark grey.
    /// </summary>
    private static (byte R, byte G, byte B) BinColour(int k, List<(float Hue, float Sat, float Val, int Bin)> pts, float[] share)
    {
        var p = new HueBin();
        p.k = k;
        // For example, k = 3 gives a centre of 35, so consecutive bins have centres 10 apart.
        p.centre = p.k * 10 + 5;
        p.mine = pts.Where(p.InHueBin).ToList();
        if (p.mine.Count == 0)
            return (60, 60, 60);
        // circular mean of the hues, weighted by share
        float cx = 0f, cy = 0f;
        foreach (var pt in p.mine)
        {
            cx += (MathF.Cos(pt.angleDeg * MathF.PI / 180f) * pt.share);
            cy += (MathF.Sin(pt.angleDeg * MathF.PI / 180f) * pt.share);
        }
        // Atan2 returns -180 to 180 degrees; adding 360 and taking the remainder maps that onto 0
        // to 360, so -90 becomes 270. If the weighted vectors cancel to (0, 0), Atan2 returns 0
        // and the hue is 0.
        float hue = ((MathF.Atan2(cy, cx) * 180f / MathF.PI) + 360f) % 360f;
        // Bins at or past Hues are passed 0.5 here, while hue bins are passed 0.65.
        float sat = p.MeanOverBin(q => q.share, p.k >= Hues ? 0.5f : 0.65f);
        float bri = p.MeanOverBin(q => q.radius, 0.85f);
        // HSB (hue 0..360) to 8-bit RGB
        return Rgb(hue, sat, bri);
    }
    /// <summary>
    /// Index 0 selects A and 1 selects B. Every other value, including 2 and any out-of-range
    /// number, selects C.
    /// </summary>
    private static UiVertex SplitVertex(int k, ref SplitTriState a) => k switch { 1 => a.tri.B, 0 => a.tri.A, _ => a.tri.C };
    /// <summary>
    /// The with expression copies d.tri and replaces only the three vertices, so all its other
    /// members carry over unchanged.
    /// </summary>
    private static WidgetTri SplitPiece(UiVertex a, UiVertex b, UiVertex c, ref SplitTriState d) =>
        d.tri with { A = a, B = b, C = c };
    /// <summary>
    /// Actions aimed at no page are kept as they are. All others are sent to CreateJoinPage.
    /// </summary>
    internal static MenuAction RetargetToCreateJoin(MenuAction a) =>
        a.TargetPage == MenuAction.NoPage ? a : CopyAction(a, null, target: CreateJoinPage);
    /// <summary>
    /// Only actions aimed at WifiPage are copied with TypePage as their target; every other action
    /// is returned as the same value, unchanged.
    /// </summary>
    internal static MenuAction RetargetWifiToType(MenuAction a) =>
        a.TargetPage == WifiPage ? CopyAction(a, null, target: TypePage) : a;
    /// <summary>
    /// Each call is rewritten on its own: 113 becomes the caller's next id, 114 becomes
    /// MusicPrevCall, and any other id passes through. The copy is then tagged with item n.
    /// </summary>
    internal static MenuAction MusicAction(MenuAction a, int n, int next) =>
        CopyAction(a, a.Calls.Select(c => c with { Call = c.Call switch
        { // 113 is the shared "next" / "open dropdown" id, 114 is "prev"
            NextArenaCall => next, PrevArenaCall => MusicPrevCall, _ => c.Call } }).ToList(), item: n);
    /// <summary>
    /// The next id defaults to MusicNextCall; passing another id changes where 113 is sent for
    /// every action of the item.
    /// </summary>
    internal static IReadOnlyList<MenuAction> MusicActions(MenuItem it, int n, int next = MusicNextCall) =>
        it.Actions.Select(a => MusicAction(a, n, next)).ToList();
    // a wide enough part that opens the music dropdown is split in two:
    // its last 24 pixels step to the next track, the rest opens the dropdown.
    internal static IReadOnlyList<MenuAction> SplitMusicActions(MenuItem it, int n)
    {
        // RectW is treated as the right edge, not a width, as CopyWithSpan's outputs show. Only parts that
        // call 113, have bit 0 of Field4 clear and reach more than 24 + 26 past RectX
        // get split, so the left half never ends up with zero or negative width. For example,
        // RectX 40 and RectW 200 give a next-track part from 176 to 200. Every other action stays
        // whole, with 113 mapped to MusicNextCall.
        return it.Actions.SelectMany(a => a.Calls.Any(c => c.Call == NextArenaCall) && (a.Field4 & 1) == 0 && a.RectW > a.RectX + 24f + 26f
            ? new[]
            {
                CopyWithSpan(a, n, a.RectX + 26f, a.RectW - 24f, MusicOpenCall),
                CopyWithSpan(a, n, a.RectW - 24f, a.RectW, MusicNextCall),
            }
            : (IReadOnlyList<MenuAction>)new[] { MusicAction(a, n, MusicNextCall) }).ToList();
    }
    /// <summary>
    /// Builds a fresh action from the listed members of a, with x0 as RectX and x1 as RectW, so
    /// RectW holds a right edge. Both are rounded with MathF.Round, which rounds halves to even
    /// (40.5 gives 40), then narrowed to short. The Calls array is rebuilt, and only id 113 is
    /// replaced by call. In the split example, RectX 40 and RectW 200 also yield an open-dropdown
    /// part spanning 66 to 176.
    /// </summary>
    internal static MenuAction CopyWithSpan(MenuAction a, int n, float x0, float x1, int call) =>
        new()
        {
            Kind = a.Kind,
            Field2 = a.Field2,
            Flags = a.Flags,
            Field4 = a.Field4,
            RectX = (short)MathF.Round(x0),
            RectY = a.RectY,
            RectW = (short)MathF.Round(x1),
            RectH = a.RectH,
            Calls = a.Calls.Select(c => c with { Call = c.Call == NextArenaCall ? call : c.Call }).ToArray(),
            Item = (ushort)n,
            TargetPage = a.TargetPage,
            Field17 = a.Field17,
        };
}
