/*
 * Lays out the menu frontend's two 256x192 scene screens inside a window of any size and appends
 * everything they need to a UiDrawList each frame. Resize and Build both call Place, which picks
 * one of five arrangements (side by side, title, split score page, panel or the default band) from
 * Wide, the page name and the two panel flags. Place stores the resulting rects in fields that the
 * drawing helpers then read. Build sorts the frame's WidgetTri list by the tag in Item's high bits
 * and by whether a triangle sits above or below scene y 0, sending each to the backdrop, the
 * bottom screen, the top screen or the band. Around them it adds generated pieces: a grid texture
 * folded out of the backdrop, drifting additive patches, a frame cut from the frame sheets,
 * stretched header and side bars, and bevelled band ends. ToTouch and the grid's texcoords both
 * measure from the bottom screen corner that the last Place stored.
 */
using System;
using System.Collections.Generic;
using MphRecomp.Frontend;
using OpenTK.Mathematics;

namespace MphRecomp.FirstHunt
{
    // Places the menus' two 256x192 screens in the window and draws them, together with the backdrop, the
    // grid wash, the frame borders, the side bolts and the header bars fitted to the window's own size.

    public sealed class FhScreenLayout
    {
        /// <summary>
        /// A screen's placement in window pixels: X,Y is where the screen's top-left corner lands,
        /// and S is window pixels per scene unit, so the screen covers 256*S by 192*S.
        /// </summary>
        private readonly struct Rect
        {
            public readonly float X, Y, S;
            public Rect(float x, float y, float s) { X = x; Y = y; S = s; }
            /// <summary>
            /// With S=2 at (100,50) this clips to a 512x384 area starting at that corner.
            /// </summary>
            public UiRect Clip => new UiRect(X, Y, 256 * S, 192 * S);
        }

        /// <summary>
        /// The size, in screen pixels, of the one repeating cell of the generated grid texture; the
        /// texture is exactly one cell and is tiled with Repeat wrap.
        /// </summary>
        private const int CellW = 8;
        private const int CellH = 14;
        /// <summary>
        /// The number of breathing patches drawn over the grid wash each frame, each with its own
        /// period and phase.
        /// </summary>
        private const int PatchCount = 5;

        // false to draw both screens side by side at spec proportions
        public bool Wide
        {
            get;
            set;
        } = true;
        // the main menu places its panel itself
        public bool TitlePanel
        {
            // Because "title" is also in PanelPages, turning this on sends the title page to the
            // panel arrangement instead of the title one.
            get;
            set;
        }
        // the hunter-score page carries its banner and footing on its own menu tables
        public bool ScorePanel
        {
            // When on, the score pages skip the split arrangement and, being listed in PanelPages
            // as well, take the panel one; Build also clears menus.ScoreFrameTop.
            get;
            set;
        }
        /// <summary>
        /// The window size, never below 1, so the divisions in Place and in the grid texcoords stay
        /// finite.
        /// </summary>
        private float _w = 1, _h = 1;

        /// <summary>
        /// _top is set only by the side-by-side, split and panel branches of Place, and _band only
        /// by the title and default ones, matching where Build reads them.
        /// </summary>
        private Rect _top;
        private Rect _bottom;
        private Rect _band;
        /// <summary>
        /// The wide arrangement chosen by the last Place; after a wide Place at most one of _panel,
        /// _title and _split is true.
        /// </summary>
        private bool _panel;
        private bool _title;
        private bool _split;
        /// <summary>
        /// Where the title picture goes: scaled by aspect, centred across the window and resting on
        /// its bottom edge.
        /// </summary>
        private Rect _titleArt;

        /// <summary>
        /// Each ScorePages key and "title" also appear here, so ScorePanel or TitlePanel moves
        /// those pages to the panel arrangement rather than the default one.
        /// </summary>
        private static readonly HashSet<string> PanelPages = new HashSet<string> { "title", "records",
            "host_start", "configuration", "edit_name_2", "training_hi_score", "multi_hi_score" };
        // the score pages' banner and footing columns, and whether the footing belongs on the touch screen
        private static readonly Dictionary<string, (float Banner, float Bottom, bool Footing)> ScorePages = new Dictionary<string, (float, float, bool)>
        {
            // Banner and Bottom are scene x columns: Place puts the top screen's Banner column on
            // the split's left edge and uses Bottom - Banner as its width, and Footing lets Build
            // draw the page's tag-66 top-screen triangles.
            ["training_hi_score"] = (24, 224, false),
            ["multi_hi_score"] = (4, 254, false),
            ["records"] = (24, 224, false),
            ["edit_name_2"] = (0, 256, true),
            ["configuration"] = (0, 256, true),
            ["host_start"] = (0, 256, false),
        };
        // these menus carry no backdrop of their own and borrow the main menu's
        private static readonly HashSet<string> BorrowArt = new HashSet<string> { "title", "configuration", "edit_name_2" };
        /// <summary>
        /// The bottom screen's corner and scale from the last Place; ToTouch and GridVertex measure
        /// from them.
        /// </summary>
        private Vector2 _touchAt;
        private float _touchScale = 1;

        // the borrowed backdrop's triangles
        private readonly List<WidgetTri> _art = new List<WidgetTri>();

        // the flash bars' outer and inner rows with their texcoords, kept from the last page that had them
        private (float OuterY, float OuterV, float InnerY, float InnerV) _flashTopRows = (139, -0.05f, 130, 0.95f);
        /// <summary>
        /// Defaults used until a page supplies both flash bars; BandSides overwrites them whenever
        /// it finds both.
        /// </summary>
        private (float OuterY, float OuterV, float InnerY, float InnerV) _flashBottomRows = (51, 0.04f, 62, 1.04f);

        // the grid wash over the whole window and the strength of the patches breathing over it
        public static float GridBase = 0.07f, GridPatch = 0.5f;

        /// <summary>
        /// Clamps the size and places the last placed page again, so a resize keeps the current
        /// arrangement without waiting for the next Build.
        /// </summary>
        public void Resize(float width, float height)
        {
            _w = Math.Max(1, width);
            _h = Math.Max(1, height);
            Place(null);
        }

        // a point in window pixels as the game's touch screen; off it only counts while the button is up
        public bool ToTouch(float x, float y, bool down, out float sx, out float sy)
        {
            // The inverse of the bottom screen's mapping: with the corner at (655,137) and scale
            // 2, window point (855,237) becomes (100,50).
            sx = (x - _touchAt.X) / _touchScale;
            sy = (y - _touchAt.Y) / _touchScale;
            if (Wide)
                return true; // the whole sheet is the cursor's surface, whatever the layout put where
            // Outside the screen the point is clamped to the nearest edge pixel; a press outside
            // is refused, while a hover outside still reports the clamped point.
            bool on = sx >= 0 && sx < 256 && sy >= 0 && sy < 192;
            sx = Math.Clamp(sx, 0, 255);
            sy = Math.Clamp(sy, 0, 191);
            return on || !down;
        }

