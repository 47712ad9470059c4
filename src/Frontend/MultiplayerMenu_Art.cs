/*
 * Runs the skin chooser popup and the picture art of the multiplayer menus. OpenChooser and
 * OpenArtChooser each build a Chooser, which is a grid of circle centres laid out to fit the
 * screen, and store it in _chooser. The Capture methods send presses, navigation and touches to
 * that chooser while ChooserLive still accepts it, and to the ordinary menu handlers otherwise. A
 * pick goes to a callback, to the SELECT HUNTER pick, or into a seat's skin. The draw methods
 * retexture icons, paint skin bodies and badges into the triangle list, and play the fade-out
 * ghosts that TickLooks records when a seat's skin changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MphRecomp.Config;
using MphRecomp.Multiplayer;

namespace MphRecomp.Frontend;

// The multiplayer menus' on-screen art: the skin choosers, and the picker.
public sealed partial class MultiplayerMenu
{
    private void OpenChooser(MenuEngine menu, int seat, Character c, int slot)
    {
        // The lookup uses the same character for the first seat on SELECT HUNTER as for a lobby
        // seat; only the way the current skin is found differs.
        var skins = SkinsOf(c);
        var s = _setup.Seats[seat];
        // The first seat on SELECT HUNTER starts on the look picked there.
        bool own = seat == 0 && (menu.Page.Index == HunterPage || menu.Page.Index == HunterPage + 1);
        // A skin counts as current only when the recorded look resolves to this same character
        // object, and a null skin means "original". Otherwise current stays null and focus starts
        // on the first skin.
        string current = own
            ? (ReferenceEquals(Characters.Of(PickerLook.Item1, PickerLook.Item2), c) ? PickerLook.Item2 ?? "original" : null)
            : (ReferenceEquals(Characters.Of(s.Hunter, s.Skin), c) ? s.Skin ?? "original" : null);
        // A current skin missing from the list makes FindIndex return -1, which Math.Max lifts to
        // 0.
        int focus = current == null ? 0 : Math.Max(0, skins.FindIndex(x => x.Equals(current, StringComparison.OrdinalIgnoreCase)));
        bool player = menu.Page.Index is LobbyPage or JoinLobbyPage;
        // On the lobby pages the title names the seat: a bot word, the nickname through
        // StreamerPrivacy for seat 0, or the seat's name. Every other page names the character.
        string title = player
            ? (s.Bot ? BotWord(s) : seat == 0 ? StreamerPrivacy.Name(_setup.Nickname, true).ToLowerInvariant() : (s.Name ?? "").ToLowerInvariant())
            : c.Name.ToLowerInvariant();
        // More than four skins start with smaller circles, a 14.6 diameter on a 17.3 gap, instead
        // of 21 on 24.8.
        var chooser = new Chooser { Page = menu.Page.Index, Seat = seat, Slot = slot, Character = c, Skins = skins, Focus = focus,
            X0 = player ? 41f : 118f, Y0 = player ? 28f : 47f, X1 = player ? 217f : 232f,
            Diameter = skins.Count > 4 ? 14.6f : 21f, Gap = skins.Count > 4 ? 17.3f : 24.8f,
            Title = title + "  skin" };
        float bottom = player ? 160f : 118f;
        int rows;
        // The grid shrinks until it fits above the bottom, with the hint when there's room for it.
        while (true)
        {
            // A margin of 8 is kept inside the frame. Lobby example: (217 - 41 - 8) / 17.3 = 9.7,
            // so 9 per row; five skins then fit in one row.
            chooser.PerRow = Math.Max(1, (int)((chooser.X1 - chooser.X0 - 8f) / chooser.Gap));
            rows = (skins.Count + chooser.PerRow - 1) / chooser.PerRow;
            // The hint row needs 22 below the grid, and the plain footer needs 13. The
            // loop stops once either fits, or once the gap reaches 10, even if the grid still runs
            // past the bottom.
            chooser.Hint = chooser.Y0 + 10f + 4f + (rows * chooser.Gap) + 22f <= bottom;
            if (chooser.Hint || chooser.Y0 + 10f + 4f + (rows * chooser.Gap) + 13f <= bottom || chooser.Gap <= 10f)
            {
                break;
            }
            // The gap shrinks by 0.25 each pass, and the diameter keeps the 14.6 / 17.3 ratio of
            // the small starting size.
            chooser.Gap -= 0.25f;
            chooser.Diameter = chooser.Gap * 0.8439307f;
        }
        // The frame's height is the 10 + 4 title band, the rows, and either the 22 hint row or the
        // 13 footer.
        chooser.Y1 = chooser.Y0 + 10f + 4f + (rows * chooser.Gap) + (chooser.Hint ? 22f : 13f);
        chooser.Centres = new (float, float)[skins.Count];
        for (int i = 0; i < skins.Count; i++)
        {
            // Only the last row can be short. With 7 skins at 6 per row, row 1 has count 1.
            int row = i / chooser.PerRow, count = Math.Min(chooser.PerRow, skins.Count - row * chooser.PerRow), column = i % chooser.PerRow;
            // Each column is offset from the middle by (count - 1) / 2 gaps. A row of 3 sits at
            // -1, 0 and +1 gaps, so the lone skin of a short row lands in the centre.
            float x = (chooser.X0 + chooser.X1) / 2f + ((column - (count - 1) / 2f) * chooser.Gap); // centred
            float y = chooser.Y0 + 10f + 4f + ((row + 0.5f) * chooser.Gap);
            // y is stored negated so CaptureTouch can compare it directly with its ty; the frame
            // test there negates ty back to compare with Y0 and Y1.
            chooser.Centres[i] = (x, -y);
        }
        _chooser = chooser;
        Log?.Invoke($"multiplayer: skin chooser for seat {seat}: {c.Name} ({skins.Count} skins, on {skins[focus]})");
    }


    private void CloseChooser(MenuEngine menu, bool sound)
    {
        _chooser = null;
        if (sound)
        {
            Sound(menu, 16412, "skin chooser closed");
        }
    }

    /// <summary>
    /// A pick has three outcomes. A chooser with an OnPick callback hands the skin to it. On the
    /// SELECT HUNTER pages it becomes a hunter pick. Everywhere else it is written into the
    /// chooser's seat.
    /// </summary>
    private void ChooserPick(MenuEngine menu)
    {
        var ch = _chooser; // its seat and page, before closing or anything else moves them on
        string skin = ch.Skins[ch.Focus];
        // _chooser is cleared before the pick is acted on, so a chooser that the callback or Pick
        // opens is not wiped afterwards.
        _chooser = null;
        if (ch.OnPick is { } pick)
        {
            Sound(menu, 16410, "menu art picked");
            pick(skin);
            return;
        }
        if (ch.Page == HunterPage || ch.Page == HunterPage + 1)
        {
            Sound(menu, SelectSound(menu, ch.Slot), "skin picked");
            // SELECT HUNTER's ring choice, straight through: no browser beside it to rebuild at.
            Pick(menu, ch.Character.Base, skin);
            return;
        }
        var s = _setup.Seats[ch.Seat];
        // A seat freed while its chooser was open drops the pick silently, with no sound.
        if (!s.Used)
        {
            return;
        }
        // "original" is stored as a null skin, and the character id is worked out again from the
        // hunter and the new skin.
        s.Skin = Characters.IsOriginal(skin) ? null : skin;
        s.Character = Characters.IdFor(s.Hunter, s.Skin);
        Sound(menu, 16410, "skin picked");
        Log?.Invoke($"multiplayer: seat {ch.Seat} in {skin}");
        if (menu.Page?.Index == LobbyPage)
        {
            Lobby(menu, false); // the skin is part of the offer, so the seat has to restate itself in full
        }
    }

    /// <summary>
    /// Uses the sound set on the highlight item of that slot. It falls back to sound 4 when the
    /// page has no picker, the slot has no highlight, or the item's sound id is 0.
    /// </summary>
    private int SelectSound(MenuEngine menu, int slot)
    {
        if (!_picker.TryGetValue(menu.Page.Index, out var pi) || pi.Highlight[slot] < 0)
        {
            return 4;
        }
        int id = menu.Sounds.Item(menu.Page.Index, menu.Page.Items[pi.Highlight[slot]].Index).Item1;
        return id == 0 ? 4 : id;
    }

    private static void Sound(MenuEngine menu, int id, string why)
    {
        menu.Host?.OnSound(menu, id, why);
    }

    /// <summary>
    /// Checks the chooser and clears it when it no longer applies: the page changed, a page change
    /// is pending, or a seat other than 0 was freed. Every input and draw path calls this first, so
    /// a stale chooser never outlives its page.
    /// </summary>
    private bool ChooserLive(MenuEngine menu)
    {
        if (_chooser == null)
        {
            return false;
        }
        if (menu.Page?.Index != _chooser.Page || menu.PendingPage != -1
            || _chooser.Seat > 0 && !_setup.Seats[_chooser.Seat].Used)
        {
            _chooser = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Text editing gets the press before the chooser. While the chooser is live, every press is
    /// consumed, including keys other than A and B.
    /// </summary>
    public bool CapturePress(MenuEngine menu, MenuKeys keys)
    {
        if (EditPress(menu, keys))
        {
            return true;
        }
        if (!ChooserLive(menu))
        {
            return TryPress(menu, keys);
        }
        if ((keys & MenuKeys.A) != 0)
        {
            ChooserPick(menu);
        }
        else if ((keys & MenuKeys.B) != 0)
        {
            CloseChooser(menu, true);
        }
        return true;
    }

    /// <summary>
    /// Horizontal moves go through Wrap across the whole list. Vertical moves jump a full row and
    /// don't wrap: with 6 per row and 10 skins, dy = -1 from focus 8 would reach 14, so focus stays
    /// put. The focus sound plays only when focus really moves.
    /// </summary>
    public bool CaptureNavigate(MenuEngine menu, int dx, int dy)
    {
        if (EditNavigate(menu))
        {
            return true;
        }
        if (!ChooserLive(menu))
        {
            return TryNavigate(menu, dx, dy);
        }
        var ch = _chooser;
        int focus = ch.Focus;
        if (dx != 0)
        {
            focus = Wrap(focus, Math.Sign(dx), ch.Skins.Count);
        }
        else if (dy != 0)
        {
            int next = focus - Math.Sign(dy) * ch.PerRow;
            if (next >= 0 && next < ch.Skins.Count)
            {
                focus = next;
            }
        }
        if (focus != ch.Focus)
        {
            ch.Focus = focus;
            Sound(menu, 4, "skin chooser focus");
        }
        return true;
    }

    public bool CaptureTouch(MenuEngine menu, float x, float y)
    {
        // Shifting y by 192 puts the touch in the same space as the stored centres, which are
        // negative.
        float ty = y - 192f; // the bottom screen
        if (ChooserLive(menu))
        {
            var ch = _chooser;
            for (int i = 0; i < ch.Centres.Length; i++)
            {
                // The hit area is a square reaching half the diameter plus 1.5 from the centre, so
                // a tap a little outside a circle still picks it.
                float reach = ch.Diameter / 2f + 1.5f;
                if (MathF.Abs(x - ch.Centres[i].Item1) <= reach && MathF.Abs(ty - ch.Centres[i].Item2) <= reach)
                {
                    ch.Focus = i;
                    ChooserPick(menu);
                    return true;
                }
            }
            // A touch outside the frame closes the chooser. A touch inside that misses every
            // circle leaves it open, and in both cases the touch is consumed.
            if (x < ch.X0 || x > ch.X1 || -ty < ch.Y0 || -ty > ch.Y1)
            {
                CloseChooser(menu, true);
            }
            return true;
        }
        // With no chooser open, the handlers get the touch in this order: the online badge, a
        // value tap, the ordinary touch, the lobby skin badges, and last the colour badges.
        if (OnlineBadgeTouch(menu, x, ty))
        {
            return true;
        }
        if (TryValueTap(menu, x, ty))
        {
            return true;
        }
        if (TryTouch(menu, x, ty))
        {
            return true;
        }
        if (menu.Page?.Index == LobbyPage && menu.PendingPage == -1)
        {
            for (int i = 0; i < _setup.Seats.Length; i++)
            {
                var (bx, by, r) = _badges[i];
                // DrawLobby resets every badge each frame and DrawSeatPicture sets one only for a
                // character with more than one skin, so r <= 0 means no badge is shown. The hit
                // square reaches r + 2.
                if (r <= 0f || MathF.Abs(x - bx) > r + 2f || MathF.Abs(ty - by) > r + 2f)
                {
                    continue;
                }
                var s = _setup.Seats[i];
                // Only local seats can change skin from a badge: seat 0, or a bot in another seat.
                // Remote seats and other humans are skipped.
                if (!s.Used || s.Remote || (i != 0 && !s.Bot))
                {
                    continue;
                }
                var c = CharacterOf(s);
                if (c == null)
                {
                    continue;
                }
                Sound(menu, 4, "skin badge");
                OpenChooser(menu, i, c, SlotOf(s.Hunter, s.Skin));
                return true;
            }
        }
        return ColourBadgeTouch(menu, x, ty);
    }

    /// <summary>
    /// Picker pages draw the SELECT HUNTER art, and lobby pages with layers draw the lobby. Any
    /// other page can only show a menu-art chooser, on its own layer. That is skipped on section
    /// menu pages, or when _try already owns that layer.
    /// </summary>
    private void DrawPicker(MenuEngine menu, List<WidgetTri> tris, int start)
    {
        if (menu.Page == null)
        {
            return;
        }
        int page = menu.Page.Index;
        if (_picker.TryGetValue(page, out var pi))
        {
            DrawHunterPage(menu, tris, start, pi);
            return;
        }
        if (page is LobbyPage or JoinLobbyPage && _lobbyLayers.TryGetValue(page, out var layers))
        {
            DrawLobby(menu, tris, start, layers);
            return;
        }
        var ch = _chooser;
        if (ch != null && ch.OnPick != null && ch.Layer >= 0
            && _try?.Layer != _chooser.Layer && !RecompMenus.IsSectionMenuPage(menu.Page) && ChooserLive(menu))
        {
            EnsureRims(menu);
            DrawChooser(menu, tris, _chooser.Layer, _chooser);
        }
    }

    public void AddArtLayer(MenuPage page)
    {
        // Registering is once per page index, and OpenArtChooser needs this layer before it will
        // open on that page.
        if (!_artLayers.ContainsKey(page.Index))
        {
            _artLayers[page.Index] = AddTo(page, n => new MenuItem { Index = n });
        }
    }

    public void OpenArtChooser(MenuEngine menu, string current, Action<string> pick)
    {
        if (menu.Page == null || !_artLayers.TryGetValue(menu.Page.Index, out int layer))
        {
            return;
        }
        // The list holds Samus skins first, with "original" put in front if it is missing. Dark
        // Samus's custom skins follow, then the menu-art pictures, and the shuffle entry comes
        // last.
        RefreshSkins();
        var choices = SkinsOf(Characters.Samus).ToList();
        if (!choices.Contains("original"))
        {
            choices.Insert(0, "original");
        }
        // Shuffle is offered only when Samus has more than two entries, counting "original", and
        // it is decided before the other entries are added.
        bool shuffle = choices.Count > 2;
        choices.AddRange(SkinsOf(Characters.DarkSamus).Where(s => !Characters.IsOriginal(s)));
        choices.AddRange(StandinPictures.MenuArtHunters.Select(StandinPictures.MenuArtId));
        if (shuffle)
        {
            choices.Add(ShuffleChoice);
        }
        var ch = new Chooser { Page = menu.Page.Index, Character = Characters.Samus, Skins = choices, Title = "menu art", OnPick = pick, Layer = layer,
            Focus = Math.Max(0, choices.FindIndex(x => x.Equals(current, StringComparison.OrdinalIgnoreCase))),
            X0 = 18f, Y0 = 22f, X1 = 238f };
        // The gap starts at 34 and shrinks by 0.5 until the grid and the 22 hint fit above 180, or
        // the gap reaches 12. Example: (238 - 18 - 8) / 34 = 6.2, so 6 per row.
        ch.Gap = 34f;
        int rows;
        while (true)
        {
            ch.PerRow = Math.Max(1, (int)((ch.X1 - ch.X0 - 8f) / ch.Gap));
            rows = (choices.Count + ch.PerRow - 1) / ch.PerRow;
            if (ch.Y0 + 10f + 5f + (rows * ch.Gap) + 22f <= 180f || ch.Gap <= 12f)
            {
                break;
            }
            ch.Gap -= 0.5f;
        }
        // The diameter is set once after the loop, with the same ratio to the gap as OpenChooser
        // uses.
        ch.Diameter = ch.Gap * 0.8439307f;
        // The frame narrows to its content but is at least 150 wide. Three choices need 3 * 34 +
        // 16 = 118, so the frame is 150 wide about middle 128, from X0 53 to X1 203.
        float width = Math.Max(Math.Min(choices.Count, ch.PerRow) * ch.Gap + 16f, 150f);
        float middle = (ch.X0 + ch.X1) / 2f;
        ch.X0 = Math.Max(ch.X0, middle - width / 2f);
        ch.X1 = Math.Min(ch.X1, middle + width / 2f);
        ch.Y1 = ch.Y0 + 10f + 5f + (rows * ch.Gap) + 22f;
        // Centred on the screen's height.
        float lift = (192f - ch.Y1 - ch.Y0) / 2f;
        ch.Y0 += lift;
        ch.Y1 += lift;
        ch.Centres = new (float, float)[choices.Count];
        for (int i = 0; i < choices.Count; i++)
        {
            int row = i / ch.PerRow, count = Math.Min(ch.PerRow, choices.Count - row * ch.PerRow), column = i % ch.PerRow;
            // Centring uses middle, which narrowing leaves unchanged.
            float x = middle + ((column - (count - 1) / 2f) * ch.Gap);
            float y = ch.Y0 + 10f + 5f + ((row + 0.5f) * ch.Gap);
            ch.Centres[i] = (x, -y);
        }
        _chooser = ch;
        Sound(menu, 4, "menu art chooser");
        Log?.Invoke($"menu art chooser: {choices.Count} choices, on {choices[ch.Focus]}");
    }

    // The shuffle choice's icon: the rim with two crossing arrows drawn into it.
    private int ShuffleTexture(MenuEngine menu)
    {
        // -1 means no icon until a rim has been captured.
        if (_rim is not { } rim)
        {
            return -1;
        }
        // The texture is built once under this key and reused after that.
        return menu.Widgets.Textures.GetOrAdd("character icon shuffle", () =>
        {
            byte[] rgba = ComposeIcon(rim, null, false, false);
            (float, float, float, float)[] strokes =
            [
                (32f, 82f, 48f, 82f), (48f, 82f, 76f, 46f), (76f, 46f, 88f, 46f),
                (32f, 46f, 48f, 46f), (48f, 46f, 57f, 58f), (67f, 70f, 76f, 82f), (76f, 82f, 88f, 82f),
            ];
            (float, float)[] heads = [(88f, 46f), (88f, 82f)];
            // For each pixel of the 128 x 128 icon, this finds the signed distance to the nearest
            // stroke or arrow head; a negative distance is inside the shape.
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float distance = float.MaxValue;
                    foreach (var (x0, y0, x1, y1) in strokes)
                    {
                        // Subtracting 3.6 from the centre-line distance draws strokes 7.2 wide.
                        distance = MathF.Min(distance, SegmentDistance(px, py, x0, y0, x1, y1) - 3.6f);
                    }
                    foreach (var (hx, hy) in heads)
                    {
                        float along = hx + 11f - px;
                        float across = MathF.Abs(py - hy);
                        // Each head is a wedge whose tip lies 11 past the stroke end, pointing +x,
                        // and 13 long. A pixel is inside when across <= 0.75 * along and 0 <=
                        // along <= 13.
                        distance = MathF.Min(distance, MathF.Max(across - along * 0.75f, MathF.Max(-along, along - 13f)));
                    }
                    // Anti-aliasing: a distance of -0.5 or less covers the pixel fully, 0.5 or
                    // more leaves it untouched, and cover is linear in between.
                    float cover = Math.Clamp(0.5f - distance, 0f, 1f);
                    if (cover <= 0f)
                    {
                        continue;
                    }
                    int k = (y * 128 + x) * 4;
                    // Each colour channel is blended toward the fixed stroke colour by cover.
                    // Alpha only rises, so the rim's own opacity is kept.
                    rgba[k] = (byte)(rgba[k] + (255 - rgba[k]) * cover);
                    rgba[k + 1] = (byte)(rgba[k + 1] + (247 - rgba[k + 1]) * cover);
                    rgba[k + 2] = (byte)(rgba[k + 2] + (156 - rgba[k + 2]) * cover);
                    rgba[k + 3] = (byte)Math.Max(rgba[k + 3], 255f * cover);
                }
            }
            return (128, 128, rgba);
        }).Id;
    }

    private static float SegmentDistance(float px, float py, float x0, float y0, float x1, float y1)
    {
        float dx = x1 - x0, dy = y1 - y0;
        // t projects the point onto the segment and is clamped to 0..1, so points beyond either
        // end measure to that endpoint.
        float t = Math.Clamp(((px - x0) * dx + (py - y0) * dy) / (dx * dx + dy * dy), 0f, 1f);
        float ex = px - (x0 + t * dx), ey = py - (y0 + t * dy);
        return MathF.Sqrt(ex * ex + ey * ey);
    }

    private void DrawHunterPage(MenuEngine menu, List<WidgetTri> tris, int start, PickerItems pi)
    {
        bool live = ChooserLive(menu);
        // The three rims are taken from this page's own drawn icons the first time they are found,
        // and kept after that.
        _rim ??= RimOf(menu, tris, start, pi.Icon[0]);
        _greyRim ??= RimOf(menu, tris, start, pi.Off[6]);
        _syluxIcon ??= RimOf(menu, tris, start, pi.Icon[5]);
        var items = new HashSet<int>();
        // Icons, off icons and highlights of all nine slots are gathered once so they scale
        // together.
        for (int i = 0; i < 9; i++)
        {
            items.Add(pi.Icon[i]);
            if (pi.Off[i] >= 0)
            {
                items.Add(pi.Off[i]);
            }
            items.Add(pi.Highlight[i]);
        }
        ScaleItems(tris, start, items, IconScale);
        foreach (int slot in new[] { 7, 8 })
        {
            // While the chooser sits on slot 7 or 8, that slot previews the focused skin instead
            // of its shown skin.
            string skin = live && _chooser.Slot == slot ? _chooser.Skins[_chooser.Focus] : DisplaySkin(slot);
            Retexture(tris, start, pi.Icon[slot], IconTexture(menu, skin, false));
            if (_greyRim.HasValue)
            {
                // Off icons get the grey rim with a question mark, but only once the grey rim is
                // known.
                Retexture(tris, start, pi.Off[slot], IconTexture(menu, null, true));
                Question(menu, tris, start, pi.Off[slot]);
            }
            Body(menu, tris, start, pi.Portrait[slot], skin, (73.9f, 113.4f, 73f, 65f));
        }
        // Slots 0 and 5 get a body preview only while the chooser is on them.
        if (live && _chooser.Slot is 0 or 5)
        {
            Body(menu, tris, start, pi.Portrait[_chooser.Slot], _chooser.Skins[_chooser.Focus], (73.9f, 113.4f, 73f, 65f));
        }
        if (live)
        {
            DrawChooser(menu, tris, pi.Layer, _chooser);
        }
    }

    // The rims come from SELECT HUNTER's own icons, whichever page needs them first.
    private void EnsureRims(MenuEngine menu)
    {
        // The rims come from the idle looks of SELECT HUNTER's items, evaluated away from the
        // screen, so lobby and art pages get rims without visiting that page.
        if (_rim.HasValue && _greyRim.HasValue && _syluxIcon.HasValue || !_picker.TryGetValue(HunterPage, out var pi))
        {
            return;
        }
        MenuPage page = menu.File.Pages[HunterPage];
        _rim ??= RimOf(menu, IdleLook(menu, page, pi.Icon[0]), 0, pi.Icon[0]);
        _greyRim ??= RimOf(menu, IdleLook(menu, page, pi.Off[6]), 0, pi.Off[6]);
        _syluxIcon ??= RimOf(menu, IdleLook(menu, page, pi.Icon[5]), 0, pi.Icon[5]);
        // _rimMissing makes the missing-rim message log once until a rim turns up.
        if (!_rim.HasValue && !_rimMissing)
        {
            Log?.Invoke("multiplayer: no SELECT HUNTER icon rim: the skin icons can't be drawn");
        }
        _rimMissing = !_rim.HasValue;
    }

    private static List<WidgetTri> IdleLook(MenuEngine menu, MenuPage page, int item)
    {
        var look = new List<WidgetTri>();
        // State 2's widget is evaluated at frame 0. A negative item or a missing widget gives an
        // empty list.
        MenuItemState state = item >= 0 ? page.Items[item].GetState(2) : null;
        if (state == null || state.WidgetIndex < 0)
        {
            return look;
        }
        menu.Widgets.Evaluate(state.WidgetIndex, 0, true, 1f, look);
        for (int i = 0; i < look.Count; i++)
        {
            var tri = look[i];
            // Each triangle is tagged with the item so RimOf can find it at start 0.
            tri.Item = item;
            look[i] = tri;
        }
        return look;
    }

    private void DrawLobby(MenuEngine menu, List<WidgetTri> tris, int start, int[] layers)
    {
        for (int i = 0; i < _setup.Seats.Length; i++)
        {
            // Badges are cleared each draw, so touches only hit badges drawn this frame.
            _badges[i] = _colourBadges[i] = default;
        }
        if (_seats == null)
        {
            return;
        }
        EnsureRims(menu);
        bool joining = menu.Page.Index == JoinLobbyPage;
        (List<MatchPlayer>, int[], int[])? colours = TeamLobby ? null : LobbyColours();
        for (int i = 0; i < _setup.Seats.Length; i++)
        {
            var s = _setup.Seats[i];
            // On the join page, seats appear only once _joinState is 2.
            bool shown = s.Used && (!joining || _joinState == 2);
            foreach (var (hunter, item) in _seats[i].Portrait)
            {
                // Portraits other than the seat's shown hunter keep painting their last recorded
                // skin while their triangles are still on screen.
                if (item < 0 || shown && hunter == s.Hunter)
                {
                    continue;
                }
                if (_looks.Shown.TryGetValue(item, out string skin) && TriBounds(tris, start, item, out float x0, out float y0, out float x1, out float y1))
                {
                    Body(menu, tris, start, item, skin, ((x0 + x1) / 2f, -y0, x1 - x0, y1 - y0));
                }
            }
            if (shown)
            {
                DrawSeatPicture(menu, tris, start, layers, i, s, colours);
            }
            DrawGhost(menu, tris, start, i);
        }
        // The colour pop is checked only when no chooser is open.
        if (ChooserLive(menu))
        {
            DrawChooser(menu, tris, layers[^1], _chooser);
            return;
        }
        ColourPopLive(menu);
    }

    private void DrawSeatPicture(MenuEngine menu, List<WidgetTri> tris, int start, int[] layers, int s, Seat seat,
        (List<MatchPlayer>, int[], int[])? colours)
    {
        if (!_seats[s].Portrait.TryGetValue(seat.Hunter, out int item) || item < 0)
        {
            return;
        }
        if (!TriBounds(tris, start, item, out float x0, out float y0, out float x1, out float y1))
        {
            return;
        }
        // The look TickLooks recorded wins while its hunter matches. Original skins leave the
        // portrait untouched.
        string skin = _looks.Last[s] is { } last && last.Item1 == seat.Hunter ? last.Item2 : seat.Skin;
        if (!Characters.IsOriginal(skin))
        {
            Body(menu, tris, start, item, skin, ((x0 + x1) / 2f, -y0, x1 - x0, y1 - y0));
        }
        float r = 7.5f * SeatScale;
        // The skin badge sits inside the portrait's lower-left corner and the colour badge inside
        // its lower-right corner, each inset by SeatScale.
        float bx = x0 + r + SeatScale, by = y1 - r - SeatScale;
        if (colours is { } c && c.Item2[s] >= 0 && !seat.Remote)
        {
            DrawColourBadge(menu, tris, layers[s], s, c.Item1[c.Item2[s]], c.Item3[c.Item2[s]], x1 - r - SeatScale, by, r);
        }
        var character = CharacterOf(seat);
        if (character == null || SkinsOf(character).Count <= 1)
        {
            return;
        }
        _badges[s] = (bx, by, r);
        // A custom skin's icon is tried first, and the seat's hunter icon from the ROM is the
        // fallback.
        int texture = Characters.IsOriginal(seat.Skin) ? -1 : IconTexture(menu, seat.Skin, false);
        if (texture < 0)
        {
            texture = RomIconTexture(menu, seat.Hunter);
        }
        if (texture >= 0)
        {
            Quad(tris, layers[s], texture, bx - r, by + r, bx + r, by - r, 1f, 1f, 1f, 1f, 0f, 0f, 1f, 1f, 5000f);
        }
    }

    // A seat whose skin changes fades its old look out while the new one comes in.
    private void TickLooks(MenuEngine menu)
    {
        // A page change forgets all recorded looks and ghosts, so nothing fades across pages.
        int page = menu.Page?.Index ?? -1;
        if (page != _looks.Page)
        {
            _looks.Page = page;
            _looks.Shown.Clear();
            Array.Clear(_looks.Last);
            Array.Clear(_looks.Ghost);
        }
        if (page is not (LobbyPage or JoinLobbyPage) || _seats == null || menu.PendingPage != -1)
        {
            return;
        }
        bool joining = page == JoinLobbyPage;
        for (int i = 0; i < _setup.Seats.Length; i++)
        {
            var s = _setup.Seats[i];
            if (!s.Used || joining && _joinState != 2 || !_seats[i].Portrait.TryGetValue(s.Hunter, out int item) || item < 0)
            {
                _looks.Last[i] = null;
                continue;
            }
            string skin = Characters.IsOriginal(s.Skin) ? null : s.Skin;
            // The same hunter with a different skin on a visible item starts a ghost of the old
            // skin at this frame. Setting the item Hidden and then Idle replays its entrance for
            // the new skin.
            if (_looks.Last[i] is { } last && last.Item1 == s.Hunter && !string.Equals(last.Item2, skin, StringComparison.OrdinalIgnoreCase)
                && menu.ItemState(item) != MenuState.Hidden)
            {
                _looks.Ghost[i] = (item, last.Item2, menu.PageFrame);
                menu.SetState(item, MenuState.Hidden);
                menu.SetState(item, MenuState.Idle);
            }
            // The look is recorded after the comparison, so the next tick compares against this
            // one.
            _looks.Last[i] = (s.Hunter, skin);
            _looks.Shown[item] = skin;
        }
    }

    private void DrawGhost(MenuEngine menu, List<WidgetTri> tris, int start, int seat)
    {
        if (_looks.Ghost[seat] is not { } ghost)
        {
            return;
        }
        var (index, skin, since) = ghost;
        MenuItem item = menu.Page.Items[index];
        // The ghost plays the item's Idle to Hidden transition, one frame per page frame since the
        // change, and is dropped once that runs out or no such transition exists.
        int widget = item.GetState(MenuStateCode.Transition(MenuState.Idle, MenuState.Hidden))?.WidgetIndex ?? -1;
        int frame = menu.PageFrame - since;
        if (widget < 0 || frame < 0 || frame >= menu.Widgets.FrameCount(widget))
        {
            _looks.Ghost[seat] = null;
            return;
        }
        var look = new List<WidgetTri>();
        menu.Widgets.Evaluate(widget, frame, false, 1f, look);
        // An empty evaluation skips this frame but keeps the ghost.
        if (look.Count == 0)
        {
            return;
        }
        for (int i = 0; i < look.Count; i++)
        {
            var tri = look[i];
            // The widget's triangles are local to the item, so the item's position and depth are
            // added before the item's own transform.
            tri.A.X += item.X;
            tri.B.X += item.X;
            tri.C.X += item.X;
            tri.A.Y += item.Y;
            tri.B.Y += item.Y;
            tri.C.Y += item.Y;
            tri.Z += item.Depth;
            tri.Item = index;
            look[i] = tri;
        }
        menu.TransformTris(index, look, 0);
        // A custom old skin replaces the fading triangles with its body quad, taking the alpha and
        // depth of the first triangle.
        if (skin != null)
        {
            TriBounds(look, 0, index, out float x0, out float y0, out float x1, out float y1);
            var body = new List<WidgetTri>();
            if (!BodyQuad(menu, index, skin, ((x0 + x1) / 2f, -y0, x1 - x0, y1 - y0), look[0].A.A, look[0].Z, body))
            {
                return;
            }
            look = body;
        }
        // The ghost is inserted before the item's own triangles, or at the end if the item has
        // none.
        int at = tris.FindIndex(start, t => t.Item == index);
        tris.InsertRange(at < 0 ? tris.Count : at, look);
    }

    public int SkinIcon(MenuEngine menu, string skin)
    {
        // Original skins and skins with no picture have no icon, shown as -1.
        if (Characters.IsOriginal(skin))
        {
            return -1;
        }
        EnsureRims(menu);
        if (!CharacterPictures.For(PickerHdRoot, PickerPicturesDir, skin).HasValue)
        {
            return -1;
        }
        return IconTexture(menu, skin, false);
    }
}
