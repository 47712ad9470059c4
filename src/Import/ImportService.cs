using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using MphRecomp.Import.Disc;
using MphRecomp.Import.Switch;

namespace MphRecomp.Import;

public enum ItemImportStatus
{
    Missing,
    Complete,
    /// <summary>Imported by an older recipe: a newer version of the program makes it another way.</summary>
    Stale,
    /// <summary>The game's files aren't the ones the recipe was made from.</summary>
    HashMismatch,
    Failed,
}

public sealed class ImportItemInfo
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public ItemImportStatus Status { get; init; }
    public string Message { get; init; } = "";
    public double Seconds { get; init; }
    /// <summary>Not imported, and added to its game after the game's last import.</summary>
    public bool New { get; init; }
}

public sealed class ImportGameInfo
{
    public string Id { get; init; } = "";
    public List<ImportItemInfo> Items { get; init; } = [];
}

public sealed class ImportReport
{
    public string GameId { get; init; } = "";
    public string DiscId { get; init; } = "";
    public List<ImportItemInfo> Items { get; } = [];
    /// <summary>Null: no copies were made; "": the copies were made; else why they weren't.</summary>
    public string? KeepError { get; set; }
}

/// <summary>The files a game's page takes: these file kinds, and a folder of its files (holding Marker, where given).</summary>
public sealed record ImportSources(string[] Extensions, bool Folder, string? Marker);

/// <summary>
/// Imports the items of the user's games: each recipe's import kind reads the game's files (a disc image, a Switch
/// game file, a folder, or the copies kept of them) and writes the item under &lt;root&gt;/&lt;kind&gt;/&lt;name&gt;.
/// Every item's outcome is recorded (<see cref="ImportedContent"/>); with KeepSources the files the game's items read
/// are copied under &lt;root&gt;/import/kept/&lt;game&gt;, so later imports need no disc.
/// </summary>
public sealed class ImportService
{
    private static readonly Dictionary<string, ImportSources> Accepted = new()
    {
        ["mp1"] = new(DiscImage.Extensions, false, null),
        ["mp2"] = new(DiscImage.Extensions, false, null),
        ["mp3"] = new(DiscImage.Extensions, false, null),
        ["mp4"] = new(SwitchGame.Extensions, true, null),
    };

    private const string NeedsDisc = "needs the disc again";

    private readonly string _root;
    private readonly Dictionary<string, IImportKind> _kinds;
    private readonly Dictionary<ImportRecipe, string> _hashes;
    // read by the frame thread while an import writes it
    private readonly Dictionary<string, ImportedGame> _state;

    public RecipeStore Recipes { get; }

    public WiiCommonKeys? WiiKeys { get; set; }

    public SwitchKeys? SwitchKeys { get; set; }

    /// <summary>Whether the next import also copies the game's files (those of the recipes KeepFilter takes).</summary>
    public bool KeepSources { get; set; }

    public Func<ImportRecipe, bool> KeepFilter { get; set; } = _ => true;

