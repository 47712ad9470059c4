using MphRead;
using MphRead.Hud;

namespace MphRecomp.Frontend;

/// <summary>A picture as RGBA bytes, row by row.</summary>
public sealed record DsImage(int Width, int Height, byte[] Rgba);

/// <summary>The DS's 2-D pictures: sprite files, read as the engine reads the HUD's objects.</summary>
public static class DsGraphics
{
    public static DsSprite LoadSprite(string path) => new(HudInfo.GetHudObject(path));
}

/// <summary>A sprite file's images: each the object's size, its pixels colour indices in 8 × 8 tiles.</summary>
public sealed class DsSprite(HudObject sprite)
{
    /// <summary>An image in a 16-colour bank of the sprite's colours; colour 0 is clear.</summary>
    public DsImage Image(int image, int palette)
    {
        int size = sprite.Width * sprite.Height;
        byte[] indices = HudPortraits.Linear(sprite.CharacterData.Skip(image * size).Take(size).ToList(), sprite.Width, sprite.Height);
        var rgba = new byte[size * 4];
        for (int i = 0; i < size; i++)
        {
            if (indices[i] == 0)
                continue;
            ColorRgba c = sprite.PaletteData[palette * 16 + indices[i]];
            (rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]) = (c.Red, c.Green, c.Blue, c.Alpha);
        }
        return new DsImage(sprite.Width, sprite.Height, rgba);
    }
}
