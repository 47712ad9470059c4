/*
 * Resolves thumbnail PNGs for import rows and draws two small pictures straight into RGBA buffers.
 * `ImportRenders.For` caches one answer per asset folder (or per arena name) in `s_known`. When a
 * PNG is missing and the host renders, it queues one job per folder. The host drains jobs with
 * `TryTake`, renders them, and reports back through `Finished`, which stores the result and clears
 * the pending mark. `Forget` drops cached answers so they are looked up again, but keeps those
 * still in flight. `LicenseDoorPicture` and `ImportPillPicture` each rasterize a glyph with 8x8
 * supersampling per pixel and return width, height and the RGBA bytes.
 */
namespace MphRecomp.Frontend;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

/// <summary>
/// A queued thumbnail render: the row's name, its asset folder, the PNG to write, whether it shows as a
/// ball, and whether the asset is a native body.
/// </summary>
public sealed record ImportRenderJob(string Name, string Folder, string Png, bool Ball, bool Native = false);

public static class ImportRenders {
    private const string BodyLook = "_4";
    /// <summary>
    /// Keys are asset folder paths, or "arena " plus the name for arenas; an empty string caches
    /// that there is no PNG, so the disk is not checked again until `Forget`.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> s_known = new ConcurrentDictionary<string, string>(); // PNG path, "" = none
    /// <summary>
    /// Only the keys matter; a folder is present from the moment its job is queued until `Finished`
    /// removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> s_pending = new ConcurrentDictionary<string, bool>();   // queued or in flight
    private static readonly ConcurrentQueue<ImportRenderJob> s_jobs = new ConcurrentQueue<ImportRenderJob>();
    public const int BodyW = 384;
    public const int BodyH = 576;
    public const int BallSize = 384;

    /// <summary>
    /// While false, `For` never queues a job, so missing thumbnails just stay null.
    /// </summary>
    public static bool HostRenders { get; set; }

    public static string RendersDir(string root) {
        return Path.Combine(root, "import", "renders");
    }

