/*
 * Describes one mod option and turns any incoming string into a canonical value for its kind. Raw
 * parses and canonicalizes, and Snap clamps numbers and rounds them to the step. Next, Display and
 * Typed all go through Normalize first, so an unreadable value always becomes DefaultValue.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace MphRecomp.Mods;

// One option a mod declares: bool, int, range or list.
public sealed class ModSetting
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string Type { get; set; } = "list";
    public string? Default { get; set; }
    public List<string> Values { get; set; } = new();

    // a range with no Min/Max is 0..100, and values snap to Step.
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }

    /// <summary>
    /// Any Type other than bool, int or range, including null, is treated as a list.
    /// </summary>
    [JsonIgnore] public string Kind => (Type ?? "").ToLowerInvariant() switch { "bool" => "bool", "int" => "int", "range" => "range", _ => "list" };
    [JsonIgnore] public bool Usable => Kind != "list" || Values.Count > 0;

    /// <summary>
    /// Hi never drops below Lo, so Min 150 with no Max gives 150..150. A missing or non-positive
    /// Step becomes 1.
    /// </summary>
    private double Lo => Min ?? 0; private double Hi => Math.Max(Lo, Max ?? 100); private double Inc => Step is > 0 ? Step.Value : 1;
    /// <summary>
    /// A Default that fails Raw is ignored in favour of false, Lo, or the first listed value (""
    /// for an empty list).
    /// </summary>
    [JsonIgnore] public string DefaultValue => Raw(Default) ?? Kind switch { "bool" => "false", "int" or "range" => Format(Lo), _ => Values.Count > 0 ? Values[0] : "" };

    // What a peer's value counts as here; anything unreadable falls to the default.
    public string Normalize(string value) => Raw(value) ?? DefaultValue;
    private string? Raw(string? v)
    {
        if (v == null) return null;
        switch (Kind)
        {
            case "bool":
            {
                string t = v.Trim().ToLowerInvariant();
                return t is "true" or "on" or "yes" or "1" ? "true" : t is "false" or "off" or "no" or "0" ? "false" : null;
            }
            case "int":
            case "range":
                return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d) ? Format(Snap(d)) : null;
            default:
                return Values.Contains(v) ? v : null;
        }
    }
    private double Snap(double d)
    {
        d = Math.Clamp(d, Lo, Hi);
        // For int the step is rounded to a whole number of at least 1. With Lo 0, Step 3 and d 7:
        // 7/3 rounds to 2, giving 6. For range, with Lo 0, Step 0.25 and d 0.6: 2.4 rounds to 2,
        // giving 0.5.
        return Kind == "int"
            ? Math.Clamp(Math.Round(Lo + Math.Round((d - Lo) / Math.Max(1, Math.Round(Inc))) * Math.Max(1, Math.Round(Inc))), Math.Ceiling(Lo), Math.Floor(Hi))
            : Math.Clamp(Lo + Math.Round((d - Lo) / Inc) * Inc, Lo, Hi);
    }

    private static string Format(double d) => d.ToString("G12", CultureInfo.InvariantCulture);
    public string Next(string? current, int dir)
    {
        string cur = Normalize(current);
        switch (Kind)
        {
            case "bool": return cur == "true" ? "false" : "true";
            case "int":
            case "range":
                // Only the sign of dir is used, and Snap clamps, so stepping past Max stays at Max
                // instead of wrapping.
                double v = double.Parse(cur, CultureInfo.InvariantCulture), inc = Kind == "int" ? Math.Max(1, Math.Round(Inc)) : Inc;
                return Format(Snap(v + Math.Sign(dir) * inc));
            default:
                // An unknown current value counts as index 0, and the index wraps. With 3 values,
                // stepping back from index 0 gives ((0-1)%3+3)%3 = 2.
                int i = Math.Max(0, Values.IndexOf(cur)), n = Values.Count;
                return n == 0 ? "" : Values[((i + dir) % n + n) % n];
        }
    }
    public string Display(string? value) => Kind == "bool" ? (Normalize(value) == "true" ? "ON" : "OFF") : Normalize(value);

    // The value as a mod's Lua receives it.
    public object? Typed(string? value)
    {
        string v = Normalize(value);
        return Kind switch { "bool" => v == "true", "int" or "range" => double.Parse(v, CultureInfo.InvariantCulture), _ => v };
    }
}
