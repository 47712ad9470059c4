/*
 * Turns a MatchSettings into one `;`-separated line of `key=value` parts and back, and builds the
 * launcher's argument dictionary from such a line. Write emits the parts and Read parses them, so
 * any key or seat field added to one must be added to the other in the same position. LaunchArgs
 * relies on Read ignoring keys it does not know, so the `net` and `try` parts can travel in the
 * same line.
 */
using System.Globalization;
using MphRead;
using MphRecomp.Multiplayer;

namespace MphRecomp.Frontend;

/// Text (de)serialisation of a multiplayer match's launch settings: how the launcher passes them on the game's
/// command line, and how a remote join carries the host's setup back over the lobby. One place so every round trips.
public static class MatchSetupText
{
    public const string ArgName = "setup";

    public const string TryPart = "try=1";

    public const string TryActivePart = "try=2";

    /// The launch arguments for a match setup: the local seat's hunter and the original gun. `net` present marks a
    /// lobby match: it passes its role and starts from the menu (--menu=1); an offline match passes the setup itself.
    /// A try part is carried over as its own argument.
    public static Dictionary<string, string> LaunchArgs(string setup)
    {
        // Read throws FormatException on a malformed part, and the seat index below throws if
        // `local` names no listed player.
        MatchSettings settings = Read(setup);
        // For an offline setup NetRole returns null, and the whole setup line is passed on under
        // ArgName instead of the net role.
        string? net = NetRole(setup);
        Dictionary<string, string> args = new()
        {
            ["hunter"] = settings.Players[settings.LocalSeat].Hunter.ToString(),
            ["gun"] = "original",
        };
        if (net != null)
        {
            args["net"] = net;
            args["menu"] = "1";
        }
        else
        {
            args[ArgName] = setup;
        }
        // The try parts match only as whole parts, for example "try=2" gives args["try"] = "2". A
        // value such as "try=3" is not carried over.
        foreach (string part in setup.Split(';'))
        {
            if (part == TryPart || part == TryActivePart)
            {
                args["try"] = part[4..];
            }
        }
        return args;
    }