        /// <summary>
        /// Drops to the integer scale below only when that loses at most 10%: 2.1 becomes 2 (2
        /// &gt;= 1.89), 1.8 stays 1.8 (1 &lt; 1.62), and any scale under 1 is kept.
        /// </summary>
        private static float Snap(float s) => MathF.Floor(s) >= 1 && MathF.Floor(s) >= 0.9f * s ? MathF.Floor(s) : s;

        // the page that was placed last, reused when none is given
        private string? _placed;

        /// <summary>
        /// Chooses the arrangement and stores the screens' rects; a null page reuses the one placed
        /// last, so Resize and the side-by-side path in Build keep the current page.
        /// </summary>
        private void Place(string? page)
        {
            page ??= _placed;
            _placed = page;

            if (!Wide)
            {
                // Side by side: 520 units hold the two screens plus an 8-unit gap, the scale never
                // goes below 1, and the bottom screen starts 264 units to the right.
                float s = Math.Max(1, MathF.Min(_w / 520, _h / 192));
                float x = (_w - 520 * s) / 2, y = (_h - 192 * s) / 2;
                _top = new Rect(x, y, s);
                _bottom = new Rect(x + 264 * s, y, s);
                _panel = false;
            }
            else
            {
                // allBig fits a 320x240 box into the window, and most scales below derive from it;
                // at 1280x720 it is min(3, 4) = 3.
                float allBig = MathF.Min(_h / 240, _w / 320);
                // The title and split arrangements take precedence over the panel one, and the two
                // flags turn each of them off.
                _title = page == "title" && !TitlePanel;
                _split = page != null && ScorePages.ContainsKey(page) && !ScorePanel;
                _panel = page != null && PanelPages.Contains(page) && !_title && !_split;
                if (_title)
                {
                    // aspect scales the title picture, limited by the height and by the width left
                    // after a 44*allBig margin; sT scales the bottom screen, which is centred with
                    // its scene row 181 sitting 6*allBig above the window's bottom.
                    float aspect = MathF.Min(0.86f * _h / 129.5f, (_w - 44 * allBig) / 222);
                    float sT = MathF.Min(Snap(0.75f * allBig), (66 * aspect - 8 * allBig) / 123);
                    _bottom = new Rect((_w - 256 * sT) / 2, _h - 6 * allBig - 181 * sT, sT);
                    _titleArt = new Rect((_w - 256 * aspect) / 2, _h - 192 * aspect, aspect);
                    // Top-screen triangles go through _band, which here is the same rect as the
                    // bottom screen.
                    _band = _bottom;
                }
                else if (_split)
                {
                    // left and right are the page's Banner and Bottom columns.
                    var (left, right, _) = ScorePages[page!];
                    const float Margin = 8, BottomMargin = 14;
                    // leftX is the top screen's visible width plus Margin, and rightX the bottom
                    // screen's width less BottomMargin; the two are centred side by side, so
                    // training_hi_score needs 208 + 232 = 440 units.
                    float leftX = right - left + Margin, rightX = 246 - BottomMargin;
                    float s2 = Snap(MathF.Min(0.95f * allBig, (_w - 52 * allBig) / (leftX + rightX)));
                    float x2 = (_w - (leftX + rightX) * s2) / 2;
                    // Shifting by left*s2 puts the Banner column at x2, with the top screen 12
                    // units down; the bottom screen sits at the window's top, starting 6 units
                    // before the top screen's Bottom column.
                    _top = new Rect(x2 - left * s2, 12 * s2, s2);
                    _bottom = new Rect(x2 + (leftX - BottomMargin) * s2, 0, s2);
                }
                else if (_panel)
                {
                    // the two sides sit next to each other with a gap that grows with the window
                    const float SideGap = 10;
                    float gap = SideGap * allBig;
                    // The scale is capped at 1.1*allBig and by the width left after three gaps: at
                    // 1280x720, gap = 30 and the scale is 1190/512 ≈ 2.32, so the screens start at
                    // x 30 and 655, with 30 pixels on each side and between them.
                    float panel = MathF.Min(1.1f * allBig, (_w - 3 * gap) / 512);
                    float snap = Snap(panel);
                    float panelX = (_w - 512 * snap - gap) / 2, panelY = (_h - 192 * snap) / 2;
                    _top = new Rect(panelX, panelY, snap);
                    _bottom = new Rect(panelX + 256 * snap + gap, panelY, snap);
                }
                else
                {
                    // Default: the bottom screen is centred at the window's top at 0.95 of allBig,
                    // and the band holding the top screen's triangles is at full allBig, with its
                    // scene row 192 - 128 = 64 sitting 17*allBig above the window's bottom.
                    float min = Snap(0.95f * allBig);
                    float band = Snap(allBig);
                    _bottom = new Rect((_w - 256 * min) / 2, 0, min);
                    _band = new Rect((_w - 256 * band) / 2, _h - 17 * allBig - 35 * band - 93 * band, band);
                }
            }
            // In every arrangement the touch surface is the bottom screen, wherever that rect
            // ended up.
            _touchAt = new Vector2(_bottom.X, _bottom.Y);
            _touchScale = _bottom.S;
        }