    /// <summary>
    /// The row's thumbnail PNG, or null while there is none; a missing one is queued for rendering when the
    /// host renders, and pending is on while that render is queued or in flight.
    /// </summary>
    public static string For(string root, Import.ImportItemInfo item, out bool pending) {
        pending = false;
        // Rows that are not imported, or a null root, get no thumbnail and are never cached.
        if (root == null || !ImportGames.Imported(item)) {
            return null;
        }
        if (item.Kind == "arenas") {
            return Arena(item.Name);
        }
        bool drone = item.Kind == "bodies" && IsDrone(item.Name);
        if (item.Kind != "hd" && !drone) {
            return null;
        }
        string dir = Path.Combine(root, drone ? "bodies" : "hd", item.Name);
        // After a job is queued the cached value is "", so later calls return null with pending on
        // until `Finished` stores the real path.
        if (s_known.TryGetValue(dir, out string known)) {
            pending = s_pending.ContainsKey(dir);
            return known.Length > 0 ? known : null;
        }
        string asset = null;
        // Drones look for their native body binary, HD rows for their first .dae file; an
        // unreadable folder is logged and treated as having no asset.
        try {
            asset = drone
                ? (File.Exists(Campaign.NativeBody.BinPath(dir)) ? Campaign.NativeBody.BinPath(dir) : null)
                : (Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.dae").FirstOrDefault() : null);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
            Console.Error.WriteLine($"import render: {dir} unreadable ({ex.Message})");
        }
        if (asset == null) {
            // With no asset, the empty answer stays cached, so nothing is queued until `Forget`
            // clears it.
            s_known[dir] = "";
            return null;
        }
        bool ball = drone || ImportGames.IsBall(item);
        // The suffix tells drone, ball and body renders apart, so a row whose ball flag changes
        // gets a different file name.
        string key = drone ? "_h" : ball ? "_e" : BodyLook;
        string thumbs = RendersDir(root);
        // The asset's last write time in hex is part of the name, e.g. name "X" with ticks 0x1f as
        // a ball gives "X_1f_e.png". A newer asset therefore points at a new PNG and the stale one
        // is ignored.
        string png = Path.Combine(thumbs, $"{item.Name}_{File.GetLastWriteTimeUtc(asset).Ticks:x}{key}.png");
        if (File.Exists(png)) {
            s_known[dir] = png;
            return png;
        }
        // Caching "" before queuing makes repeat calls return from the cache instead of probing
        // the disk again.
        s_known[dir] = "";
        // `TryAdd` succeeds for only one caller per folder, so concurrent lookups queue at most
        // one job for it.
        if (HostRenders && s_pending.TryAdd(dir, true)) {
            s_jobs.Enqueue(new ImportRenderJob(item.Name, dir, png, ball, drone));
            pending = true;
        }
        return null;
    }

    public static string For(string root, Import.ImportItemInfo item) {
        return For(root, item, out _);
    }

    /// <summary>Only the drones among the bodies get a rendered thumbnail.</summary>
    private static bool IsDrone(string name) {
        return name == MP1ChargerDrone || name == MP1BoostDrone;
    }

    private const string MP1ChargerDrone = "MP1AlphaDrone";
    private const string MP1BoostDrone = "MP1GammaDrone";

    /// <summary>The arena's <c>thumb.png</c> from its HD folder, cached by name.</summary>
    private static string Arena(string name) {
        string key = "arena " + name;
        if (s_known.TryGetValue(key, out string known)) {
            return known.Length > 0 ? known : null;
        }
        Arenas.EchoesArena.EnsureRegistered();
        Arenas.EchoesArena.Def room = Arenas.EchoesArena.Find(name);
        string dir = room == null ? null : Arenas.EchoesArena.HdDir(room.Room);
        string path = dir == null ? null : Path.Combine(dir, "thumb.png");
        string png = path != null && File.Exists(path) ? path : "";
        s_known[key] = png;
        return png.Length > 0 ? png : null;
    }

    /// <summary>Takes the next queued render, if any.</summary>
    public static bool TryTake(out ImportRenderJob job) {
        if (s_jobs.TryDequeue(out ImportRenderJob next)) {
            job = next;
            return true;
        }
        job = default;
        return false;
    }

    public static void Finished(ImportRenderJob job, bool ok) {
        // A render reported as ok but with no file on disk is cached as none.
        s_known[job.Folder] = ok && File.Exists(job.Png) ? job.Png : "";
        // The result is stored before the pending mark is cleared, so a caller that sees pending
        // off already finds the final answer.
        s_pending.TryRemove(job.Folder, out _);
    }

    /// <summary>
    /// The import changed under the menu: forget every resolution that is not in flight so the icons
    /// re-derive from what is on disk now. The PNGs stay.
    /// </summary>
    public static void Forget() {
        // Arena entries have no pending mark, so they are always dropped; folders still in flight
        // keep their "" until `Finished`.
        foreach (string folder in s_known.Keys) {
            if (!s_pending.ContainsKey(folder)) {
                s_known.TryRemove(folder, out _);
            }
        }
    }
}

/// <summary>
/// A 128x128 picture of three stars inside a ring, rasterized directly into an RGBA buffer with 8x8
/// supersampling per pixel.
/// </summary>
internal static class LicenseDoorPicture {
    public const string Key = "hunter license door";
    public const int Size = 128;
    private const int Samples = 8;
    /// <summary>
    /// Centre and radii of the ring in pixels; the ring is the band 31.5 to 35.5 from the centre.
    /// </summary>
    private const float CX = 36.5f;
    private const float CY = 37.5f;
    private const float RingOuter = 35.5f;
    private const float RingInner = 31.5f;

    private static readonly (byte R, byte G, byte B) Orange = (230, 99, 8);
    private static readonly (byte R, byte G, byte B) Light = (247, 148, 0);
    private static readonly (byte R, byte G, byte B) Rim = (189, 82, 16);
    private static readonly (byte R, byte G, byte B) Darker = (132, 57, 8);

    /// <summary>A filled triangle in one color.</summary>
    private readonly struct Tri {
        public readonly float Ax, Ay, Bx, By, Cx, Cy;
        public readonly (byte R, byte G, byte B) Color;

        public Tri((float X, float Y) a, (float X, float Y) b, (float X, float Y) c, (byte R, byte G, byte B) color) {
            (Ax, Ay) = a; (Bx, By) = b; (Cx, Cy) = c; Color = color;
        }

        /// <summary>
        /// Signed-area test against each edge: the point is inside unless the signs disagree.
        /// Points on an edge count as inside, and either winding order works.
        /// </summary>
        public bool Contains(float x, float y) {
            float d1 = (x - Bx) * (Ay - By) - (Ax - Bx) * (y - By);
            float d2 = (x - Cx) * (By - Cy) - (Bx - Cx) * (y - Cy);
            float d3 = (x - Ax) * (Cy - Ay) - (Cx - Ax) * (y - Ay);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }
    }

