using System.Text.Json;

namespace MphRecomp.Save;

/// <summary>Reads and writes SaveData as JSON, and each mod's block of it.</summary>
public static class SaveManager
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static SaveData Load(string path) => JsonSerializer.Deserialize<SaveData>(File.ReadAllText(path)) ?? new SaveData();

    public static void Save(SaveData save, string path) => File.WriteAllText(path, JsonSerializer.Serialize(save, Options));

    /// <summary>A mod's block read as T; fallback when there is no save or no block.</summary>
    public static T GetModData<T>(SaveData? save, string modId, T fallback)
        => save != null && save.ModData.TryGetValue(modId, out JsonElement data) ? data.Deserialize<T>() ?? fallback : fallback;

    public static void SetModData<T>(SaveData save, string modId, T value) => save.ModData[modId] = JsonSerializer.SerializeToElement(value);
}