        /// <summary>
        /// Appends one frame to list from the menus' triangles in scene space, where the top screen
        /// spans y 0 to 192 and the bottom screen 0 to -192; seconds drives only the patches.
        /// </summary>
        public void Build(FhFrontend menus, List<WidgetTri> tris, UiDrawList list, double seconds)
        {
            // the overlay's scene space stretched over the whole window
            UiVertex Stretch(UiVertex bg)
            {
                // Scene x 0..256 spans the window's width and scene y 0..-192 its height, whatever
                // the window's aspect.
                bg.X = bg.X / 256 * _w;
                bg.Y = -bg.Y / 192 * _h;
                return bg;
            }

            // Set on every Build, and false whenever Wide is off.
            menus.ScoreFrameTop = Wide && !ScorePanel;
            if (!Wide)
            {
                // Places again so that a change to Wide since the last Build takes effect; this
                // branch of Place does not use the page.
                Place(null);
                // Each screen draws only its own triangles, clipped to its own rect, so nothing
                // spills into the gap.
                foreach (var topScreen in new[] { true, false })
                {
                    var rect = topScreen ? _top : _bottom;
                    list.Clip = rect.Clip;
                    foreach (var t in tris)
                    {
                        if (OnTop(t) == topScreen)
                            Draw(list, t, rect, topScreen, UiBlend.Alpha);
                    }
                }
                list.Clip = UiRect.None;
                return;
            }
            Place(menus.PageName);
            // big covers the window with a 256x192 rect and crops one axis: at 1280x720 it is
            // max(5, 3.75) = 5, giving a 1280x960 rect shifted up by 120.
            float allBig = MathF.Min(_h / 240, _w / 320);
            float big = MathF.Max(_w / 256, _h / 192);
            var page = new Rect((_w - 256 * big) / 2, (_h - 192 * big) / 2, big);
            var art = tris;

            // pages without a backdrop of their own take the main menu's, hung from the window's top
            bool background = menus.PageName == "main_menu";
            // The title arrangement paints its own backdrop; main_menu and the borrowing pages pin
            // the cover rect to the window's top instead of centring it.
            if (_title)
                TitleArt(list, tris);
            else if (BorrowArt.Contains(menus.PageName!))
            {
                // _art is reused across frames and refilled each time a borrowing page is built.
                _art.Clear();
                menus.EvaluateBackdrop("main_menu", _art);
                art = _art;
                background = true;
            }
            if (background) page = new Rect(page.X, 0, big);
            if (!_title)
            {
                // Only the backdrop's tag-66 top-screen triangles go in here, then a 45% black
                // wash dims them under everything that follows.
                foreach (var t in art)
                {
                    if (Tag(t) == 66 && OnTop(t))
                        Draw(list, t, page, true, UiBlend.Alpha);
                }
                Fill(list, 0, 0, 0, 0.45f);
            }
            // Built lazily from tag-65 triangles; until a page provides them it stays -1, and the
            // wash and the patches are skipped.
            int grid = GridTexture(menus, tris);
            if (grid >= 0)
            {
                GridQuad(list, grid, GridBase);
                Patches(list, grid, seconds, allBig);
            }

            // The frame and the header bars are appended before the screens' own triangles.
            Borders(menus, list, tris, allBig);

            Header(menus, list, tris);

            // the bottom screen, and the top screen's pieces that belong with it
            foreach (var t in tris)
            {
                int tag = Tag(t);
                // Top-screen triangles pass here only with tag 67, and they go through the bottom
                // screen's mapping, so their positive y lands above the bottom screen's top edge.
                if (OnTop(t) && tag != 67)
                    continue;
                if (tag == 65 || tag == 66)
                    continue; // the backdrop drawn above
                if (tag == 64)
                {
                    // the frame bars, bolts and header bars are drawn at window scale elsewhere
                    string name = menus.NodeOf(t.Item).Item2;
                    if (name.StartsWith("frameBar") || name.StartsWith("lightning") || name.StartsWith("headerBar"))
                        continue;
                }
                if (tag == 13 && menus.NodeOf(t.Item).Item2 == "bgOverlay")
                {
                    // the overlay covers the whole window
                    list.Clip = UiRect.None;
                    list.Triangle(t.TextureId, t.WrapS, t.WrapT, UiBlend.Alpha, Stretch(t.A), Stretch(t.B), Stretch(t.C));
                    continue;
                }
                // Only tag-64 triangles are clipped to the bottom screen; the rest may reach past
                // it.
                list.Clip = tag == 64 ? _bottom.Clip : UiRect.None;
                Draw(list, t, _bottom, false, UiBlend.Alpha);
            }
            list.Clip = UiRect.None;

            // the extent of every top-screen widget, to find the bars that span the whole screen
            var spans = new Dictionary<(int, string), (float X0, float X1, float Y0, float Y1)>();
            foreach (var t in tris)
            {
                if (!OnTop(t))
                    continue;
                // Keyed by tag and node name, so every triangle of one widget widens one shared
                // box.
                var key = (Tag(t), menus.NodeOf(t.Item).Item2);
                if (!spans.TryGetValue(key, out var box))
                    box = (float.MaxValue, float.MinValue, float.MaxValue, float.MinValue);
                foreach (var v in new[] { t.A, t.B, t.C })
                {
                    box = (MathF.Min(box.X0, v.X), MathF.Max(box.X1, v.X), MathF.Min(box.Y0, v.Y), MathF.Max(box.Y1, v.Y));
                }
                spans[key] = box;
            }

            var bars = new Dictionary<string, WidgetTri>(); // what the band's sides are drawn from below
            foreach (var t in tris)
            {
                if (!OnTop(t) || Tag(t) == 67)
                    continue;
                int tag = Tag(t);
                // Panel and split draw the whole top screen into _top; only the title and default
                // arrangements go through _band and collect the full-width bars.
                if (_panel)
                {
                    list.Clip = _top.Clip;
                    Draw(list, t, _top, true, UiBlend.Alpha);
                    continue;
                }
                if (_split)
                {
                    // the footing goes on the top screen only where the page says so
                    if (tag == 64)
                        continue;
                    if (tag == 66 && !ScorePages[menus.PageName!].Footing)
                        continue;
                    list.Clip = _top.Clip;
                    Draw(list, t, _top, true, UiBlend.Alpha);
                    continue;
                }
                if (tag == 66 || tag == 64)
                    continue;
                // A widget counts as a full-width bar when its box reaches within one unit of both
                // sides; only its first triangle is kept, and BandSides reads texture, colour and
                // rows from that triangle alone.
                if (spans.TryGetValue((tag, menus.NodeOf(t.Item).Item2), out var s) && s.X0 <= 1 && s.X1 >= 255)
                    bars.TryAdd(menus.NodeOf(t.Item).Item2, t);
                Draw(list, t, _band, true, UiBlend.Alpha);
            }
            list.Clip = UiRect.None;
            // The bevelled ends are added only where the top screen goes through _band.
            if (!_panel && !_split)
                BandSides(list, bars);

            Edges(menus, list, tris, allBig);
        }

        // the bevelled ends of the full-width bars, drawn past both sides of the band
        private void BandSides(UiDrawList list, Dictionary<string, WidgetTri> bars)
        {
            // Without both big border bars there is nothing to extend.
            if (!bars.TryGetValue("borderBigTop", out var top) || !bars.TryGetValue("borderBigBottom", out var bottom))
                return;
            // A single & makes both lookups run, so both out values are assigned before flash is
            // tested.
            bool flash = bars.TryGetValue("flashTopBig", out var fTop) & bars.TryGetValue("flashBottomBig", out var fBottom);
            if (flash)
            {
                _flashTopRows = Rows(fTop, true);
                _flashBottomRows = Rows(fBottom, false);
            }
            // The flash rows come from the cache, so a page without flash bars still bevels at the
            // last known flash heights.
            var flashTop = _flashTopRows;
            var flashBottom = _flashBottomRows;
            var topRows = Rows(top, true);
            var bottomRows = Rows(bottom, false);
            float topOut = flashTop.OuterY, topIn = topRows.InnerY;
            float botOut = flashBottom.OuterY, botIn = bottomRows.InnerY;
            // spill is the top flash bar's height, and full the depth from its outer row to the
            // top border's inner row. The bevel runs at 45 degrees, so it reaches full units past
            // the band's edge. With the default flash rows and a top inner row of 120, spill = 9
            // and full = 19, putting the left bevel's outer corner at x -19.
            float spill = flashTop.OuterY - flashTop.InnerY;
            float full = topOut - topIn;
            var sides = new[] { (Left: 0f, Outward: -1f), (Left: 256f, Outward: 1f) };
            // Every bevel quad samples a single column of its bar's texture at this fixed u, while
            // v carries the bar's profile from its outer row to its inner row.
            const float U = 0.009765625f;
            foreach (var (edge, outward) in sides)
            {
                float outX = edge + outward * full;
                // DiagonalTop and DiagonalBottom give the bevel's x at a row: outX at the outer
                // rows, edge at the inner ones. SideTop and SideBottom are the same lines solved
                // for y.
                float DiagonalTop(float y) => outX + (edge - outX) * (topOut - y) / (topOut - topIn);
                float DiagonalBottom(float y) => outX + (edge - outX) * (y - botOut) / (botIn - botOut);
                float SideTop(float x) => topOut - (topOut - topIn) * (x - outX) / (edge - outX);
                float SideBottom(float x) => botOut + (botIn - botOut) * (x - outX) / (edge - outX);
                if (flash)
                {
                    // Corners fill each bar's rows between the diagonal and the band's edge, with
                    // the flash bars appended before the border bars.
                    Corner(list, fTop, flashTop.OuterY, flashTop.OuterV, flashTop.InnerY, flashTop.InnerV, DiagonalTop, edge, U);
                    Corner(list, fBottom, flashBottom.OuterY, flashBottom.OuterV, flashBottom.InnerY, flashBottom.InnerV, DiagonalBottom, edge, U);
                }
                Corner(list, top, topRows.OuterY, topRows.OuterV, topRows.InnerY, topRows.InnerV, DiagonalTop, edge, U);
                Corner(list, bottom, bottomRows.OuterY, bottomRows.OuterV, bottomRows.InnerY, bottomRows.InnerV, DiagonalBottom, edge, U);
                // inner splits the outer strip: the flash bar fills from outX to inner, spill
                // units wide, and the top border from inner to the edge, each column bounded above
                // and below by the two diagonals.
                float inner = edge + outward * (full - spill);
                if (flash)
                    Side(list, fTop, outX, inner, flashTop.OuterV, flashTop.InnerV, SideTop, SideBottom, U);
                Side(list, top, inner, edge, topRows.OuterV, topRows.InnerV, SideTop, SideBottom, U);
            }
        }

