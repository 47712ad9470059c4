namespace MphRecomp.Frontend.Redraw;

/// <summary>A filled polygon (flattened x,y vertex pairs, pixel coords) with a palette colour;
/// <c>IsRect</c> marks rectangle shapes.</summary>
internal sealed class Shape
{
    public double[] Pts = [];
    public int Colour;
    public bool IsRect;

    /// <summary>Build a Shape from a polygon vertex list + palette colour (defaults to non-rect).</summary>
    public static Shape Polygon(List<Vec2> pts, int colour)
    {
        // Vertex k goes to [2k] and [2k+1], so three vertices give six doubles; an empty list
        // gives an empty array.
        double[] flat = new double[pts.Count * 2];
        for (int k = 0; k < pts.Count; k++)
        {
            flat[k * 2] = pts[k].X;
            flat[k * 2 + 1] = pts[k].Y;
        }
        return new Shape { Pts = flat, Colour = colour };
    }
}

/// <summary>The recovered drawing: its palette, polygon Shapes, and stroked Segments.</summary>
/// <notes>
/// Inputs: <c>Width</c>/<c>Height</c>/<c>Mirrored</c> (placement geometry),
/// <c>Palette</c>/<c>Shapes</c>/<c>Segments</c> (appended by the recoverer / thinner).
/// </notes>
internal sealed class Drawing
{
    /// <summary>Palette entry 0 is reserved; <see cref="ColourIndex"/> never returns it.</summary>
    public readonly List<uint> Palette = [0u];
    public readonly List<Shape> Shapes = [];
    /// <summary>Recovered stroked segments.</summary>
    public readonly List<Seg> Segments = [];
    public int Width;
    public int Height;
    /// <summary>Whether the placement is mirrored.</summary>
    public bool Mirrored;

    /// <summary>Palette index for a colour (searching from index 1), adding it if new.</summary>
    public int ColourIndex(uint rgb)
    {
        // Searching from index 1 means the reserved entry never matches, so a colour equal to it
        // gets its own index.
        int index = Palette.IndexOf(rgb, 1);
        if (index >= 1)
        {
            return index;
        }
        // The palette starts with one entry, so a new colour's index is always at least 1; an
        // existing colour is never added twice.
        Palette.Add(rgb);
        return Palette.Count - 1;
    }
}

/// <summary>One recovered stroked wall segment.</summary>
internal sealed class Seg
{
    public int Orient;
    public double Theta;
    public double B;
    public double Xm;
    public int W;
    public int K;
    public int J0;
    public int J1;
    public int Jg0;
    public int Jg1;
    public Vec2 C;
    public Vec2 D;
    public double Tlo;
    public double Thi;
    /// <summary>Page-pixel memberships of the segment.</summary>
    public List<(int Px, int Py)> Mem = [];
    public HashSet<long> MemSet = [];
}
