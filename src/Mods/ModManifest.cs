/*
 * Models a mod's mod.json as read through System.Text.Json, with defaults for any omitted field: a
 * cosmetic mod at version 0.0.0 running main.lua on API 1. Validate checks the fields in a fixed
 * order and returns the message for the first failure. It relies on ModVersion.ParseRef for
 * dependency entries and on ModModeInfo.BaseMode for each added mode.
 */
using System.Text.Json.Serialization;
using MphRead;

namespace MphRecomp.Mods;

public sealed class ModManifest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "0.0.0";
    public string Entry { get; set; } = "main.lua";
    // "cosmetic" or "gameplay".
    public string Kind { get; set; } = "cosmetic";
    /// <summary>
    /// Kind is compared case-insensitively, so "Gameplay" also counts.
    /// </summary>
    [JsonIgnore] public bool Gameplay => string.Equals(Kind, "gameplay", StringComparison.OrdinalIgnoreCase);
    public string? Description { get; set; }
    public string? Author { get; set; }
    public int Api { get; set; } = 1;
    public string? GameVersion { get; set; }
    public List<string>? Games { get; set; }
    // entries like "name", "name>=1.3.2", "name>=1.0 <2.0".
    public List<string> Requires { get; set; } = new();
    public List<string> Conflicts { get; set; } = new();
    public List<ModSetting> Settings { get; set; } = new();

    // Game modes a mod adds. Only gameplay mods can add them.
    public List<ModModeInfo> Modes { get; set; } = new();
    public Dictionary<string, string>? Links { get; set; }

    // null when valid, otherwise the first problem found.
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Id)) return "mod.json has no Id";
        if (Id.IndexOfAny(new[] { '/', '\\', ':', '"' }) >= 0 || Id.Contains("..")) return "bad Id '" + Id + "'";
        if (!string.Equals(Kind, "cosmetic", StringComparison.OrdinalIgnoreCase) && !Gameplay) return "unknown Kind '" + Kind + "' (cosmetic or gameplay)";
        // A manifest declaring API 2 or higher is refused; 0 and negative values pass.
        if (Api > 1) return $"needs mod API {Api}; this game has {1} (update the game)";
        // An absent or empty Games list passes; a non-empty one must name "mph", in any case.
        if (Games is { Count: > 0 } && !Games.Exists(g => string.Equals(g, "mph", StringComparison.OrdinalIgnoreCase))) return "First Hunt mods aren't supported yet";
        // Each entry must parse, as "cap>=1.0 <2.0" does. "cap >= 1.0" fails because the operator
        // and the version must be joined.
        foreach (string req in Requires) if (ModVersion.ParseRef(req) == null) return "bad Requires entry '" + req + "'";
        foreach (string con in Conflicts) if (ModVersion.ParseRef(con) == null) return "bad Conflicts entry '" + con + "'";
        foreach (ModSetting s in Settings) if (string.IsNullOrEmpty(s.Id)) return "a setting has no Id";
        else if (s.Id.StartsWith('$')) return "bad setting Id '" + s.Id + "'";
        if (Modes.Count > 0 && !Gameplay) return "only gameplay mods can add modes (Kind \"gameplay\")";
        // Mode Ids are compared ordinally, so "ctf" and "CTF" count as two distinct modes.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ModModeInfo m in Modes)
        {
            if (string.IsNullOrWhiteSpace(m.Id) || m.Id.IndexOfAny(new[] { ':', '"', '/', '\\' }) >= 0) return "bad mode Id '" + m.Id + "'";
            if (!seen.Add(m.Id)) return "two modes with the Id '" + m.Id + "'";
            // BaseMode is null when Base is not in Bases or has no matching GameMode; the message
            // lists the accepted names.
            if (m.BaseMode == null) return $"mode '{m.Id}': unknown Base '{m.Base}' ({string.Join(", ", ModModeInfo.Bases)})";
        }
        return null;
    }
}

// A game mode a mod adds; Base must be one of Bases.
public sealed class ModModeInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string Base { get; set; } = "Battle";
    public int? PointGoal { get; set; }
    public int? TimeLimit { get; set; }
    public int? TimeGoal { get; set; }
    /// <summary>
    /// Spaces are removed from Base before a case-insensitive match against Bases, so "prime
    /// hunter" gives PrimeHunter. A null Base, or a name GameMode lacks, gives null.
    /// </summary>
    [JsonIgnore] public GameMode? BaseMode => Array.Find(Bases, x => string.Equals(x, Base?.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)) is { } b
                                                  && Enum.TryParse<GameMode>(b, out GameMode m) ? m : null;

    public static readonly string[] Bases = { "Battle", "Bounty", "Capture", "Defender", "Nodes", "PrimeHunter", "Survival" };
}
