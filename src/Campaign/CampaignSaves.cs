using System.Text.Json;

namespace MphRecomp.Campaign;

/// <summary>
/// The campaign slots of a saves folder: campaign1.json to campaign3.json, each a CampaignSaveFile in JSON (the
/// story's fields included), and the marker file a cleared campaign leaves to unlock the hunters.
/// </summary>
public sealed class CampaignSaves(string dir)
{
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true, WriteIndented = true };

    public string UnlockMarkerPath => Path.Combine(dir, "campaign_hunters_unlocked");

    public static CampaignSaveFile FromJson(string json)
        => JsonSerializer.Deserialize<CampaignSaveFile>(json, Options) ?? throw new InvalidDataException("an empty campaign save");

    /// <summary>The slot's save; null when it has none.</summary>
    public CampaignSaveFile? Load(int slot)
    {
        string path = Path.Combine(dir, $"campaign{slot}.json");
        return File.Exists(path) ? FromJson(File.ReadAllText(path)) : null;
    }

    /// <summary>Writes the slot's save, whole or not at all: to a side file first, then over the old one.</summary>
    public void Save(int slot, CampaignSaveFile file)
    {
        string path = Path.Combine(dir, $"campaign{slot}.json");
        Directory.CreateDirectory(dir);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(file, Options));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>What the slot shows: unreadable when it is missing or won't parse.</summary>
    public CampaignSlotSummary Summarize(int slot) => TryLoad(slot) is { } f
        ? new CampaignSlotSummary(true, f.Story?.GetCompletionPercentage() ?? 0, f.PlaySeconds, f.SavedAtUtc)
        : new CampaignSlotSummary(false, 0, 0, default);

    /// <summary>Whether a slot's campaign has been cleared, which unlocks the hunters.</summary>
    public bool HuntersUnlocked() => Enumerable.Range(1, 3).Any(slot => TryLoad(slot)?.Cleared == true);

    private CampaignSaveFile? TryLoad(int slot)
    {
        try
        {
            return Load(slot);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return null;
        }
    }
}

/// <summary>A campaign slot as a list shows it.</summary>
public sealed record CampaignSlotSummary(bool Readable, int CompletionPercent, long PlaySeconds, DateTime SavedAtUtc);
