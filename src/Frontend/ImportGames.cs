/*
 * Runs the menu's game-import flow: it lists each game's importable items from an ImportService,
 * asks the player through Popup, remembers the disc picked for each game in sources.json, and runs
 * imports on a background task. A public action such as ImportAll, ImportOne, ImportSongs,
 * UpdateAll or KeepButton first checks Busy and Ready, then picks a source: the recorded disc, the
 * kept copies, or a new pick. It then asks through Confirm or FirstPick, and RunWithRoom checks
 * free space before Run starts the task. Host picker callbacks and task continuations are queued
 * in _posted, so Tick must be called every frame: it runs them, refreshes the progress text,
 * reports a finished run, starts the kept-copies check and moves an update series on. Busy is true
 * while a picker is open or while a task is still held in _task, and it blocks every other action
 * until then.
 */
using MphRead;
using MphRecomp.Anim;
using MphRecomp.Arenas;
using MphRecomp.Config;
using MphRecomp.Import;
using MphRecomp.Import.Disc;
using MphRecomp.Import.Switch;
using MphRecomp.PrimeMusic;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MphRecomp.Frontend;

/// <summary>
/// "import games" on the mods menu: point it at a disc the player owns, it takes the content
/// from it through <see cref="ImportService"/>.
/// </summary>
public sealed partial class ImportGames(string root)
{
    /// <summary>
    /// A page id, not a game the service knows: GamesOf expands it to the three TrilogyGames,
    /// DeletableGames leaves it out, and a disc picked for it is also recorded for each of the
    /// three games.
    /// </summary>
    public const string TrilogyId = "trilogy";
    /// <summary>
    /// The item kind of a single music track, tested by IsSong. It differs from SongsTileKind,
    /// which marks the one summary tile standing for all of a game's tracks.
    /// </summary>
    const string Songs = "tracks";
    /// <summary>A game's music is one item on its page: "songs", standing for its many track items.</summary>
    public const string SongsTileKind = "songs";
    /// <summary>
    /// Appended to every question and message that offers to copy the import files, so the player
    /// knows the copies may not cover later content.
    /// </summary>
    public const string NeedRomNotice = "notice: you will need your rom again if additional content is added to the game that is not already in these files.";
    /// <summary>
    /// The message passed to Service.Remove when a stopped disc import rolls back its finished
    /// games; WasStopped matches it exactly, so those rows count as needing an update.
    /// </summary>
    const string RemovedByStop = "removed: the import was stopped";
    /// <summary>
    /// Label holds a newline for a two-line tile, Title is upper case and is lowered wherever it
    /// goes into a sentence, and Discs defaults to empty.
    /// </summary>
    public sealed record GameRow(string Id, string Label, string Title, string Platform, bool Available, string Discs = "");
    /// <summary>
    /// Run imports these in this order from a single disc stream, and the progress offsets follow
    /// the same order.
    /// </summary>
    public static readonly string[] TrilogyGames = [ "mp1", "mp2", "mp3" ];
    /// <summary>
    /// Used in place of the service's accepted sources for the trilogy page; because it holds
    /// .wbfs, TakesWiiDiscs is true for that page.
    /// </summary>
    static readonly string[] TrilogyExtensions = [".rvz", ".wia", ".iso", ".wbfs"];
    /// <summary>
    /// Row looks these up with First, so an id not listed here throws. Every row is Available, so
    /// DeletableGames yields mp1, mp2, mp3 and mp4.
    /// </summary>
    public static readonly GameRow[] GameRows =
    [
        new("mp1", "metroid\nprime", "METROID PRIME", "gamecube or trilogy", true, "metroid prime or metroid prime trilogy"),
        new("mp2", "prime 2\nechoes", "PRIME 2: ECHOES", "gamecube or trilogy", true, "prime 2: echoes or metroid prime trilogy"),
        new("mp3", "prime 3\ncorruption", "PRIME 3: CORRUPTION", "trilogy or corruption", true, "metroid prime trilogy or prime 3: corruption"),
         new(TrilogyId, "prime\ntrilogy", "METROID PRIME TRILOGY", "wii", true, "metroid prime trilogy"),
         new("mp4", "prime 4\nbeyond", "PRIME 4: BEYOND", "switch", true, "prime 4: beyond's game file"),
    ];
    // the only arm cannons offered: other guns items stay hidden
    public static readonly string[] OfferedGuns =
    [
        "MP4Sylux",
    ];
    // hidden in public builds
    public static readonly string[] PublicUnused =
    [
        "hd/MP1SpacePirate",
        "hd/MP2PirateTrooper", "hd/MP2DarkPirateTrooper",
        "hd/MP2PirateCommando", "hd/MP2DarkCommando",
        "hd/SamusBall",
    ];
    // an id's companions: imported and cleared together
    static readonly Dictionary<string, string[]> Joined = new()
    {
        ["hd/MP4Sylux"] = ["bodies/MP4Sylux", "bodies/MP4SyluxLockjaw", "guns/MP4Sylux"],
        ["hd/MP1FusionSuit"] = ["hd/MP1FusionSuitVaria", "hd/MP1FusionSuitGravity", "hd/MP1FusionSuitPhazon"],
        ["hd/MP1FusionSuitBall"] = ["hd/MP1FusionSuitVariaBall", "hd/MP1FusionSuitGravityBall", "hd/MP1FusionSuitPhazonBall"],
    };
    // the parts folded into each hd item on its game's page
    static readonly ConcurrentDictionary<string, string[]> OfferedJoins = new();
    // suit families, in the menu's order
    static readonly string[] Suits = ["PowerSuit", "VariaSuit", "GravitySuit", "Phazonsuit", "BetaPhazonSuit", "FusionSuit", "Samus", "DarkSuit", "LightSuit", "DarkSamus", "PEDSuit"];

    readonly string _root = root;
    /// <summary>
    /// Built lazily by Service; when construction throws it stays null, and the next access tries
    /// again.
    /// </summary>
    MphRecomp.Import.ImportService _service;
    /// <summary>
    /// True while the host's file picker is open; part of Busy, and cleared only inside the posted
    /// callback.
    /// </summary>
    bool _picking;
    /// <summary>
    /// The background check of kept copies. _checkCts cancels it, and _checkDone is set once it has
    /// finished or found nothing to check, so StartKeptCheck returns early from then on.
    /// </summary>
    Task _check;
    CancellationTokenSource _checkCts;
    bool _checkDone;
    /// <summary>
    /// State of an UpdateAll series: the page it covers (null for every game), the count the player
    /// agreed to, and whether the series is still going.
    /// </summary>
    string _updateScope;
    int _updateTotal;
    bool _updating;
    /// <summary>
    /// The running import. Tick clears it only after the task has completed and its result has been
    /// reported, so Busy stays true for that whole time.
    /// </summary>
    Task<List<MphRecomp.Import.ImportReport>> _task;
    CancellationTokenSource _cts;
    /// <summary>
    /// Total recipes numbered for this run; it is the denominator of the "n of m" progress text.
    /// </summary>
    int _runCount;
    /// <summary>
    /// Set by the stop button so that Tick no longer overwrites the "stopping" text with progress.
    /// </summary>
    bool _cancelled;
    /// <summary>
    /// True when the run reads the kept copies rather than a disc; Summary and Failure word their
    /// results differently for that case.
    /// </summary>
    bool _runKept;
    bool _firstRun;
    /// <summary>
    /// Volatile because the worker thread writes these (through Sink and Run's game loop) while
    /// Tick reads them on the calling thread.
    /// </summary>
    volatile float _fraction;
    volatile int _gameIndex;
    /// <summary>
    /// Frame counter for a run; the progress text is refreshed on every sixth tick.
    /// </summary>
    int _ticks;
    /// <summary>
    /// Picker callbacks and task continuations may arrive on any thread. They are queued here and
    /// run by Tick, so every state change happens on the thread that calls Tick.
    /// </summary>
    readonly ConcurrentQueue<Action> _posted = new();
    readonly Dictionary<string, bool> _keyNeeded = new();
    /// <summary>
    /// Games whose copies were already tried in the current update series. NextUpdate tries a
    /// game's copies only once, then falls back to its disc for whatever is still left.
    /// </summary>
    readonly HashSet<string> _keptTried = [];
    /// <summary>
    /// Games still left in the update series; the head is the game in progress and is dropped only
    /// when it is done or goes to its disc.
    /// </summary>
    List<string> _updates = [];
    /// <summary>
    /// The summary text of each finished run in the series, joined into one message by EndUpdates.
    /// </summary>
    readonly List<string> _updateAnswers = [];
    /// <summary>
    /// The page key of the run; Failure uses it to forget that page's recorded disc.
    /// </summary>
    string _runKey = "";
    string _runName = "";
    /// <summary>
    /// Per-game start offsets and counts in the run's 1-based item numbering; ProgressText combines
    /// them with _fraction to get an overall percentage.
    /// </summary>
    string[] _runGames = [];
    int[] _gameOffsets = [];
    int[] _gameCounts = [];
    /// <summary>
    /// Maps "game:id" to a row's display name, with joined part ids mapped to their row's name;
    /// _order maps the same keys to the item's position in the run.
    /// </summary>
    Dictionary<string, string> _names = new();
    Dictionary<string, int> _order = new();
    volatile string _note = "";
    volatile string _item = "";