        // a bar's outer and inner rows with their texcoords: the top bar's outer row is its highest, the bottom's its lowest
        internal static (float OuterY, float OuterV, float InnerY, float InnerV) Rows(WidgetTri t, bool top)
        {
            // Only Y is compared, and the strict comparisons keep the earliest vertex on ties.
            var low = t.A;
            var high = t.A;
            foreach (var v in new[] { t.B, t.C })
            {
                if (v.Y < low.Y)
                    low = v;
                if (v.Y > high.Y)
                    high = v;
            }
            return top ? (high.Y, high.V, low.Y, low.V) : (low.Y, low.V, high.Y, high.V);
        }

        // a quad from the bevel to the band's edge between two rows
        private void Corner(UiDrawList list, WidgetTri bar, float yOut, float vOut, float yIn, float vIn, Func<float, float> diag, float edge, float u)
        {
            // Outer row first, then inner, running from the diagonal to the edge; on the left side
            // the diagonal lies left of edge, on the right side beyond it.
            Quad(list, bar,
                (diag(yOut), yOut, u, vOut),
                (edge, yOut, u, vOut),
                (edge, yIn, u, vIn),
                (diag(yIn), yIn, u, vIn));
        }

        // a quad between two columns, bounded above and below by the given lines
        private void Side(UiDrawList list, WidgetTri bar, float xOut, float xIn, float vOut, float vIn,
            Func<float, float> top, Func<float, float> bottom, float u)
        {
            // v changes across the columns, so the bar's profile is laid out sideways along this
            // vertical strip.
            Quad(list, bar,
                (xOut, top(xOut), u, vOut),
                (xIn, top(xIn), u, vIn),
                (xIn, bottom(xIn), u, vIn),
                (xOut, bottom(xOut), u, vOut));
        }

        /// <summary>
        /// Maps band scene units to window pixels through _band and tints with the bar's first
        /// vertex colour; u is clamped and v keeps the bar's own wrap.
        /// </summary>
        private void Quad(UiDrawList list, WidgetTri bar, params (float X, float Y, float U, float V)[] p)
        {
            var corner = bar.A;
            UiVertex V((float X, float Y, float U, float V) q)
                => new UiVertex(_band.X + q.X * _band.S, _band.Y + (192 - q.Y) * _band.S, q.U, q.V, corner.R, corner.G, corner.B, corner.A);
            list.Triangle(bar.TextureId, UiWrap.Clamp, bar.WrapT, UiBlend.Alpha, V(p[0]), V(p[1]), V(p[2]));
            list.Triangle(bar.TextureId, UiWrap.Clamp, bar.WrapT, UiBlend.Alpha, V(p[0]), V(p[2]), V(p[3]));
        }

        /// <summary>
        /// The widget tag lives above the low 12 bits of Item; Item 0x40005 gives 64.
        /// </summary>
        private static int Tag(in WidgetTri t) => t.Item >> 12;

        /// <summary>
        /// A triangle whose centroid is exactly at y 0 counts as top screen.
        /// </summary>
        private static bool OnTop(in WidgetTri t) => (t.A.Y + t.B.Y + t.C.Y) / 3 >= 0;

        // a triangle in scene space drawn into a screen rect
        private static void Draw(UiDrawList list, WidgetTri t, Rect r, bool topScreen, UiBlend blend)
        {
            // The top screen's row 192 and the bottom screen's row 0 land on r.Y; bottom-screen y
            // -96 at S=2 goes 192 pixels below r.Y.
            float yTop = topScreen ? 192 : 0;
            UiVertex Map(UiVertex v)
            {
                v.X = r.X + v.X * r.S;
                v.Y = r.Y + (yTop - v.Y) * r.S;
                return v;
            }
            list.Triangle(t.TextureId, t.WrapS, t.WrapT, blend, Map(t.A), Map(t.B), Map(t.C));
        }

        private void TitleArt(UiDrawList list, List<WidgetTri> tris)
        {
            // a dark red fill, the title's picture over it, and its sides and top faded into the fill
            Fill(list, 0.07f, 0.01f, 0.01f, 1);
            foreach (var t in tris)
            {
                if (Tag(t) == 66 && OnTop(t))
                    Draw(list, t, _titleArt, true, UiBlend.Alpha);
            }
            var p = _titleArt;
            // Fade strips 32 units wide on each side and 16 units high at the top, at the
            // picture's scale.
            float left = p.X, right = p.X + 256 * p.S, top = p.Y, bottom = p.Y + 192 * p.S, w = 32 * p.S, h = 16 * p.S;
            // Each strip is opaque at the picture's outer edge and clear toward its inside, in the
            // same colour as the fill.
            Fade(list, left, top, left + w, bottom, 0.07f, 0.01f, 0.01f, 1, 0, 1, 0);
            Fade(list, right - w, top, right, bottom, 0.07f, 0.01f, 0.01f, 0, 1, 0, 1);
            Fade(list, left, top, right, top + h, 0.07f, 0.01f, 0.01f, 1, 1, 0, 0);
        }