    /// The netplay role a lobby match setup requests, if any: `host`, `client`, or null for an offline setup.
    public static string? NetRole(string setup)
    {
        // The first `net=` part wins, and whatever follows it is returned as the role.
        foreach (string part in setup.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith("net=", StringComparison.Ordinal))
            {
                return part[4..];
            }
        }
        return null;
    }

    /// <summary>
    /// Enum values are written by name, and Read parses them back with Enum.Parse. Free text goes
    /// through Uri.EscapeDataString, so a `;`, `,` or `=` inside it cannot split a part or a seat.
    /// </summary>
    public static string Write(MatchSettings s, string? net = null)
    {
        List<string> parts = new();
        parts.Add($"mode={s.Mode}");
        parts.Add($"arena={Uri.EscapeDataString(s.Arena)}");
        parts.Add($"local={s.LocalSeat.ToString(CultureInfo.InvariantCulture)}");
        if (net != null)
        {
            parts.Add($"net={net}");
        }
        // Null settings are left out entirely, so Read leaves those properties at their
        // MatchSettings defaults.
        AddSetting("pg", s.PointGoal);
        AddSetting("tl", s.TimeLimitSeconds);
        AddSetting("tg", s.TimeGoalSeconds);
        AddSetting("dmg", s.DamageLevel);
        AddSetting("ff", s.FriendlyFire);
        AddSetting("or", s.OctolithReset);
        AddSetting("rad", s.RadarPlayers);
        AddSetting("aff", s.AffinityWeapons);
        AddSetting("xp", s.PirateBlaster);
        AddSetting("xc", s.ExtraCharacters);
        // The mod mode and side view are written only for offline setups. A lobby line built with
        // `net` never carries them.
        if (net == null && s.ModMode != null)
        {
            parts.Add($"mm={Uri.EscapeDataString(s.ModMode)}");
        }
        if (net == null && s.SideView)
        {
            parts.Add("sv=1");
        }
        // Players are written in list order, and Read appends them in the same order, so seat
        // indexes such as `local` stay valid. Seat fields after the nickname are positional and
        // each one forces the ones before it to be written, possibly empty. For example, no skin,
        // character "x" and ColourPick -1 gives "...,nick,,x", while ColourPick 3 alone gives
        // "...,nick,,,3".
        foreach (MatchPlayer p in s.Players)
        {
            parts.Add(string.Create(CultureInfo.InvariantCulture,
                $"p={p.Hunter},{p.Recolor},{p.Team},{(p.Bot ? 1 : 0)},{(p.Remote ? 1 : 0)},{p.BotLevel},{Uri.EscapeDataString(p.Nickname ?? "")}"
                + $"{(string.IsNullOrEmpty(p.Skin) && string.IsNullOrEmpty(p.Character) && p.ColourPick < 0 ? "" : "," + Uri.EscapeDataString(p.Skin ?? ""))}"
                + $"{(string.IsNullOrEmpty(p.Character) && p.ColourPick < 0 ? "" : "," + Uri.EscapeDataString(p.Character ?? ""))}"
                + $"{(p.ColourPick < 0 ? "" : "," + p.ColourPick)}"));
        }
        return string.Join(";", parts);

        // This local function appends to `parts` as it is called, so its position in the list
        // follows the order of the calls above. Bools become "1"/"0" and numbers use the invariant
        // culture.
        void AddSetting(string key, object? value)
        {
            if (value == null)
            {
                return;
            }
            parts.Add(key + "=" + (value switch
            {
                bool b => b ? "1" : "0",
                float f => f.ToString(CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture),
            }));
        }
    }

    public static MatchSettings Read(string text)
    {
        MatchSettings s = new();
        // Empty parts are skipped, so a trailing or doubled `;` is harmless.
        foreach (string part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            // A part is rejected if it has no `=` or if its key is empty. Only the first `=`
            // splits the part, so a value may itself contain `=`.
            if (eq <= 0)
            {
                throw new FormatException($"match setup: bad part '{part}'");
            }
            string key = part[..eq];
            string value = part[(eq + 1)..];
            int Int() => int.Parse(value, CultureInfo.InvariantCulture);
            float Float() => float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            // Any value other than "1" reads as false.
            bool Bool() => value == "1";
            // Keys with no case, such as `net` and `try`, are ignored. A repeated key overwrites
            // the earlier value, except `p`, which adds another seat.
            switch (key)
            {
                case "mode":
                    s.Mode = Enum.Parse<GameMode>(value);
                    break;
                case "arena":
                    s.Arena = Uri.UnescapeDataString(value);
                    break;
                case "local":
                    s.LocalSeat = Int();
                    break;
                case "pg":
                    s.PointGoal = Int();
                    break;
                case "tl":
                    s.TimeLimitSeconds = Float();
                    break;
                case "tg":
                    s.TimeGoalSeconds = Float();
                    break;
                case "dmg":
                    s.DamageLevel = Int();
                    break;
                case "ff":
                    s.FriendlyFire = Bool();
                    break;
                case "or":
                    s.OctolithReset = Bool();
                    break;
                case "rad":
                    s.RadarPlayers = Bool();
                    break;
                case "aff":
                    s.AffinityWeapons = Bool();
                    break;
                case "xp":
                    s.PirateBlaster = Bool();
                    break;
                case "xc":
                    s.ExtraCharacters = Bool();
                    break;
                case "mm":
                    s.ModMode = Uri.UnescapeDataString(value);
                    break;
                case "sv":
                    s.SideView = Bool();
                    break;
                case "p":
                    string[] seat = value.Split(',');
                    // A seat has 7 fixed fields, and up to 3 optional trailing ones: skin,
                    // character and colour pick.
                    if (seat.Length is < 7 or > 10)
                    {
                        throw new FormatException($"match setup: bad seat '{value}'");
                    }
                    s.Players.Add(new MatchPlayer
                    {
                        Hunter = Enum.Parse<Hunter>(seat[0]),
                        Recolor = int.Parse(seat[1], CultureInfo.InvariantCulture),
                        Team = int.Parse(seat[2], CultureInfo.InvariantCulture),
                        Bot = seat[3] == "1",
                        Remote = seat[4] == "1",
                        BotLevel = int.Parse(seat[5], CultureInfo.InvariantCulture),
                        Nickname = seat[6].Length == 0 ? null : Uri.UnescapeDataString(seat[6]),
                        Skin = seat.Length > 7 && seat[7].Length > 0 ? Uri.UnescapeDataString(seat[7]) : null,
                        Character = seat.Length > 8 && seat[8].Length > 0 ? Uri.UnescapeDataString(seat[8]) : null,
                        ColourPick = seat.Length > 9 ? int.Parse(seat[9], CultureInfo.InvariantCulture) : -1,
                    });
                    break;
            }
        }
        return s;
    }
}
