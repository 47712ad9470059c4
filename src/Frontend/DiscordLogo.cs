/*
 * Turns the path data in Path into a white RGBA texture whose alpha is the mark's anti-aliased
 * coverage. Flatten parses the SVG-style commands into closed polylines, subdividing curves and
 * arcs into straight segments. Draw then scales and centres those points in place into a canvas Ss
 * times finer than the output. Coverage scanline-fills that canvas with the nonzero winding rule.
 * Draw box-averages each Ss by Ss block of samples into one output alpha, so the calls must run in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace MphRecomp.Frontend;

// the Discord wordmark's path, flattened into polygons and rasterized with supersampling into a
// white texture whose alpha is the mark's coverage, scaled to the requested height
internal static class DiscordLogo
{
    /// <summary>
    /// SVG path syntax mixing absolute and relative commands; any command letter Flatten does not
    /// handle makes Draw throw a FormatException.
    /// </summary>
    private const string Path = "M81.15,0c-1.2376,2.1973-2.3489,4.4704-3.3591,6.794-9.5975-1.4396-19.3718-1.4396-28.9945,0-.985-2.3236-2.1216-4.5967-3.3591-6.794-9.0166,1.5407-17.8059,4.2431-26.1405,8.0568C2.779,32.5304-1.6914,56.3725.5312,79.8863c9.6732,7.1476,20.5083,12.603,32.0505,16.0884,2.6014-3.4854,4.8998-7.1981,6.8698-11.0623-3.738-1.3891-7.3497-3.1318-10.8098-5.1523.9092-.6567,1.7932-1.3386,2.6519-1.9953,20.281,9.547,43.7696,9.547,64.0758,0,.8587.7072,1.7427,1.3891,2.6519,1.9953-3.4601,2.0457-7.0718,3.7632-10.835,5.1776,1.97,3.8642,4.2683,7.5769,6.8698,11.0623,11.5419-3.4854,22.3769-8.9156,32.0509-16.0631,2.626-27.2771-4.496-50.9172-18.817-71.8548C98.9811,4.2684,90.1918,1.5659,81.1752.0505l-.0252-.0505ZM42.2802,65.4144c-6.2383,0-11.4159-5.6575-11.4159-12.6535s4.9755-12.6788,11.3907-12.6788,11.5169,5.708,11.4159,12.6788c-.101,6.9708-5.026,12.6535-11.3907,12.6535ZM84.3576,65.4144c-6.2637,0-11.3907-5.6575-11.3907-12.6535s4.9755-12.6788,11.3907-12.6788,11.4917,5.708,11.3906,12.6788c-.101,6.9708-5.026,12.6535-11.3906,12.6535ZM168.8397,13.3144h37.696c9.0857,0,16.7722,1.4176,23.0594,4.2529,5.7886,2.4336,10.7039,6.5642,14.098,11.8473,3.1773,5.219,4.8055,11.2338,4.6947,17.3429.0698,6.1372-1.6218,12.1656-4.8743,17.3705-3.6281,5.4984-8.8163,9.7874-14.8989,12.3168-6.6647,3.0378-14.9265,4.5521-24.7854,4.5428h-34.9896V13.3144ZM203.4426,63.769c6.1216,0,10.8255-1.5281,14.1118-4.5843,3.3712-3.2692,4.9505-7.7222,4.9295-12.5239.018-4.4454-1.3802-8.5919-4.3909-11.7368-2.9457-2.9273-7.3781-4.3956-13.2972-4.4048h-11.7921v33.2498h10.4389ZM304.8351,80.8772c-4.9731-1.2461-9.7304-3.2338-14.1118-5.896v-16.0449c3.8252,2.7822,8.1322,4.8327,12.7034,6.0479,5.0007,1.5258,10.1955,2.321,15.4236,2.3612,1.8044.0963,3.6072-.2152,5.2747-.9113,1.1875-.6076,1.7812-1.3808,1.7812-2.1817.0257-.9045-.3242-1.7792-.9666-2.4164-1.1029-.8483-2.3974-1.4125-3.7696-1.6432l-11.5987-2.6097c-6.6463-1.5465-11.364-3.6868-14.1532-6.4207-2.831-2.8554-4.3338-6.7677-4.1424-10.7841-.0466-3.6001,1.2648-7.0857,3.6729-9.7623,2.8551-3.0202,6.4556-5.2348,10.4389-6.4207,5.126-1.6112,10.4794-2.3806,15.8516-2.2783,5.015-.0471,10.0161.5374,14.885,1.7398,3.9328.9318,7.7095,2.4295,11.2121,4.4462v15.1888c-3.2847-1.9057-6.8158-3.3506-10.4941-4.2943-3.9853-1.0686-8.0941-1.6071-12.2201-1.6017-6.0571,0-9.0857,1.031-9.0857,3.093-.0206.9388.5235,1.7985,1.3808,2.1817,1.6549.7036,3.3889,1.2044,5.1642,1.4913l9.6656,1.7398c6.2781,1.1046,10.959,3.0378,14.0428,5.7994s4.6303,6.8028,4.6395,12.1235c.0999,5.6933-2.8276,11.0123-7.6911,13.9737-5.0905,3.4152-12.3582,5.1182-21.8029,5.109-5.4311.0084-10.8411-.6737-16.1002-2.0298ZM373.2677,78.8474c-5.1675-2.3744-9.5228-6.2159-12.5239-11.0464-2.7994-4.7371-4.2331-10.1566-4.1424-15.6583-.0834-5.4984,1.4273-10.9033,4.3495-15.5617,3.1147-4.7547,7.5487-8.4976,12.7586-10.7703,6.3346-2.7602,13.197-4.0987,20.1045-3.9215,9.6656,0,17.6881,2.0298,24.0674,6.0893v17.7157c-2.4269-1.6315-5.0782-2.9013-7.8706-3.7696-3.126-.9868-6.3877-1.4761-9.6656-1.4498-5.9927,0-10.6828,1.0954-14.0704,3.2863-4.7612,2.6573-6.4668,8.6712-3.8095,13.4324.8658,1.5513,2.1342,2.8403,3.6714,3.731,3.2863,2.2185,8.0547,3.3277,14.3051,3.3277,3.2263.0077,6.4362-.4575,9.5275-1.3808,2.8197-.8085,5.5283-1.9634,8.0639-3.4382v17.122c-7.4714,4.3561-16.0008,6.5637-24.6474,6.3793-6.9299.1891-13.8114-1.2089-20.1182-4.0872ZM441.949,78.8474c-5.2255-2.3861-9.6579-6.2195-12.7724-11.0464-2.9351-4.7259-4.4585-10.1922-4.3909-15.755-.0938-5.4969,1.4334-10.8997,4.3909-15.5341,3.131-4.7042,7.5442-8.413,12.7172-10.6874,12.7067-5.1553,26.9224-5.1553,39.6291,0,5.1526,2.2571,9.5478,5.9477,12.662,10.6322,2.9377,4.6515,4.4496,10.0611,4.3495,15.5617.0686,5.5572-1.4396,11.02-4.3495,15.755-3.0805,4.8302-7.4922,8.6665-12.7034,11.0464-12.6216,5.4128-26.9108,5.4128-39.5324,0v.0276ZM471.3187,61.6978c2.4137-2.4917,3.6925-5.8688,3.5349-9.3342.1688-3.4345-1.114-6.7817-3.5349-9.2238-2.6241-2.4065-6.1113-3.6469-9.6656-3.4382-3.5512-.1868-7.0301,1.0508-9.6656,3.4382-2.4114,2.4472-3.6883,5.7922-3.521,9.2238-.1564,3.4627,1.1166,6.8376,3.521,9.3342,2.6107,2.4366,6.0995,3.7075,9.6656,3.521,3.5693.2077,7.0662-1.0662,9.6656-3.521ZM556.6247,25.4655v20.9054c-2.8855-1.7219-6.2118-2.5619-9.569-2.4164-5.1504,0-9.1271,1.5741-11.8887,4.6947s-4.1424,7.9672-4.1424,14.5399v17.7848h-23.6808V24.4299h23.1975v17.9505c1.2887-6.5726,3.3692-11.4193,6.2412-14.5399,2.818-3.1056,6.9108-4.7373,11.0464-4.6947,3.0644-.0065,6.1462.7207,8.7958,2.3197ZM635.303,11.3813v69.5925h-23.6808v-12.7034c-1.7859,4.5225-4.9942,8.3415-9.1409,10.8807-4.5777,2.6081-9.7844,3.9073-15.0508,3.7558-4.9558.1154-9.834-1.2448-14.0152-3.9077-4.0491-2.6304-7.2746-6.3488-9.3066-10.7288-2.2171-4.8348-3.3213-10.1054-3.2311-15.4236-.156-5.514,1.0186-10.9844,3.4244-15.9483,2.2114-4.5467,5.6625-8.3759,9.9556-11.0464,4.4131-2.6736,9.4912-4.0472,14.6503-3.9629,11.2674,0,18.8387,4.8973,22.7142,14.6918V11.3813h23.6808ZM608.1425,61.3664c2.4403-2.4019,3.7583-5.7192,3.6315-9.1409.1037-3.3205-1.218-6.5267-3.6315-8.8095-5.5847-4.5468-13.5947-4.5468-19.1794,0-2.4067,2.3349-3.707,5.5831-3.5763,8.9338-.1227,3.3818,1.1916,6.6575,3.6177,9.0167,2.5628,2.3823,5.9772,3.6316,9.4723,3.4658,3.5576.1965,7.0435-1.0534,9.6656-3.4658ZM268.3542,9.2411c6.5202,0,11.8059,4.7478,11.8059,10.6046s-5.2857,10.6046-11.8059,10.6046-11.8059-4.7478-11.8059-10.6046,5.2857-10.6046,11.8059-10.6046ZM256.5345,37.7547c7.5551,3.1753,16.0705,3.1753,23.6256,0v43.5229h-23.6256v-43.5229Z";
    // the path's own units, its bounding box running from {0,0} to {W,H}; drawn height is
    // given instead, with the width falling out of that
    private const float ViewW = 635.303f, ViewH = 96f;
    internal const int TexelsHigh = 42;
    // samples per rendered texel per axis: 4 gives 16 coverage values per texel
    private const int Ss = 4;
    /// <summary>
    /// Returns row-major RGBA bytes, four per texel; texels must exceed 2, or the scale goes to
    /// zero or negative. For texels = 42: unit = 40·4/96 ≈ 1.667 samples per path unit, and bw =
    /// ceil(635.303·40/96) + 2 = ceil(264.71) + 2 = 267, bh = 42.
    /// </summary>
    internal static (int Width, int Height, byte[] Pixels) Draw(int texels)
    {
        // the canvas runs one texel past the mark on every side; it is exactly the height
        // asked for, and as wide as the mark's scaled width plus that margin
        float unit = (texels - 2) * Ss / ViewH;
        int bw = (int)MathF.Ceiling(ViewW * (texels - 2) / ViewH) + 2, bh = texels;
        // Centres the scaled mark in the sample grid; with texels = 42, oy = (168 − 160)/2 = 4
        // samples (exactly one texel) and ox = (1068 − 1058.84)/2 ≈ 4.58.
        float ox = (bw * Ss - ViewW * unit) / 2f, oy = (bh * Ss - ViewH * unit) / 2f;
        var shapes = Flatten(Path);
        // Rewrites the flattened points in place from path units into sample coordinates, which is
        // the space Coverage works in.
        foreach (var s in shapes) for (int i = 0; i < s.Count; i++) s[i] = new Vector2(s[i].X * unit + ox, s[i].Y * unit + oy);
        var cov = Coverage(shapes, bw * Ss, bh * Ss);
        var px = new byte[bw * bh * 4];
        for (int y = 0; y < bh; y++) for (int x = 0; x < bw; x++)
        {
            float sum = 0;
            // Adds the Ss·Ss sample coverages under this texel; each lies in 0..1, so dividing by
            // 16 below gives the covered fraction.
            for (int dy = 0; dy < Ss; dy++) for (int dx = 0; dx < Ss; dx++) sum += cov[(y * Ss + dy) * (bw * Ss) + x * Ss + dx];
            int o = (y * bw + x) * 4;
            // The colour is fixed at white, so only the alpha carries the shape; the clamp only
            // absorbs float rounding past 0..1.
            px[o] = px[o + 1] = px[o + 2] = 255;
            px[o + 3] = (byte)MathF.Round(Math.Clamp(sum / (Ss * Ss), 0, 1) * 255);
        }
        return (bw, bh, px);
    }
    /// <summary>
    /// Returns one polyline per subpath, starting at its moveto point. Closing edges are not
    /// appended, because Coverage wraps each polyline's last point back to its first.
    /// </summary>
    private static List<List<Vector2>> Flatten(string d)
    {
        var shapes = new List<List<Vector2>>();
        List<Vector2> cur = null;
        // Separators are spaces, commas and any other whitespace; none are required between
        // numbers.
        int p = 0; void Skip() { while (p < d.Length && (d[p] == ' ' || d[p] == ',' || char.IsWhiteSpace(d[p]))) p++; }
        // Reads an optional sign, digits with at most one dot and an optional exponent, so packed
        // text like ".9092-.6567" splits into 0.9092 and −0.6567. An empty match makes float.Parse
        // throw.
        float Num() { Skip(); int s = p; if (p < d.Length && (d[p] == '-' || d[p] == '+')) p++; bool dot = false;
            while (p < d.Length && (char.IsDigit(d[p]) || d[p] == '.' && !dot)) { if (d[p] == '.') dot = true; p++; }
            if (p < d.Length && (d[p] == 'e' || d[p] == 'E')) { p++; if (p < d.Length && (d[p] == '-' || d[p] == '+')) p++; while (p < d.Length && char.IsDigit(d[p])) p++; }
            return float.Parse(d.AsSpan(s, p - s), NumberStyles.Float, CultureInfo.InvariantCulture); }
        // A flag is exactly one character, so packed arc flags such as "01" read as two flags.
        Vector2 Pair() => new(Num(), Num()); bool Flag() { Skip(); return d[p++] == '1'; }
        // pos is the current point, b the current subpath's start (restored by Z), and ctrl the
        // last cubic's second control point, which S reflects.
        Vector2 pos = default, b = default, ctrl = default;
        // When no subpath is open, as after Z, the next point starts a new polyline at pos.
        void To(Vector2 q) { if (cur is null) shapes.Add(cur = [pos]); cur.Add(q); pos = q; }
        // The segment count is the control-polygon length in path units times 8, clamped to 4..64;
        // a polygon 2 units long gives 16 segments, and anything 8 units or longer gives 64.
        void Cubic(Vector2 c1, Vector2 c2, Vector2 e) { int n = Math.Clamp((int)MathF.Ceiling(((c1 - pos).Length() + (c2 - c1).Length() + (e - c2).Length()) * 8), 4, 64);
            // Evaluates the Bernstein form from the start point captured before To moves pos, and
            // uses e exactly for the last step so no rounding drift accumulates.
            var a = pos; for (var i = 1; i <= n; i++) { float t = (float)i / n, u = 1 - t; To(i == n ? e : u * u * u * a + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * e); } ctrl = c2; }
        // Converts the endpoint arc form to a centre and an angle range, then samples points along
        // the rotated ellipse.
        void Arc(float rx, float ry, float rot, bool large, bool sweep, Vector2 e)
        {
            rx = MathF.Abs(rx); ry = MathF.Abs(ry);
            // A zero radius or a zero-length arc degenerates to a straight line to e.
            if (rx == 0 || ry == 0 || e == pos) { To(e); return; }
            float rad = rot * MathF.PI / 180, cos = MathF.Cos(rad), sin = MathF.Sin(rad);
            float dx = (pos.X - e.X) / 2, dy = (pos.Y - e.Y) / 2, x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;
            // When the radii are too small to span both endpoints (lam > 1), both are scaled up
            // uniformly until the ellipse just reaches them.
            float lam = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry); if (lam > 1) { rx *= MathF.Sqrt(lam); ry *= MathF.Sqrt(lam); }
            float w = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1, den = rx * rx * y1 * y1 + ry * ry * x1 * x1;
            // The sign picks which of the two possible centres fits the large-arc and sweep flags;
            // Max(0, …) stops rounding after the radius scaling from producing a NaN.
            float coef = (large == sweep ? -1 : 1) * MathF.Sqrt(MathF.Max(0, w / den));
            float cx1 = coef * rx * y1 / ry, cy1 = -coef * ry * x1 / rx;
            float ox = cos * cx1 - sin * cy1 + (pos.X + e.X) / 2, oy = sin * cx1 + cos * cy1 + (pos.Y + e.Y) / 2;
            float ux = (x1 - cx1) / rx, uy = (y1 - cy1) / ry, vx = (-x1 - cx1) / rx, vy = (-y1 - cy1) / ry;
            float a0 = MathF.Atan2(uy, ux), dA = MathF.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
            // Forces the angle delta to run in the direction sweep asks for, going the long way
            // round when needed.
            if (!sweep && dA > 0) dA -= 2 * MathF.PI; else if (sweep && dA < 0) dA += 2 * MathF.PI;
            int n = Math.Clamp((int)MathF.Ceiling(MathF.Abs(dA) * MathF.Max(rx, ry) * 8), 2, 64);
            for (var i = 1; i <= n; i++) { float a = a0 + dA * i / n; To(i == n ? e : new Vector2(ox + cos * rx * MathF.Cos(a) - sin * ry * MathF.Sin(a), oy + sin * rx * MathF.Cos(a) + cos * ry * MathF.Sin(a))); }
        }
        // c persists so that bare numbers repeat the last command. e holds the previous command in
        // upper case, and S checks it before reflecting.
        char c = 'M', e = ' ';
        while (true) { Skip(); if (p >= d.Length) break; if (char.IsLetter(d[p])) c = d[p++];
            // The offset is captured once per command, so all points of a relative curve are
            // measured from the same start point.
            bool rel = char.IsLower(c); var o = rel ? pos : Vector2.Zero; char u = char.ToUpperInvariant(c);
            switch (u)
            {
                // After a moveto, further coordinate pairs are implicit linetos, matching the
                // moveto's relative or absolute case.
                case 'M': pos = b = o + Pair(); shapes.Add(cur = [pos]); c = rel ? 'l' : 'L'; break;
                case 'L': To(o + Pair()); break;
                case 'H': To(new Vector2((rel ? pos.X : 0) + Num(), pos.Y)); break;
                case 'V': To(new Vector2(pos.X, (rel ? pos.Y : 0) + Num())); break;
                case 'C': { Vector2 c1 = o + Pair(), c2 = o + Pair(), q = o + Pair(); Cubic(c1, c2, q); break; }
                // Reflects the previous second control point only when a C or S came just before;
                // otherwise the first control point is the current point.
                case 'S': { bool fl = e is 'C' or 'S'; Vector2 c1 = fl ? 2 * pos - ctrl : pos, c2 = o + Pair(), q = o + Pair(); Cubic(c1, c2, q); break; }
                // Raises the quadratic to a cubic by placing each control point two thirds of the
                // way from its endpoint towards q1.
                case 'Q': { Vector2 q1 = o + Pair(), q = o + Pair(); Cubic(pos + 0.6666667f * (q1 - pos), q + 0.6666667f * (q1 - q), q); ctrl = q1; break; }
                case 'A': { float rx = Num(), ry = Num(), rot = Num(); bool large = Flag(), sweep = Flag(); Arc(rx, ry, rot, large, sweep, o + Pair()); break; }
                // No closing point is added; ending the polyline is enough, since Coverage closes
                // it by wrapping.
                case 'Z': pos = b; cur = null; break;
                default: throw new FormatException($"path command '{c}'");
            } e = u;
        }
        return shapes;
    }
    /// <summary>
    /// Returns one value per sample, in 0..1. Each sample row is scanned at Ss sub-rows, and each
    /// sub-row adds its exact horizontal span overlap divided by Ss.
    /// </summary>
    private static float[] Coverage(List<List<Vector2>> shapes, int w, int h)
    {
        var cov = new float[w * h];
        var xs = new List<(float X, int D)>();
        for (int row = 0; row < h; row++) for (var s = 0; s < Ss; s++)
        {
            // Each sub-row sits at the centre of one of Ss equal bands inside the sample row.
            float y = row + (s + 0.5f) / Ss;
            xs.Clear();
            foreach (var sh in shapes) for (var i = 0; i < sh.Count; i++)
            {
                // The modulo supplies each polyline's closing edge from its last point back to its
                // first.
                var a = sh[i]; var b = sh[(i + 1) % sh.Count];
                // The half-open test counts a shared vertex only once and skips horizontal edges.
                // Downward edges add +1 to the winding and upward edges add −1.
                if (a.Y <= y && b.Y > y) xs.Add((a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X), 1));
                else if (b.Y <= y && a.Y > y) xs.Add((a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X), -1));
            }
            xs.Sort((p, q) => p.X.CompareTo(q.X));
            int wind = 0;
            for (var i = 0; i + 1 < xs.Count; i++)
            {
                // Nonzero winding: the gap up to the next crossing is filled while the running sum
                // is nonzero, so an oppositely wound inner loop cuts a hole.
                wind += xs[i].D;
                if (wind == 0) continue;
                float lo = Math.Clamp(xs[i].X, 0, w), hi = Math.Clamp(xs[i + 1].X, 0, w);
                // Edge pixels get fractional coverage; for lo = 3.25 and hi = 5.5, column 3 gets
                // 0.75, column 4 gets 1 and column 5 gets 0.5, each divided by Ss.
                for (var x = (int)lo; x < w && x < hi; x++) { float seg = MathF.Min(x + 1f, hi) - MathF.Max(x, lo); if (seg > 0) cov[row * w + x] += seg / Ss; }
            }
        }
        return cov;
    }
}
