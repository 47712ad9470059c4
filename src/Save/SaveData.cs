using System.Text.Json;

namespace MphRecomp.Save;

/// <summary>What mods keep between runs (mod_data.json): each mod's values by mod id.</summary>
public sealed class SaveData
{
    public Dictionary<string, JsonElement> ModData { get; set; } = new();
}
