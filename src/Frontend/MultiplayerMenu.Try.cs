using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRecomp.Config;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    // The free-roam try controls sheet: the hunters you can play as, and a
    // focusable ACTIVE/IDLE switch for the practice bots.

    /// <summary>The open try sheet, or null.</summary>
    private TryPicker? _try;

    /// <summary>Opens the try controls sheet on the current page, aimed at the hunter you play now.</summary>
    public void OpenTryPicker(MenuEngine menu, System.Func<bool> active,
        System.Action<bool> setActive, System.Action<(MphRead.Hunter Hunter, string? Skin, string Id)> pick)
    {
        // Without a page, or on a page with no art layer to draw on, nothing opens and _try stays
        // as it was.
        if (menu.Page == null || !_artLayers.TryGetValue(menu.Page.Index, out int layer))
            return;
        RefreshSkins();
        var picker = new TryPicker { Page = menu.Page.Index, Layer = layer, Active = active, SetActive = setActive, Pick = pick };
        // Slots up to HunterOrder.Length are the hunters and show once HunterOpen allows them.
        // Slots past those show only when their character has at least one skin.
        for (int slot = 0; slot <= TryZeroSlot; slot++)
        {
            bool show = slot < HunterOrder.Length
                ? HunterOpen(HunterOrder[slot])
                : (slot != TryZeroSlot || !RecompSettings.PublicBuild)   // the dev hunter is kept from the public build
                    && SkinsOf(TryCharacter(slot)).Count > 0;
            if (show)
                picker.Slots.Add(slot);
        }
        // With no slot to show, no sheet opens, so Slots[Focus] is never read on an empty list.
        if (picker.Slots.Count == 0)
            return;
        // Rows is a rounded-up division by five per row. For example, 7 slots give (7 + 4) / 5 = 2
        // rows.
        picker.Rows = (picker.Slots.Count + TpPerRow - 1) / TpPerRow;
        picker.Centres = new (float X, float Y)[picker.Slots.Count];
        for (int n = 0; n < picker.Slots.Count; n++)
        {
            int row = n / TpPerRow;
            int rowCols = System.Math.Min(TpPerRow, picker.Slots.Count - row * TpPerRow);
            int col = n % TpPerRow;
            // Each row is centred on x = 128, even a short last row. For a last row of 2 the
            // columns sit at 128 ∓ 0.5 * TpGap. Y is the middle of the row, negated for the
            // drawing space.
            picker.Centres[n] = (128f + (col - (rowCols - 1) / 2f) * TpGap, -(TpIconTop + (row + 0.5f) * TpGap));
        }
        // Focus follows who you are now, so the sheet opens aimed at it.
        picker.Focus = System.Math.Max(0, picker.Slots.IndexOf(SlotOf(_setup.MyHunter, _setup.MySkin)));
        // LastIcon starts on the opening icon, so going up from the bots row before any move lands
        // back on it.
        picker.LastIcon = picker.Focus;
        _try = picker;
        Sound(menu, 4, "try controls pop-up");
        Log?.Invoke($"try controls pop-up: {picker.Slots.Count} hunters, on slot {picker.Slots[picker.Focus]}");
    }

    /// <summary>True while the try sheet is open and on its page.</summary>
    private bool TryLive(MenuEngine menu)
    {
        if (_try == null) return false;
        // A page change, even a pending one, drops the sheet, and every input and draw path checks
        // here first.
        if (menu.Page?.Index != _try.Page || menu.PendingPage != -1)
        {
            _try = null;   // the page left under it
            return false;
        }
        return true;
    }

    private void CloseTry(MenuEngine menu)
    {
        _try = null;
        Sound(menu, 16412, "try controls pop-up closed");
    }

    private void FlipTryBots(MenuEngine menu)
    {
        // Active is read again after the set, so the sound's label shows the state the setter
        // left.
        _try!.SetActive(!_try.Active());
        Sound(menu, 4, "try controls bots " + (_try.Active() ? "active" : "idle"));
    }

    /// <summary>Tap a hunter: one skin takes it straight away, several open the skin picker.</summary>
    private void PickTry(MenuEngine menu, int index)
    {
        int slot = _try!.Slots[index];
        var character = TryCharacter(slot);
        // A slot with no character gets an empty list and so finishes with a null skin.
        var skins = character == null ? new List<string>() : SkinsOf(character);
        if (character != null && skins.Count > 1)
        {
            OpenTrySkins(menu, character, slot);
            return;
        }
        // Exactly one skin is passed on. No skins, or no character, passes null.
        FinishTry(menu, slot, skins.Count == 1 ? skins[0] : null);
    }

    /// <summary>Commits the chosen hunter and skin and closes the sheet.</summary>
    private void FinishTry(MenuEngine menu, int slot, string? skin, bool sound = true)
    {
        var c = _try!;
        var hunter = TryHunter(slot);
        // An original skin is passed on as a null id.
        var id = MphRecomp.Multiplayer.Characters.IsOriginal(skin) ? null : skin;
        // _try is cleared before Pick runs, so a sheet reopened from the callback is not wiped
        // afterwards.
        _try = null;
        if (sound)
            Sound(menu, slot < 9 ? SelectSound(menu, slot) : 4, "try controls hunter");
        Log?.Invoke($"try controls: {hunter}{(id != null ? " in " + id : "")}");
        c.Pick((hunter, id, MphRecomp.Multiplayer.Characters.IdFor(hunter, id)));
    }

    /// <summary>Opens the shared skin grid for a hunter with several skins; a pick
    /// finishes the try.</summary>
    private void OpenTrySkins(MenuEngine menu, MphRecomp.Multiplayer.Character c, int slot)
    {
        // The sheet stays open under the skin grid. The grid is drawn on the sheet's layer and
        // only finishes the try while the sheet lives.
        var standing = _try!;
        var skins = SkinsOf(c);
        string? current = TrySkin(slot);
        var chooser = new Chooser
        {
            Page = standing.Page,
            Slot = slot,
            Character = c,
            Skins = skins,
            Title = $"{c.Name.ToLowerInvariant()}  skin",
            Layer = standing.Layer,
            Focus = System.Math.Max(0, skins.FindIndex(x => x.Equals(current, System.StringComparison.OrdinalIgnoreCase))),
            X0 = 48f,
            X1 = 208f,
            Y0 = 34f,
            OnPick = skin =>
            {
                // If the sheet closed while the grid was up, the pick is dropped.
                if (_try != null)
                    FinishTry(menu, slot, skin, sound: false);
            },
        };
        // Smaller portraits when there are more than four skins.
        (chooser.Diameter, chooser.Gap) = skins.Count > 4 ? (14.6f, 17.3f) : (21.0f, 24.8f);
        // The inner width is 208 - 48 - 8 = 152. That fits 8 portraits at gap 17.3 or 6 at 24.8.
        // The minimum of one column keeps the divisions below from dividing by zero.
        chooser.PerRow = System.Math.Max(1, (int)((chooser.X1 - chooser.X0 - 8f) / chooser.Gap));
        // Rows is rounded up. For example, 9 skins at 8 per row take 2 rows.
        int rows = (skins.Count + chooser.PerRow - 1) / chooser.PerRow;
        // The grid's height is its 14-unit header plus one gap per row plus 22 below.
        chooser.Y1 = chooser.Y0 + 10f + 4f + rows * chooser.Gap + 22f;
        chooser.Centres = new (float X, float Y)[skins.Count];
        for (int n = 0; n < skins.Count; n++)
        {
            int row = n / chooser.PerRow;
            int rowCols = System.Math.Min(chooser.PerRow, skins.Count - row * chooser.PerRow);
            int col = n % chooser.PerRow;
            chooser.Centres[n] = (128f + (col - (rowCols - 1) / 2f) * chooser.Gap,
                -(chooser.Y0 + 10f + 4f + (row + 0.5f) * chooser.Gap));
        }
        _chooser = chooser;
        Sound(menu, 4, "try controls skins");
    }

    /// <summary>A button taps the focused hunter (or flips the bots row).</summary>
    private bool TryPress(MenuEngine menu, MenuKeys keys)
    {
        if (!TryLive(menu)) return false;
        if ((keys & MenuKeys.A) != 0)
        {
            if (_try!.Focus == BotsRow)
                FlipTryBots(menu);
            else
                PickTry(menu, _try.Focus);
        }
        else if ((keys & MenuKeys.B) != 0)
        {
            CloseTry(menu);
        }
        // It returns true even for other keys, so nothing reaches the page behind an open sheet.
        return true;                                   // swallow everything behind the sheet
    }

    /// <summary>D-pad moves through the icons; down from the last row reaches the bots row,
    /// up from it returns to the last icon touched.</summary>
    private bool TryNavigate(MenuEngine menu, int dx, int dy)
    {
        if (!TryLive(menu)) return false;
        var t = _try!;
        int count = t.Slots.Count;
        int focus = t.Focus;
        if (focus == BotsRow)
        {
            // Left or right on the bots row flips the bots rather than moving focus. Down from
            // that row does nothing.
            if (dx != 0) { FlipTryBots(menu); return true; }
            if (dy > 0) focus = t.LastIcon;            // back up to the icon you left
        }
        else if (dx != 0)
        {
            focus = Wrap(focus, System.Math.Sign(dx), count);
        }
        else if (dy > 0)
        {
            // Up on the top row stays put.
            if (focus >= 5) focus -= 5;              // up a row
        }
        else if (dy < 0)
        {
            // Down moves five places, clamped to the last icon. For example, with 7 icons, focus 3
            // goes to min(8, 6) = 6. Down from the last row goes to BotsRow.
            focus = focus / 5 + 1 < t.Rows
                ? System.Math.Min(focus + 5, count - 1)       // down a row, clamped to the last icon
                : BotsRow;                             // from the last icon row, to the bots row
        }
        if (focus != t.Focus)
        {
            // Only icon positions are remembered, so LastIcon never holds BotsRow.
            if (t.Focus != BotsRow) t.LastIcon = t.Focus;
            t.Focus = focus;
            Sound(menu, 4, "try controls focus");
        }
        return true;
    }

    /// <summary>A tap lands on an icon, the bots row, or outside (which closes).</summary>
    private bool TryTouch(MenuEngine menu, float x, float my)
    {
        if (!TryLive(menu)) return false;
        var t = _try!;
        for (int i = 0; i < t.Centres.Length; i++)
        {
            float d = 14f;
            if (System.MathF.Abs(x - t.Centres[i].X) <= d && System.MathF.Abs(my - t.Centres[i].Y) <= d)
            {
                // Icons are tested before the bots row, so a tap over both picks the icon.
                t.Focus = t.LastIcon = i;
                PickTry(menu, i);
                return true;
            }
        }
        // The tap's y is flipped to the positive layout values the Tp bounds use.
        float y = -my;
        // The bots band is the 6-unit half-height of the value cell plus 2 of slack.
        if (y >= TpBotsY - 6f - 2f && y <= TpBotsY + 6f + 2f && x >= TpX0 && x <= TpX1)
        {
            t.Focus = BotsRow;
            FlipTryBots(menu);
            return true;
        }
        // A tap inside the sheet that hits nothing is swallowed without closing.
        if (x < TpX0 || x > TpX1 || y < TpY0 || y > TpY1)
            CloseTry(menu);                            // tap outside closes, like the popup
        return true;
    }

    /// <summary>Draws the try sheet on its page's art layer, or, on a section menu
    /// page, a skin grid opened from it.</summary>
    public void DrawTryPicker(MenuEngine menu, List<WidgetTri> tris)
    {
        if (!TryLive(menu))
        {
            // With no live sheet, a skin grid opened from a section menu page is still drawn from
            // here, as long as it has a pick handler and a layer.
            if (menu.Page != null && RecompMenus.IsSectionMenuPage(menu.Page) && _chooser is { OnPick: not null } live
                && live.Layer >= 0 && ChooserLive(menu))
            {
                EnsureRims(menu);
                DrawChooser(menu, tris, _chooser.Layer, _chooser);
            }
            return;
        }
        var t = _try!;
        // Tick advances once per draw and drives both the halo and the bots pulse.
        t.Tick++;
        EnsureRims(menu);
        int layer = t.Layer;
        // The sheet's frame and dark body.
        float x0 = TpX0, x1 = TpX1;
        float yTop = -TpY0, yBot = -TpY1;
        Fill(tris, layer, x0, yTop, x1, yBot, 160, 110, 30);
        // The body is inset by 0.7, leaving a 0.7 frame.
        Fill(tris, layer, x0 + 0.7f, yTop - 0.7f, x1 - 0.7f, yBot + 0.7f, 6, 4, 2);
        // The header band and its title.
        Fill(tris, layer, x0 + 0.7f, yTop - 0.7f, x1 - 0.7f, yTop - TpTitle,
            125, 98, 40);
        Text(menu, tris, layer, "try controls", (x0 + x1) / 2f, yTop - 5f, 0.84f, 16,
            8, 0);
        // The hunter icons, a halo on the focused one, and its name.
        var callCell = HighlightWidget(menu);
        for (int i = 0; i < t.Slots.Count; i++)
        {
            var (cx, cy) = t.Centres[i];
            float rad = TpDiameter / 2f;
            // The halo is drawn only when HighlightWidget found a cell.
            if (i == t.Focus && callCell >= 0)
                Halo(menu, tris, layer, callCell, cx, cy, 37.199997f, t.Tick);
            DrawTryIcon(menu, tris, layer, t.Slots[i], cx, cy, rad);
        }
        // While the bots row has the focus, the name shown is the last icon touched.
        int call = t.Focus == BotsRow ? t.LastIcon : t.Focus;
        Text(menu, tris, layer, SlotName(t.Slots[call]), 128f, -TpNameY, 0.84f,
            255, 247, 156);
        // The divider, the practice bots card, its hint beneath, the close hint.
        Fill(tris, layer, x0 + 8f, -TpDividerY + 0.35f, x1 - 8f, -TpDividerY - 0.35f, 125, 98,
            40);
        float by = -TpBotsY;
        bool onBots = t.Focus == BotsRow;
        Text(menu, tris, layer, "practice bots", (x0 + 8f + TpValueX0 - 4f) / 2f, by,
            0.84f, 230, 99, 8);
        // The value cell pulses while it has the focus.
        float pulse = onBots ? 0.65f + 0.35f * System.MathF.Sin(t.Tick * 0.2f) : 0f;
        // The pulse runs from 0.3 to 1, so red peaks at 160 + 95 = 255 and green at 110 + 110 =
        // 220.
        int fr = onBots ? (int)(160f + 95f * pulse) : 160;
        int fg = onBots ? (int)(110f + 110f * pulse) : 110;
        int fb = onBots ? (int)(30f + 60f * pulse) : 30;
        Fill(tris, layer, TpValueX0, by + 6f, TpValueX1, by - 6f,
            fr, fg, fb);
        Fill(tris, layer, 136.7f, by + 6f - 0.7f, 205.3f, by - 6f + 0.7f,
            6, 4, 2);
        bool active = t.Active();
        Text(menu, tris, layer, active ? "ACTIVE" : "IDLE", 171f, by, 0.84f,
            255, 255, 255);
        TryArrow(tris, layer, 140f, by, left: true);
        TryArrow(tris, layer, 202f, by, left: false);
        // The hint, word-wrapped to two lines under the value.
        float hy = by - 6f - 7f;
        // Only two hint lines fit. Lines past the second are dropped.
        foreach (var line in WrapLines(menu, ControlHints.For(active ? "practicebots.active" : "practicebots.idle", false),
                     0.64f, TpHintWidth).Take(2))
        {
            Text(menu, tris, layer, line, 128f, hy, 0.64f, 255, 247, 156);
            hy -= 7f;
        }
        Text(menu, tris, layer, "tap outside to close", 128f, yBot + 6.2f, 0.58f,
            150, 150, 150);
        // A skin grid shows above the sheet, as it does from the menus.
        if (_chooser is { Layer: var cl } && cl == layer && ChooserLive(menu))
            DrawChooser(menu, tris, layer, _chooser);
    }

    /// <summary>A hunter's portrait, fitted to a disc centred at the given point.</summary>
    private void DrawTryIcon(MenuEngine menu, List<WidgetTri> tris, int layer, int slot, float cx, float cy,
        float r)
    {
        if (slot < HunterOrder.Length)
        {
            // The hunter page's own portrait, scaled into the disc.
            if (!_picker.TryGetValue(HunterPage, out var items) || items.Icon[slot] < 0)
                return;
            var portrait = IdleLook(menu, menu.File.Pages[HunterPage], items.Icon[slot]);
            if (portrait.Count == 0)
                return;
            // These are the portrait's bounds over every vertex, used to fit it into the disc.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var t in portrait)
                foreach (var v in new[] { t.A, t.B, t.C })
                {
                    minX = System.MathF.Min(minX, v.X);
                    maxX = System.MathF.Max(maxX, v.X);
                    minY = System.MathF.Min(minY, v.Y);
                    maxY = System.MathF.Max(maxY, v.Y);
                }
            // The longer side is scaled to the diameter, so a portrait 40 wide at r = 12 gets 24 /
            // 40 = 0.6. The 0.001 floor keeps a flat portrait from dividing by zero.
            float scale = 2f * r / System.MathF.Max(0.001f, System.MathF.Max(maxX - minX, maxY - minY));
            float mx = (minX + maxX) / 2f, my = (minY + maxY) / 2f;

            UiVertex Move(UiVertex v) => v with { X = cx + (v.X - mx) * scale, Y = cy + (v.Y - my) * scale };
            foreach (var t in portrait)
            {
                // The portrait is moved onto the sheet's layer and depth.
                var pt = t with { A = Move(t.A), B = Move(t.B), C = Move(t.C), Item = layer, Z = 5000f };
                tris.Add(pt);
            }
            return;
        }
        // Slots past the hunter list draw their skin's texture. With no skin or no texture the
        // disc stays empty.
        int tex = TrySkin(slot) is { } skin ? IconTexture(menu, skin, false) : -1;
        if (tex >= 0)
        {
            // The skin's own portrait fills the same disc the hunter ones do.
            Quad(tris, layer, tex, cx - r, cy + r, cx + r, cy - r, 1f, 1f, 1f, 1f, 0f, 0f, 1f, 1f, 5000f);
        }
    }

    private static string SlotName(int slot)
    {
        var character = TryCharacter(slot);
        // A character with an original skin is named after its hunter.
        return character == null || character.HasOriginal
            ? TryHunter(slot).ToString().ToUpperInvariant()
            : character.Name.ToUpperInvariant();
    }

    /// <summary>A small flat value-cell arrow, pointing out.</summary>
    private static void TryArrow(List<WidgetTri> tris, int item, float x, float y, bool left)
    {
        float tip = left ? x - 2.6f : x + 2.6f, baseX = left ? x + 2.6f : x - 2.6f;
        var (r, g, b) = (1f, 0.8627451f, 0.3529412f);
        tris.Add(new WidgetTri
        {
            A = new UiVertex(tip, y, 0, 0, r, g, b, 1),
            B = new UiVertex(baseX, y + 3.2f, 0, 0, r, g, b, 1),
            C = new UiVertex(baseX, y - 3.2f, 0, 0, r, g, b, 1),
            Z = 5000f,
            TextureId = -1,
            Item = item,
            WrapS = UiWrap.Clamp,
            WrapT = UiWrap.Clamp,
        });
    }

    /// <summary>Greedy word wrap of <paramref name="text"/> to a pixel width, for the
    /// hint's two lines.</summary>
    private static List<string> WrapLines(MenuEngine menu, string text, float scale, float width)
    {
        var lines = new List<string>();
        string line = "";
        foreach (string word in text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string joined = line.Length == 0 ? word : line + " " + word;
            // A word wider than the width on its own still gets a line of its own and is never
            // split. Empty text yields no lines.
            if (line.Length > 0 && menu.Font.Measure(joined) * scale > width)
            {
                lines.Add(line);
                line = word;
            }
            else line = joined;
        }
        if (line.Length > 0) lines.Add(line);
        return lines;
    }
}
