// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine's model table is not here: each hunter's models go by plain names (body, far body, alt form,
// gun), and no model has metadata.
namespace MphRead;

public static partial class Metadata
{
    public static readonly IReadOnlyDictionary<Hunter, IReadOnlyList<string>> HunterModels = Enum.GetValues<Hunter>()
        .ToDictionary(h => h, h => (IReadOnlyList<string>)[$"{h}_lod0", $"{h}_lod1", $"{h}Alt_lod0", $"{h}Gun"]);

    public static ModelMetadata? GetModelByName(string name, MetaDir dir = MetaDir.Models) => null;
}
