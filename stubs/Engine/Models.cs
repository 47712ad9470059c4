// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A model's recolours: per recolour, its textures and palettes with their texel and colour data.
namespace MphRead;

public class Recolor
{
    public Recolor(string name, IReadOnlyList<Texture> textures, IReadOnlyList<Palette> palettes,
        IReadOnlyList<IReadOnlyList<TextureData>> textureData, IReadOnlyList<IReadOnlyList<PaletteData>> paletteData)
        => (Name, Textures, Palettes, TextureData, PaletteData) = (name, textures, palettes, textureData, paletteData);

    public string Name { get; }
    public IReadOnlyList<Texture> Textures { get; }
    public IReadOnlyList<Palette> Palettes { get; }
    public IReadOnlyList<IReadOnlyList<TextureData>> TextureData { get; }
    public IReadOnlyList<IReadOnlyList<PaletteData>> PaletteData { get; }
}

public class Texture
{
    public Texture(TextureFormat format, ushort width, ushort height) => (Format, Width, Height) = (format, width, height);

    public TextureFormat Format { get; }
    public ushort Width { get; }
    public ushort Height { get; }
}

public class Palette
{
}

/// <summary>One texel: its colour value (15-bit colour for direct textures, else a palette index) and alpha.</summary>
public readonly record struct TextureData(uint Data, byte Alpha);

/// <summary>One 15-bit palette colour: red in the low five bits, then green, then blue; bit 15 is alpha.</summary>
public readonly record struct PaletteData(ushort Data);

/// <summary>What the engine's model table says of a model: the names of its recolours and its file.</summary>
public class ModelMetadata
{
    public ModelMetadata(string name, IReadOnlyList<string> recolors, string modelPath = "")
        => (Name, Recolors, ModelPath) = (name, recolors, modelPath);

    public string Name { get; }
    public IReadOnlyList<string> Recolors { get; }
    public string ModelPath { get; }
}
