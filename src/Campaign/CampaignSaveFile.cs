using MphRead;

namespace MphRecomp.Campaign;

// A campaign slot in the lobby's own format.
public sealed class CampaignSaveFile
{
    public Hunter Hunter { get; set; }
    public Planet Planet { get; set; }
    public DateTime SavedAtUtc { get; set; }
    public long PlaySeconds { get; set; }
    public bool Cleared { get; set; }
    public bool Started { get; set; }
    /// <summary>
    /// The map's known areas; null means the story's Areas.
    /// </summary>
    public int? KnownAreas { get; set; }
    public uint[]? MapConnectors { get; set; }
    public StorySave? Story { get; set; }
    /// <summary>
    /// The unlocks that came from an imported cart, kept apart from the story's own.
    /// </summary>
    public int? ImportedArenas { get; set; }
    public int? ImportedHunters { get; set; }
}
