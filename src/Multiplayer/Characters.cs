using System.Text.RegularExpressions;
using MphRead;

namespace MphRecomp.Multiplayer;

/// <summary>
/// A playable character: a hunter with its original DS model, or an extra one that plays on a hunter's body (its
/// Base) in the skins it claims.
/// </summary>
public sealed class Character
{
    public Character(string id, string name, Hunter @base, bool hasOriginal, params string[] known)
        => (Id, Name, Base, HasOriginal, Known) = (id, name, @base, hasOriginal, known);

    public string Id { get; }
    public string Name { get; }
    public Hunter Base { get; }
    public bool HasOriginal { get; }
    /// <summary>The skins it claims, spelt as the importer names their folders.</summary>
    public IReadOnlyList<string> Known { get; }

    public bool Claims(string? skin) => skin != null && Known.Contains(skin, StringComparer.OrdinalIgnoreCase);
}

/// <summary>The catalogue of playable characters, and which one a hunter in a skin is.</summary>
public static class Characters
{
    public const string Original = "original";
    /// <summary>Dark Samus built from the DS Samus model: it is never imported, so it is always a skin.</summary>
    private const string DarkSamusStandin = "DarkSamusStandin";

    public static readonly Character Samus = new("Samus", "SAMUS", Hunter.Samus, true,
        "MP1PowerSuit", "MP1VariaSuit", "MP1GravitySuit", "Phazonsuit", "MP1BetaPhazonSuit", "MP1FusionSuit",
        "MP2VariaSuit", "MP2DarkSuit", "MP2LightSuit", "MP3VariaSuit", "MP3PEDSuit",
        "MP4DefaultSuit", "MP4PsychicSuit", "MP4PsychicGlove", "MP4ViolaSuit", "MP4ViolaSuitIC", "MP4LegacySuit");
    public static readonly Character Sylux = new("Sylux", "SYLUX", Hunter.Sylux, true, "MP4Sylux");
    public static readonly Character Trooper = new("Trooper", "TROOPER", Hunter.Weavel, false,
        "MP1PowerTrooper", "MP1IceTrooper", "MP1WaveTrooper", "MP1PlasmaTrooper");
    public static readonly Character DarkSamus = new("DarkSamus", "DARK SAMUS", Hunter.Samus, false,
        DarkSamusStandin, "MP2DarkSamus", "MP2DarkSamusFinal", "MP3DarkSamus");
    public static readonly Character ZeroSuit = new("ZeroSuit", "ZERO SUIT SAMUS", Hunter.Samus, false, "BrawlZeroSuit");

    private static Character Plain(Hunter hunter) => new(hunter.ToString(), hunter.ToString().ToUpperInvariant(), hunter, true);

    /// <summary>The seven hunters in their own order, then the extra characters.</summary>
    public static readonly IReadOnlyList<Character> All =
    [
        Samus, Plain(Hunter.Kanden), Plain(Hunter.Trace), Sylux, Plain(Hunter.Noxus), Plain(Hunter.Spire),
        Plain(Hunter.Weavel), Trooper, DarkSamus, ZeroSuit,
    ];

    public static bool IsOriginal(string? skin) => string.IsNullOrEmpty(skin) || skin.Equals(Original, StringComparison.OrdinalIgnoreCase);

    /// <summary>The character that claims the skin, whatever the hunter; else the hunter's own character (null for a
    /// hunter without one).</summary>
    public static Character? Of(Hunter hunter, string? skin)
        => (IsOriginal(skin) ? null : All.FirstOrDefault(c => c.Claims(skin)))
            ?? All.FirstOrDefault(c => c.HasOriginal && c.Base == hunter);

    /// <summary>The id a seat stores as its character: an extra character's, null for a hunter's own.</summary>
    public static string? IdFor(Hunter hunter, string? skin) => Of(hunter, skin) is { HasOriginal: false } c ? c.Id : null;

    /// <summary>The skin as its character spells it; null for an original one.</summary>
    public static string? Normalize(Hunter hunter, string? skin)
        => IsOriginal(skin) ? null : Of(hunter, skin)?.Known.FirstOrDefault(k => k.Equals(skin, StringComparison.OrdinalIgnoreCase)) ?? skin;

    /// <summary>A skin or id as the menus show it: "MP1PowerTrooper" gives "POWER TROOPER".</summary>
    public static string Label(string id)
        => IsOriginal(id) ? "ORIGINAL" : Regex.Replace(Regex.Replace(id, "^MP\\d", ""), "(?<=[a-z])(?=[A-Z])", " ").ToUpperInvariant();

    /// <summary>Whether the skin's folder is under the import's hd root.</summary>
    public static bool Imported(string? hdRoot, string skin) => hdRoot != null && Directory.Exists(Path.Combine(hdRoot, skin));

    /// <summary>What a character can be played in: "original" for one with an original model, then each skin it
    /// claims that is imported (and the Dark Samus stand-in, which needs no import).</summary>
    public static List<string> Skins(Character character, string? hdRoot)
    {
        List<string> skins = character.HasOriginal ? [Original] : [];
        skins.AddRange(character.Known.Where(k => k == DarkSamusStandin || Imported(hdRoot, k)));
        return skins;
    }

    /// <summary>With extra characters off, every seat on one goes back to its hunter's own look.</summary>
    public static void ApplyExtraRules(MatchSettings settings)
    {
        if (settings.ExtraCharacters != false)
            return;
        foreach (MatchPlayer p in settings.Players.Where(p => p.Character != null || Of(p.Hunter, p.Skin) is { HasOriginal: false }))
            (p.Character, p.Skin) = (null, null);
    }

    /// <summary>The hyper beam rule as it plays: unset, it follows the extra characters.</summary>
    public static bool HyperBeamOn(MatchSettings settings) => settings.HyperBeam ?? settings.ExtraCharacters != false;
}