        private static void Fade(UiDrawList list, float x0, float y0, float x1, float y1, float r, float g, float b,
            float tl, float tr, float bl, float br)
        {
            // Corners run clockwise from the top-left, each with its own alpha; texture -1 gives
            // untextured colour.
            var p0 = new UiVertex(x0, y0, 0, 0, r, g, b, tl);
            var p1 = new UiVertex(x1, y0, 0, 0, r, g, b, tr);
            var p2 = new UiVertex(x1, y1, 0, 0, r, g, b, br);
            var p3 = new UiVertex(x0, y1, 0, 0, r, g, b, bl);
            list.Triangle(-1, UiWrap.Clamp, UiWrap.Clamp, UiBlend.Alpha, p0, p1, p2);
            list.Triangle(-1, UiWrap.Clamp, UiWrap.Clamp, UiBlend.Alpha, p0, p2, p3);
        }

        private void Fill(UiDrawList list, float r, float g, float b, float alpha)
        {
            // Covers the whole window with one colour, as two triangles.
            var p0 = new UiVertex(0, 0, 0, 0, r, g, b, alpha);
            var p1 = new UiVertex(_w, 0, 0, 0, r, g, b, alpha);
            var p2 = new UiVertex(_w, _h, 0, 0, r, g, b, alpha);
            var p3 = new UiVertex(0, _h, 0, 0, r, g, b, alpha);
            list.Triangle(-1, UiWrap.Clamp, UiWrap.Clamp, UiBlend.Alpha, p0, p1, p2);
            list.Triangle(-1, UiWrap.Clamp, UiWrap.Clamp, UiBlend.Alpha, p0, p2, p3);
        }

        // built once, from the backdrop's triangles: the screen is sampled pixel by pixel and folded into one
        // 8x14 cell, whose brightness is stretched so that the darkest part goes black and the lines stand out
        private int _gridTexture = -1;

        private int GridTexture(FhFrontend menus, List<WidgetTri> tris)
        {
            // Cached after the first success; a miss returns -1 without caching, so the next frame
            // tries again.
            if (_gridTexture >= 0)
                return _gridTexture;
            var bottom = tris.FindAll(t => Tag(t) == 65);
            if (bottom.Count == 0)
                return -1;
            var texture = menus.Textures.GetOrAdd("fh/gridlines", () =>
            {
                var cells = new float[CellW * CellH * 3];
                var counts = new int[CellW * CellH];
                // Samples the bottom screen's pixel centres over x 16..239 and y 14..181, negating
                // y into scene space.
                for (int y = CellH; y < 182; y++)
                {
                    for (int x = 16; x < 240; x++)
                    {
                        if (!Sample(menus.Textures, bottom, x + 0.5f, -(y + 0.5f), out float r, out float g, out float b))
                            continue;
                        // Pixels 8 apart across and 14 apart down fall into the same cell: pixel
                        // (21, 30) lands in row 2, column 5, which is cell 21.
                        int cell = y % CellH * CellW + x % CellW;
                        cells[cell * 3] += r;
                        cells[cell * 3 + 1] += g;
                        cells[cell * 3 + 2] += b;
                        counts[cell]++;
                    }
                }
                var luma = new float[CellW * CellH];
                float lo = float.MaxValue, hi = 0;
                for (int cell = 0; cell < luma.Length; cell++)
                {
                    // Cells that no pixel reached keep zero colour and are left out of lo and hi.
                    if (counts[cell] == 0)
                        continue;
                    for (int c = 0; c < 3; c++)
                        cells[cell * 3 + c] /= counts[cell];
                    // Brightness uses the common 0.3/0.59/0.11 luma weights.
                    luma[cell] = 0.3f * cells[cell * 3] + 0.59f * cells[cell * 3 + 1] + 0.11f * cells[cell * 3 + 2];
                    lo = MathF.Min(lo, luma[cell]);
                    hi = MathF.Max(hi, luma[cell]);
                }
                var rgba = new byte[luma.Length * 4];
                for (int cell = 0; cell < luma.Length; cell++)
                {
                    // Stretches the brightness range and pushes its lowest fifth to black: with lo
                    // 0.1 and hi 0.5, luma 0.18 gives 0.2*1.25 - 0.25 = 0, luma 0.3 gives 0.375,
                    // and luma 0.5 gives 1. A flat range gives all black.
                    float level = hi > lo ? Math.Clamp((luma[cell] - lo) / (hi - lo) * 1.25f - 0.25f, 0, 1) : 0;
                    // Dividing by the largest channel raises each cell's hue to full brightness
                    // before level scales it; the 0.001 floor keeps empty cells from dividing by
                    // zero.
                    float peak = MathF.Max(0.001f, MathF.Max(cells[cell * 3], MathF.Max(cells[cell * 3 + 1], cells[cell * 3 + 2])));
                    for (int c = 0; c < 3; c++)
                        rgba[cell * 4 + c] = (byte)Math.Clamp(cells[cell * 3 + c] / peak * level * 255, 0, 255);
                    rgba[cell * 4 + 3] = 255;
                }
                return (CellW, CellH, rgba);
            });
            _gridTexture = texture.Id;
            return _gridTexture;
        }

        private static bool Sample(UiTextureCache textures, List<WidgetTri> tris, float x, float y, out float r, out float g, out float b)
        {
            r = g = b = 0;
            // The first triangle in list order that covers the point decides its colour.
            foreach (var t in tris)
            {
                // a, c and d are the edge functions of AB, BC and CA. The point is inside when all
                // three share a sign, for either winding, and a zero sum marks a degenerate
                // triangle.
                float a = (t.B.X - t.A.X) * (y - t.A.Y) - (t.B.Y - t.A.Y) * (x - t.A.X);
                float c = (t.C.X - t.B.X) * (y - t.B.Y) - (t.C.Y - t.B.Y) * (x - t.B.X);
                float d = (t.A.X - t.C.X) * (y - t.C.Y) - (t.A.Y - t.C.Y) * (x - t.C.X);
                if (!((a >= 0 && c >= 0 && d >= 0) || (a <= 0 && c <= 0 && d <= 0)) || a + c + d == 0)
                    continue;
                float total = a + c + d;
                // Each edge value is proportional to the area opposite the vertex that edge does
                // not touch, so c/total weighs A, d/total weighs B and a/total weighs C.
                float wb = c / total, wc = d / total, wa = a / total;
                if (t.TextureId < 0)
                    return false; // an untextured triangle gives the cell nothing
                var tex = textures[t.TextureId];
                float u = t.A.U * wb + t.B.U * wc + t.C.U * wa, floatV = t.A.V * wb + t.B.V * wc + t.C.V * wa;
                // Nearest texel, clamped so that a uv outside 0..1 reads the border texel.
                int tx = Math.Clamp((int)MathF.Floor(u * tex.Width), 0, tex.Width - 1);
                int ty = Math.Clamp((int)MathF.Floor(floatV * tex.Height), 0, tex.Height - 1);
                int p = (ty * tex.Width + tx) * 4;
                r = tex.Rgba[p] / 255f;
                g = tex.Rgba[p + 1] / 255f;
                b = tex.Rgba[p + 2] / 255f;
                return true;
            }
            return false; // no triangle covers the point
        }

