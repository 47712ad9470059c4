using MphRecomp.Import;

namespace MphRecomp.PrimeMusic;

/// <summary>The tracks that can play in a match instead of the arena's own music.</summary>
public static class MusicLibrary
{
    /// <summary>
    /// The shuffle choice is saved with the track ids. It has no colon, so Find never takes it for
    /// a track and returns null.
    /// </summary>
    public const string Shuffle = "shuffle";

    /// <summary>A game's name as a track's line shows it; any other game's id upper-cased.</summary>
    public static string GameName(string game) => game switch
    {
        "mp1" => "PRIME",
        "mp2" => "ECHOES",
        "mp3" => "CORRUPTION",
        "mph" => "HUNTERS",
        _ => game.ToUpperInvariant()
    };

    /// <summary>Whether the library plays at all.</summary>
    public static bool On => true;

    /// <summary>Every track the library knows: the game's own songs, then the imported ones.</summary>
    public static IReadOnlyList<Track> All => s_all.Value;

    /// <summary>
    /// Built once on first read and never rebuilt. Recipes or songs added later stay out until the
    /// process restarts.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Track>> s_all = new Lazy<IReadOnlyList<Track>>(
        () => HuntersMusic.All.Concat(TrackCatalog.All).ToList());

    /// <summary>The tracks that can play: those whose files are imported, and the game's own songs.</summary>
    public static List<Track> Imported(string importRoot) =>
        importRoot == null || !On ? new List<Track>() : MusicCatalog.Sorted(All.Where(t => TrackCatalog.Usable(importRoot, t)));

    /// <summary>The playable tracks, less those the player has hidden.</summary>
    public static List<Track> Shown(string importRoot, ICollection<string> hidden) =>
        Imported(importRoot).Where(t => hidden == null || !hidden.Contains(t.Id)).ToList();

    /// <summary>A track's short label in the picker.</summary>
    public static string ShortTitle(Track t) => MusicCatalog.Of(t).Label;

    /// <summary>The single character that ends a track's label after a space, or ''.</summary>
    public static string Letter(Track t) { string s = ShortTitle(t); int i = s.LastIndexOf(' '); return i > 0 && i == s.Length - 2 ? s[^1..] : ""; }

    /// <summary>A track's line in the picker.</summary>
    public static string PickerTitle(Track t) => ShortTitle(t);

    /// <summary>The track an id names: 'tracks:&lt;name&gt;' or 'mph:&lt;name&gt;'; null for anything else.</summary>
    public static Track Find(string id)
    {
        // The prefix is matched with its colon. For example, 'tracks:foo' looks up 'foo' ignoring
        // case, and 'tracksfoo' matches nothing.
        if (id.StartsWith($"{TrackCatalog.Kind}:", StringComparison.Ordinal)) return TrackCatalog.Find(id[(TrackCatalog.Kind.Length + 1)..]);
        return id.StartsWith("mph:", StringComparison.Ordinal) ? HuntersMusic.Find(id["mph:".Length..]) : null;
    }

    /// <summary>The track the choice names, if it can play: a track id, or the shuffle, which leaves out the last
    /// track drawn while there is another; null where nothing fits.</summary>
    public static Track Resolve(string choice, string importRoot, ICollection<string> hidden, string last, Random rng)
    {
        // Nothing resolves without an import folder, even a shuffle over only the game's own
        // songs.
        if (string.IsNullOrEmpty(choice) || importRoot == null || !On) return null;
        if (choice == Shuffle)
        {
            var usable = Shown(importRoot, hidden);
            // The last track is dropped only while another remains. With one playable track the
            // shuffle still returns it, and a null last removes nothing.
            if (usable.Count > 1) usable.RemoveAll(t => t.Id == last);
            return usable.Count != 0 ? usable[rng.Next(usable.Count)] : null;
        }
        var track = Find(choice);
        // A named track whose files aren't imported gives null, and the caller falls back to other
        // music.
        return track != null && TrackCatalog.Usable(importRoot, track) ? track : null;
    }
}
