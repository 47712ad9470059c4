namespace MphRecomp.Frontend;

/// <summary>
/// The strings the menus' texts show, by id: the game's own first (RomCount of them, which the program can fill in
/// with other text), then the ones the program adds.
/// </summary>
public sealed class MenuStrings
{
    private readonly string[] _rom;
    private readonly List<string> _added = new();

    public MenuStrings(IReadOnlyList<string> rom) => _rom = rom.ToArray();

    public int RomCount => _rom.Length;

    public string this[int id] => id < _rom.Length ? _rom[id] : _added[id - _rom.Length];

    public string Get(int id) => this[id];

    /// <summary>Adds a string; its id.</summary>
    public int Add(string text)
    {
        _added.Add(text);
        return _rom.Length + _added.Count - 1;
    }

    /// <summary>Changes a string the program added; one of the game's own is left to <see cref="Fill"/>.</summary>
    public void Set(int id, string text)
    {
        if (id >= _rom.Length)
            _added[id - _rom.Length] = text;
    }

    /// <summary>Fills one of the game's own strings with other text; one the program added is left to <see cref="Set"/>.</summary>
    public void Fill(int id, string text)
    {
        if (id < _rom.Length)
            _rom[id] = text;
    }
}