    /// <summary>recipes: null for the embedded ones; kinds: null for every import kind of the program.</summary>
    public ImportService(string root, RecipeStore? recipes, IEnumerable<IImportKind>? kinds = null)
    {
        _root = root;
        Recipes = recipes ?? RecipeStore.Embedded();
        _kinds = (kinds ?? typeof(IImportKind).Assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && typeof(IImportKind).IsAssignableFrom(t))
            .Select(t => (IImportKind)Activator.CreateInstance(t)!)).ToDictionary(k => k.Kind);
        _hashes = Recipes.All.ToDictionary(r => r, r => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(r.Root.GetRawText()))));
        _state = ImportedContent.Load(root);
    }

    public IReadOnlyList<ImportGameInfo> Games
    {
        get
        {
            lock (_state)
            {
                return Accepted.Keys.Select(id => new ImportGameInfo { Id = id, Items = Recipes.ForGame(id).Select(r => Info(id, r)).ToList() }).ToList();
            }
        }
    }

    public ImportSources AcceptedSources(string game) => Accepted[game];

    private ImportedGame Game(string game) => _state.TryGetValue(game, out var g) ? g : _state[game] = new ImportedGame();

    private ImportItemInfo Info(string game, ImportRecipe r)
    {
        var g = Game(game);
        if (!g.Items.TryGetValue(r.Id, out var item))
        {
            return new() { Id = r.Id, Kind = r.Kind, Name = r.Name, New = g.Known.Count > 0 && !g.Known.Contains(r.Id) };
        }
        var status = item.Status == ItemImportStatus.Complete && item.Recipe != _hashes[r] ? ItemImportStatus.Stale : item.Status;
        return new() { Id = r.Id, Kind = r.Kind, Name = r.Name, Status = status, Message = item.Message, Seconds = item.Seconds };
    }

    private void Save()
    {
        lock (_state)
        {
            ImportedContent.Save(_root, _state);
        }
    }

    /// <summary>Imports from a disc image or a Switch game file (the stream stays open).</summary>
    public ImportReport Import(string game, Stream source, IProgress<(string item, float fraction, string note)>? progress, CancellationToken ct, string[]? only)
    {
        using IFileSource files = SwitchGame.Detect(source) != SwitchFileFormat.Unknown
            ? SwitchGame.Open(source, SwitchKeys ?? throw new SwitchKeyRequiredException("this game file needs your switch's prod.keys"))
            : DiscImage.Open(source, WiiKeys, true);
        return Import(game, files, progress, ct, only);
    }

    /// <summary>Imports from a file or folder path; "" imports from the kept copies.</summary>
    public ImportReport Import(string game, string source, IProgress<(string item, float fraction, string note)>? progress, CancellationToken ct, string[]? only)
    {
        if (source.Length == 0)
        {
            using var kept = new FolderSource(KeptDir(game), true, Game(game).KeptDisc);
            return Run(game, kept, true, progress, ct, only);
        }
        if (Directory.Exists(source))
        {
            using var folder = new FolderSource(source, false, "");
            return Import(game, folder, progress, ct, only);
        }
        using var file = File.OpenRead(source);
        return Import(game, file, progress, ct, only);
    }

    public ImportReport Import(string game, IFileSource source, IProgress<(string item, float fraction, string note)>? progress, CancellationToken ct, string[]? only) =>
        Run(game, source, false, progress, ct, only);

    private ImportReport Run(string game, IFileSource source, bool fromKept, IProgress<(string item, float fraction, string note)>? progress, CancellationToken ct, string[]? only)
    {
        var recipes = Recipes.ForGame(game).Where(r => only == null || only.Contains(r.Id)).ToList();
        var report = new ImportReport { GameId = game, DiscId = source.GameId };
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var shared = new Dictionary<string, object>();
        try
        {
            for (var i = 0; i < recipes.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var r = recipes[i];
                var at = i;
                progress?.Report((r.Id, at / (float)recipes.Count, ""));
                var clock = Stopwatch.StartNew();
                (ItemImportStatus, string, List<string>) outcome;
                try
                {
                    outcome = One(r, source, fromKept, hashes, shared,
                        (f, text) => progress?.Report((r.Id, (at + Math.Clamp(f, 0f, 1f)) / recipes.Count, text ?? "")), ct);
                }
                // a recipe its kind can't read, or a file that can't be read, fails that item alone
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    outcome = (ItemImportStatus.Failed, ex.Message, []);
                }
                var (status, message, files) = outcome;
                var item = new ImportedItem { Status = status, Message = message, Seconds = clock.Elapsed.TotalSeconds, Recipe = _hashes[r], Files = files };
                lock (_state)
                {
                    Game(game).Items[r.Id] = item;
                }
                Save();
                report.Items.Add(new() { Id = r.Id, Kind = r.Kind, Name = r.Name, Status = status, Message = message, Seconds = item.Seconds });
            }
        }
        finally
        {
            foreach (var reader in shared.Values.OfType<IDisposable>())
            {
                reader.Dispose();
            }
        }
        lock (_state)
        {
            var g = Game(game);
            // The first import knows every recipe of its time; later ones add what they ran.
            g.Known = g.Known.Count == 0 ? Recipes.ForGame(game).Select(r => r.Id).ToList() : g.Known.Union(recipes.Select(r => r.Id)).ToList();
            if (!fromKept)
            {
                g.DiscId = source.GameId;
            }
        }
        Save();
        if (KeepSources && !fromKept)
        {
            report.KeepError = Keep(game, source, progress, ct);
        }
        return report;
    }

    // One item: its files checked against the recipe, then its kind's import into a folder beside the item's, which
    // replaces the item's only when the import finished.
    private (ItemImportStatus, string, List<string>) One(ImportRecipe r, IFileSource source, bool fromKept, Dictionary<string, string> hashes,
        Dictionary<string, object> shared, Action<float, string> progress, CancellationToken ct)
    {
        if (!_kinds.TryGetValue(r.Kind, out var kind))
        {
            return (ItemImportStatus.Failed, $"this version can't import {r.Kind} items", []);
        }
        // A recipe made from one disc (GM8E01) isn't made from another game's release of it (R3ME01).
        var disc = r.OptStr("discId");
        if (disc != null && source.GameId.Length >= 3 && !disc.StartsWith(source.GameId[..3], StringComparison.Ordinal))
        {
            return (ItemImportStatus.HashMismatch, $"{r.Name} isn't made from {source.GameId}: it comes from {disc}", []);
        }
        foreach (var (name, sha1) in kind.Sources(r))
        {
            if (!source.Contains(name))
            {
                return (ItemImportStatus.Failed, fromKept ? $"{NeedsDisc}: {name} isn't in the copied files" : $"{name} isn't in {source.Title}", []);
            }
            if (string.IsNullOrEmpty(sha1))
            {
                continue;
            }
            if (!hashes.TryGetValue(name, out var hash))
            {
                using var stream = source.OpenRead(name);
                hashes[name] = hash = Convert.ToHexString(SHA1.HashData(stream)).ToLowerInvariant();
            }
            if (!hash.Equals(sha1, StringComparison.OrdinalIgnoreCase))
            {
                return (ItemImportStatus.HashMismatch, $"{name} has SHA-1 {hash}, the recipe was made from {sha1.ToLowerInvariant()}", []);
            }
        }
        var outDir = ItemDir(r);
        var part = outDir + ".part";
        if (Directory.Exists(part))
        {
            Directory.Delete(part, true);
        }
        Directory.CreateDirectory(part);
        var reads = new ReadsSource(source);
        try
        {
            kind.Run(new ImportContext(reads, shared), r, part, progress, ct);
            if (Directory.Exists(outDir))
            {
                Directory.Delete(outDir, true);
            }
            Directory.Move(part, outDir);
            return (ItemImportStatus.Complete, "done", [.. reads.Read]);
        }
        catch (Exception ex)
        {
            Directory.Delete(part, true);
            if (ex is OperationCanceledException)
            {
                throw;
            }
            return (ItemImportStatus.Failed, ex is SourceMissingException missing ? $"{NeedsDisc}: {missing.Path} isn't in the copied files" : ex.Message, [.. reads.Read]);
        }
    }

    private string ItemDir(ImportRecipe r) => Path.Combine(_root, r.Kind, r.Name);

    private string KeptDir(string game) => Path.Combine(_root, "import", "kept", game);

    // the files a recipe reads: those it names, and those its last import read
    private IEnumerable<string> Needs(string game, ImportRecipe r)
    {
        IEnumerable<string> named = _kinds.TryGetValue(r.Kind, out var kind) ? kind.Sources(r).Select(s => s.Name) : [];
        lock (_state)
        {
            return named.Union(Game(game).Items.TryGetValue(r.Id, out var item) ? item.Files : [], StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    // Copies the files the game's kept recipes read; a file already copied at its length stays.
    private string Keep(string game, IFileSource source, IProgress<(string item, float fraction, string note)>? progress, CancellationToken ct)
    {
        try
        {
            var dir = KeptDir(game);
            var wanted = Recipes.ForGame(game).Where(KeepFilter).ToList();
            var files = wanted.SelectMany(r => Needs(game, r)).Where(source.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            for (var i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(("", i / (float)Math.Max(1, files.Count), $"copying the import files: {i + 1} of {files.Count}"));
                var to = Path.Combine(dir, files[i]);
                if (File.Exists(to) && new FileInfo(to).Length == source.Length(files[i]))
                {
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                using (var from = source.OpenRead(files[i]))
                using (var copy = File.Create(to + ".part"))
                {
                    from.CopyTo(copy);
                }
                File.Move(to + ".part", to, true);
            }
            Directory.CreateDirectory(dir);
            lock (_state)
            {
                var g = Game(game);
                g.KeptDisc = source.GameId;
                foreach (var r in wanted)
                {
                    g.Kept[r.Id] = _hashes[r];
                }
            }
            Save();
            return "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    public bool HasKept(string game) => Directory.Exists(KeptDir(game));

    public long KeptBytes(string game) =>
        HasKept(game) ? new DirectoryInfo(KeptDir(game)).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;

    public void DeleteKept(string game)
    {
        if (HasKept(game))
        {
            Directory.Delete(KeptDir(game), true);
        }
        lock (_state)
        {
            Game(game).Kept.Clear();
            Game(game).KeptDisc = "";
        }
        Save();
    }

    /// <summary>The kept recipes whose files the copies lack.</summary>
    public IReadOnlyList<string> KeptLacks(string game)
    {
        if (!HasKept(game))
        {
            return [];
        }
        var dir = KeptDir(game);
        return Recipes.ForGame(game).Where(KeepFilter).Where(r => Needs(game, r).Any(f => !File.Exists(Path.Combine(dir, f)))).Select(r => r.Id).ToList();
    }

    /// <summary>The kept recipes changed or added since the copies were made or last checked.</summary>
    public IReadOnlyList<ImportRecipe> KeptChecksDue(string game)
    {
        lock (_state)
        {
            var kept = Game(game).Kept;
            return Recipes.ForGame(game).Where(KeepFilter).Where(r => !kept.TryGetValue(r.Id, out var hash) || hash != _hashes[r]).ToList();
        }
    }

    /// <summary>Imports the recipes due a check from the copies; the ids of those the copies can't make.</summary>
    public List<string> CheckKept(string game, CancellationToken ct)
    {
        var due = KeptChecksDue(game);
        var report = Import(game, string.Empty, null, ct, due.Select(r => r.Id).ToArray());
        lock (_state)
        {
            foreach (var r in due)
            {
                Game(game).Kept[r.Id] = _hashes[r];
            }
        }
        Save();
        return report.Items.Where(i => i.Status == ItemImportStatus.Failed && i.Message.StartsWith(NeedsDisc, StringComparison.Ordinal)).Select(i => i.Id).ToList();
    }

    /// <summary>Deletes the items' files; their rows go back to import, with the message saying why.</summary>
    public void Remove(string game, IReadOnlyCollection<string> ids, string message)
    {
        foreach (var r in Recipes.ForGame(game).Where(r => ids.Contains(r.Id)))
        {
            if (Directory.Exists(ItemDir(r)))
            {
                Directory.Delete(ItemDir(r), true);
            }
            lock (_state)
            {
                var items = Game(game).Items;
                items[r.Id] = new ImportedItem { Status = ItemImportStatus.Missing, Message = message, Recipe = _hashes[r], Files = items.TryGetValue(r.Id, out var old) ? old.Files : [] };
            }
        }
        Save();
    }

    // The game's files as an import reads them, noting each file read, so the copies know what an item needs.
    private sealed class ReadsSource(IFileSource inner) : IFileSource
    {
        public readonly HashSet<string> Read = new(StringComparer.OrdinalIgnoreCase);

        public string GameId => inner.GameId;
        public string Title => inner.Title;
        public IEnumerable<string> Paths => inner.Paths;
        public bool Contains(string path) => inner.Contains(path);
        public long Length(string path) => inner.Length(path);

        public byte[] ReadFile(string path)
        {
            lock (Read) Read.Add(path);
            return inner.ReadFile(path);
        }

        public Stream OpenRead(string path)
        {
            lock (Read) Read.Add(path);
            return inner.OpenRead(path);
        }

        public void Dispose() { }
    }

    // A folder of a game's files: the kept copies, or a folder the player picked.
    private sealed class FolderSource(string dir, bool kept, string gameId) : IFileSource
    {
        public string GameId => gameId;
        public string Title => Path.GetFileName(Path.TrimEndingDirectorySeparator(dir));
        public IEnumerable<string> Paths => Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/'));
        private string Full(string path) => Path.Combine(dir, path.Replace('\\', '/').TrimStart('/'));
        public bool Contains(string path) => File.Exists(Full(path));

        private string Find(string path) => File.Exists(Full(path)) ? Full(path)
            : throw (kept ? new SourceMissingException(path) : new FileNotFoundException($"{path}: not in {dir}"));

        public long Length(string path) => new FileInfo(Find(path)).Length;
        public byte[] ReadFile(string path) => File.ReadAllBytes(Find(path));
        public Stream OpenRead(string path) => File.OpenRead(Find(path));
        public void Dispose() { }
    }
}
