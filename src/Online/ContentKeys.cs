namespace MphRecomp.Online;

/// <summary>
/// where each word came from, for the screen to have something written out
/// </summary>
public static class ContentKeys
{
    public const string Hunter = "hunter", Weapon = "weapon", Mode = "mode", Arena = "arena", AltForm = "alt_form";

    /// <summary>
    /// Order is a place in a list, not a game index: pirate_blaster is beam 11 but order 10.
    /// </summary>
    public sealed record Entry(string Key, string Name, bool Vanilla, int Order);

    private static readonly Entry[] Hunters =
    [
        new("samus", "SAMUS", true, 0), new("kanden", "KANDEN", true, 1), new("trace", "TRACE", true, 2), new("sylux", "SYLUX", true, 3),
        new("noxus", "NOXUS", true, 4), new("spire", "SPIRE", true, 5), new("weavel", "WEAVEL", true, 6), new("guardian", "GUARDIAN", true, 7),
        new("trooper", "TROOPER", false, 8), new("dark_samus", "DARK SAMUS", false, 9),
        new("zero_suit_samus", "ZERO SUIT SAMUS", false, 10), new("phazon_suit", "PHAZON SUIT", false, 11),
        new("beta_phazon_suit", "BETA PHAZON SUIT", false, 12)
    ];

    // beam index to key; indexes 9 and 10 have no key of their own
    private static readonly string[] BeamKeys =
        ["power_beam", "volt_driver", "missile", "battlehammer", "imperialist", "judicator", "magmaul",
        "shock_coil", "omega_cannon", null, null, "pirate_blaster", "hyper_beam", "paralyzer"];

    private static readonly Entry[] Weapons =
    [
        new("power_beam", "POWER BEAM", true, 0), new("volt_driver", "VOLT DRIVER", true, 1),
        new("missile", "MISSILES", true, 2), new("battlehammer", "BATTLEHAMMER", true, 3),
        new("imperialist", "IMPERIALIST", true, 4), new("judicator", "JUDICATOR", true, 5),
        new("magmaul", "MAGMAUL", true, 6), new("shock_coil", "SHOCK COIL", true, 7),
        new("omega_cannon", "OMEGA CANNON", true, 8), new("alt_form", "ALT FORM", true, 9),
        new("pirate_blaster", "PIRATE BLASTER", false, 10), new("hyper_beam", "HYPER BEAM", false, 11), new("paralyzer", "PARALYZER", false, 12),
        new("morph_ball", "MORPH BALL", true, 13),
        new("stinglarva", "STINGLARVA", true, 14), new("triskelion", "TRISKELION", true, 15),
        new("lockjaw", "LOCKJAW", true, 16), new("vhoscythe", "VHOSCYTHE", true, 17),
        new("dialanche", "DIALANCHE", true, 18), new("halfturret", "HALFTURRET", true, 19),
        new("scout_drone", "SCOUT DRONE", false, 20)
    ];

    // which form each hunter turns into
    private static readonly Dictionary<string, string> AltForms = new()
    {
        ["samus"] = "morph_ball", ["dark_samus"] = "morph_ball", ["zero_suit_samus"] = "morph_ball",
        ["phazon_suit"] = "morph_ball", ["beta_phazon_suit"] = "morph_ball",
        ["kanden"] = "stinglarva", ["trace"] = "triskelion", ["sylux"] = "lockjaw", ["noxus"] = "vhoscythe",
        ["spire"] = "dialanche", ["weavel"] = "halfturret", ["trooper"] = "scout_drone",
    };

    // the key of the character, or of the hunter where there's no character, with older spellings mapped
    public static string HunterKey(string character, string hunter)
    {
        // A non-empty character wins over the hunter. Both go through Key first, so "Dark Samus"
        // already comes out as dark_samus, and only run-together spellings need the map below.
        string cid = Key(string.IsNullOrEmpty(character) ? hunter : character);
        return CharacterKeys.GetValueOrDefault(cid, cid);
    }

    private static readonly Dictionary<string, string> CharacterKeys = new() { ["darksamus"] = "dark_samus", ["zerosuit"] = "zero_suit_samus" };

    // the form on offer for each, the plain alt_form where none is known
    public static string AltFormKey(string hunterKey) => AltForms.GetValueOrDefault(hunterKey, AltForm);

    // the 0..6 mode index, every rule this game ships
    private static readonly string[] ModeKeys = ["battle", "bounty", "capture", "defender", "nodes", "prime_hunter", "survival"];

    private static readonly Entry[] Modes =
    [
        new("battle", "BATTLE", true, 0), new("bounty", "BOUNTY", true, 1), new("capture", "CAPTURE", true, 2),
        new("defender", "DEFENDER", true, 3), new("nodes", "NODES", true, 4), new("prime_hunter", "PRIME HUNTER", true, 5),
        new("survival", "SURVIVAL", true, 6)
    ];

    /// <summary>
    /// Indexes 9 and 10 give back null, not a made-up key. Anything outside the table reads as
    /// "beam_" plus the number, e.g. 20 gives "beam_20".
    /// </summary>
    public static string WeaponKey(int beam) => beam >= 0 && beam < BeamKeys.Length ? BeamKeys[beam] : "beam_" + beam;
    public static string ModeKey(int modeIndex) => modeIndex >= 0 && modeIndex < ModeKeys.Length ? ModeKeys[modeIndex] : "mode_" + modeIndex;
    public static string ArenaKey(string room) => Key(room);

    /// <summary>The rule behind every one of these keys: lowercase, underscores, at most 40.</summary>
    public static string Key(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "";

        List<char> chars = new(name.Length);
        foreach (char raw in name.Trim().ToLowerInvariant())
        {
            // Characters outside a to z and 0 to 9 are dropped, not replaced, accented letters
            // included.
            bool c = raw is >= 'a' and <= 'z' || raw is >= '0' and <= '9' || raw == '_';
            // A space or dash becomes one underscore, never a leading one and never two in a row.
            // Underscores already in the input are kept as they are.
            if (c)
                chars.Add(raw);
            else if ((raw == ' ' || raw == '-') && chars.Count > 0 && chars[^1] != '_')
                chars.Add('_');

            // The cap counts kept characters, so at most 40 come out, and fewer once a trailing
            // underscore is trimmed.
            if (chars.Count == 40)
                break;
        }
        return new string(chars.ToArray()).TrimEnd('_');
    }

    /// <summary>
    /// A key is valid only when Key leaves it unchanged: "dark_samus" passes, while "Dark_Samus"
    /// and a key ending in an underscore do not.
    /// </summary>
    public static bool Valid(string key) => !string.IsNullOrEmpty(key) && key == Key(key);

    /// <summary>
    /// Arena and alt_form have no table, so Find always gives null for them and Display and Order
    /// fall back.
    /// </summary>
    private static Entry[] Table(string cat) => cat switch
    {
        Hunter => Hunters,
        Weapon => Weapons,
        Mode => Modes,
        _ => [],
    };

    public static Entry Find(string cat, string key) => Table(cat).FirstOrDefault(e => e.Key == key);
    public static IReadOnlyList<Entry> Known(string cat) => Table(cat);

    /// <summary>How the scene wrote the key, and a spelling made from the key where it didn't.</summary>
    public static string Display(string cat, string key) => Find(cat, key)?.Name ?? key.Replace('_', ' ').ToUpperInvariant();

    /// <summary>A known game's own order, and where a key this game doesn't know about goes.</summary>
    public static int Order(string cat, string key) => Find(cat, key)?.Order ?? 1000;
}