    /// <summary>
    /// Ten points alternate between radius r and 0.42r, starting straight up (y grows downward).
    /// Each outer point gets two triangles from the centre: from the previous inner point in the
    /// lit color, and to the next inner point in the shade. So for i=0 the lit triangle uses pts[9]
    /// and pts[0], and the shaded one uses pts[0] and pts[1].
    /// </summary>
    private static void Star(System.Collections.Generic.List<Tri> tris, float cx, float cy, float r,
                             (byte R, byte G, byte B) lit, (byte R, byte G, byte B) shade) {
        const int points = 5;
        var pts = new (float X, float Y)[points * 2];
        for (int i = 0; i < points * 2; i++) {
            float angle = -MathF.PI / 2 + i * MathF.PI / points;
            float rr = i % 2 == 0 ? r : r * 0.42f;
            pts[i] = (cx + rr * MathF.Cos(angle), cy + rr * MathF.Sin(angle));
        }
        for (int i = 0; i < points * 2; i += 2) {
            tris.Add(new Tri((cx, cy), pts[(i + points * 2 - 1) % (points * 2)], pts[i], lit));
            tris.Add(new Tri((cx, cy), pts[i], pts[(i + 1) % (points * 2)], shade));
        }
    }

    /// <summary>The picture, RGBA rows top to bottom: two back stars, a front star and the ring.</summary>
    public static (int Width, int Height, byte[] Rgba) Draw() {
        var tris = new System.Collections.Generic.List<Tri>();
        // Order matters: the sampling loop takes the last matching triangle, so the front star
        // added third covers the two back stars.
        Star(tris, 21.5f, 44.5f, 14.5f, Rim, Darker);
        Star(tris, 51.5f, 44.5f, 14.5f, Rim, Darker);
        Star(tris, CX, 35.5f, 21.5f, Light, Orange);

        var rgba = new byte[Size * Size * 4];
        for (int py = 0; py < Size; py++) {
            for (int px = 0; px < Size; px++) {
                float dx = px + 0.5f - CX, dy = py + 0.5f - CY;
                // Every star lies within the ring, so pixels whose centre is more than RingOuter+1
                // away cannot be touched. The extra 1 keeps edge pixels whose samples still reach
                // the ring.
                if (dx * dx + dy * dy > (RingOuter + 1) * (RingOuter + 1)) {
                    continue;
                }
                int r = 0, g = 0, b = 0, hit = 0;
                for (int sy = 0; sy < Samples; sy++) {
                    for (int sx = 0; sx < Samples; sx++) {
                        float x = px + (sx + 0.5f) / Samples, y = py + (sy + 0.5f) / Samples;
                        (byte r, byte g, byte b)? color = null;
                        // Scanning from the end gives the most recently added triangle priority.
                        for (int i = tris.Count - 1; i >= 0; i--) {
                            if (tris[i].Contains(x, y)) {
                                color = tris[i].Color;
                                break;
                            }
                        }
                        // The ring only shows where no star triangle covers the sample.
                        if (color == null) {
                            float d2 = (x - CX) * (x - CX) + (y - CY) * (y - CY);
                            if (d2 <= RingOuter * RingOuter && d2 >= RingInner * RingInner) {
                                color = Orange;
                            }
                        }
                        // The pattern matches only a non-null color and deconstructs it.
                        if (color is var (cr, cg, cb)) {
                            r += cr;
                            g += cg;
                            b += cb;
                            hit++;
                        }
                    }
                }
                // Pixels with no covered sample stay fully transparent zeros.
                if (hit == 0) {
                    continue;
                }
                int i2 = (py * Size + px) * 4;
                // Color is averaged over covered samples only, and alpha carries the coverage: 48
                // of 64 samples gives alpha 191.
                rgba[i2] = (byte)(r / hit);
                rgba[i2 + 1] = (byte)(g / hit);
                rgba[i2 + 2] = (byte)(b / hit);
                rgba[i2 + 3] = (byte)(hit * 255 / (Samples * Samples));
            }
        }
        return (Size, Size, rgba);
    }
}

/// <summary>
/// The pill texture with a glyph carved into it: a disc with a hole and a highlight arc, and an arrow
/// pointing down into a tray.
/// </summary>
internal static class ImportPillPicture {
    public const string Key = "import games pill";
    private const int Samples = 8;
    private const float DiscX = 16.5f, DiscY = 16f;
    private const float DiscR = 11.5f, HoleR = 2.8f;
    private const float ShineR0 = 5.6f, ShineR1 = 7.2f;
    private const float ArrowX = 47f;
    private const float ShaftW = 6f, ShaftTop = 4f, HeadTop = 11f, HeadW = 16f, HeadTip = 19f;
    private const float TrayX0 = 37.5f, TrayX1 = 56.5f, TrayTop = 17.5f, TrayBottom = 26.5f;
    private const float TrayWall = 3.5f, TrayFloor = 3.5f, TrayCorner = 2.5f;

