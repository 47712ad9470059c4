using System.Text.Json;
using System.Text.Json.Serialization;

namespace MphRecomp.Import;

/// <summary>What has been imported, as the import service records it in &lt;root&gt;/import/imports.json: per game,
/// each item's last import and the record of the copies kept of the game's files.</summary>
public static class ImportedContent
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>Whether the item's files under the import root come from a finished import.</summary>
    public static bool Usable(string root, string kind, string name) =>
        Load(root).Values.Any(g => g.Items.TryGetValue($"{kind}/{name}", out var item) && item.Status == ItemImportStatus.Complete);

    /// <summary>The same, for the item of that name in a kind's folder (&lt;root&gt;/enemies).</summary>
    public static bool Usable(string kindDir, string name)
    {
        var dir = Path.TrimEndingDirectorySeparator(kindDir);
        return Usable(Path.GetDirectoryName(dir) ?? "", Path.GetFileName(dir), name);
    }

    internal static string PathOf(string root) => Path.Combine(root, "import", "imports.json");

    internal static Dictionary<string, ImportedGame> Load(string root) =>
        File.Exists(PathOf(root)) ? JsonSerializer.Deserialize<Dictionary<string, ImportedGame>>(File.ReadAllText(PathOf(root)), Options) ?? new() : new();

    /// <summary>Records one item's import under its game, the rest of the record kept.</summary>
    internal static void Record(string root, string game, string item, ItemImportStatus status, string message)
    {
        var games = Load(root);
        games.TryAdd(game, new ImportedGame());
        games[game].Items[item] = new ImportedItem { Status = status, Message = message };
        Save(root, games);
    }

    internal static void Save(string root, Dictionary<string, ImportedGame> games)
    {
        // Written aside and moved over, so a reader never finds half a file.
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(root))!);
        File.WriteAllText(PathOf(root) + ".tmp", JsonSerializer.Serialize(games, Options));
        File.Move(PathOf(root) + ".tmp", PathOf(root), true);
    }
}

internal sealed class ImportedGame
{
    /// <summary>The disc id of the last import.</summary>
    public string DiscId { get; set; } = "";

    /// <summary>The recipes the game had by its imports: a recipe added later is new.</summary>
    public List<string> Known { get; set; } = [];

    public Dictionary<string, ImportedItem> Items { get; set; } = new();

    /// <summary>The disc the kept copies come from.</summary>
    public string KeptDisc { get; set; } = "";

    /// <summary>The recipes (by id, with their hash) the copies were made or checked for.</summary>
    public Dictionary<string, string> Kept { get; set; } = new();
}

internal sealed class ImportedItem
{
    public ItemImportStatus Status { get; set; }

    public string Message { get; set; } = "";

    public double Seconds { get; set; }

    /// <summary>The hash of the recipe it was made by: another one makes the item stale.</summary>
    public string Recipe { get; set; } = "";

    /// <summary>The game files its import read.</summary>
    public List<string> Files { get; set; } = [];
}