    public MenuPopup Popup { get; set; }
    public Action<string> Log { get; set; }
    // settings shift rows below, and a title's state changes when its copies are
    public Action Changed { get; set; }
    public bool CanImport => _root != null && Popup != null;
    /// <summary>
    /// Creates the service with a KeepFilter that wraps each recipe as an item and passes it
    /// through Offered, so the service keeps only what the menu would show.
    /// </summary>
    public MphRecomp.Import.ImportService Service
    {
        get
        {
            if (_service == null && _root != null)
            {
                try
                {
                    _service = new MphRecomp.Import.ImportService(_root, null)
                    {
                        KeepFilter = r => Offered(new MphRecomp.Import.ImportItemInfo { Id = r.Id, Kind = r.Kind, Name = r.Name }),
                    };
                }
                catch (Exception ex)
                {
                    Log?.Invoke($"import: no recipes ({ex.Message})");
                }
            }
            return _service;
        }
    }
    /// <summary>
    /// Throws for an id missing from GameRows, because it uses First.
    /// </summary>
    public static GameRow Row(string gameId) => GameRows.First(g => g.Id == gameId);
    /// <summary>
    /// Guns are offered only when their name is listed in OfferedGuns, compared without case.
    /// Public builds also hide brawl and enemies items, names containing ZeroSuit, ids in
    /// PublicUnused, and arenas whose EchoesArena entry is marked Dev.
    /// </summary>
    public static bool Offered(MphRecomp.Import.ImportItemInfo item)
    {
        if (item.Kind == "guns" && !OfferedGuns.Contains(item.Name, StringComparer.OrdinalIgnoreCase)) return false;
        return !(RecompSettings.PublicBuild && (item.Kind == "brawl" || item.Kind == "enemies" || item.Name.Contains("ZeroSuit", StringComparison.OrdinalIgnoreCase) || PublicUnused.Contains(item.Id)
            || (item.Kind == "arenas" && EchoesArena.Find(item.Name) is { Dev: true })));
    }
    /// <summary>
    /// Filters the service's game to offered items, folds each hd item's parts into one row, sorts
    /// the rows, and writes them back into the Items list of the object Games returned. A game the
    /// service doesn't have gives null.
    /// </summary>
    public ImportGameInfo Game(string gameId)
    {
        var game = Service?.Games.FirstOrDefault(x => x.Id == gameId);
        if (game == null) return null;
        // Sort keys in order: kind rank (other kinds 0, arenas 1, music 2, tracks 3), then catalog
        // order for songs, then suit family order, then group name, then suit before ball. For
        // example MP1VariaSuit and MP1VariaSuitBall share the group VariaSuit (index 1), so the
        // suit row comes first.
        var sorted = Fold(game.Items.Where(Offered).ToList())
            .OrderBy(i => i.Kind switch { "arenas" => 1, "music" => 2, Songs => 3, _ => 0 })
            .ThenBy(i => IsSong(i) ? SongOrder(i.Name) : 0)
            .ThenBy(i => SuitOrder(GroupOf(i.Name)))
            .ThenBy(i => GroupOf(i.Name), StringComparer.Ordinal)
            .ThenBy(i => i.Kind == "hd" ? i.Name.EndsWith("Ball", StringComparison.Ordinal) ? 1 : 0 : 2)
            .ToList();
        game.Items.Clear();
        game.Items.AddRange(sorted);
        return game;
    }
    /// <summary>
    /// Prefers the joins that Fold recorded, which list only parts present on the page, over the
    /// static Joined table. The result starts with the id itself, and an id with no joins yields
    /// just itself.
    /// </summary>
    public static IEnumerable<string> WithJoined(string id)
    {
        if (!OfferedJoins.TryGetValue(id, out var joined) && !Joined.TryGetValue(id, out joined)) return [id];
        return joined.Prepend(id);
    }
    /// <summary>
    /// The lead's static companions, plus "bodies/" and its name for an hd lead, without duplicates
    /// and limited to ids present in items. For hd/MP4Sylux, bodies/MP4Sylux appears in both
    /// sources but is kept once.
    /// </summary>
    static string[] PartsOf(ImportItemInfo lead, List<ImportItemInfo> items)
    {
        IEnumerable<string> parts = Joined.TryGetValue(lead.Id, out var joined) ? joined : Enumerable.Empty<string>();
        if (lead.Kind == "hd") parts = parts.Append("bodies/" + lead.Name);
        return parts.Distinct().Where(id => items.Any(i => i.Id == id)).ToArray();
    }
    // an hd item and its parts show as one row: the worst state of them, their time summed
    static List<ImportItemInfo> Fold(List<ImportItemInfo> items)
    {
        // Folds an hd item and its parts into one row, as the comment above the method says. The
        // loop runs over a snapshot of the hd items because the list shrinks and changes while it
        // runs.
        foreach (var lead in items.Where(i => i.Kind == "hd").ToList())
        {
            // A lead that an earlier lead already absorbed as a part, such as a fusion variant, is
            // skipped.
            if (!items.Contains(lead)) continue;
            var ids = PartsOf(lead, items);
            // Recorded even when empty, so WithJoined later returns only the id instead of falling
            // back to static parts that aren't on the page.
            OfferedJoins[lead.Id] = ids;
            if (ids.Length == 0) continue;
            var parts = items.Where(i => ids.Contains(i.Id)).ToList();
            var group = parts.Prepend(lead).ToList();
            // The row shows the worst state in its group: Failed first, then HashMismatch, then
            // anything not Complete, else the lead's own state.
            var shown = group.FirstOrDefault(i => i.Status == ItemImportStatus.Failed)
                ?? group.FirstOrDefault(i => i.Status == ItemImportStatus.HashMismatch)
                ?? group.FirstOrDefault(i => i.Status != ItemImportStatus.Complete)
                ?? lead;
            var status = shown.Status;
            // A row whose worst part is Missing but which has something Complete or Stale shows
            // Stale, so a half-imported suit reads UPDATE instead of IMPORT.
            if (status == ItemImportStatus.Missing && group.Any(Imported)) status = ItemImportStatus.Stale;
            items.RemoveAll(parts.Contains);
            // The replacement carries Id, Kind, Name, the chosen Status and Message, and the
            // summed Seconds; no other property of the lead, such as New, is copied.
            items[items.IndexOf(lead)] = new ImportItemInfo { Id = lead.Id, Kind = lead.Kind, Name = lead.Name, Status = status, Message = shown.Message, Seconds = group.Sum(i => i.Seconds) };
        }
        return items;
    }
    /// <summary>One of a game's music tracks.</summary>
    public static bool IsSong(MphRecomp.Import.ImportItemInfo item) => item.Kind == Songs;
    /// <summary>
    /// The song's position in TrackCatalog.All, matched by Name; a song missing from the catalog
    /// sorts after all of them.
    /// </summary>
    static int SongOrder(string name)
    {
        var songs = TrackCatalog.All;
        for (var i = 0; i < songs.Count; i++) if (songs[i].Name == name) return i;
        return songs.Count; // unnamed in the catalog: after the known ones
    }
    /// <summary>
    /// Message is "done/total"; for example 3 of 10 complete gives "3/10" with status Stale. All
    /// complete gives Complete, and none Complete or Stale gives Missing.
    /// </summary>
    public static ImportItemInfo SongsTile(IReadOnlyCollection<ImportItemInfo> songs)
    {
        var done = songs.Count(i => i.Status == ItemImportStatus.Complete);
        var any = songs.Count(Imported);
        return new() { Id = SongsTileKind, Kind = SongsTileKind, Name = "music", Message = $"{done}/{songs.Count}", Status = done == songs.Count ? ItemImportStatus.Complete : any > 0 ? ItemImportStatus.Stale : ItemImportStatus.Missing };
    }
    /// <summary>
    /// Imports only the songs still Missing or Failed. When the recorded disc is absent or can't be
    /// opened and copies exist, it asks to use the copies. With no recorded disc it opens the
    /// picker and calls itself again afterwards; otherwise it confirms against the recorded disc.
    /// </summary>
    public void ImportSongs(string gameId)
    {
        if (Busy || !Ready()) return;
        var songs = Game(gameId)?.Items.Where(IsSong).ToList() ?? [];
        if (songs.Count == 0) return;
        var missing = songs.Where(NotImported).ToList();
        if (missing.Count == 0)
        {
            Popup.Inform(songs.Any(NeedsUpdate)
                ? "every song is imported. update all on the game's page brings the ones an update changed up to date."
                : "every song is imported. to import one again, pick it and press a.");
            return;
        }
        var only = missing.Select(i => i.Id).ToArray();
        var src = Source(gameId);
        if (src == null || DiscGone(src))
        {
            if (KeptFor(gameId)) { Popup.Ask(MissingQuestion(missing, "the import files copied from your disc"), yes => { if (yes) Run([gameId], null, only, gameId); }); return; }
        }
        if (src == null) { PickDisc(gameId, () => ImportSongs(gameId)); return; }
        Confirm(MissingQuestion(missing, Lower(src.Name)), [gameId], src, only, gameId);
    }
    public string Extensions(string gameId) => string.Join(" ", AcceptedExtensions(gameId));
    /// <summary>
    /// With no service the list is empty, so TakesSwitchFiles and TakesWiiDiscs are false.
    /// </summary>
    string[] AcceptedExtensions(string gameId) => gameId == TrilogyId ? TrilogyExtensions : Service?.AcceptedSources(gameId).Extensions ?? [];
    /// <summary>
    /// True only when the service accepts a folder and no file extensions; PickDisc then opens a
    /// folder picker, and Run takes the folder path.
    /// </summary>
    public bool FolderOnly(string gameId)
    {
        if (gameId == TrilogyId) return false;
        var accepted = Service?.AcceptedSources(gameId);
        return accepted?.Extensions is { Length: 0 } && accepted.Folder;
    }
    public bool TakesFolder(string gameId) => gameId != TrilogyId && Service?.AcceptedSources(gameId).Folder == true;
    public bool TakesSwitchFiles(string gameId) => AcceptedExtensions(gameId).Contains(".xci", StringComparer.OrdinalIgnoreCase);
    public bool TakesWiiDiscs(string gameId) => AcceptedExtensions(gameId).Contains(".wbfs", StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sums TileCount over the three trilogy games, skipping any game the service doesn't list.
    /// </summary>
    public (int done, int total) TrilogyCount()
    {
        var done = 0;
        var total = 0;
        foreach (var id in TrilogyGames)
        {
            if (Game(id) is not { } game) continue;
            var (d, t) = TileCount(game);
            done += d;
            total += t;
        }
        return (done, total);
    }
    /// <summary>A game's tiles: every item but its songs, which count as one.</summary>
    public static (int done, int total) TileCount(ImportGameInfo g)
    {
        // Songs count as a single tile, done only when every song is Complete. For example 12
        // other items with 7 complete plus 20 completed songs gives (8, 13).
        var songs = g.Items.Where(IsSong).ToList();
        var rest = g.Items.Where(i => !IsSong(i)).ToList();
        var done = rest.Count(i => i.Status == ItemImportStatus.Complete);
        if (songs.Count > 0 && songs.All(i => i.Status == ItemImportStatus.Complete)) done++;
        return (done, rest.Count + (songs.Count > 0 ? 1 : 0));
    }
    /// <summary>
    /// Strips a leading "MP" and one digit, then a trailing "Ball": "MP1VariaSuitBall" becomes
    /// "VariaSuit", and "SamusBall" becomes "Samus".
    /// </summary>
    static string GroupOf(string name)
    {
        var group = Regex.Replace(name, "^MP\\d", "");
        return group.EndsWith("Ball", StringComparison.Ordinal) ? group[..^4] : group;
    }
    /// <summary>
    /// Groups not listed in Suits sort after every listed one.
    /// </summary>
    static int SuitOrder(string group)
    {
        var index = Array.IndexOf(Suits, group);
        return index >= 0 ? index : Suits.Length;
    }
    /// <summary>
    /// The default case puts a space at each lower-to-upper boundary and lowers the result, so
    /// "BetaPhazonSuit" becomes "beta phazon suit". "Phazonsuit" has no such boundary, so it needs
    /// its own case, as do the two other exceptions.
    /// </summary>
    static string SuitName(string group) => group switch
    {
        "Phazonsuit" => "phazon suit",
        "PEDSuit" => "p.e.d. suit",
        "Samus" => "morph",
        _ => Regex.Replace(group, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant(),
    };
    /// <summary>The tile's two-line label.</summary>
    public static string ItemLabel(ImportItemInfo item)
    {
        if (item.Kind == "music") return "arena\nmusic";
        if (item.Kind == SongsTileKind) return "music";
        // A song's catalog title, or its raw name, is split into two lines with the extra word on
        // the first: a three-word title gives two words, a newline, then one word. A single word
        // stays on one line.
        if (IsSong(item))
        {
            var title = (TrackCatalog.Find(item.Name)?.Title ?? item.Name).ToLowerInvariant();
            var words = title.Split(' ');
            var half = (words.Length + 1) / 2;
            return words.Length >= 2 ? string.Join(" ", words.Take(half)) + "\n" + string.Join(" ", words.Skip(half)) : title;
        }
        var group = item.Kind == "arenas" ? EchoesArena.Find(item.Name)?.InGameName.ToLowerInvariant() ?? item.Name : GroupOf(item.Name);
        var name = item.Kind == "arenas" ? group : SuitName(group);
        if (item.Kind == "guns") return name + "\narm cannon";
        // Checked before IsBall, so the group "Samus" (a ball named SamusBall) reads "morph\nball"
        // and not "morph\nmorph ball".
        if (group == "Samus") return "morph\nball";
        if (IsBall(item)) return name + "\nmorph ball";
        // Other names split the same way as songs: "beta phazon suit" gives "beta phazon\nsuit".
        var parts = name.Split(' ');
        var split = (parts.Length + 1) / 2;
        return string.Join(" ", parts.Take(split)) + (parts.Length > 1 ? "\n" + string.Join(" ", parts.Skip(split)) : "");
    }
    public static bool IsBall(ImportItemInfo item) => item.Kind == "hd" && item.Name.EndsWith("Ball", StringComparison.Ordinal);
    /// <summary>
    /// A suit is an hd item that isn't a ball and whose name TrophyRigs maps to Samus.
    /// </summary>
    public static bool IsSuit(ImportItemInfo item) => item.Kind == "hd" && !IsBall(item) && TrophyRigs.TryHunterFor(item.Name, out var hunter) && hunter == Hunter.Samus;
    public static string ItemName(MphRecomp.Import.ImportItemInfo item) => ItemLabel(item).Replace('\n', ' ');
    /// <summary>The tile's state word.</summary>
    public static string ItemValue(string gameId, ImportItemInfo item)
    {
        if (item.Kind == SongsTileKind) return item.Message;
        // HashMismatch rows made only from an original disc read GC ONLY on the mp1 and mp2 pages
        // and TRILOGY on mp3; any other mismatch reads WRONG. Missing rows read NEW only when
        // flagged New, and otherwise fall to IMPORT.
        return item.Status switch
        {
            ItemImportStatus.Complete => "DONE",
            ItemImportStatus.Stale => "UPDATE",
            ItemImportStatus.Missing when item.New => "NEW",
            ItemImportStatus.HashMismatch when OnlyFromOriginal(item) && gameId is "mp1" or "mp2" => "GC ONLY",
            ItemImportStatus.HashMismatch when OnlyFromOriginal(item) && gameId == "mp3" => "TRILOGY",
            ItemImportStatus.HashMismatch => "WRONG",
            ItemImportStatus.Failed => NeedsDisc(item) ? "DISC" : "FAILED",
            _ => "IMPORT",
        };
    }
    /// <summary>
    /// Recognised only by this exact message prefix from the service; ItemValue, ItemDescription,
    /// the update series and the copy logic all depend on it.
    /// </summary>
    public static bool NeedsDisc(ImportItemInfo item) => item.Status == ItemImportStatus.Failed && item.Message.StartsWith("needs the disc again", StringComparison.Ordinal);
    public string ItemDescription(string gameId, ImportItemInfo item)
    {
        var what = item.Kind == "arenas" ? EchoesArena.Find(item.Name)?.Game == "mp1" ? "a prime room as a multiplayer arena for your matches" : "an echoes multiplayer arena for your matches"
            : item.Kind == "music" ? "the echoes arenas' music"
            : IsSong(item) ? "a song for your matches and the main menu (recomp settings: match music, menu music)"
            : item.Kind == "guns" ? "the first-person arm cannon"
            : IsBall(item) ? "the morph ball"
            : IsSuit(item) ? "samus in this suit (third person, the campaign's samus suit row)"
            : "an hd character model";
        return item.Status switch
        {
            ItemImportStatus.Complete => $"{ItemName(item)}: {what}. imported. a: import it again.",
            ItemImportStatus.Stale => $"{ItemName(item)}: {what}. this version of the game makes it a newer way. a: import it again.",
            ItemImportStatus.Missing when item.New => $"{ItemName(item)}: {what}. new in this version of the game. a: import it.",
            ItemImportStatus.HashMismatch when OnlyFromOriginal(item) => $"{ItemName(item)}: {OnlyFromOriginalText(gameId)}",
            ItemImportStatus.HashMismatch => $"{ItemName(item)}: your disc isn't the version this was made from ({ExpectedDisc(gameId, item)}). other versions aren't supported yet.",
            ItemImportStatus.Failed when NeedsDisc(item) => $"{ItemName(item)}: this version of the game needs your {Row(gameId).Title.ToLowerInvariant()} disc again for something the copy lacks. a: pick the disc.",
            ItemImportStatus.Failed => $"{ItemName(item)} failed: {Lower(item.Message)}",
            _ => $"{ItemName(item)}: {what}. a: import just this one.",
        };
    }
    string ExpectedDisc(string gameId, ImportItemInfo item)
    {
        // Uses the recipe's discId option when it has one, else a fixed wording per game.
        var disc = Service?.Recipes.All.FirstOrDefault(x => x.Id == item.Id)?.OptStr("discId") ?? (gameId == "mp1" ? "GM8E01" : "the usa disc");
        return disc.ToLowerInvariant();
    }
    static string Lower(string s) => s.ToLowerInvariant();
    /// <summary>
    /// Recognised by a substring of the service's message, like NeedsDisc.
    /// </summary>
    static bool OnlyFromOriginal(ImportItemInfo item) => item.Message.Contains("isn't made from", StringComparison.Ordinal);
    static string OnlyFromOriginalText(string gameId) => $"it comes from your {OriginalDisc(gameId)} disc only. import it from that disc.";
    static string OriginalDisc(string gameId) => gameId switch
    {
        "mp1" => "gamecube metroid prime",
        "mp2" => "gamecube prime 2: echoes",
        "mp3" => "metroid prime trilogy",
        _ => Row(gameId).Title.ToLowerInvariant(),
    };
    string SourcesPath => _root != null ? Path.Combine(_root, "import", "sources.json") : null;
    string WiiKeyPath => _root != null ? Path.Combine(_root, "import", "wii_common_key.bin") : null;
    string SwitchKeysPath => _root != null ? Path.Combine(_root, "import", "switch_prod.keys") : null;
    // the disc picked for each game, by its host token
    Dictionary<string, ImportPicked> ReadSources()
    {
        var sources = new Dictionary<string, ImportPicked>(StringComparer.Ordinal);
        try
        {
            // A missing or unreadable sources.json gives an empty map, so Source returns null and
            // every game reads as having no picked disc.
            if (SourcesPath == null || !File.Exists(SourcesPath)) return sources;
            using var doc = JsonDocument.Parse(File.ReadAllText(SourcesPath));
            foreach (var entry in doc.RootElement.EnumerateObject())
            {
                // Entries without a token are dropped; a missing name becomes empty, and folder is
                // true only for a literal JSON true.
                var token = entry.Value.TryGetProperty("token", out var t) ? t.GetString() : null;
                var name = entry.Value.TryGetProperty("name", out var n) ? n.GetString() : null;
                var folder = entry.Value.TryGetProperty("folder", out var f) && f.ValueKind == JsonValueKind.True;
                if (token != null) sources[entry.Name] = new ImportPicked(token, name ?? "", folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log?.Invoke($"import: sources.json unreadable ({ex.Message})");
        }
        return sources;
    }
    /// <summary>
    /// Rewrites the whole file each time: it reads every entry, replaces or removes (when picked is
    /// null) this game's entry, and writes them all back.
    /// </summary>
    void WriteSource(string gameId, ImportPicked picked)
    {
        if (SourcesPath == null) return;
        var sources = ReadSources();
        if (picked == null) sources.Remove(gameId);
        else sources[gameId] = picked;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SourcesPath));
            // The JSON is built in memory first, so the file is written in one call only after the
            // document is complete. Folder is written only when true, which ReadSources reads back
            // as false when absent.
            var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                foreach (var (id, source) in sources)
                {
                    writer.WriteStartObject(id);
                    writer.WriteString("token", source.Token);
                    writer.WriteString("name", source.Name);
                    if (source.Folder) writer.WriteBoolean("folder", true);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }
            File.WriteAllBytes(SourcesPath, buffer.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log?.Invoke($"import: sources.json not written ({ex.Message})");
        }
    }
    public ImportPicked Source(string gameId)
    {
        if ( !ReadSources().TryGetValue(gameId, out var picked)) return null;
        return picked;
    }
    public bool HasWiiKey => WiiKeyPath != null && File.Exists(WiiKeyPath);
    public bool HasSwitchKeys => SwitchKeysPath != null && File.Exists(SwitchKeysPath);
    /// <summary>
    /// A Switch game picked as a folder needs no keys; a file source needs them.
    /// </summary>
    public bool SwitchKeysNeeded(string gameId) => TakesSwitchFiles(gameId) && Source(gameId)?.Folder != true;
    /// <summary>
    /// Gives null when the keys file is absent or unreadable, and Run hands that null on to the
    /// service.
    /// </summary>
    SwitchKeys LoadSwitchKeys()
    {
        try { return HasSwitchKeys ? SwitchKeys.FromFile(SwitchKeysPath) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Log?.Invoke($"import: switch keys unreadable ({ex.Message})");
            return null;
        }
    }
    /// <summary>
    /// Same as LoadSwitchKeys, for the stored Wii key.
    /// </summary>
    WiiCommonKeys LoadWiiKey()
    {
        try { return HasWiiKey ? WiiCommonKeys.FromBytes(File.ReadAllBytes(WiiKeyPath)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Log?.Invoke($"import: wii key unreadable ({ex.Message})");
            return null;
        }
    }
    /// <summary>
    /// Busy includes a task that has finished but that Tick hasn't collected yet; Running is true
    /// only while the task is still going.
    /// </summary>
    public bool Busy => _task != null || _picking;
    public bool Running => _task is { IsCompleted: false };
    public string ProgressLine => _task == null ? "" : ProgressText().Replace('\n', ' ');
    public void PickDisc(string gameId, Action then = null)
    {
        if (Busy || !Ready()) return;
        var row = Row(gameId);
        if (ImportHost.Pick == null) { Popup.Inform("this version of the game can't open a file picker."); return; }
        // The picker kind follows FolderOnly, and PickWith records that choice on the picked
        // source.
        PickWith(gameId, row, FolderOnly(gameId) ? ImportPickKind.Folder : ImportPickKind.Disc, then);
    }
    void PickWith(string gameId, GameRow row, ImportPickKind kind, Action then)
    {
        _picking = true;
        // A folder picker gets no extension filter.
        string[] extensions = kind == ImportPickKind.Folder ? [] : AcceptedExtensions(gameId);
        Log?.Invoke($"import: picking a {(kind == ImportPickKind.Folder ? "folder" : "disc")} for {gameId}");
        // The host's callback is queued to _posted, so _picking, sources.json and the continuation
        // are handled inside Tick.
        ImportHost.Pick(new ImportPickRequest(kind, gameId, row.Title, extensions), got => _posted.Enqueue(() =>
        {
            _picking = false;
            if (got == null)
            {
                Log?.Invoke("import: no disc picked");
                // Outside an update series EndUpdates returns at once; inside one, a cancelled
                // pick ends the series with this sentence.
                EndUpdates($"no {Lower(row.Title)} disc picked: its items weren't updated.");
                return;
            }
            // The Folder flag is taken from the kind that was asked for, not from what the host
            // returned.
            var picked = got with { Folder = kind == ImportPickKind.Folder };
            Log?.Invoke($"import: {gameId} disc = {picked.Name}");
            WriteSource(gameId, picked);
            // A trilogy disc is also recorded for each of the three games, so their own pages
            // reuse it.
            if (gameId == TrilogyId) foreach (var id in TrilogyGames) WriteSource(id, picked);
            Changed?.Invoke();
            then?.Invoke();
        }));
    }
    public void PickWiiKey()
    {
        if (Busy || !Ready()) return;
        if (ImportHost.Pick == null) { Popup.Inform("this version of the game can't open a file picker."); return; }
        _picking = true;
        // Only the Wii key picker's token is opened here; the game id, title and extension filter
        // go to the host as part of the request.
        ImportHost.Pick(new ImportPickRequest(ImportPickKind.WiiKey, "mp3", "WII KEY FILE", [".bin", ".txt"]), picked => _posted.Enqueue(() =>
        {
            _picking = false;
            if (picked == null) return;
            try
            {
                using var stream = ImportHost.Open(picked.Token) ?? throw new FileNotFoundException(picked.Name);
                // Anything over 64 KiB is refused before it is read.
                if (stream.Length > 65536) throw new InvalidDataException("too big for a key file");
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                // The parsed key is stored, not the picked file as it was; a parse failure that
                // throws InvalidDataException is reported as "isn't a key file".
                var key = WiiCommonKeys.ParseKeyFile(bytes);
                Directory.CreateDirectory(Path.GetDirectoryName(WiiKeyPath));
                File.WriteAllBytes(WiiKeyPath, key);
                Log?.Invoke($"import: wii key set from {picked.Name}");
                Changed?.Invoke();
                Popup.Inform("wii key file set. plain .iso and .wbfs trilogy discs can be imported now.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Log?.Invoke($"import: wii key from {picked.Name} refused ({ex.Message})");
                Popup.Inform($"{Lower(picked.Name)} isn't a key file: {Lower(ex.Message)}.");
            }
        }));
    }
    public void PickSwitchKeys()
    {
        if (Busy || !Ready()) return;
        if (ImportHost.Pick == null) { Popup.Inform("this version of the game can't open a file picker."); return; }
        _picking = true;
        ImportHost.Pick(new ImportPickRequest(ImportPickKind.SwitchKeys, "mp4", "SWITCH PROD.KEYS", [".keys", ".txt"]), picked => _posted.Enqueue(() =>
        {
            _picking = false;
            if (picked == null) return;
            try
            {
                using var stream = ImportHost.Open(picked.Token) ?? throw new FileNotFoundException(picked.Name);
                // Anything over 1 MiB is refused; the file must contain a header_key value of
                // length 32 to be accepted.
                if (stream.Length > 1048576) throw new InvalidDataException("too big for a keys file");
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                var headerKey = SwitchKeys.FromText(Encoding.UTF8.GetString(bytes)).Get("header_key");
                if (headerKey == null || headerKey.Length != 32) throw new InvalidDataException("it has no header_key line");
                Directory.CreateDirectory(Path.GetDirectoryName(SwitchKeysPath));
                // Unlike the Wii key, the original file is stored as it was read, and
                // LoadSwitchKeys parses it again for each run.
                File.WriteAllBytes(SwitchKeysPath, bytes);
                Log?.Invoke($"import: switch keys set from {picked.Name}");
                Changed?.Invoke();
                Popup.Inform("switch keys set. .xci and .nsp game files can be imported now.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Log?.Invoke($"import: switch keys from {picked.Name} refused ({ex.Message})");
                Popup.Inform($"{Lower(picked.Name)} isn't a prod.keys file: {Lower(ex.Message)}.");
            }
        }));
    }
    /// <summary>
    /// A first import goes through FirstPick. Otherwise the disc is always picked again, and the
    /// whole of all three games is confirmed with a null selection.
    /// </summary>
    public void ImportTrilogy()
    {
        if (Busy || !Ready()) return;
        if (FirstImportOf(TrilogyId)) { FirstPick(TrilogyId); return; }
        PickDisc(TrilogyId, () =>
        {
            var src = Source(TrilogyId);
            // Item2 is the tile total, with each game's songs counted as one.
            var count = TrilogyCount().Item2;
            if (src == null || count == 0) return;
            Confirm($"import everything from {Lower(src.Name)}? prime 1, echoes and corruption: {count} in all. the suits take a few minutes.", TrilogyGames, src, null, TrilogyId);
        });
    }
    public static bool NotImported(ImportItemInfo item) => item.Status is ItemImportStatus.Missing or ItemImportStatus.Failed;
    /// <summary>
    /// Six or fewer names are listed; above that the items are counted by category. For example 8
    /// missing with 5 songs, 2 suits and 1 arena reads "5 songs, 2 suits, 1 arena". Each hd item
    /// falls into exactly one of suit, ball or character.
    /// </summary>
    static string MissingQuestion(IReadOnlyCollection<ImportItemInfo> missing, string from)
    {
        var count = missing.Count;
        string list;
        if (count <= 6) list = string.Join(", ", missing.Select(i => Lower(ItemName(i))));
        else
        {
            var parts = new List<string>();
            void Add(int n, string one, string many) { if (n > 0) parts.Add(n == 1 ? $"1 {one}" : $"{n} {many}"); }
            Add(missing.Count(IsSong), "song", "songs");
            Add(missing.Count(IsSuit), "suit", "suits");
            Add(missing.Count(IsBall), "morph ball", "morph balls");
            Add(missing.Count(i => i.Kind == "hd" && !IsSuit(i) && !IsBall(i)), "character", "characters");
            Add(missing.Count(i => i.Kind == "arenas"), "arena", "arenas");
            Add(missing.Count(i => i.Kind != "hd" && i.Kind != "arenas" && !IsSong(i)), "other item", "other items");
            list = string.Join(", ", parts);
        }
        var suits = missing.Any(i => i.Kind == "hd") ? " the suits take a few minutes." : "";
        return (count == 1 ? "1 item isn't imported yet: " : $"{count} items aren't imported yet: ") + list + ". " + $"import {(count == 1 ? "it" : "them")} from {from}?{suits}";
    }
    /// <summary>
    /// Imports every Missing or Failed item on the page. It prefers the copies when the recorded
    /// disc is absent or can't be opened, starts a first import through FirstPick, and otherwise
    /// picks a disc and calls itself again.
    /// </summary>
    public void ImportAll(string gameId)
    {
        if (Busy || !Ready()) return;
        var info = Game(gameId);
        // A game that is unknown or has no items does nothing.
        if (info is not ({ Items.Count: > 0 })) return;
        var missing = info.Items.Where(NotImported).ToList();
        if (missing.Count == 0)
        {
            Popup.Inform(info.Items.Any(NeedsUpdate)
                ? "everything is imported. update all brings the items an update changed up to date."
                : "everything is imported and up to date. to import one again, pick it and press a.");
            return;
        }
        // When every item is missing, Confirm gets a null selection instead, which Confirm and Run
        // treat as a whole-game import with size estimates.
        var only = missing.Select(i => i.Id).ToArray();
        var src = Source(gameId);
        // the recorded disc is gone: the copies are the way back
        if (src is null || DiscGone(src))
        {
            if (KeptFor(gameId))
            {
                Popup.Ask(MissingQuestion(missing, "the import files copied from your disc"), yes => { if (yes) Run([gameId], null, only, gameId); });
                return;
            }
        }
        // no picked disc with no copies either: this is the first import
        if (src is null && FirstImportOf(gameId)) { FirstPick(gameId); return; }
        if (src is null) { PickDisc(gameId, () => ImportAll(gameId)); return; }
        // nothing imported yet imports everything, so no selection list
        Confirm(MissingQuestion(missing, Lower(src.Name)), [gameId], src, missing.Count == info.Items.Count ? null : only, gameId);
    }
    public bool KeptFor(string gameId) => Service?.HasKept(gameId) ?? false;
    public long KeptBytes(string gameId) => Service?.KeptBytes(gameId) ?? 0;
    public bool AnyKept() => DeletableGames.Any(KeptFor);
    // mb below a gig, tenths above (a rom is ~1.5 gb, so the confirm reads 1.2 gb rather than 1229 mb)
    public static string Megabytes(long bytes) => bytes < 1L << 30 ? $"{Math.Max(1, bytes / (1 << 20))} mb" : $"{bytes / (double)(1L << 30):0.0} gb";
    /// <summary>
    /// Below 1 GiB, whole MiB with a floor of 1 (500 bytes reads "1 mb"); from 1 GiB up, one
    /// decimal of GiB (1.5 GiB reads "1.5 gb").
    /// </summary>
    static string[] GamesOf(string gameId) => gameId == TrilogyId ? TrilogyGames : [gameId];
    /// <summary>
    /// Fixed per-game figures in MiB for the kept copies and for the import itself, returned in
    /// bytes. With compress constant true, the first pair of each game is used; unknown ids get
    /// (100, 50).
    /// </summary>
    static (long keep, long import) Estimate(string gameId)
    {
        const bool compress = true;
        (long k, long i) = gameId switch
        {
            "mp1" => compress ? (525, 235) : (365, 55),
            "mp2" => compress ? (680, 310) : (500, 135),
            "mp3" => compress ? (230, 225) : (45, 40),
            "mp4" => (60, 40),
            _ => (100, 50),
        };
        return (k * 1024 * 1024, i * 1024 * 1024);
    }
    /// <summary>
    /// A game with no copies whose items are all Missing, or that the service doesn't list, is on
    /// its first import.
    /// </summary>
    bool FirstImport(string gameId) => !KeptFor(gameId) && (Game(gameId) is not { Items: { Count: > 0 } items } || !items.Any(Clearable));
    public bool NeedsDiscIn(string gameId) => GamesOf(gameId).Any(id => Game(id) is { } g && g.Items.Any(NeedsDisc));
    public string KeepSize(string gameId)
    {
        var bytes = GamesOf(gameId).Sum(KeptBytes);
        // Reports the real size of existing copies, or "about" plus the estimate when there are
        // none yet.
        return bytes <= 0 ? $"about {Megabytes(GamesOf(gameId).Sum(id => Estimate(id).keep))}" : Megabytes(bytes);
    }
    /// <summary>A page's state: on, the files can be deleted; off, an import starts.</summary>
    public bool KeepDone(string gameId) => GamesOf(gameId).All(KeptFor) && !NeedsDiscIn(gameId) && LackCount(gameId) == 0;
    // free space on the drive that holds the data folder, null when unknown
    long? FreeBytes()
    {
        // Finds the free space on the drive that holds the data folder, by picking the drive whose
        // root is the longest prefix of the full path; a nested mount wins over "/". Drives that
        // aren't ready or throw are skipped. No match gives null, and RunWithRoom then runs
        // without asking.
        try
        {
            var path = Path.GetFullPath(_root);
            DriveInfo best = null;
            var length = -1;
            foreach (var drive in DriveInfo.GetDrives())
            {
                string rootName;
                try
                {
                    if (!drive.IsReady) continue;
                    rootName = drive.RootDirectory.FullName;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                if (rootName.Length > length && path.StartsWith(rootName, StringComparison.OrdinalIgnoreCase))
                {
                    best = drive;
                    length = rootName.Length;
                }
            }
            return best?.AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log?.Invoke($"import: free space unknown ({ex.Message})");
            return null;
        }
    }
    /// <summary>True when any of the games has nothing here yet: the first import into them.</summary>
    public bool FirstImportOf(string gameId) => GamesOf(gameId).All(id => Game(id) is not null && FirstImport(id));
    /// <summary>
    /// After the pick, asks only whether to make copies. A yes copies the games on their first
    /// import and adds their size estimate. It stops quietly if the disc can't be opened or a game
    /// has no items.
    /// </summary>
    public void FirstPick(string gameId)
    {
        if (Busy || !Ready()) return;
        PickDisc(gameId, () =>
        {
            var src = Source(gameId);
            if (src is null || DiscGone(src)) return;
            var games = GamesOf(gameId);
            if (games.Any(id => Game(id) is not ({ Items.Count: > 0 }))) return;
            var import = games.Sum(id => Estimate(id).import);
            var first = games.Where(FirstImport).ToArray();
            var keep = first.Sum(id => Estimate(id).keep);
            Popup.Ask($"you can also make a copy of the imported files so you can delete your rom and keep only necessary files. {NeedRomNotice} do this now?",
                yes => RunWithRoom(games, src, null, gameId, yes ? first : [], import, yes ? keep : 0, firstRun: true));
        });
    }
    /// <summary>
    /// After a yes: whole-game runs estimate the import size and offer copies to games without
    /// them, while selected-item runs estimate nothing and offer copies only to games on their
    /// first import. When no game qualifies, the run starts without the second question.
    /// </summary>
    void Confirm(string question, string[] games, ImportPicked src, string[] only, string key)
    {
        Popup.Ask(question, yes =>
        {
            if (!yes) return;
            var import = only == null ? games.Sum(id => Estimate(id).import) : 0L;
            var all = only == null;
            var first = games.Where(id => all ? !KeptFor(id) : FirstImport(id)).ToArray();
            if (first.Length == 0) { RunWithRoom(games, src, only, key, first, import, 0); return; }
            var keep = first.Sum(id => Estimate(id).keep);
            // The whole-game flag is passed as firstRun, so a successful full import here gets
            // Summary's short first-run message.
            Popup.Ask($"you can also make a copy of the imported files so you can delete your rom and keep only necessary files. {NeedRomNotice} do this now? about {Megabytes(keep)} more.",
                k => RunWithRoom(games, src, only, key, k ? first : [], import, k ? keep : 0, all));
        });
    }
    // asks before an import the drive may have no room for
    void RunWithRoom(string[] games, ImportPicked src, string[] only, string key, string[] keep, long import, long keepBytes, bool firstRun = false)
    {
        // Copies already kept stay in the keep set beside the requested ones, so a run keeps them
        // current.
        var free = FreeBytes();
        IEnumerable<string> keeps = [.. keep, .. games.Where(KeptFor)];
        if (free == null || free.Value >= import + keepBytes) { Run(games, src, only, key, keeps, firstRun); return; }
        Log?.Invoke($"import: {Megabytes(free.Value)} free, about {Megabytes(import)} + {Megabytes(keepBytes)} wanted");
        // For example with 300 MiB free, a 235 MiB import and 525 MiB of copies, the import fits
        // but the copies don't, so it offers to import without copies, about 460 mb short.
        var ask = keepBytes > 0 && free.Value >= import
            ? $"there isn't room to copy the import files: about {Megabytes(import + keepBytes - free.Value)} more is needed. import without them? your ROM is then needed for updates."
            : $"there may not be room for this import: about {Megabytes(import + keepBytes - free.Value)} more is needed. import anyway{(keepBytes > 0 ? ", without the import files" : "")}?";
        // On a yes, the requested new copies are dropped and only games that already have copies
        // keep them.
        Popup.Ask(ask, yes => { if (yes) Run(games, src, only, key, games.Where(KeptFor), firstRun); });
    }
    /// <summary>The button's behaviour: on, say where the copies are, off, copy.</summary>
    public void KeepButton(string gameId)
    {
        // A game whose copies are complete gets an informational message; anything short of that
        // goes to KeepCopy.
        if (Busy || !Ready()) return;
        if (KeepDone(gameId)) Popup.Inform($"the import files are copied ({Megabytes(GamesOf(gameId).Sum(KeptBytes))}). updates remake your imports from them, so the ROM can be deleted. {NeedRomNotice}");
        else KeepCopy(gameId);
    }
    /// <summary>
    /// Makes or completes a game's copies from its disc. The selection is the ids that need the
    /// disc, which is an empty selection when none do, and every game on the page is kept.
    /// </summary>
    void KeepCopy(string gameId)
    {
        var src = Source(gameId);
        var games = GamesOf(gameId);
        var needs = DiscNeeds(games);
        var add = CopiesToAdd(gameId);
        // Without a disc that opens, the picker is shown, after a question when copies exist but
        // the updates need more than they hold. KeepCopy runs again only if the new pick opens.
        if (src == null || DiscGone(src))
        {
            // copies holding less than the disc needs: only the disc adds it
            if (add > 0 && games.All(KeptFor))
            {
                Popup.Ask($"an update needs files from your {Lower(Row(gameId).Title)} rom that your copies don't have " +
                    $"({(add == 1 ? "1 item" : $"{add} items")}). pick your rom to add them?", yes => { if (yes) PickDisc(gameId, () => { var s = Source(gameId); if (s != null && !DiscGone(s)) KeepCopy(gameId); }); });
                return;
            }
            PickDisc(gameId, () => { var s = Source(gameId); if (s != null && !DiscGone(s)) KeepCopy(gameId); });
            return;
        }
        // Games still without copies make this a new copy with an estimate; if every game has
        // copies, the question is about adding missing items instead.
        var todo = games.Where(g => !KeptFor(g)).ToArray();
        long keep = todo.Sum(id => Estimate(id).keep);
        Popup.Ask((todo.Length != 0 ? $"copy the import files from {Lower(src.Name)}? about {Megabytes(keep)}." : $"add what {(add == 1 ? "1 item needs" : $"{add} items need")} from {Lower(src.Name)} to the import files?") +
            $" it takes a while. then the ROM can be deleted. {NeedRomNotice}",
            yes => { if (yes) RunWithRoom(games, src, needs, gameId, games, 0, keep); });
    }
    string[] DiscNeeds(IEnumerable<string> games) =>
        games.SelectMany(id => Game(id)?.Items.Where(NeedsDisc).Select(i => i.Id) ?? Enumerable.Empty<string>()).ToArray();
    /// <summary>
    /// The union of ids needing the disc and ids the copies lack, so an item in both lists counts
    /// once.
    /// </summary>
    public int CopiesToAdd(string gameId)
    {
        var games = GamesOf(gameId);
        return DiscNeeds(games).Union(games.SelectMany(id => LacksOf(id))).Count();
    }
    /// <summary>Removes the import files copied at <paramref name="gameId"/>'s page, else every game's.</summary>
    public void DeleteImportFiles(string gameId)
    {
        // A null gameId means every deletable game; only games that have copies are counted, and
        // none means nothing happens.
        if (Busy || !Ready()) return;
        var games = (gameId == null ? DeletableGames : GamesOf(gameId)).Where(KeptFor).ToArray();
        if (games.Length == 0) return;
        var ofAll = gameId == null;
        // Whether any recorded disc is absent or can't be opened changes the warning: updates will
        // then be impossible until a disc is picked again.
        var picksGone = games.Any(id => { var s = Source(id); return s == null || DiscGone(s); });
        var items = ofAll ? "the copies of every game's files" : "the copies of this game's files";
        var bytes = games.Sum(KeptBytes);
        var question = !picksGone
            ? $"delete {items} ({Megabytes(bytes)})? what you imported stays, but updating it will need the disc again."
            : $"delete {items} ({Megabytes(bytes)})? {(ofAll ? "a ROM is" : "the ROM is")} gone too: your imports still play, " +
                "but nothing can be updated until you pick the disc again.";
        Popup.Ask(question, yes =>
        {
            if (!yes) return;
            StopCheck(); // it reads the files being deleted
            try
            {
                // StopCheck only signals the check to cancel; it doesn't wait for it before the
                // deletes begin.
                foreach (var id in games) Service.DeleteKept(id);
                Log?.Invoke($"import: deleted the import files of {string.Join(", ", games)}");
                Changed?.Invoke();
                Popup?.Inform("deleted the copies.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log?.Invoke($"import: delete import files failed: {ex}");
                // some may be gone already: the rows must follow
                Changed?.Invoke();
                Popup?.Inform($"the import files couldn't all be deleted: {Lower(ex.Message)}");
            }
        });
    }
    /// <summary>
    /// Folder sources always count as present. A file source is opened and closed at once; a null
    /// stream or an I/O or access error counts as gone.
    /// </summary>
    static bool DiscGone(ImportPicked src)
    {
        if (src.Folder) return false;
        try { using var _ = ImportHost.Open(src.Token); return _ == null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }
    /// <summary>One item again: from the copies when they hold it, else from its stored disc.</summary>
    public void ImportOne(string gameId, MphRecomp.Import.ImportItemInfo item)
    {
        // Uses the copies unless the item needs the disc. With no recorded disc it picks one, then
        // looks the item up again by id so the retry sees its refreshed state.
        if (Busy || !Ready()) return;
        var src = Source(gameId);
        if (KeptFor(gameId) && !NeedsDisc(item))
        {
            Popup.Ask(item.Status == ItemImportStatus.Complete ? $"import {ItemName(item)} again from the import files copied from your disc?" : $"import {ItemName(item)} from the import files copied from your disc?", yes => { if (yes) Run([gameId], null, [item.Id], gameId); });
            return;
        }
        if (src == null) { PickDisc(gameId, () => { if (Game(gameId) is { } g && g.Items.FirstOrDefault(i => i.Id == item.Id) is { } again) ImportOne(gameId, again); }); return; }
        var question = item.Status == ItemImportStatus.Complete ? $"import {ItemName(item)} again from {Lower(src.Name)}?" : $"import {ItemName(item)} from {Lower(src.Name)}?";
        Confirm(question, [gameId], src, [item.Id], gameId);
    }
    /// <summary>
    /// Only items with some state other than Missing have anything to delete.
    /// </summary>
    public static bool Clearable(MphRecomp.Import.ImportItemInfo item) => item.Status != ItemImportStatus.Missing;
    public static bool Imported(MphRecomp.Import.ImportItemInfo item) => item.Status is ItemImportStatus.Complete or ItemImportStatus.Stale;
    IEnumerable<string> DeletableGames => GameRows.Where(r => r.Available && r.Id != TrilogyId).Select(r => r.Id);
    public bool AnyImported(string gameId = null)
    {
        IEnumerable<string> games = gameId == null ? DeletableGames : [gameId];
        return games.Any(id => Game(id) is { } g && g.Items.Any(Imported));
    }
    /// <summary>
    /// Clear deletes the given items only, ClearGame also deletes that game's copies, and
    /// ClearEverything deletes every item and every copy.
    /// </summary>
    public void Clear(string gameId, IReadOnlyList<MphRecomp.Import.ImportItemInfo> items, string what) =>
        Clear(items.Select(i => (gameId, i)).ToList(), what, "your disc", []);
    public void ClearGame(string gameId, IReadOnlyList<MphRecomp.Import.ImportItemInfo> items, string what) =>
        Clear(items.Select(i => (gameId, i)).ToList(), what, "your disc", [gameId]);
    public void ClearEverything() => Clear(
        DeletableGames.SelectMany(id => (Game(id)?.Items ?? []).Select(i => (id, i))).ToList(),
        "everything you imported", "your discs", [.. DeletableGames]);
    /// <summary>
    /// Builds one question from the deletable items and any copies to delete, then on a yes removes
    /// each game's items with their joined parts and deletes the copies. If deleting fails partway,
    /// Changed still fires so the rows show what is gone.
    /// </summary>
    void Clear(List<(string, MphRecomp.Import.ImportItemInfo)> items, string what, string source, string[] withFiles)
    {
        if (Busy || !Ready()) return;
        var clear = items.Where(x => Clearable(x.Item2)).ToList();
        var files = withFiles.Where(KeptFor).ToArray();
        if (clear.Count == 0 && files.Length == 0) return;
        var imported = clear.Count(x => Imported(x.Item2));
        // The items can be reimported without the disc only when no copies are being deleted and
        // every cleared item's game has copies and none of them needs the disc.
        var fromFiles = withFiles.Length == 0 && clear.Count > 0 && clear.All(x => KeptFor(x.Item1) && !NeedsDisc(x.Item2));
        string Them(string them) => fromFiles
            ? $"your import files are copied, so you can import {them} again without {source}."
            : $"you will need {source} to import {them} again.";
        var question = clear.Count != 0
            ? imported != 0
                ? clear.Count != 1
                    ? $"delete {what}? {(imported == 1 ? "the one" : $"the {imported}")} imported {(imported == 1 ? "is" : "are")} deleted. {Them(imported == 1 ? "it" : "them")}"
                    : $"delete {what}? {Them("it")}"
                : $"delete {what}? none of them is imported; their rows go back to import."
            : $"delete {what}? nothing is imported, only the import files are left.";
        // When copies are deleted too, the question is replaced so that it names their size.
        if (files.Length != 0)
        {
            var bytes = files.Sum(id => Service.KeptBytes(id));
            question = imported is not 0 && clear.Count != 0
                ? $"delete {what}? {(imported == 1 ? "the one" : $"the {imported}")} imported and the import files ({Megabytes(bytes)}) are deleted. {Them(imported == 1 ? "it" : "them")}"
                : $"delete {what}? its import files ({Megabytes(bytes)}) are deleted too. {Them("it")}";
        }
        Popup.Ask(question, yes =>
        {
            if (!yes) return;
            try
            {
                foreach (var group in clear.GroupBy(x => x.Item1)) Service.Remove(group.Key, group.SelectMany(x => WithJoined(x.Item2.Id)).ToList(), "cleared");
                foreach (var id in files) Service.DeleteKept(id);
                Log?.Invoke($"import: deleted {string.Join(", ", clear.Select(x => x.Item2.Id).Concat(files.Select(id => $"{id} import files")))}");
                Changed?.Invoke();
                Popup?.Inform($"deleted {what}.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log?.Invoke($"import: delete failed: {ex}");
                // some may be gone already: the rows must follow
                Changed?.Invoke();
                Popup?.Inform($"{what} couldn't all be deleted: {Lower(ex.Message)}");
            }
        });
    }
    /// <summary>Offered items that are new or need the disc, in games whose disc is gone.</summary>
    public int NewContentNeedingRom()
    {
        var count = 0;
        // Counts over the service's games as listed, filtering with Offered directly, and only for
        // games whose disc is unrecorded or can't be opened.
        foreach (var game in Service?.Games ?? Array.Empty<ImportGameInfo>())
        {
            var src = Source(game.Id);
            if (src != null && !DiscGone(src)) continue;
            count += game.Items.Count(i => Offered(i) && (i.New || NeedsDisc(i)));
        }
        return count;
    }
    /// <summary>What the copies lack, in games whose disc is gone.</summary>
    public int CopiesLackingRom()
    {
        // Counts what each game's copies lack, only in games whose disc is unrecorded or can't be
        // opened.
        var count = 0;
        foreach (var game in DeletableGames.Where(KeptFor))
        {
            var src = Source(game);
            if (src == null || DiscGone(src)) count += LacksOf(game).Count;
        }
        return count;
    }
    public bool KeptCheckDone => _checkDone;
    /// <summary>Checks the kept copies against the items an update changed, once, in the background.</summary>
    public void StartKeptCheck()
    {
        // Runs at most once until it completes. It is skipped while one is running or an import
        // task is held; Tick calls it again after every import.
        if (_checkDone || _check is { IsCompleted: false } || _task != null) return;
        var service = Service;
        if (service == null) { _checkDone = true; return; }
        var recipes = new List<MphRecomp.Import.ImportRecipe>();
        string[] games;
        try
        {
            // The due recipes are gathered on the calling thread; an I/O error marks the check
            // done without running it.
            games = DeletableGames.Where(KeptFor).ToArray();
            foreach (var game in games)
                recipes.AddRange(service.KeptChecksDue(game));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log?.Invoke($"import: copies' check skipped ({ex.Message})");
            _checkDone = true;
            return;
        }
        if (recipes.Count == 0) { _checkDone = true; return; }
        // the suits are fitted on mph's own hunter models: they must be readable first
        try
        {
            // Samus's model and the model of each hunter an hd recipe maps to are loaded up front;
            // any failure marks the check done.
            HashSet<Hunter> hunters = [];
            foreach (var r in recipes.Where(r => r.Kind == "hd"))
            {
                hunters.Add(Hunter.Samus);
                if (TrophyRigs.TryHunterFor(r.Name, out var hunter)) hunters.Add(hunter);
            }
            foreach (var hunter in hunters) Read.GetModelInstance(Metadata.HunterModels[hunter][0], false);
        }
        catch (Exception ex)
        {
            Log?.Invoke($"import: copies' check skipped, mph's hunter model unreadable: {ex.Message}");
            _checkDone = true;
            return;
        }
        Log?.Invoke($"import: copies' check, {recipes.Count} item(s) changed by an update");
        // The local `check` lets the continuation tell whether _check still refers to this task or
        // to a newer one.
        var cts = _checkCts = new CancellationTokenSource();
        var ct = cts.Token;
        Task check = null;
        // A long-running task calls CheckKept for each game with copies. Its continuation posts
        // its results to _posted, so the fields it touches change inside Tick.
        _check = check = Task.Factory.StartNew(() =>
        {
            // Lowering the thread priority is best effort; platforms that refuse it are ignored.
            try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch (Exception) { }
            var count = 0;
            foreach (var game in games)
            {
                ct.ThrowIfCancellationRequested();
                count += service.CheckKept(game, ct).Count;
            }
            return count;
        }, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default).ContinueWith(t => _posted.Enqueue(() =>
        {
            if (ReferenceEquals(_check, check)) { _check = null; _checkCts = null; }
            cts.Dispose();
            // A cancelled check leaves _checkDone false, so a later StartKeptCheck runs it again.
            if (t.IsCanceled || t.Exception?.GetBaseException() is OperationCanceledException) return;
            _checkDone = true;
            Log?.Invoke(t.IsCompletedSuccessfully ? $"import: copies' check done, {t.Result} item(s) need the rom" : $"import: copies' check failed: {t.Exception?.GetBaseException().Message}");
            Changed?.Invoke();
        }), TaskScheduler.Default);
    }
    /// <summary>Stops the check and hands back its task, so an import can wait for it.</summary>
    Task StopCheck()
    {
        // Only signals cancellation; the worker of the next import calls WaitCheck on the returned
        // task before it touches the files.
        try { _checkCts?.Cancel(); } catch (ObjectDisposedException) { }
        return _check;
    }
    static void WaitCheck(Task check)
    {
        // The check's failure or cancellation is swallowed, so the import goes on regardless.
        try { check?.Wait(); }
        catch (AggregateException) { }
    }
    /// <summary>
    /// An I/O or access error reads as nothing lacking.
    /// </summary>
    public IReadOnlyList<string> LacksOf(string gameId)
    {
        try { return Service?.KeptLacks(gameId) ?? Array.Empty<string>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }
    int LackCount(string gameId) => GamesOf(gameId).Sum(id => LacksOf(id).Count);
    public static bool WasStopped(ImportItemInfo item) => item.Status == ItemImportStatus.Missing && item.Message == RemovedByStop;
    /// <summary>
    /// Items that are Stale, New, need the disc, or were rolled back by a stopped import all count
    /// as needing an update.
    /// </summary>
    public static bool NeedsUpdate(ImportItemInfo item) => item.Status == ItemImportStatus.Stale || item.New || NeedsDisc(item) || WasStopped(item);
    IEnumerable<string> UpdateGames(string gameId) => gameId == null ? DeletableGames : GamesOf(gameId);
    public int UpdateCount(string gameId = null) => UpdateGames(gameId).Sum(id => Game(id) is { } g ? g.Items.Count(NeedsUpdate) : 0);
    /// <summary>
    /// Starts a series that imports each game's outdated items one run at a time, with Tick calling
    /// NextUpdate after each run. With notice set, an empty count stays silent.
    /// </summary>
    public void UpdateAll(string gameId, bool notice = false)
    {
        if (Busy || !Ready()) return;
        var count = UpdateCount(gameId);
        if (count == 0)
        {
            if (!notice) Popup.Inform("nothing needs an update: everything imported is up to date.");
            return;
        }
        var suits = UpdateGames(gameId).Any(id => Game(id) is { } g && g.Items.Any(i => NeedsUpdate(i) && i.Kind == "hd"));
        var question = count == 1 ? "1 item needs an update. update it now?" : $"{count} items need updates. update them all now?";
        Popup.Ask(question + (suits ? " the suits take a few minutes." : ""), yes =>
        {
            if (!yes) return;
            _updating = true;
            _updateScope = gameId;
            _updateTotal = count;
            _updates = UpdateGames(gameId).ToList();
            _updateAnswers.Clear();
            // _keptTried is reset so that each game's copies get one try in this series.
            _keptTried.Clear();
            Log?.Invoke($"import: update all ({count}) in {string.Join("+", _updates)}");
            NextUpdate();
        });
    }
    static bool Takes(ImportItemInfo item) => NeedsUpdate(item);
    /// <summary>
    /// The series' next import: the first game left with items to update, from its copies once when they hold
    /// some of them, then from its disc (picked again when gone). Out of games, the series ends.
    /// </summary>
    void NextUpdate()
    {
        while (_updates.Count > 0)
        {
            var id = _updates[0];
            var items = Game(id)?.Items.Where(Takes).ToList() ?? [];
            // Games with nothing left to update are dropped from the head of the list.
            if (items.Count == 0) { _updates.RemoveAt(0); continue; }
            var fromCopies = items.Where(i => !NeedsDisc(i)).Select(i => i.Id).ToArray();
            // HashSet.Add is false on the second visit, so a game's copies are tried once while
            // the game stays at the head. The next NextUpdate then sees its refreshed items and
            // goes to the disc for what the copies couldn't do.
            if (fromCopies.Length > 0 && KeptFor(id) && _keptTried.Add(id)) Run([id], null, fromCopies, id);
            else
            {
                var src = Source(id);
                // When the disc is unrecorded or can't be opened, the picker continues with
                // NextUpdate; a cancelled pick ends the series through PickWith.
                if (src == null || DiscGone(src)) { PickDisc(id, NextUpdate); return; }
                _updates.RemoveAt(0);
                Run([id], src, items.Select(i => i.Id).ToArray(), id);
            }
            // Run may refuse before it starts, and has said why: the series ends there.
            if (_task == null) EndUpdates("");
            return;
        }
        // The list is empty: the series finished normally.
        EndUpdates(null);
    }
    /// <summary>
    /// last is "" when Run refused to start and has already told the player (silent end), null for
    /// a normal end, and otherwise a final sentence to add. "All updated" appears only when nothing
    /// is left; an I/O error sets left to -1, which rules that message out.
    /// </summary>
    void EndUpdates(string last)
    {
        if (!_updating) return;
        _updating = false;
        _updates.Clear();
        if (last == "") return;
        int left;
        try { left = UpdateCount(_updateScope); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { left = -1; }
        var answers = _updateAnswers.ToList();
        if (last != null) answers.Add(last);
        _updateAnswers.Clear();
        var text = left == 0 && last == null
            ? _updateTotal == 1 ? "updated." : $"all {_updateTotal} updated."
            : answers.Count > 0 ? string.Join(" ", answers) : "nothing was updated.";
        Log?.Invoke($"import: update all: {text}");
        Changed?.Invoke();
        Popup?.Inform(text);
    }
    /// <summary>
    /// False without a popup, silently; without a data folder or service, it says so.
    /// </summary>
    bool Ready()
    {
        if (Popup == null) return false;
        if (_root == null || Service == null) { Popup.Inform("there's nowhere to import to: this version of the game has no data folder."); return false; }
        return true;
    }
    /// <summary>
    /// Collects the page's items into a pool, numbers the recipes for progress, loads keys, shows a
    /// stop button and starts one of three tasks: from copies, from a folder, or from a disc
    /// stream. It returns before setting _task when a game is unknown or a hunter model can't be
    /// read.
    /// </summary>
    void Run(string[] games, ImportPicked src, string[] only, string key, IEnumerable<string> keep = null, bool firstRun = false)
    {
        var service = Service;
        // A null source means the kept copies, given to the service as an empty path.
        var kept = src == null;
        var name = src?.Name ?? "the copied import files";
        // By default the games that already have copies keep them.
        var keeps = new HashSet<string>(keep ?? games.Where(KeptFor));
        var pool = new List<(string game, MphRecomp.Import.ImportItemInfo item)>();
        foreach (var id in games)
        {
            var info = Game(id);
            if (info == null) return;
            pool.AddRange(info.Items.Where(i => only == null || only.Contains(i.Id)).Select(i => (id, i)));
        }
        var all = only == null;
        // items the menu hides are left out of a whole-game import
        if (all && pool.Count < games.Sum(id => service.Recipes.ForGame(id).Count()))
        {
            // The pool holds folded rows, so a game with hidden items or folded parts also becomes
            // an explicit selection here; the WithJoined step below brings the parts back. For
            // example 40 recipes against 37 rows gives a 37-id selection.
            only = [.. pool.Select(i => i.item.Id)];
        }
        // Selected ids bring their joined parts, without duplicates.
        if (only != null)
        {
            // an item brings its joined parts
            only = only.SelectMany(WithJoined).Distinct().ToArray();
        }
        // the suits are fitted on mph's own hunter models: they must be readable first
        if (pool.Any(i => i.item.Kind == "hd"))
        {
            // The suits are fitted on the hunter models, so Samus's and those of the hunters the
            // hd items map to are loaded first; a failure aborts the run with a message.
            try
            {
                HashSet<Hunter> hunters = [Hunter.Samus];
                foreach (var h in pool.Where(i => i.item.Kind == "hd")) if (TrophyRigs.TryHunterFor(h.item.Name, out var hunter)) hunters.Add(hunter);
                foreach (var hunter in hunters)
                    Read.GetModelInstance(Metadata.HunterModels[hunter][0], false);
            }
            catch (Exception ex)
            {
                Log?.Invoke($"import: mph's samus model unreadable: {ex}");
                Popup.Inform($"the suits are fitted on this game's own samus, and her model couldn't be read: {Lower(ex.Message)}");
                return;
            }
        }
        // Progress state is set before the task starts, so Tick never mixes values from two runs.
        _runKey = key;
        _runName = name;
        _runKept = kept;
        _firstRun = firstRun;
        _note = "";
        _runGames = games;
        // Each part id gets its row's name, so progress during a part shows the row the player
        // picked.
        _names = pool.SelectMany(i => WithJoined(i.item.Id).Select(id => (key: $"{i.game}:{id}", name: ItemName(i.item)))).ToDictionary(x => x.key, x => x.name);
        _order = new();
        _gameOffsets = new int[games.Length];
        _gameCounts = new int[games.Length];
        var index = 0;
        // Recipes are numbered from 1 across all games. For example three games with 10, 20 and 5
        // selected recipes get offsets 0, 10 and 30, the same counts, and a _runCount of 35.
        for (var g = 0; g < games.Length; g++)
        {
            _gameOffsets[g] = index;
            foreach (var id in service.Recipes.ForGame(games[g]).Select(r => r.Id).Where(id => only == null || only.Contains(id))) _order[$"{games[g]}:{id}"] = ++index;
            _gameCounts[g] = index - _gameOffsets[g];
        }
        _runCount = index;
        _cancelled = false;
        _item = "";
        _fraction = 0;
        _gameIndex = 0;
        _ticks = 0;
        // The check is cancelled here, and each task waits on it before reading or writing files.
        var check = StopCheck();
        _cts = new();
        var ct = _cts.Token;
        // Keys are loaded on the calling thread before the task starts.
        var keys = LoadWiiKey();
        var switchKeys = LoadSwitchKeys();
        var sink = new Sink(this);
        var trilogy = key == TrilogyId;
        Log?.Invoke($"import: {string.Join("+", games)} from {name}, {(all ? $"all {pool.Count}" : string.Join(", ", only))}");
        // The stop button cancels the token; stopped runs roll back as the disc branch shows, and
        // Tick reports them when the task ends.
        Popup.BusyCancel($"importing from {Lower(name)}.", () =>
        {
            _cancelled = true;
            _cts?.Cancel();
            Popup?.SetText("stopping. nothing from this import is kept.");
            Log?.Invoke("import: stop pressed");
        });
        // From copies, only the first game is imported.
        if (src == null)
        {
            var ids = only;
            _task = Task.Run(() =>
            {
                WaitCheck(check);
                service.KeepSources = keeps.Contains(games[0]);
                return new List<MphRecomp.Import.ImportReport> { service.Import(games[0], string.Empty, sink, ct, ids) };
            }, ct);
        }
        else if (FolderOnly(games[0]) || src.Folder)
        {
            // The marker comes from the service's accepted sources and goes to the host with the
            // folder token. Without OpenFolder on the host, the token is given to the service as a
            // path.
            var marker = service.AcceptedSources(games[0]).Marker;
            _task = Task.Run(() =>
            {
                WaitCheck(check);
                service.KeepSources = keeps.Contains(games[0]);
                if (ImportHost.OpenFolder == null)
                {
                    return new List<MphRecomp.Import.ImportReport> { service.Import(games[0], src.Token, sink, ct, only) };
                }
                using var folder = ImportHost.OpenFolder(src.Token, marker) ?? throw new FileNotFoundException($"can't open {src.Name}");
                return new List<MphRecomp.Import.ImportReport> { service.Import(games[0], folder, sink, ct, only) };
            }, ct);
        }
        else
        {
            // A single disc stream serves every game, rewound before each one; a trilogy disc is
            // checked first, and the keys are set on the service.
            _task = Task.Run(() =>
            {
                WaitCheck(check);
                using var s = ImportHost.Open(src.Token) ?? throw new FileNotFoundException($"can't open {src.Name}");
                service.WiiKeys = keys;
                service.SwitchKeys = switchKeys;
                if (trilogy) CheckTrilogy(s, src.Name, keys);
                var reports = new List<MphRecomp.Import.ImportReport>();
                // When the import is stopped, items that finished with "done" in games already
                // imported are removed with RemovedByStop, and the exception is rethrown so the
                // task ends cancelled.
                try
                {
                    for (var g = 0; g < games.Length; g++)
                    {
                        ct.ThrowIfCancellationRequested();
                        _gameIndex = g;
                        s.Position = 0;
                        service.KeepSources = keeps.Contains(games[g]);
                        reports.Add(service.Import(games[g], s, sink, ct, only));
                    }
                }
                catch (OperationCanceledException)
                {
                    // nothing from a stopped import stays, the finished games' items neither
                    foreach (var done in reports) service.Remove(done.GameId, done.Items.Where(i => i.Status == ItemImportStatus.Complete && i.Message == "done").Select(i => i.Id).ToList(), RemovedByStop);
                    throw;
                }
                return reports;
            }, ct);
        }
    }
    static void CheckTrilogy(Stream s, string name, WiiCommonKeys keys)
    {
        // Opens the image with the Wii keys and requires a game id starting with "R3M"; anything
        // else throws InvalidDataException, which makes Failure forget the recorded source.
        using var disc = DiscImage.Open(s, keys, true);
        if (!disc.GameId.StartsWith("R3M", StringComparison.Ordinal))
            throw new InvalidDataException($"{name} is {disc.GameId} ({disc.Title}), not metroid prime trilogy");
    }
    /// <summary>Runs posted work and follows a running import, once a frame.</summary>
    public void Tick()
    {
        while (_posted.TryDequeue(out var action)) action();
        // Posted work has already run, so picker and check callbacks are handled even when no
        // import is running.
        if (_task == null || Popup == null) return;
        _ticks++;
        if (!_task.IsCompleted)
        {
            if (!_cancelled && _ticks % 6 == 0) Popup.SetText(ProgressText());
            return;
        }
        // _task is cleared before anything else, since StartKeptCheck refuses while it is set and
        // a series' next PickDisc would see Busy.
        var task = _task;
        _task = null;
        _cts?.Dispose();
        _cts = null;
        // A cancelled task has no Exception, so a new OperationCanceledException stands in for
        // Failure.
        var text = task.IsCompletedSuccessfully ? Summary(task.Result) : Failure(task.Exception?.GetBaseException() ?? new OperationCanceledException());
        Log?.Invoke($"import: {text}");
        StartKeptCheck();
        if (task.IsCompletedSuccessfully) MphRecomp.Holiday.HolidayGround.Prebuild(true);
        // In a series, a successful run adds its text and moves on to the next update; a failure
        // ends the series with the failure text.
        if (_updating)
        {
            if (task.IsCompletedSuccessfully)
            {
                _updateAnswers.Add(text);
                Changed?.Invoke();
                NextUpdate();
                return;
            }
            EndUpdates(text);
            return;
        }
        Changed?.Invoke();
        Popup.Inform(text);
    }
    string ProgressText()
    {
        // A copying note replaces the item progress while the service copies files.
        var note = _note;
        if (note.Length > 0) return $"importing from {Lower(_runName)}.\n{note}\nthis lets you delete the ROM afterwards.";
        var g = Math.Clamp(_gameIndex, 0, Math.Max(0, _runGames.Length - 1));
        var key = (_runGames.Length != 0 ? _runGames[g] : "") + ":" + _item;
        // For example with offsets [0, 10, 30], counts [10, 20, 5] and 35 in all, game 1 at
        // fraction 0.5 gives (10 + 0.5 × 20) / 35 = 57%.
        var percent = (int)(Math.Clamp(_runCount == 0 || _gameCounts.Length == 0 ? 0f : (_gameOffsets[g] + Math.Clamp(_fraction, 0f, 1f) * _gameCounts[g]) / _runCount, 0f, 1f) * 100f);
        // An item not yet in _order shows its game's first position.
        var at = _order.TryGetValue(key, out var n) ? n : _gameOffsets.Length != 0 ? _gameOffsets[g] + 1 : 1;
        var name = _names.TryGetValue(key, out var found) ? found : "reading the disc";
        return $"importing from {Lower(_runName)}.\n{name}\n{at} of {_runCount}. {percent}%";
    }
    string Summary(List<MphRecomp.Import.ImportReport> reports)
    {
        // KeepError is null when nothing was copied, "" when copying succeeded, and a message when
        // it failed.
        var onlyKeep = reports.All(r => r.Items.Count == 0) && reports.Any(r => r.KeepError != null);
        var items = reports.SelectMany(r => r.Items).ToList();
        // A first full run from a disc in which every item completed gets a short message, naming
        // the copies only when they were made.
        if (_firstRun && !_runKept && items.Count > 0 && items.All(i => i.Status == ItemImportStatus.Complete) && reports.All(r => string.IsNullOrEmpty(r.KeepError)))
        {
            return reports.Any(r => r.KeepError == "")
                ? "game successfully imported and files copied. you may now delete your rom."
                : "game successfully imported.";
        }
        // A run that only copied and failed starts empty, so the text begins with the copy error;
        // TrimStart removes the leading space.
        var text = onlyKeep ? "" : reports.All(r => r.Items.Count == 0) ? "nothing needed importing." : ItemsSummary(reports);
        var error = reports.Select(r => r.KeepError).FirstOrDefault(e => !string.IsNullOrEmpty(e));
        if (error != null) text += $" the import files couldn't be copied ({Lower(error)}): keep your ROM, updates will need it.";
        else if (!_runKept && reports.Any(r => r.KeepError == "")) text += " import files copied. rom can now be deleted. new content updates may require it again.";
        return text.TrimStart();
    }
    string ItemsSummary(List<MphRecomp.Import.ImportReport> reports)
    {
        // The report items are folded again, so an hd item with its parts counts as one row here
        // too.
        var items = Fold(reports.SelectMany(r => r.Items).ToList());
        var total = items.Count;
        var done = items.Count(i => i.Status == ItemImportStatus.Complete);
        var wrong = items.Count(i => i.Status == ItemImportStatus.HashMismatch);
        var original = items.Count(i => i.Status == ItemImportStatus.HashMismatch && OnlyFromOriginal(i));
        var disc = items.Count(NeedsDisc);
        // Items needing the disc are counted separately from other failures.
        var failed = items.Count(i => i.Status == ItemImportStatus.Failed) - disc;
        if (total == 1)
        {
            var item = items[0];
            return item.Status switch
            {
                ItemImportStatus.Complete => $"{ItemName(item)} imported.",
                ItemImportStatus.HashMismatch => OnlyFromOriginal(item)
                    ? $"{ItemName(item)} wasn't imported: {OnlyFromOriginalText(_runGames[0])}"
                    : $"{ItemName(item)} wasn't imported: your disc isn't the version it was made from. other versions aren't supported yet.",
                _ => NeedsDisc(item)
                    ? $"{ItemName(item)} wasn't imported: this version needs your disc again for something the copy lacks. pick the disc and update it."
                    : $"{ItemName(item)} failed: {Lower(item.Message)}",
            };
        }
        // Only when every row is a version mismatch and none is an original-disc-only row; the
        // first report's DiscId is named.
        if (wrong == total && original == 0)
            return $"nothing imported: {Lower(_runName)} isn't the version these were made from ({reports[0].DiscId.ToLowerInvariant()}). other versions aren't supported yet.";
        var text = done == total ? $"all {total} imported." : $"{done} of {total} imported.";
        if (original > 0) text += $" {original} come{(original == 1 ? "s" : "")} only from the original disc: see {(original == 1 ? "its row" : "their rows")}.";
        var versions = items.Where(i => i.Status == ItemImportStatus.HashMismatch && !OnlyFromOriginal(i)).ToList();
        if (versions.Count > 0)
        {
            text += versions.Count > 3
                ? $" {versions.Count} need another version of the disc."
                : $" {Names(versions)} need{(versions.Count == 1 ? "s" : "")} another version of the disc: see {(versions.Count == 1 ? "its row" : "their rows")}.";
        }
        if (disc > 0) text += $" {disc} need{(disc == 1 ? "s" : "")} your disc again for something the copy lacks: see {(disc == 1 ? "its row" : "their rows")}.";
        var failures = items.Where(i => i.Status == ItemImportStatus.Failed && !NeedsDisc(i)).ToList();
        if (failed > 0)
        {
            text += failed > 3
                ? $" {failed} failed: see their rows."
                : $" {Names(failures)} failed: see {(failed == 1 ? "its row" : "their rows")}.";
        }
        return text;
    }
    static string Names(List<ImportItemInfo> items)
    {
        var names = items.Select(ItemName).ToList();
        // Joins names as "a, b and c"; a single name stands alone. Callers pass at most three.
        return names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
    }
    string Failure(Exception ex)
    {
        // For a run from copies, any error other than a stop asks for the disc.
        if (_runKept && ex is not OperationCanceledException)
        {
            Log?.Invoke($"import: {ex}");
            return $"the copied import files couldn't be used: {Lower(ex.Message)}. pick your disc to import again.";
        }
        switch (ex)
        {
            case OperationCanceledException:
                return "import stopped. nothing from it was kept.";
            case WiiKeyRequiredException:
                return "this ROM is encrypted and needs your wii's key file: set it on the wii key file row. .rvz and .wia ROMs need none.";
            // Firmware must be non-null to match here; an empty string leaves out the version
            // clause.
            case SwitchKeyRequiredException { Firmware: { } firmware }:
                return "your switch keys are older than this game" + (firmware.Length > 0 ? $": it needs keys from switch system version {firmware} or newer" : "") + ". update your switch, dump its prod.keys again and set them on the switch keys box.";
            case SwitchKeyRequiredException:
                return "this game file is encrypted and needs your switch's prod.keys, dumped from your own switch: set it on the switch keys box.";
            case FileNotFoundException or UnauthorizedAccessException or DirectoryNotFoundException:
                var src = Source(_runKey);
                // If the recorded disc still opens, the error is reported as it is; otherwise the
                // recorded source is forgotten so the next action asks for a new pick.
                if (src != null && !src.Folder && !DiscGone(src))
                {
                    Log?.Invoke($"import: {ex}");
                    return $"the import failed: {Lower(ex.Message)}.";
                }
                WriteSource(_runKey, null);
                return $"{Lower(_runName)} can't be opened any more. pick your disc again.";
            // Invalid data, such as a non-trilogy disc, also forgets the recorded source.
            case InvalidDataException:
                WriteSource(_runKey, null);
                return $"{Lower(ex.Message)}.";
            default:
                Log?.Invoke($"import: {ex}");
                return $"the import failed: {Lower(ex.Message)}";
        }
    }
    /// <summary>
    /// The progress target handed to the service during Run. It only writes the owner's volatile
    /// fields, which Tick reads through ProgressText.
    /// </summary>
    sealed class Sink : IProgress<(string item, float fraction, string note)>
    {
        readonly ImportGames _owner;
        public Sink(ImportGames owner) => _owner = owner;
        public void Report((string item, float fraction, string note) p)
        {
            _owner._item = p.item;
            _owner._fraction = p.fraction;
            // Only notes about copying the import files are kept; any other note clears it, so the
            // item progress returns.
            _owner._note = p.note.StartsWith("copying the import files", StringComparison.Ordinal) ? p.note : "";
        }
    }
}
