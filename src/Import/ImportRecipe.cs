using System.Globalization;
using System.Text.Json;

namespace MphRecomp.Import;

/// <summary>One importable item as its recipe's JSON object gives it: "kind", "name", "game" and the kind's own keys.</summary>
public sealed class ImportRecipe(JsonElement root)
{
    public JsonElement Root { get; } = root;

    public string Kind { get; } = root.GetProperty("kind").GetString() ?? "";

    public string Name { get; } = root.GetProperty("name").GetString() ?? "";

    public string Game { get; } = root.GetProperty("game").GetString() ?? "";

    /// <summary>"hd/MP1VariaSuit": the kind and the name, as the item's folder under the import root.</summary>
    public string Id => $"{Kind}/{Name}";

    public string Str(string key) => OptStr(key) ?? throw new InvalidDataException($"{Id}: the recipe has no \"{key}\"");

    public string? OptStr(string key) => Root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>A hex string ("3a5e10f2") as a number.</summary>
    public uint Hex(string key) => uint.Parse(Str(key), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    public bool Bool(string key, bool fallback) => Root.TryGetProperty(key, out var v) ? v.GetBoolean() : fallback;

    public int Int(string key, int fallback) => Root.TryGetProperty(key, out var v) ? v.GetInt32() : fallback;

    public int[] Ints(string key) => Root.GetProperty(key).EnumerateArray().Select(e => e.GetInt32()).ToArray();
}
