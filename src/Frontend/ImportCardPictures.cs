/*
 * builds the import cards' small pictures as RGBA. Draw asks Layers for a stack of colored shapes,
 * each a point test on the 64-unit canvas made by the shape helpers, and averages a grid of
 * samples per pixel into a color and a coverage alpha. The suit picture can take its outline from
 * SuitFromMedal, which traces a closed polygon on a larger rendered picture and returns its
 * corners; Layers then stretches those corners into the plate. Nothing is kept between calls, so
 * every Draw builds its shapes anew.
 */
namespace MphRecomp.Frontend;

// the import cards' pictures, drawn from simple shapes on a 64-unit canvas in an orange/black style
internal static class ImportCardPictures
{
    /// <summary>
    /// names that Layers matches by value; a name with no case there, or suit without a traced
    /// outline of at least three corners, draws only the empty plate
    /// </summary>
    public const string Suit = "suit", Ball = "ball", Creature = "creature", Radar = "radar",
        Music = "music", Disc = "disc", Discs3 = "discs3", Lock = "lock", Key = "key", Alert = "alert";

    // how far across each guide edge the tracer looks for the outline
    const float SuitBand = 3.5f;
    /// <summary>
    /// a closed polygon in the rendered picture's pixels: edge g runs from point g to point g + 1
    /// and the last edge returns to the first point, so the corner traced at point g comes from
    /// edges g - 1 and g. two edges, (48,40)-(48,44) and (40,40)-(36,36), are shorter than 8 and
    /// keep their guide direction
    /// </summary>
    static readonly (int X, int Y)[] SuitGuides =
    [
        (72, 0), (24, 28), (24, 56),
        (48, 40), (48, 44),
        (8, 80), (60, 52), (60, 32), (40, 40), (36, 36),
    ];

