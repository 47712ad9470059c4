namespace MphRecomp.Frontend;

/// <summary>One corner of a UI triangle: its window position, texture coordinates and colour (0..1).</summary>
public struct UiVertex
{
    public float X, Y, U, V, R, G, B, A;

    public UiVertex(float x, float y, float u, float v, float r, float g, float b, float a)
        => (X, Y, U, V, R, G, B, A) = (x, y, u, v, r, g, b, a);
}

/// <summary>How texture coordinates outside 0..1 are taken.</summary>
public enum UiWrap
{
    Clamp,
    Repeat,
    Mirror,
}

/// <summary>How a triangle goes over what is drawn under it.</summary>
public enum UiBlend
{
    Alpha,
    Additive,
}

/// <summary>A widget's triangle as a menu emits it: its corners, its depth, its texture (-1: none) with the wrap
/// of each axis, and the item it belongs to.</summary>
public struct WidgetTri
{
    public UiVertex A, B, C;
    public float Z;
    public int TextureId;
    public int Item;
    public UiWrap WrapS, WrapT;
}
