namespace MphRecomp.Frontend;

/// <summary>A UI texture: its id in the cache, the key it was made under, and its RGBA pixels row by row.</summary>
public sealed class UiTexture
{
    public UiTexture(int id, string key, int width, int height, byte[] rgba)
        => (Id, Key, Width, Height, Rgba) = (id, key, width, height, rgba);

    public int Id { get; }
    public string Key { get; }
    public int Width { get; }
    public int Height { get; }
    public byte[] Rgba { get; }

    public void Deconstruct(out int id, out int width, out int height) => (id, width, height) = (Id, Width, Height);
}

/// <summary>The textures the UI draws with, each made once under its key and then known by its id (its index).</summary>
public sealed class UiTextureCache
{
    private readonly List<UiTexture> _textures = new();
    private readonly Dictionary<string, UiTexture> _byKey = new(StringComparer.Ordinal);

    public int Count => _textures.Count;

    public UiTexture this[int id] => _textures[id];

    public bool TryGet(string key, out UiTexture? texture) => _byKey.TryGetValue(key, out texture);

    /// <summary>The texture made under the key, making it first from the width, height and pixels make gives.</summary>
    public UiTexture GetOrAdd(string key, Func<(int Width, int Height, byte[] Rgba)> make)
    {
        if (_byKey.TryGetValue(key, out UiTexture? texture))
            return texture;
        (int width, int height, byte[] rgba) = make();
        texture = new UiTexture(_textures.Count, key, width, height, rgba);
        _textures.Add(texture);
        _byKey[key] = texture;
        return texture;
    }
}