    // corner points of a suit outline traced from a rendered RGBA picture, or null when it can't
    // be traced: each guide edge is moved onto the strongest brightness edge near it, and the
    // corners are where neighboring traced lines cross
    public static (float X, float Y)[]? SuitFromMedal(int width, int height, byte[] rgba)
    {
        // clamping repeats the border pixels for samples off the picture. a pixel below half alpha
        // counts as -60, darker than any real color, so the outline against transparency gives a
        // steep step even where the figure is black
        float Lum(int cr, int ct)
        {
            cr = Math.Clamp(cr, 0, width - 1);
            ct = Math.Clamp(ct, 0, height - 1);
            int i = (ct * width + cr) * 4;
            return rgba[i + 3] < 128 ? -60f : (rgba[i] + rgba[i + 1] + rgba[i + 2]) / 3f;
        }
        // bilinear luminance at pixel centers
        float Sample(float sx, float sy)
        {
            // shifting by half a pixel puts pixel centers on whole numbers: sx 10.5 becomes 10, fx
            // is 0, and the result is pixel 10's value alone
            sx -= 0.5f;
            sy -= 0.5f;
            int x0 = (int)MathF.Floor(sx), y0 = (int)MathF.Floor(sy);
            float fx = sx - x0, fy = sy - y0;
            return (Lum(x0, y0) * (1 - fx) + Lum(x0 + 1, y0) * fx) * (1 - fy)
                + (Lum(x0, y0 + 1) * (1 - fx) + Lum(x0 + 1, y0 + 1) * fx) * fy;
        }
        // the guides reach x 72 and y 80, so a smaller picture can't hold them; the length check
        // keeps Lum's indexes inside the array
        if (width < 80 || height < 82 || rgba.Length < width * height * 4)
        {
            return null;
        }
        int n = SuitGuides.Length;
        var line = new (float X, float Y, float Ux, float Uy)[n]; // a point on each traced line and its direction
        for (int g = 0; g < n; g++)
        {
            (int gx, int gy) = SuitGuides[g];
            (int gx2, int gy2) = SuitGuides[(g + 1) % n];
            float dx = gx2 - gx, dy = gy2 - gy, dist = MathF.Sqrt(dx * dx + dy * dy);
            float ux = dx / dist, uy = dy / dist, nx = -uy, ny = ux;
            // about one sample per unit of length, at least 3 so that steps - 1 is never zero
            int steps = Math.Max(3, (int)dist);
            float sumX = 0, sumY = 0;
            var stepPt = new (float X, float Y)[steps];
            for (int s = 0; s < steps; s++)
            {
                // t runs from 0.2 to 0.8, the middle 60% of the edge, away from the corners where
                // two outlines meet
                float t = 0.2f + 0.6f * s / (steps - 1);
                float mx = gx + dx * t, my = gy + dy * t, bestTurn = -1, pkx = mx, pky = my;
                // 29 offsets a quarter unit apart across the normal; the turn is the luminance
                // difference between points half a unit either side. strict > keeps the first,
                // most negative offset on ties, and bestTurn starting at -1 means the first offset
                // is always taken, so every sample yields a point
                for (float o = -SuitBand; o <= SuitBand + .01f; o += 0.25f)
                {
                    float sx = mx + nx * o, sy = my + ny * o;
                    float turn = MathF.Abs(Sample(sx + nx * .5f, sy + ny * .5f) - Sample(sx - nx * .5f, sy - ny * .5f));
                    if (turn > bestTurn)
                    {
                        bestTurn = turn; pkx = sx; pky = sy;
                    }
                }
                stepPt[s] = (pkx, pky);
                sumX += pkx; sumY += pky;
            }
            // the traced line passes through the mean of its points
            float cx = sumX / steps, cy = sumY / steps;
            if (dist >= 8)
            {
                // the traced points' principal direction
                float cxx = 0, cyy = 0, cxy = 0;
                foreach ((float stepX, float stepY) in stepPt)
                {
                    cxx += (stepX - cx) * (stepX - cx); cyy += (stepY - cy) * (stepY - cy);
                    cxy += (stepX - cx) * (stepY - cy);
                }
                // half the atan2 of the covariance terms is the angle of the points' major axis,
                // the direction with least squared perpendicular distance to them; it may point
                // against the guide, which doesn't matter when lines are crossed
                float lstsq = .5f * MathF.Atan2(2 * cxy, cxx - cyy);
                ux = MathF.Cos(lstsq); uy = MathF.Sin(lstsq);
            }
            line[g] = (cx, cy, ux, uy);
        }
        // each corner is where a line crosses the one before it
        var pts = new (float X, float Y)[n];
        for (int g = 0; g < n; g++)
        {
            (float gx, float gy, float nx, float ny) = line[(g + n - 1) % n];
            (float hx, float hy, float px, float py) = line[g];
            // solving G + along·N = H + s·P for along by Cramer's rule; denom is the negated cross
            // product of the two directions, so near zero means nearly parallel lines with no
            // reliable crossing, and the whole trace fails
            float denom = nx * -py - -px * ny;
            if (MathF.Abs(denom) < .0001f)
            {
                return null;
            }
            // example: previous line through (0,0) heading (1,0), this one through (5,3) heading
            // (0,1): denom = -1, the numerator is 5·-1 - 0 = -5, along = 5, so the corner is (5,0)
            float along = ((hx - gx) * -py - -px * (hy - gy)) / denom;
            pts[g] = (gx + nx * along, gy + ny * along);
        }

        // the two diagonal extremes of the opaque pixels replace the first and sixth corners
        (int minX, int minY) = (-1, -1);
        (int maxX, int maxY) = (-1, -1);
        // hMin holds the largest x - y seen despite its name, hMax the largest y - x: the opaque
        // pixels reaching farthest toward the top-right and the bottom-left, matching guides 0 at
        // (72,0) and 5 at (8,80). with strict >, a tie keeps the first pixel in row order
        int hMin = int.MinValue, hMax = int.MinValue;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (rgba[(y * width + x) * 4 + 3] < 128)
                {
                    continue;
                }
                if (x - y > hMin)
                {
                    hMin = x - y; minX = x; minY = y;
                }
                if (y - x > hMax)
                {
                    hMax = y - x; maxX = x; maxY = y;
                }
            }
        }
        // minX stays -1 only when no pixel is opaque
        if (minX < 0)
        {
            return null;
        }
        // the +1 moves the first point to its pixel's right edge and the second to its pixel's
        // bottom edge, so both lie on the outline rather than at a pixel's top-left
        pts[0] = (minX + 1, minY);
        pts[5] = (maxX, maxY + 1);
        return pts;
    }

    // renders a named picture as size x size RGBA, with samples x samples supersampling per pixel
    public static (int W, int H, byte[] Rgba) Draw(string name, int size, int samples, bool off = false,
        (float X, float Y)[]? suit = null)
    {
        var shapes = Layers(name, suit);
        var rgba = new byte[size * size * 4];
        // pixels map onto the 64-unit canvas: with size 32 and samples 2, pixel 0's samples fall
        // at 0.5 and 1.5
        float scale = 64f / size;
        int perPixel = samples * samples;
        for (int py = 0; py < size; py++)
        {
            for (int px = 0; px < size; px++)
            {
                float r = 0, g = 0, b = 0, hit = 0;
                for (int sy = 0; sy < samples; sy++)
                {
                    for (int sx = 0; sx < samples; sx++)
                    {
                        float x = (px + (sx + .5f) / samples) * scale;
                        float y = (py + (sy + .5f) / samples) * scale;
                        // walking from the last layer down finds the topmost covering shape first
                        for (int i = shapes.Count - 1; i >= 0; i--)
                        {
                            if (shapes[i].Shape(x, y))
                            {
                                (byte cr, byte cg, byte cb) = shapes[i].Color;
                                r += cr; g += cg; b += cb; hit++;
                                break; // topmost layer under this sample wins
                            }
                        }
                    }
                }
                // a pixel that no sample hits keeps the array's zero bytes, fully transparent
                if (hit == 0)
                {
                    continue;
                }
                int i2 = ((py * size) + px) * 4;
                // color is averaged over the covering samples only, not premultiplied, and alpha
                // is the covered fraction: with samples 4, 8 hits of 16 give 127.5, which
                // MathF.Round's round-half-to-even makes 128
                r /= hit; g /= hit; b /= hit;
                // alpha is left as it is, so an off card keeps the same coverage
                if (off)
                {
                    // off cards: the same figure in gray at 42% of its luminance
                    float l = (0.299f * r + 0.587f * g + 0.114f * b) * 0.42f;
                    r = g = b = l;
                }
                rgba[i2] = (byte)MathF.Round(r);
                rgba[i2 + 1] = (byte)MathF.Round(g);
                rgba[i2 + 2] = (byte)MathF.Round(b);
                rgba[i2 + 3] = (byte)MathF.Round(hit / perPixel * 255);
            }
        }
        return (size, size, rgba);
    }

    static readonly (byte R, byte G, byte B) Orange = (230, 99, 16), Rim = (189, 82, 8), Dark = (206, 90, 8),
        Black = (8, 0, 0), Brown = (74, 33, 0), AlertRed = (220, 24, 24), AlertRim = (90, 0, 0), White = (255, 255, 255);

    /// <summary>
    /// a point test in canvas units, true when (x, y) lies inside; Draw calls each one at every
    /// sample position
    /// </summary>
    delegate bool Shape(float x, float y);

    // a card is a round plate with its figure on top; later layers cover earlier ones
    static List<(Shape Shape, (byte R, byte G, byte B) Color)> Layers(string name, (float X, float Y)[]? suit)
    {
        // the alert card has its own red plate, so it returns before the orange one is added
        if (name == Alert)
        {
            return
            [
                (Ellipse(1, 1, 63, 63), AlertRim), (Ellipse(5, 5, 59, 59), AlertRed),
                (RoundedRect(27, 11, 37, 40, 4), White), (Ellipse(27, 44, 37, 54), White)
            ];
        }
        var layers = new List<(Shape Shape, (byte R, byte G, byte B) Color)>
        {
            (Ellipse(1, 1, 63, 63), Rim), (Ellipse(4, 4, 60, 60), Orange) // the plate and its outline
        };
        switch (name)
        {
            case Suit when suit is { Length: >= 3 }:
                // the traced outline, scaled into the plate
                (float minX, float maxX) = (suit.Min(p => p.X), suit.Max(p => p.X));
                (float minY, float maxY) = (suit.Min(p => p.Y), suit.Max(p => p.Y));
                var hull = new (float X, float Y)[suit.Length];
                for (int i = 0; i < hull.Length; i++)
                {
                    // corners are stretched to fill x 11..53 and y 5..59 independently, so the
                    // figure fills the plate's box whatever its traced aspect
                    hull[i] = (11 + (suit[i].X - minX) * 42 / (maxX - minX), 5 + (suit[i].Y - minY) * 54 / (maxY - minY));
                }
                layers.Add((Polygon(hull), Black));
                break;
            case Ball:
                layers.Add((Ellipse(12, 12, 52, 52), Black));
                // 270 to 90 wraps past 0: with y pointing down, this arc runs from the top through
                // the right to the bottom
                layers.Add((Arc(25, 12, 41, 52, 270, 90, 2), Orange));
                layers.Add((Ellipse(14, 22, 30, 42), Brown));
                layers.Add((Ellipse(16, 25, 28, 39), Dark));
                layers.Add((Ellipse(18, 28, 26, 36), Rim));
                layers.Add((Ellipse(20, 30, 24, 34), Orange));
                layers.Add((Arc(14, 22, 30, 42, 120, 240, 1), Black));
                break;
            case Creature:
                layers.Add((Ellipse(17, 11, 47, 41), Black));
                layers.Add((RoundedRect(23, 34, 41, 52, 3), Black));
                layers.Add((Ellipse(21, 23, 30, 33), Orange));
                layers.Add((Ellipse(34, 23, 43, 33), Orange));
                layers.Add((Polygon(new (float X, float Y)[] { (32, 34), (35, 39), (29, 39) }), Orange));
                foreach (float hip in (float[])[27, 32, 37])
                {
                    layers.Add((Line(hip, 44, hip, 51, 1), Orange));
                }
                layers.Add((Line(23, 44, 41, 44, 1), Orange));
                break;
            case Radar:
                layers.Add((Ellipse(10, 10, 54, 54), Black));
                layers.Add((Ring(18, 18, 46, 46, 1), Dark));
                layers.Add((Line(32, 11, 32, 53, 1), Dark));
                layers.Add((Line(11, 32, 53, 32, 1), Dark));
                // 290 to 340 degrees lies between straight up and the right, around the sweep arm,
                // which points at about 317
                layers.Add((Pie(10, 10, 54, 54, 290, 340), Brown));
                layers.Add((Line(32, 32, 47, 18, 2), Orange)); // the sweep arm
                layers.Add((Ellipse(38, 36, 43, 41), Orange));
                layers.Add((Ellipse(21, 22, 25, 26), Orange));
                break;
            case Music:
                layers.Add((Polygon(new (float X, float Y)[] { (24, 18), (46, 12), (46, 18), (24, 24) }), Black));
                layers.Add((Rect(22, 18, 25, 44), Black));
                layers.Add((Rect(43, 12, 46, 38), Black));
                layers.Add((Ellipse(13, 39, 25, 49), Black));
                layers.Add((Ellipse(34, 33, 46, 43), Black));
                break;
            case Disc:
                layers.Add((Ellipse(9, 9, 55, 55), Black));
                layers.Add((Arc(14, 14, 50, 50, 200, 250, 2), Brown));
                break;
            case Discs3:
                // three discs 10 apart, each an orange rim, black face and orange hole; later
                // discs are drawn over the right side of earlier ones
                foreach (float x in (float[])[22, 32, 42])
                {
                    layers.Add((Ellipse(x - 13, 19, x + 13, 45), Orange));
                    layers.Add((Ellipse(x - 12, 20, x + 12, 44), Black));
                    layers.Add((Ellipse(x - 3, 29, x + 3, 35), Orange));
                }
                break;
            case Key:
                layers.Add((Ellipse(12, 22, 32, 42), Black));
                layers.Add((Ellipse(18, 28, 26, 36), Orange));
                layers.Add((Rect(30, 29, 54, 35), Black));
                layers.Add((Rect(44, 35, 48, 42), Black));
                layers.Add((Rect(50, 35, 54, 40), Black));
                break;
            case Lock:
                // body, shackle, keyhole
                layers.Add((RoundedRect(19, 30, 45, 52, 3), Black));
                // 180 to 360 is the upper half, so the ring becomes the shackle's curve; the two
                // lines join it to the body
                layers.Add((Arc(22, 12, 42, 40, 180, 360, 4), Black));
                layers.Add((Line(24, 26, 24, 31, 4), Black));
                layers.Add((Line(40, 26, 40, 31, 4), Black));
                layers.Add((Ellipse(29, 36, 35, 42), Orange));
                layers.Add((Rect(31, 40, 33, 47), Orange));
                break;
        }
        return layers;
    }

    // the shapes, as tests on a point of the 64-unit canvas
    static Shape Ellipse(float x0, float y0, float x1, float y1)
    {
        float cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, rx = (x1 - x0) / 2, ry = (y1 - y0) / 2;
        // bounds are inclusive: the midpoint of any side of the box gives exactly 1
        return (x, y) => Sq((x - cx) / rx) + Sq((y - cy) / ry) <= 1;
    }

    static Shape Ring(float x0, float y0, float x1, float y1, float w)
    {
        // the inner ellipse is inset by w on every side, so w is the band's thickness
        Shape outer = Ellipse(x0, y0, x1, y1), inner = Ellipse(x0 + w, y0 + w, x1 - w, y1 - w);
        return (x, y) => outer(x, y) && !inner(x, y);
    }

    static bool Within(float x, float y, float cx, float cy, float rx, float ry, float start, float end)
    {
        // the angle is taken after dividing by the radii, so it is measured as on a circle; y
        // grows downward, so 90 is straight below the center, 270 straight above, and degrees turn
        // clockwise on screen
        float a = MathF.Atan2((y - cy) / ry, (x - cx) / rx) * 180 / MathF.PI;
        if (a < 0)
        {
            a += 360;
        }
        // a range whose end is below start wraps past 0: 270 to 90 becomes 270 to 450, and a point
        // at 0 passes through a + 360 = 360
        if (end < start)
        {
            end += 360;
        }
        return a >= start && a <= end || a + 360 >= start && a + 360 <= end;
    }

    static Shape Arc(float x0, float y0, float x1, float y1, float start, float end, float w)
    {
        Shape ring = Ring(x0, y0, x1, y1, w);
        float cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, rx = (x1 - x0) / 2, ry = (y1 - y0) / 2;
        return (x, y) => ring(x, y) && Within(x, y, cx, cy, rx, ry, start, end);
    }

    static Shape Pie(float x0, float y0, float x1, float y1, float start, float end)
    {
        Shape e = Ellipse(x0, y0, x1, y1);
        float cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, rx = (x1 - x0) / 2, ry = (y1 - y0) / 2;
        return (x, y) => e(x, y) && Within(x, y, cx, cy, rx, ry, start, end);
    }

    static Shape Rect(float x0, float y0, float x1, float y1) => (x, y) => x >= x0 && x <= x1 && y >= y0 && y <= y1;

    static Shape RoundedRect(float x0, float y0, float x1, float y1, float r) => (x, y) =>
    {
        if (x < x0 || x > x1 || y < y0 || y > y1)
        {
            return false;
        }
        // the nearest point of the rectangle shrunk by r; inside that inner rectangle the distance
        // is 0, so only the corners are cut round to radius r
        float cx = Math.Clamp(x, x0 + r, x1 - r), cy = Math.Clamp(y, y0 + r, y1 - r);
        return Sq(x - cx) + Sq(y - cy) <= r * r;
    };

    static Shape Line(float x0, float y0, float x1, float y1, float w)
    {
        float dx = x1 - x0, dy = y1 - y0, len = MathF.Sqrt(dx * dx + dy * dy), ux = dx / len, uy = dy / len;
        return (x, y) =>
        {
            float px = x - x0, py = y - y0;
            // along is the projection onto the segment and across the perpendicular distance,
            // giving a band w wide with flat ends at both endpoints
            float along = px * ux + py * uy, across = MathF.Abs(px * uy - py * ux);
            return along >= 0 && along <= len && across <= w / 2;
        };
    }

    static Shape Polygon((float X, float Y)[] pts) => (x, y) =>
    {
        bool inside = false;
        // even-odd ray casting: a rightward ray from the point flips inside at each edge it
        // crosses, with j trailing i so the closing edge from last to first is tested too. the
        // straddle test is false for horizontal edges, so the division never meets a zero height
        for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
        {
            if (pts[i].Y > y != pts[j].Y > y && x < (pts[j].X - pts[i].X) * (y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
            {
                inside = !inside;
            }
        }
        return inside;
    };

    static float Sq(float v) => v * v;
}
