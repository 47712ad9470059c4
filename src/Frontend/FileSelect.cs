namespace MphRecomp.Frontend;

/// <summary>The file select screen's pieces that other screens draw too.</summary>
public static class FileSelect
{
    /// <summary>How wide a choice is: arrows in its outer thirds, its text in the middle.</summary>
    public const int ChoiceWidth = 96;

    /// <summary>A choice's text centred in a choice's width from (x, y), at that scale, between arrows if asked.</summary>
    public static void DrawChoiceAt(List<WidgetTri> tris, MenuFont font, uint colour, int x, int y, string text, bool arrows, float scale)
    {
        var (r, g, b, a) = MenuTextStyle.Channels(colour);
        void Put(string s, float at) => font.Emit(s, at, y, 2, 0, 8 * scale, r / 31f, g / 31f, b / 31f, a / 31f, MenuEngine.TextDepthZ(100f), tris);
        Put(text, x + ChoiceWidth / 2f);
        if (arrows)
        {
            Put("<", x + ChoiceWidth / 6f);
            Put(">", x + ChoiceWidth * 5 / 6f);
        }
    }
}