        // a window point with the grid's uv measured off the touch screen's corner, one cell per 8x14 screen pixels
        private UiVertex GridVertex(float x, float y, float alpha) => new UiVertex(x, y,
            (x - _touchAt.X) / _touchScale / CellW, (y - _touchAt.Y) / _touchScale / CellH, 1, 1, 1, alpha);

        // the grid wash over the whole window, added on top
        private void GridQuad(UiDrawList list, int grid, float alpha)
        {
            // Additive at GridBase alpha with repeat wrap, so the single cell tiles the whole
            // window in step with the bottom screen's pixels.
            var p0 = GridVertex(0, 0, alpha);
            var p1 = GridVertex(_w, 0, alpha);
            var p2 = GridVertex(_w, _h, alpha);
            var p3 = GridVertex(0, _h, alpha);
            list.Triangle(grid, UiWrap.Repeat, UiWrap.Repeat, UiBlend.Additive, p0, p1, p2);
            list.Triangle(grid, UiWrap.Repeat, UiWrap.Repeat, UiBlend.Additive, p0, p2, p3);
        }

        // patches on their own periods and phases; each cycle's position, size and strength come from the
        // patch's index and the cycle number alone, so a patch stays where it is for the whole cycle
        private void Patches(UiDrawList list, int grid, double seconds, float u)
        {
            for (int i = 0; i < PatchCount; i++)
            {
                // Periods run 4.5, 5.35, 6.2, 7.05 and 7.9 seconds, with phases staggered by 0.37
                // cycles.
                double period = 4.5 + i * 0.85, phase = seconds / period + i * 0.37;
                var cycle = (long)Math.Floor(phase);
                float breath = (float)(phase - cycle);
                // The seed mixes index and cycle, so each (patch, cycle) pair gets its own
                // position, size and strength.
                uint h = Hash((uint)(i * 7919) + (uint)cycle * 104729);
                // Centres stay within 6%..94% of the width and 8%..92% of the height, and the
                // radius is 40..74 times u.
                float x = (0.06f + 0.88f * Unit(h)) * _w;
                float y = (0.08f + 0.84f * Unit(h >> 8 ^ h * 31)) * _h;
                float radius = (40 + 34 * Unit(h * 2654435761u)) * u;
                // (1 - cos 2πb)/2 rises from 0 at the cycle's start to 1 halfway and falls back,
                // so a patch fades out before it jumps; breath 0.25 gives 0.5.
                float strength = GridPatch * (0.55f + 0.45f * Unit(h ^ 1540483477u)) * (0.5f - 0.5f * MathF.Cos(6.2831855f * breath));
                Disc(list, grid, x, y, radius, strength);
            }
        }

        // an integer mix so that neighbouring inputs give unrelated values
        private static uint Hash(uint x)
        {
            // Alternating xor-shifts and multiplies by odd constants, each reversible on 32 bits,
            // so distinct inputs always give distinct outputs.
            x ^= x >> 16;
            x *= 0x7feb352d;
            x ^= x >> 15;
            x *= 0x846ca68b;
            x ^= x >> 16;
            return x;
        }

        /// <summary>
        /// The low 16 bits scaled to 0..1; callers shift or multiply h first to draw different bits
        /// for each quantity.
        /// </summary>
        private static float Unit(uint h) => (h & 0xffff) / 65535f;

        private void Disc(UiDrawList list, int grid, float x, float y, float radius, float strength)
        {
            // Patches at either end of their cycle are skipped outright.
            if (strength <= 0.003f)
                return;
            // Each of the 28 wedges is three triangles: an inner one from the centre at full
            // strength to a half-radius ring at 45%, and a ring from there out to the rim at 0,
            // giving a soft-edged glow of the grid.
            const int Wedges = 28;
            var center = GridVertex(x, y, strength);
            for (int i = 0; i < Wedges; i++)
            {
                float a = 2 * MathF.PI * i / Wedges, b = 2 * MathF.PI * (i + 1) / Wedges;
                float cosA = MathF.Cos(a), sinA = MathF.Sin(a), cosB = MathF.Cos(b), sinB = MathF.Sin(b);
                var midA = GridVertex(x + cosA * radius * 0.5f, y + sinA * radius * 0.5f, strength * 0.45f);
                var midB = GridVertex(x + cosB * radius * 0.5f, y + sinB * radius * 0.5f, strength * 0.45f);
                var edgeA = GridVertex(x + cosA * radius, y + sinA * radius, 0);
                var edgeB = GridVertex(x + cosB * radius, y + sinB * radius, 0);
                list.Triangle(grid, UiWrap.Repeat, UiWrap.Repeat, UiBlend.Additive, center, midA, midB);
                list.Triangle(grid, UiWrap.Repeat, UiWrap.Repeat, UiBlend.Additive, midA, edgeA, edgeB);
                list.Triangle(grid, UiWrap.Repeat, UiWrap.Repeat, UiBlend.Additive, midA, edgeB, midB);
            }
        }

        // one named widget's triangles on one screen, in scene space, with their bounds
        private static List<WidgetTri> Node(FhFrontend menus, List<WidgetTri> tris, string name, out float x0, out float x1,
            out float y0, out float y1, bool top = false)
        {
            // With no match the bounds stay at MaxValue/MinValue, so callers check the list's
            // count before using them.
            x0 = float.MaxValue;
            x1 = float.MinValue;
            y0 = float.MaxValue;
            y1 = float.MinValue;
            var mine = new List<WidgetTri>();
            foreach (var t in tris)
            {
                // Matches only tag-64 widgets of the given name on the requested screen, the
                // bottom one by default.
                if (Tag(t) != 64 || OnTop(t) != top || menus.NodeOf(t.Item).Item2 != name)
                    continue;
                mine.Add(t);
                foreach (var v in new[] { t.A, t.B, t.C })
                {
                    x0 = MathF.Min(x0, v.X);
                    x1 = MathF.Max(x1, v.X);
                    y0 = MathF.Min(y0, v.Y);
                    y1 = MathF.Max(y1, v.Y);
                }
            }
            return mine;
        }

        private static void Draw(UiDrawList list, WidgetTri t, Func<UiVertex, UiVertex> map)
        {
            // Like the rect overload, but with any vertex mapping and always alpha-blended.
            list.Triangle(t.TextureId, t.WrapS, t.WrapT, UiBlend.Alpha, map(t.A), map(t.B), map(t.C));
        }

        private void Header(FhFrontend menus, UiDrawList list, List<WidgetTri> tris)
        {
            // the two header bars stretched across to the window's sides, at the bottom screen's height
            var rest = _bottom;
            // In the panel arrangement the left bar starts at the bottom screen instead of at the
            // window's edge.
            float from = _panel ? rest.X : 0;
            // headerBar1 is fitted from `from` to 16 units into the bottom screen, and headerBar5
            // from 128 units in to the window's right side.
            var parts = new[]
            {
                ("headerBar1", from, rest.X + 16 * rest.S),
                ("headerBar5", rest.X + 128 * rest.S, _w),
            };
            foreach (var (name, x, xTo) in parts)
            {
                var mine = Node(menus, tris, name, out float x0, out float x1, out float y0, out float y1);
                // A zero-width node would divide by zero in the mapping below.
                if (mine.Count == 0 || x1 <= x0)
                    continue;
                list.Clip = UiRect.None;
                float y = rest.Y;
                UiVertex Map(UiVertex v)
                {
                    // x maps the node's own bounds onto the target span; y keeps the bottom
                    // screen's scale, measured down from its top edge.
                    v.X = x + (v.X - x0) / (x1 - x0) * (xTo - x);
                    v.Y = y - v.Y * rest.S;
                    return v;
                }
                foreach (var t in mine)
                    Draw(list, t, Map);
            }
        }