    private static readonly (byte R, byte G, byte B) Orange = (230, 99, 16);
    private static readonly (byte R, byte G, byte B) Black = (0, 0, 0);

    /// <summary>
    /// True where a point, in texel coordinates, is inside the glyph. The glyph is a disc minus its
    /// hole and an arc between radii 5.6 and 7.2 at -165 to -105 degrees (upper left, since y grows
    /// downward). It also includes an arrow whose head narrows from 16 wide at y 11 to a point at y
    /// 19, and a U-shaped tray.
    /// </summary>
    private static bool Glyph(float x, float y) {
        float dx = x - DiscX, dy = y - DiscY, r2 = dx * dx + dy * dy;
        if (r2 <= DiscR * DiscR) {
            if (r2 <= HoleR * HoleR) {
                return false;
            }
            // The highlight arc cut out of the disc.
            float ang = MathF.Atan2(dy, dx) * 180 / MathF.PI;
            if (r2 >= ShineR0 * ShineR0 && r2 <= ShineR1 * ShineR1 && ang >= -165 && ang <= -105) {
                return false;
            }
            return true;
        }
        if (MathF.Abs(x - ArrowX) <= ShaftW / 2 && y >= ShaftTop && y <= HeadTop) {
            return true;
        }
        if (y >= HeadTop && y <= HeadTip && MathF.Abs(x - ArrowX) <= HeadW / 2 * (HeadTip - y) / (HeadTip - HeadTop)) {
            return true;
        }
        if (x < TrayX0 || x > TrayX1 || y < TrayTop || y > TrayBottom) {
            return false;
        }
        // Clamps the point into the rectangle inset by the corner radius. `cy` is clamped only
        // near the bottom, so only the two bottom corners come out rounded.
        float cx = x < TrayX0 + TrayCorner ? TrayX0 + TrayCorner : x > TrayX1 - TrayCorner ? TrayX1 - TrayCorner : x;
        float cy = y > TrayBottom - TrayCorner ? TrayBottom - TrayCorner : y;
        if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > TrayCorner * TrayCorner) {
            return false;
        }
        // Inside the rounded box only the floor and the two side walls count, which leaves the
        // tray open at the top.
        return y >= TrayBottom - TrayFloor || x <= TrayX0 + TrayWall || x >= TrayX1 - TrayWall;
    }

    /// <summary>The texture's opaque texels darkened by the glyph's 8x8 coverage per texel.</summary>
    public static (int Width, int Height, byte[] Rgba) Draw(UiTexture pill) {
        int w = pill.Width, h = pill.Height;
        byte[] src = pill.Rgba;
        // Texels outside the texture count as transparent, so border texels are always treated as
        // edges.
        bool Opaque(int x, int y) {
            return x >= 0 && y >= 0 && x < w && y < h && src[(y * w + x) * 4 + 3] > 0;
        }

        byte[] rgba = new byte[w * h * 4];
        for (int py = 0; py < h; py++) {
            for (int px = 0; px < w; px++) {
                int i = (py * w + px) * 4;
                byte a = src[i + 3];
                // Transparent source texels stay zero in the output.
                if (!Opaque(px, py)) {
                    continue;
                }
                // Interior texels take the fill color; edge texels keep the source's own.
                (byte r, byte g, byte b) color;
                // A texel whose four neighbours are all opaque is interior.
                if (Opaque(px - 1, py) && Opaque(px + 1, py) && Opaque(px, py - 1) && Opaque(px, py + 1)) {
                    color = Orange;
                } else {
                    color = (src[i], src[i + 1], src[i + 2]);
                }
                int hit = 0;
                for (int sy = 0; sy < Samples; sy++) {
                    for (int sx = 0; sx < Samples; sx++) {
                        if (Glyph(px + (sx + 0.5f) / Samples, py + (sy + 0.5f) / Samples)) {
                            hit++;
                        }
                    }
                }
                // Coverage runs from 0 to 1 and blends the color toward black: 32 of 64 hits turns
                // a channel of 230 into 115.
                float cover = hit / 64f;
                rgba[i] = (byte)MathF.Round(color.r + (Black.R - color.r) * cover);
                rgba[i + 1] = (byte)MathF.Round(color.g + (Black.G - color.g) * cover);
                rgba[i + 2] = (byte)MathF.Round(color.b + (Black.B - color.b) * cover);
                // Alpha is copied from the source, so the pill's outline is unchanged.
                rgba[i + 3] = a;
            }
        }
        return (w, h, rgba);
    }
}
