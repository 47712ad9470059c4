// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The HUD's 2-D objects (sprites): each its size, its colours and its character data, one colour index a pixel in
// 8 × 8 tiles, image after image. The engine's object files are not here: the stand-in reads its own layout, the width
// and height and the colour count (16 bits each), the colours (red, green, blue, alpha a byte each), then the
// character data to the end.
using System.Buffers.Binary;

namespace MphRead.Hud;

public class HudObject(int width, int height, IReadOnlyList<ColorRgba> paletteData, IReadOnlyList<byte> characterData)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public IReadOnlyList<ColorRgba> PaletteData { get; } = paletteData;
    public IReadOnlyList<byte> CharacterData { get; } = characterData;
}

public static class HudInfo
{
    public static HudObject GetHudObject(string path)
    {
        byte[] file = Read.ReadFile(path);
        int colours = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(4));
        return new HudObject(BinaryPrimitives.ReadUInt16LittleEndian(file), BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(2)),
            Enumerable.Range(0, colours).Select(i => new ColorRgba(file[6 + i * 4], file[7 + i * 4], file[8 + i * 4], file[9 + i * 4])).ToList(),
            file[(6 + colours * 4)..]);
    }
}

public static class HudElements
{
    /// <summary>Each hunter's HUD object, by (byte)hunter.</summary>
    public static readonly IReadOnlyList<string> Hunters = Enum.GetValues<Hunter>().Select(h => $"_archives/common/hud_{h}.bin").ToList();
}
