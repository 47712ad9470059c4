/*
 * Holds one labelled component of a shared label image and counts the pixels of its one-pixel-wide
 * skeleton. Component decodes its flat pixel indices into a bounding box, and At tests whether a
 * coordinate carries its Id. Thinning.Count copies the component into a padded box-sized grid and
 * repeatedly strips boundary pixels until nothing changes.
 */
using MphRead;

namespace MphRecomp.Frontend.Redraw;

/// <summary>A 4-connected component of solid pixels in a placement's mask.</summary>
internal sealed class Component
{
    /// <summary>
    /// Shared row-major label image indexed y * ImageW + x, which At compares against Id.
    /// </summary>
    public readonly int[] Labels;
    public readonly int Id;
    public readonly int ImageW;
    public readonly int ImageH;
    public readonly List<int> Pixels;
    public readonly int X0;
    public readonly int Y0;
    public readonly int X1;
    public readonly int Y1;

    public Component(int[] labels, int id, int w, int h, List<int> pixels)
    {
        Labels = labels;
        Id = id;
        ImageW = w;
        ImageH = h;
        Pixels = pixels;

        int minX = int.MaxValue;
        int minY = int.MaxValue;
        int maxX = -1;
        int maxY = -1;
        foreach (int pixel in pixels)
        {
            // Flat index decode, e.g. w = 10 and pixel 23 gives x = 3, y = 2.
            int x = pixel % w;
            int y = pixel / w;
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }
        X0 = minX;
        Y0 = minY;
        X1 = maxX;
        Y1 = maxY;
    }

    public bool At(int y, int x)
        => (uint)y < (uint)ImageH && (uint)x < (uint)ImageW && Labels[y * ImageW + x] == Id;
}

/// <summary>The pixel count of a component's one-pixel-wide skeleton.</summary>
internal static class Thinning
{
    // Zhang-Suen thinning over the component's bounding box (with a one-pixel border), then the
    // number of remaining skeleton pixels.
    public static int Count(Component c)
    {
        // Span plus one, plus a zero border on each side, e.g. X0 = 4 and X1 = 6 gives w = 5 with
        // pixels at px 1 to 3.
        int w = c.X1 - c.X0 + 3;
        int h = c.Y1 - c.Y0 + 3;
        byte[] ip = new byte[w * h];
        foreach (int pixel in c.Pixels)
        {
            int px = pixel % c.ImageW - c.X0 + 1;
            int py = pixel / c.ImageW - c.Y0 + 1;
            ip[py * w + px] = 1;
        }
        var del = new List<int>();
        bool changed = true;
        // Both sub-passes repeat until a full round deletes nothing.
        while (changed)
        {
            changed = false;
            for (int pass = 0; pass < 2; pass++)
            {
                del.Clear();
                // Scanning only the interior keeps neighbour reads in bounds and leaves the border
                // at zero.
                for (int py = 1; py < h - 1; py++)
                {
                    for (int px = 1; px < w - 1; px++)
                    {
                        int idx = py * w + px;
                        if (ip[idx] != 1)
                        {
                            continue;
                        }
                        // Neighbours run clockwise from p2 (north) to p9 (north-west).
                        int p2 = ip[idx - w];
                        int p3 = ip[idx - w + 1];
                        int p4 = ip[idx + 1];
                        int p5 = ip[idx + w + 1];
                        int p6 = ip[idx + w];
                        int p7 = ip[idx + w - 1];
                        int p8 = ip[idx - 1];
                        int p9 = ip[idx - w - 1];
                        int b = p2 + p3 + p4 + p5 + p6 + p7 + p8 + p9;
                        // Keeps endpoints (b = 1) and pixels buried inside the shape.
                        if (b is < 2 or > 6)
                        {
                            continue;
                        }
                        // Counts 0-to-1 steps around the ring; exactly one means removing the
                        // pixel cannot split the component.
                        int a = (p2 == 0 && p3 == 1 ? 1 : 0) + (p3 == 0 && p4 == 1 ? 1 : 0) +
                                (p4 == 0 && p5 == 1 ? 1 : 0) + (p5 == 0 && p6 == 1 ? 1 : 0) +
                                (p6 == 0 && p7 == 1 ? 1 : 0) + (p7 == 0 && p8 == 1 ? 1 : 0) +
                                (p8 == 0 && p9 == 1 ? 1 : 0) + (p9 == 0 && p2 == 1 ? 1 : 0);
                        if (a != 1)
                        {
                            continue;
                        }
                        // Pass 0 peels the south-east boundary and north-west corners, pass 1 the
                        // opposite sides.
                        bool cond0 = pass == 0 ? p2 * p4 * p6 == 0 : p2 * p4 * p8 == 0;
                        bool cond1 = pass == 0 ? p4 * p6 * p8 == 0 : p2 * p6 * p8 == 0;
                        if (cond0 && cond1)
                        {
                            del.Add(idx);
                        }
                    }
                }
                // Deletions are applied only after the whole scan, so every test in a pass sees
                // the same image.
                if (del.Count > 0)
                {
                    foreach (int index in del)
                    {
                        ip[index] = 0;
                    }
                    changed = true;
                }
            }
        }
        int skeletonCount = 0;
        // Cells hold only 0 or 1, so the sum is the skeleton's pixel count.
        foreach (byte px in ip)
        {
            skeletonCount += px;
        }
        return skeletonCount;
    }
}
