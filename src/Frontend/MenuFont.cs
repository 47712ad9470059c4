namespace MphRecomp.Frontend;

/// <summary>
/// The menus' text: each glyph is a box of the glyph size's height and three quarters of it wide, laid out in
/// lines (at "\n", and at spaces past the wrap width), with U, V naming the glyph's cell in a 16 × 16 font sheet.
/// The font's pictures are the renderer's, so the boxes are untextured.
/// </summary>
public sealed class MenuFont
{
    private const float BaseSize = 8f;

    public MenuFont(UiTextureCache textures)
    {
    }

    /// <summary>How wide the text's widest line is at the base size.</summary>
    public float Measure(string text) => Lines(text, 0, BaseSize).Max(l => l.Length) * Advance(BaseSize);

    /// <summary>
    /// Adds the text's glyphs: lines start at (x, y) going down, their left end at x (align 0), their right end
    /// (1) or their middle (2).
    /// </summary>
    public void Emit(string text, float x, float y, int align, int wrapWidth, float size, float r, float g, float b, float a,
        float z, List<WidgetTri> output)
    {
        float advance = Advance(size);
        float top = y;
        foreach (string line in Lines(text, wrapWidth, size))
        {
            float left = align switch { 1 => x - line.Length * advance, 2 => x - line.Length * advance / 2f, _ => x };
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == ' ')
                    continue;
                float x0 = left + i * advance, x1 = x0 + advance, y1 = top + size;
                float u0 = line[i] % 16 / 16f, v0 = line[i] / 16 % 16 / 16f, u1 = u0 + 1 / 16f, v1 = v0 + 1 / 16f;
                var p0 = new UiVertex(x0, top, u0, v0, r, g, b, a);
                var p1 = new UiVertex(x1, top, u1, v0, r, g, b, a);
                var p2 = new UiVertex(x1, y1, u1, v1, r, g, b, a);
                var p3 = new UiVertex(x0, y1, u0, v1, r, g, b, a);
                output.Add(new WidgetTri { A = p0, B = p1, C = p2, Z = z, TextureId = -1, Item = -1 });
                output.Add(new WidgetTri { A = p0, B = p2, C = p3, Z = z, TextureId = -1, Item = -1 });
            }
            top += size + 2;
        }
    }

    private static float Advance(float size) => size * 0.75f;

    private static List<string> Lines(string text, int wrapWidth, float size)
    {
        var lines = new List<string>();
        foreach (string paragraph in text.Split('\n'))
        {
            string line = "";
            foreach (string word in paragraph.Split(' '))
            {
                string longer = line.Length == 0 ? word : line + " " + word;
                if (wrapWidth > 0 && line.Length > 0 && longer.Length * Advance(size) > wrapWidth)
                {
                    lines.Add(line);
                    longer = word;
                }
                line = longer;
            }
            lines.Add(line);
        }
        return lines;
    }
}