        // the bolt on its side of the window, centred on the window's height
        private bool BoltRect(FhFrontend menus, List<WidgetTri> tris, int k, float u, out Rect r,
            out List<WidgetTri> mine)
        {
            float big = 1.35f * u;
            mine = Node(menus, tris, k == 0 ? "lightningL" : "lightningR", out float lo, out float hi, out float @base, out float tip);
            r = default;
            if (mine.Count == 0)
                return false;
            // The left bolt's left bound sits at 2u minus 30% of its width, and the right bolt's
            // right bound at _w - 2u plus 30% of its width, so each bolt hangs partly past its
            // edge.
            float bx = k == 0 ? 2 * u - (hi - lo) * big * 0.3f : _w - 2 * u - (hi - lo) * big * 0.7f;
            // Under the bottom-screen mapping, scene y (base + tip)/2, the node's vertical middle,
            // lands on _h/2.
            r = new Rect(bx - lo * big, _h / 2 - -(@base + tip) / 2 * big, big);
            return true;
        }

        // the big frame between the bolts, rebuilt from pieces cut out of the frame textures: four corners,
        // a top and a bottom run, and down each side a run broken by two caps at the bolt's height
        private void Borders(FhFrontend menus, UiDrawList list, List<WidgetTri> tris, float u)
        {
            UiTexture? corner = null, top = null;
            foreach (var t in tris)
            {
                // The two source sheets are recognised by size among the top-screen frameT
                // triangles: 16x64 is the corner sheet and 128x16 the top run.
                if (Tag(t) != 64 || !OnTop(t) || t.TextureId < 0 || menus.NodeOf(t.Item).Item2 != "frameT")
                    continue;
                var tex = menus.Textures[t.TextureId];
                if (tex.Width == 16 && tex.Height == 64)
                    corner = tex;
                else if (tex.Width == 128 && tex.Height == 16)
                    top = tex;
            }
            // pages without the frame use the frame sheets already loaded
            if (corner == null)
                menus.Textures.TryGet("fhmenu/frame|2|2", out corner);
            if (top == null)
                menus.Textures.TryGet("fhmenu/frame|3|3", out top);
            // Without both sheets, drawing goes on only when cap_down, the last piece cut below,
            // is already cached.
            if (corner == null || top == null)
            {
                if (!menus.Textures.TryGet("fh/frame/cap_down", out _))
                    return;
            }
            // The pieces are row 12 of the corner sheet as the side run, column 40 of the top
            // sheet as the top run, the corner sheet's top 16x16 as the corner, and two caps
            // blended from both sheets.
            var side = menus.Textures.GetOrAdd("fh/frame/side", () => (16, 1, Crop(corner!, 0, 12, 16, 1)));
            var much = menus.Textures.GetOrAdd("fh/frame/top", () => (1, 16, Crop(top!, 40, 0, 1, 16)));
            var angle = menus.Textures.GetOrAdd("fh/frame/corner", () => (16, 16, Crop(corner!, 0, 0, 16, 16)));
            var up = menus.Textures.GetOrAdd("fh/frame/cap_up", () => (16, 16, Cap(corner!, top!, up: true)));
            var down = menus.Textures.GetOrAdd("fh/frame/cap_down", () => (16, 16, Cap(corner!, top!, up: false)));
            // b is the frame's scale, the same 1.35*u as the bolts; the top corners start 4b above
            // the window and the bottom ones end 4b below it.
            float b = 1.35f * u;
            float topY = -4 * b, bottomY = _h - 12 * b;
            float[] col = new float[2];
            list.Clip = UiRect.None;

            // Both bolts are needed before anything is appended, and their columns 7 and 249
            // anchor the frame's two sides.
            for (int which = 0; which < 2; which++)
            {
                if (!BoltRect(menus, tris, which, u, out var bolt, out _))
                    return;
                col[which] = bolt.X + (which == 0 ? 7 : 249) * bolt.S;
            }
            // outer0..outer1 and outer3..outer2 are the 16b-wide corner columns, reaching 6b
            // outside each bolt column; the right corners are mirrored and the bottom ones
            // flipped.
            float outer0 = col[0] - 6 * b, outer1 = outer0 + 16 * b, outer2 = col[1] + 6 * b, outer3 = outer2 - 16 * b;
            Quad(list, angle, outer0, topY, outer1, topY + 16 * b, false, false);
            Quad(list, angle, outer3, topY, outer2, topY + 16 * b, true, false);
            Quad(list, angle, outer0, bottomY, outer1, bottomY + 16 * b, false, true);
            Quad(list, angle, outer3, bottomY, outer2, bottomY + 16 * b, true, true);

            // the runs between the corners
            if (outer3 > outer1)
            {
                // The runs are drawn only when the corners leave room between them.
                Quad(list, much, outer1, topY, outer3, topY + 16 * b, false, false);
                Quad(list, much, outer1, bottomY, outer3, bottomY + 16 * b, false, true);
            }
            for (int which = 0; which < 2; which++)
            {
                // Called again just for the rect; the loop above has already returned if either
                // bolt was missing.
                BoltRect(menus, tris, which, u, out var r, out _);
                bool right = which == 1;
                // The left column spans col - 6b to col + 10b and the mirrored right one col - 10b
                // to col + 6b, so both line up with the corners.
                float x0 = right ? col[which] - 10 * b : col[which] - 6 * b, x1 = x0 + 16 * b;
                // The caps sit near the bolt's rows 47 and 139 below its rect origin, breaking the
                // side run around the bolt; a run segment is skipped when its cap reaches past the
                // corner.
                float upper = r.Y + 47 * r.S - 8.5f * b;
                float lower = r.Y + 139 * r.S - 8.5f * b;
                if (upper > topY + 16 * b)
                    Quad(list, side, x0, topY + 16 * b, x1, upper, right, false);
                Quad(list, up, x0, upper, x1, upper + 16 * b, right, false);
                Quad(list, down, x0, lower, x1, lower + 16 * b, right, false);
                if (bottomY > lower + 16 * b)
                    Quad(list, side, x0, lower + 16 * b, x1, bottomY, right, false);
            }
        }

        // a rectangle cut out of a texture
        private static byte[] Crop(UiTexture tex, int x0, int y0, int w, int h)
        {
            // Copies w*4 bytes per row, from row y0 + y starting at column x0.
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                Array.Copy(tex.Rgba, ((y0 + y) * tex.Width + x0) * 4, rgba, y * w * 4, w * 4);
            return rgba;
        }

