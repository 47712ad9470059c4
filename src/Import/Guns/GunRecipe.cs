using System.Globalization;
using System.Text.Json;

namespace MphRecomp.Import.Guns;

/// <summary>
/// A Prime 1 or 2 gun: the character of an <c>ancs</c> in one pak ("pak", its "sha1"; "ancs" in
/// hex, "char", optional "matset").
/// </summary>
public sealed class GunRecipe
{
    public string Name = "";
    public string Game = "";
    public string Pak = "";
    public string PakSha1 = "";
    public uint Ancs;
    public string Char = "";
    public int MatSet;

    public static GunRecipe From(ImportRecipe r) => new()
    {
        Name = r.Name, Game = r.Game, Pak = r.Str("pak"), PakSha1 = r.OptStr("sha1") ?? "", Ancs = r.Hex("ancs"),
        Char = r.Str("char"), MatSet = r.Int("matset", 0),
    };
}

/// <summary>A Prime 3 gun: a CHAR ("char", 16 hex digits) in one pak3 ("pak", its "sha1"; optional "matset").</summary>
public sealed class Gun3Recipe
{
    public string Name = "";
    public string Pak = "";
    public string PakSha1 = "";
    public ulong Char;
    public int MatSet;

    public static bool Applies(ImportRecipe r) => r.Game == "mp3";

    public static Gun3Recipe From(ImportRecipe r) => new()
    {
        Name = r.Name, Pak = r.Str("pak"), PakSha1 = r.OptStr("sha1") ?? "",
        Char = ulong.Parse(r.Str("char"), NumberStyles.HexNumber, CultureInfo.InvariantCulture), MatSet = r.Int("matset", 0),
    };
}

/// <summary>
/// A Prime 4 gun: its model ("model", an SMDL id) and character file ("chpr", with the "chprSha1"
/// it was made from, and an optional separate "skinChpr"), the archives that hold them ("paks",
/// names), the character's name ("character", the look's stem), its "look" constants and the
/// clips to take ("clips"; none: every clip the character file has).
/// </summary>
public sealed class Gun4Recipe
{
    public string Name = "";
    public string[] Paks = [];
    public string Model = "";
    public string Chpr = "";
    public string ChprSha1 = "";
    public string SkinChpr = "";
    public string Character = "";
    public readonly Dictionary<string, double> Look = new(StringComparer.Ordinal);
    public string[] Clips = [];

    public static bool Applies(ImportRecipe r) => r.Game == "mp4";

    public static Gun4Recipe From(ImportRecipe r)
    {
        string[] Strings(string key) => r.Root.TryGetProperty(key, out JsonElement e)
            ? e.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : [];
        var g = new Gun4Recipe
        {
            Name = r.Name, Paks = Strings("paks"), Model = r.Str("model"), Chpr = r.Str("chpr"),
            ChprSha1 = (r.OptStr("chprSha1") ?? "").ToLowerInvariant(), SkinChpr = r.OptStr("skinChpr") ?? "",
            Character = r.Str("character"), Clips = Strings("clips"),
        };
        if (r.Root.TryGetProperty("look", out JsonElement look))
            foreach (JsonProperty p in look.EnumerateObject())
                g.Look[p.Name] = p.Value.GetDouble();
        return g;
    }
}
