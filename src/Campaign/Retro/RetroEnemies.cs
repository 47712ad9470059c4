namespace MphRecomp.Campaign.Retro;

// The extracted enemy content, keyed on the MP2 class name - "MP2Splinter" is "mp2:Splinter". Read
// out of its content dir under Root and cached per name; changing the root drops the cache.
public static class RetroEnemies
{
    private static string? _root;

    public static string? Root
    {
        get => _root;
        set
        {
            // Setting the same root keeps the cache.
            if (_root == value)
                return;
            _root = value;
            // Drops both this cache and the catalogue's retro entries, since both were read from
            // the old root.
            Reset();
            EnemyCatalogue.ResetRetro();
        }
    }

    public static readonly string[] Known = ["MP2Splinter"];

    // The plain "mp2:<Name>" key, with the MP2 prefix dropped.
    public static string IdOf(string name) => "mp2:" + (name.StartsWith("MP2", StringComparison.Ordinal)
        ? name[3..] : name);
    /// <summary>
    /// Finds only names listed in Known, otherwise null.
    /// </summary>
    public static string? NameOf(string id) { foreach (string n in Known) if (IdOf(n) == id) return n; return null; }
    /// <summary>
    /// With no root this is just the name itself.
    /// </summary>
    public static string Dir(string name) => Path.Combine(Root ?? "", name);

    public static bool Usable(string name) => !string.IsNullOrEmpty(Root)
        && RetroEnemyConfig.Exists(Dir(name)) && Import.ImportedContent.Usable(Root, name);

    /// <summary>
    /// Keys ignore case, so "mp2splinter" shares an entry with "MP2Splinter".
    /// </summary>
    private static readonly Dictionary<string, RetroEnemyConfig?> _configs = new(StringComparer.OrdinalIgnoreCase);

    public static RetroEnemyConfig? Config(string name)
    {
        lock (_configs)
        {
            // A null is cached too. An unusable or failed load isn't retried until Reset or a root
            // change.
            if (_configs.TryGetValue(name, out RetroEnemyConfig? cfg))
                return cfg;
            try { cfg = Usable(name) ? RetroEnemyConfig.Load(Dir(name)) : null; }
            catch (Exception) { cfg = null; }
            return _configs[name] = cfg;
        }
    }

    public static void Reset() { lock (_configs) _configs.Clear(); }
}
