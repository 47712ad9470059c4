using System.IO;
using System.Text.Json;
using MphRecomp.Holiday;
using MphRecomp.Import;

namespace MphRecomp.PrimeMusic;

/// <summary>A track the library can play: one read off an import recipe, or one of the game's own songs.</summary>
public sealed class Track
{
    public bool SeqOnly;

    /// <summary>
    /// The game's own songs need no files; Usable and Play treat them apart.
    /// </summary>
    public bool Hunters => Source == "mph"; // one of the game's own songs, not a file from the imports

    // The source and the name, the id a choice is saved by.
    public string Id => $"{Source}:{Name}";

    public string Name = "";
    public string Game = "";
    public string Title = "";
    public string Group = "";
    public string Role = "";
    public string Format = "";
    public string[] Files = Array.Empty<string>();

    // The volume the track plays at, read off its recipe.
    public float Gain = 1f;

    // Whole-file loop or play once, read off its recipe.
    public bool Loop = true;

    /// <summary>Where the track comes from: the imported files (tracks) or the game's own songs (mph).</summary>
    public string Source = TrackCatalog.Kind;

    /// <summary>The song id where the track is the game's own.</summary>
    public int Seq = -1;
}

public static class TrackCatalog
{
    public const string Kind = "tracks";

    /// <summary>The tracks the embedded recipes of this kind name.</summary>
    public static IReadOnlyList<Track> All => s_all.Value;

    /// <summary>Find the track the save names.</summary>
    public static Track Find(string name)
        => All.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only recipes of this kind become tracks. They are read once.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Track>> s_all = new(() =>
        RecipeStore.Embedded().All.Where(r => r.Kind == Kind).Select(FromRecipe).ToList());

    /// <summary>A track off its own recipe.</summary>
    public static Track FromRecipe(ImportRecipe r)
    {
        var track = new Track { Name = r.Name, Game = r.Game, Format = r.Str("format") };
        track.Title = r.OptStr("title") ?? r.Name;
        track.Group = r.OptStr("group") ?? "";
        track.Role = r.OptStr("role") ?? "";
        track.Loop = r.Bool("loop", true);
        var files = r.Root.GetProperty("files");
        // Only each file's name is kept; the import reads the sha1.
        track.Files = files.EnumerateArray().Select(f => f.GetProperty("name").GetString() ?? "").ToArray();
        // Gain stays 1 when the recipe names none.
        if (r.Root.TryGetProperty("gain", out var gain)) track.Gain = gain.GetSingle();
        return track;
    }

    /// <summary>Where the track's files are.</summary>
    public static string Folder(string importRoot, string name) => Path.Combine(importRoot, Kind, name);

    /// <summary>Whether the track can play: the game's own, or its files imported.</summary>
    public static bool Usable(string importRoot, Track t) =>
        importRoot != null && (t.Hunters || ImportedContent.Usable(importRoot, Kind, t.Name));

    /// <summary>The reader a track's files play from, tagged for the holiday bells.</summary>
    public static IMusicStream Open(string importRoot, Track t)
    {
        // Files are read in the recipe's order and handed to the format reader in that order.
        var dir = Folder(importRoot, t.Name);
        var files = t.Files.Select(f => File.ReadAllBytes(Path.Combine(dir, Path.GetFileName(f)))).ToArray(); // a recipe's name can't lead out of the folder
        var stream = MusicFormats.Open(t.Format, files, t.Loop);
        // Tagged by the first file's name.
        HolidayBells.Tag(stream, t.Files[0]);
        return stream;
    }
}
