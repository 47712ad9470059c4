/*
 * Clips each view-space triangle at the near plane, projects it to pixel coordinates and
 * scan-converts it. For every covered pixel it calls a callback with the inverse depth and with
 * perspective-correct weights over the original three vertices. Clip hands Raster up to four
 * projected corners, and Raster fans them into triangles. The callers own the depth buffer and
 * decide what a pixel does.
 */
using System.Numerics;

namespace MphRecomp.Arenas;

// Both render paths share this rasteriser.
public static partial class ArenaThumbnail
{
    static readonly float Focal = 1f / MathF.Tan(0.47996554f);        // 1 / tan(27.5 degrees), y focal in NDC units.
    struct Corner
    {
        public float X, Y, Iz;
        public Vector3 W;
    }

    delegate void Pixel(int x, int y, float iz, Vector3 weights, bool backFacing);

    // Clips a view-space triangle against z = -near (Sutherland-Hodgman), carrying each corner's
    // barycentric weights, and projects the corners to pixels with their 1/z.
    static int Clip(Vector3 a, Vector3 b, Vector3 c, int w, int h, Span<Corner> output)
    {
        float near = 0.1f;
        Span<(Vector3 p, Vector3 wt)> input = stackalloc (Vector3, Vector3)[4];
        Span<(Vector3, Vector3)> raw = [(a, Vector3.UnitX), (b, Vector3.UnitY), (c, Vector3.UnitZ)];
        int m = 0;
        for (int i = 0; i < 3; i++)
        {
            var cur = raw[i];
            var next = raw[(i + 1) % 3];
            // Despite its name, curOut is true for a corner in front of the near plane, and that
            // corner is kept. Each edge crosses the plane at most once, so the clipped polygon has
            // at most four corners.
            bool curOut = cur.Item1.Z <= -near;
            bool nextOut = next.Item1.Z <= -near;
            if (curOut)
                input[m++] = cur;
            if (curOut != nextOut)
            {
                // t is where the edge meets z = -near. With a at z = -1 and b at z = 0.9, t = 0.9
                // / 1.9, about 0.47, so the new corner weighs (0.53, 0.47, 0).
                float t = (-near - cur.Item1.Z) / (next.Item1.Z - cur.Item1.Z);
                input[m++] = (cur.Item1 + (next.Item1 - cur.Item1) * t, cur.Item2 + (next.Item2 - cur.Item2) * t);
            }
        }
        for (int i = 0; i < m; i++)
        {
            var (x, y) = Project(input[i].Item1, w, h);
            output[i] = new Corner { X = x, Y = y, Iz = 1f / -input[i].Item1.Z, W = input[i].Item2 };
        }
        return m;
    }

    static (float x, float y) Project(Vector3 v, int w, int h)
    {
        float aspect = (float)w / h;
        // x is divided by the aspect so the horizontal scale matches the vertical one. Pixel y is
        // flipped so view-space up is the top row, and a point on the view axis lands at (w/2,
        // h/2).
        float nx = v.X * Focal / aspect / -v.Z;
        float ny = v.Y * Focal / -v.Z;
        return ((nx * 0.5f + 0.5f) * w, (0.5f - ny * 0.5f) * h);
    }

    // Cull: 1 drops back-facing triangles, 0 draws both sides.
    static void Raster(Vector3 a, Vector3 b, Vector3 c, int w, int h, int cull, Pixel pixel)
    {
        Span<Corner> corners = stackalloc Corner[4];
        int n = Clip(a, b, c, w, h, corners);
        if (n < 3)
            return;
        float area2 = 0;
        for (int i = 0; i < n; i++)
        {
            var u = corners[i];
            var v = corners[(i + 1) % n];
            area2 += u.X * v.Y - v.X * u.Y;
        }
        // area2 is twice the signed area of the clipped polygon in pixel space, where y runs down.
        // A positive sum is taken as facing away.
        bool backFacing = area2 > 0;
        if (cull == 1 && backFacing)
            return;
        for (int i = 1; i + 1 < n; i++)
        {
            var p = corners[0];
            var q = corners[i];
            var r = corners[i + 1];
            // Dividing the edge functions by this signed area makes all three weights non-negative
            // inside for either winding, so the inside test does not depend on orientation.
            float denom = (q.X - p.X) * (r.Y - p.Y) - (r.X - p.X) * (q.Y - p.Y);
            if (MathF.Abs(denom) < 1e-9f)
                continue;
            int xMin = Math.Max(0, (int)MathF.Floor(MathF.Min(p.X, MathF.Min(q.X, r.X))));
            int xMax = Math.Min(w - 1, (int)MathF.Ceiling(MathF.Max(p.X, MathF.Max(q.X, r.X))));
            int yMin = Math.Max(0, (int)MathF.Floor(MathF.Min(p.Y, MathF.Min(q.Y, r.Y))));
            int yMax = Math.Min(h - 1, (int)MathF.Ceiling(MathF.Max(p.Y, MathF.Max(q.Y, r.Y))));
            for (int py = yMin; py <= yMax; py++)
            {
                float cy = py + 0.5f;
                for (int px = xMin; px <= xMax; px++)
                {
                    float cx = px + 0.5f;
                    float wp = ((q.X - cx) * (r.Y - cy) - (r.X - cx) * (q.Y - cy)) / denom;
                    float wq = ((r.X - cx) * (p.Y - cy) - (p.X - cx) * (r.Y - cy)) / denom;
                    float wr = 1 - wp - wq;
                    if (wq < 0 || wr < 0 || wp < 0)
                        continue;
                    float iz = wp * p.Iz + wq * q.Iz + wr * r.Iz;
                    // Interpolating W*Iz and dividing by Iz undoes perspective. Halfway on screen
                    // between p at z = -1 and q at z = -4 gives iz = 0.625 and weights (0.8, 0.2,
                    // 0), not (0.5, 0.5, 0).
                    Vector3 weights = (wp * p.Iz * p.W + wq * q.Iz * q.W + wr * r.Iz * r.W) / iz; // perspective-correct weights
                    pixel(px, py, iz, weights, backFacing);
                }
            }
        }
    }
}
