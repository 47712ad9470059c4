/*
 * Lays out a string on the font model's glyph sheet as textured quads, two triangles per
 * character, placed through a node matrix and appended to the caller's list. The style bits pick
 * the sheet material and the alignment.
 */
using System.Collections.Generic;
using MphRead;
using MphRecomp.Frontend;
using OpenTK.Mathematics;

namespace MphRecomp.FirstHunt;

/// <summary>
/// Text in the First Hunt frontend. Glyphs are 8 px, rows starting at y=0 going downward; the
/// "big" style (0x1000) doubles glyph size and advance, 0x0800 selects the small font,
/// 0x4000 centres the width, 0x2000 right-aligns.
/// </summary>
public readonly record struct FhText(
    string Text,
    uint Style,
    int Advance);

public sealed class FhMenuFont
{
    public const uint Big = 0x1000;
    public const uint Small = 0x0800;
    public const uint Centre = 0x4000;
    public const uint Right = 0x2000;

    private readonly FhMenuModel _model;

    public FhMenuFont() => _model = new FhMenuModel("font", false);

    public void Emit(UiTextureCache textures, List<WidgetTri> output, FhText text, Matrix4 node, float modelScale, Vector3 colour, float alpha, Vector2 offset)
    {
        // Positions pass through the node matrix in model units, then scale back to pixels and
        // take the offset. The third and fourth arguments carry the texture coordinates.
        UiVertex V(float px, float py, float z, float ai)
        {
            Vector4 local = new Vector4(px / modelScale, py / modelScale, 0f, 1f) * node;
            return new UiVertex(local.X * modelScale + offset.X, local.Y * modelScale + offset.Y, z, ai, colour.X, colour.Y, colour.Z, alpha);
        }
        bool big = (text.Style & Big) != 0;
        int material = big ? 1 : (text.Style & Small) != 0 ? 2 : 0;
        (int id, int w, int h) = _model.MaterialTexture(textures, material);
        int glyph = big ? 16 : 8;
        float advance = text.Advance * (big ? 2 : 1);
        float x = 0f;
        // Big glyphs start 8 px higher, so their 16 px quads span +8 to -8, while normal glyphs
        // span 0 to -8.
        float y = big ? 8 : 0;
        float width = text.Text.Length * advance;
        // Width counts every character, spaces included. Six big characters at advance 6 give 72,
        // so centring starts at x = -36.
        if ((text.Style & Centre) != 0)
        {
            x -= width / 2f;
        }
        else if ((text.Style & Right) != 0)
        {
            x -= width;
        }
        // Depth comes from the matrix translation row and is shared by every triangle of the
        // string.
        float z = node.Row3.Z * modelScale;
        foreach (char c in text.Text!)
        {
            // The sheet starts at '!' with 32 glyphs per row, so 'A' (65) gives index 32, column
            // 0, row 1. Bytes above 127 turn negative through the sbyte cast and are skipped like
            // spaces.
            int index = (sbyte)(byte)c - 33;
            if (c == ' ' || index < 0)
            {
                x += advance;
                continue;
            }
            int column = index & 31, row = index >> 5;
            float u0 = column * glyph / (float)w, v0 = row * glyph / (float)h;
            float u1 = (column + 1) * glyph / (float)w, v1 = (row + 1) * glyph / (float)h;
            UiVertex a = V(x, y, u0, v0);
            UiVertex b = V(x, y - glyph, u0, v1);
            UiVertex cc = V(x + glyph, y - glyph, u1, v1);
            UiVertex d = V(x + glyph, y, u1, v0);
            output.Add(new WidgetTri { TextureId = id, A = a, B = b, C = cc, Z = z });
            output.Add(new WidgetTri { TextureId = id, A = a, B = cc, C = d, Z = z });
            x += advance;
        }
    }
}
