using System.Text.Json;

namespace MphRecomp.Mods;

/// <summary>The mods installed under mods/ (one folder each, with its mod.json), in the player's order, with the
/// ones the player turned off; Resolve picks the ones that load and says why the others don't.</summary>
public sealed class ModManager
{
    private readonly List<ModEntry> _mods = new();
    private readonly HashSet<string> _disabled = new(StringComparer.Ordinal);
    private readonly List<(string Id, string Text)> _found = new();
    private readonly List<(string Id, string Text)> _problems = new();

    /// <summary>Every installed mod, loadable or not, each id once, in load order.</summary>
    public IReadOnlyList<ModEntry> Available => _mods;

    /// <summary>Why mods were left out by the last Resolve (mod id, text).</summary>
    public IReadOnlyList<(string Id, string Text)> Problems => _problems;

    /// <summary>Lists the mod folders under dir in name order. A folder without mod.json is not a mod; a second
    /// folder with an id already listed is left out.</summary>
    public void Discover(string dir)
    {
        _mods.Clear();
        _found.Clear();
        if (!Directory.Exists(dir)) return;
        foreach (string folder in Directory.GetDirectories(dir).Order(StringComparer.Ordinal))
        {
            string manifestPath = Path.Combine(folder, "mod.json");
            if (!File.Exists(manifestPath)) continue;
            ModManifest manifest;
            string? problem = null;
            try
            {
                manifest = JsonSerializer.Deserialize<ModManifest>(File.ReadAllText(manifestPath)) ?? throw new JsonException("empty manifest");
            }
            catch (Exception e) when (e is JsonException or IOException)
            {
                manifest = new ModManifest();
                problem = "bad mod.json: " + e.Message;
            }
            // A manifest without an id takes the folder's name.
            if (string.IsNullOrEmpty(manifest.Id)) manifest.Id = Path.GetFileName(folder);
            problem ??= manifest.Validate()
                ?? (File.Exists(Path.Combine(folder, manifest.Entry)) ? null : "entry script not found: " + manifest.Entry);
            if (_mods.Exists(m => m.Manifest.Id == manifest.Id))
            {
                _found.Add((manifest.Id, "another folder has the same Id (" + Path.GetFileName(folder) + " left out)"));
                continue;
            }
            _mods.Add(new ModEntry { Manifest = manifest, Folder = folder, LoadProblem = problem });
        }
    }

    /// <summary>The ids listed load first, in the list's order; the rest follow as they were.</summary>
    public void SetOrder(IEnumerable<string> order)
    {
        List<string> ids = order.ToList();
        List<ModEntry> sorted = _mods.OrderBy(m => ids.IndexOf(m.Manifest.Id) is >= 0 and var i ? i : int.MaxValue).ToList();
        _mods.Clear();
        _mods.AddRange(sorted);
    }

    public void SetEnabled(string id, bool enabled)
    {
        if (enabled) _disabled.Remove(id);
        else _disabled.Add(id);
    }

    /// <summary>The mods that load, in order: turned on, a usable manifest, every Requires met by another loading
    /// mod and no Conflicts with one. Dropping a mod can leave another without its requirement, so this repeats
    /// until nothing more drops.</summary>
    public List<ModEntry> Resolve()
    {
        _problems.Clear();
        _problems.AddRange(_found);
        var on = new List<ModEntry>();
        foreach (ModEntry e in _mods)
        {
            if (_disabled.Contains(e.Manifest.Id)) continue;
            if (e.LoadProblem != null) _problems.Add((e.Manifest.Id, e.LoadProblem));
            else on.Add(e);
        }
        for (bool dropped = true; dropped;)
        {
            dropped = false;
            foreach (ModEntry e in on.ToList())
            {
                string? why = Unmet(e, on);
                if (why == null) continue;
                _problems.Add((e.Manifest.Id, why));
                on.Remove(e);
                dropped = true;
            }
        }
        return on;
    }

    private static string? Unmet(ModEntry e, List<ModEntry> on)
    {
        // Validate has already refused a Requires or Conflicts entry that doesn't parse.
        foreach (string req in e.Manifest.Requires)
        {
            (string id, List<(string Op, string Version)> cs) = ModVersion.ParseRef(req)!.Value;
            ModEntry? dep = on.Find(x => x.Manifest.Id == id);
            if (dep == null) return ("needs the mod " + id + " " + ModVersion.Describe(cs)).TrimEnd();
            if (!ModVersion.Satisfies(dep.Manifest.Version, cs)) return $"needs {id} {ModVersion.Describe(cs)} (installed {dep.Manifest.Version})";
        }
        foreach (string con in e.Manifest.Conflicts)
        {
            (string id, List<(string Op, string Version)> cs) = ModVersion.ParseRef(con)!.Value;
            ModEntry? other = on.Find(x => x.Manifest.Id == id);
            if (other != null && ModVersion.Satisfies(other.Manifest.Version, cs)) return $"conflicts with {id} {other.Manifest.Version}";
        }
        return null;
    }
}