        // a 16x16 cap where the side run meets the top run's profile: each texel takes the more opaque of the
        // side's row at its distance from the centre line and the top's column at its distance from the bend
        private static byte[] Cap(UiTexture side, UiTexture top, bool up)
        {
            // Distances become texel indices offset by 6 for the side and 6.5 for the top, so
            // points 10 texels (side) or 9.5 texels (top) away fall off the 16-texel profile and
            // contribute nothing.
            int SideIndex(float texels) => (int)MathF.Floor(6 + texels);
            int TopIndex(float texels) => (int)MathF.Floor(6.5f + texels);
            var rgba = new byte[16 * 16 * 4];
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    float across = x + 0.5f, row = y + 0.5f;
                    // bend is the distance to a horizontal segment from x 2 to 10 at row 8.5, and
                    // block the distance to a vertical segment at x 6 that runs up to row 8.5 for
                    // the upper cap or down from it for the lower one.
                    float bend = MathF.Sqrt(MathF.Pow(across - Math.Clamp(across, 2, 10), 2) + MathF.Pow(row - 8.5f, 2));
                    float called = up ? Math.Clamp(row, 0, 8.5f) : Math.Clamp(row, 8.5f, 16);
                    float block = MathF.Sqrt(MathF.Pow(across - 6, 2) + MathF.Pow(row - called, 2));
                    // Texel (6, 8) is 0 from the horizontal segment and 0.5 from the vertical one,
                    // so it compares top row 6 with side column 6.
                    int topRow = TopIndex(bend), sideColumn = SideIndex(block);
                    int topAt = topRow < 16 ? (topRow * top.Width + 40) * 4 : -1;
                    int sideAt = sideColumn < 16 ? (12 * side.Width + sideColumn) * 4 : -1;
                    int alpha = topAt < 0 ? 0 : top.Rgba[topAt + 3];
                    int beta = sideAt < 0 ? 0 : side.Rgba[sideAt + 3];
                    if (alpha == 0 && beta == 0)
                        continue;
                    // The more opaque profile wins, the side's on ties; texels where both are
                    // clear stay zero.
                    Array.Copy(alpha > beta ? top.Rgba : side.Rgba, alpha > beta ? topAt : sideAt, rgba, (y * 16 + x) * 4, 4);
                }
            }
            return rgba;
        }

        private static void Quad(UiDrawList list, UiTexture tex, float x0, float y0, float x1, float y1, bool mirror, bool flip)
        {
            // mirror swaps u and flip swaps v, so one texture serves all four corners and both
            // sides.
            float u0 = mirror ? 1 : 0, u1 = 1 - u0;
            float v0 = flip ? 1 : 0, v1 = 1 - v0;
            var p0 = new UiVertex(x0, y0, u0, v0, 1, 1, 1, 1);
            var p1 = new UiVertex(x1, y0, u1, v0, 1, 1, 1, 1);
            var p2 = new UiVertex(x1, y1, u1, v1, 1, 1, 1, 1);
            var p3 = new UiVertex(x0, y1, u0, v1, 1, 1, 1, 1);
            list.Triangle(tex.Id, UiWrap.Clamp, UiWrap.Clamp, UiBlend.Alpha, p0, p1, p2);
            list.Triangle(tex.Id, UiWrap.Clamp, UiWrap.Clamp, UiBlend.Alpha, p0, p2, p3);
        }

        // the top screen's bar, starting at the left bolt: its first 6 units stretched to the bolt, the next
        // part to 91 at bolt scale, and the rest stretched out to the window's right side
        private void TopBar(FhFrontend menus, UiDrawList list, List<WidgetTri> tris, float u)
        {
            // frameBarTT is taken from the top screen's triangles.
            var plate = Node(menus, tris, "frameBarTT", out float px0, out float px1, out float py0, out float py1, top: true);
            if (plate.Count == 0 || !BoltRect(menus, tris, 0, u, out var bolt, out _))
                return;
            // left is the left bolt's column 7, the same anchor the frame's left side uses.
            float left = bolt.X + 7 * bolt.S;
            var rest = _bottom;
            float big = 1.35f * u;
            float y = rest.Y + 16 * rest.S;
            const float Step = 91;
            // with the header bars showing, the bar hangs under them and is clipped to below the header
            bool sideband = !_panel && Node(menus, tris, "headerBar1", out _, out _, out _, out _).Count > 0;
            // Without the header bars, the bar's scene row 176.5 sits 11.5b below the window's
            // top. With them, it sits 21 screen units plus 2b below the bottom screen's top and is
            // clipped from 16 units down.
            float rest2 = !sideband ? -4 * big + 15.5f * big : rest.Y + 21 * rest.S + 2 * big;
            float stepEnd = left + (Step - 6) * big;
            UiVertex Map(UiVertex v)
            {
                // Three linear pieces: with left 30 and b 4.05, x 6 lands at 30, x 91 at 30 +
                // 85*4.05 = 374.25, and x 256 at the window's right edge.
                v.X = v.X <= 6 ? v.X / 6 * left : v.X <= Step ? left + (v.X - 6) * big : stepEnd + (v.X - Step) / (256 - Step) * (_w - stepEnd);
                v.Y = rest2 + (176.5f - v.Y) * big;
                return v;
            }
            list.Clip = !sideband ? UiRect.None : new UiRect(0, y, _w, _h - y);
            foreach (var t in plate)
                Draw(list, t, Map);
            list.Clip = UiRect.None;
        }

        private void Edges(FhFrontend menus, UiDrawList list, List<WidgetTri> tris, float u)
        {
            // TopBar is appended first, then each side's stretched bar with its bolt over it, then
            // the icons.
            TopBar(menus, list, tris, u);
            for (int k = 0; k < 2; k++)
            {
                if (!BoltRect(menus, tris, k, u, out var r, out var mine))
                    continue;
                float s = r.S;
                // the side bar behind the bolt, stretched over the window's full height
                var border = Node(menus, tris, k == 0 ? "frameBarBL" : "frameBarBR", out _, out _, out float bolt, out float ring);
                if (border.Count > 0 && ring > bolt)
                {
                    list.Clip = UiRect.None;
                    foreach (var t in border)
                        Draw(list, t, v =>
                        {
                            v.X = r.X + v.X * s;
                            v.Y = (ring - v.Y) / (ring - bolt) * _h;
                            return v;
                        });
                }
                foreach (var t in mine)
                    Draw(list, t, r, false, UiBlend.Alpha);
            }

            // The panel arrangement has already drawn the icons, with the rest of the top screen,
            // into _top.
            if (_panel)
                return;

            // the icons in the window's top right corner
            foreach (var t in tris)
            {
                int tag = Tag(t);
                if (tag != 64 || !OnTop(t) || !menus.NodeOf(t.Item).Item2.StartsWith("icon"))
                    continue;
                float s = Snap(u);
                // Scene x 256 lands 2u from the window's right edge and the screen's top row 2u
                // below the window's top, at scale Snap(u).
                Draw(list, t, new Rect(_w - 256 * s - 2 * u, 2 * u, s), true, UiBlend.Alpha);
            }
        }
    }
}
