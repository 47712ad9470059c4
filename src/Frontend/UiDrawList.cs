namespace MphRecomp.Frontend;

/// <summary>A rectangle of the window in pixels; <see cref="None"/> clips nothing.</summary>
public readonly record struct UiRect(float X, float Y, float Width, float Height)
{
    public static readonly UiRect None = new(0, 0, -1, -1);
}

/// <summary>One triangle of a draw list, with the clip it was drawn under.</summary>
public readonly record struct UiTriangle(int TextureId, UiWrap WrapS, UiWrap WrapT, UiBlend Blend, UiRect Clip,
    UiVertex A, UiVertex B, UiVertex C);

/// <summary>What the UI draws in a frame, in order: triangles in window pixels over the cache's textures.</summary>
public sealed class UiDrawList
{
    private readonly List<UiTriangle> _triangles = new();

    public UiDrawList(UiTextureCache textures) => Textures = textures;

    public UiTextureCache Textures { get; }

    /// <summary>The rectangle the triangles drawn from now on are clipped to.</summary>
    public UiRect Clip { get; set; } = UiRect.None;

    public IReadOnlyList<UiTriangle> Items => _triangles;

    public void Clear() => _triangles.Clear();

    public void Triangle(int textureId, UiWrap wrapS, UiWrap wrapT, UiBlend blend, UiVertex a, UiVertex b, UiVertex c)
        => _triangles.Add(new UiTriangle(textureId, wrapS, wrapT, blend, Clip, a, b, c));

    /// <summary>Untextured triangles, three corners each, alpha-blended.</summary>
    public void Triangles(List<UiVertex> corners)
    {
        for (int i = 0; i + 2 < corners.Count; i += 3)
            Triangle(-1, UiWrap.Clamp, UiWrap.Clamp, UiBlend.Alpha, corners[i], corners[i + 1], corners[i + 2]);
    }

    /// <summary>A rectangle from (x0, y0) to (x1, y1) textured from (u0, v0) to (u1, v1), in one colour.</summary>
    public void Quad(int textureId, float x0, float y0, float x1, float y1, float u0, float v0, float u1, float v1,
        float r, float g, float b, float a, UiBlend blend)
    {
        var p0 = new UiVertex(x0, y0, u0, v0, r, g, b, a);
        var p1 = new UiVertex(x1, y0, u1, v0, r, g, b, a);
        var p2 = new UiVertex(x1, y1, u1, v1, r, g, b, a);
        var p3 = new UiVertex(x0, y1, u0, v1, r, g, b, a);
        Triangle(textureId, UiWrap.Clamp, UiWrap.Clamp, blend, p0, p1, p2);
        Triangle(textureId, UiWrap.Clamp, UiWrap.Clamp, blend, p0, p2, p3);
    }
}
