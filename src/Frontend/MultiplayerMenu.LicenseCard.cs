/*
 * Builds and runs the hunter license card on the multiplayer license page. BindCard finds the
 * stock card items on that page by text, widget and call. If all of them are found, it rebuilds
 * the page with cloned items, tab hit areas, an import button and new string slots, and stores the
 * item indices in fields; otherwise _card stays false. Each time the page is shown, EnterCard and
 * CardTab set item visibility and fill those strings from the current license, using CardLines for
 * the three stat rows of each tab. EmitCard applies the same indices and rules to bake the card
 * into sorted triangles without changing menu state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using MphRecomp.Config;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    /// <summary>
    /// Touches the first item on the current page whose calls include the given call and which
    /// TouchItem accepts; items that refuse the touch are skipped, so a later item with the same
    /// call can still take it.
    /// </summary>
    private static bool TouchCall(MenuEngine menu, int call)
    {
        // A negative call id matches nothing, so it fails at once without scanning the page.
        if (call < 0)
        {
            return false;
        }
        IReadOnlyList<MenuItem> items = menu.Page.Items;
        for (int i = 0; i < items.Count; i++)
        {
            if (Calls(items[i]).Contains(call) && menu.TouchItem(i))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// When the name editor was opened from some other page, it returns there directly; when it was
    /// opened from the card, the return is queued for EnterNext instead of entering now.
    /// </summary>
    private void LeaveName(MenuEngine menu)
    {
        if (_nameReturn != LicensePage)
        {
            menu.GoTo(_nameReturn);
            return;
        }
        // Keeps the current stat tab so that EnterCard does not reset it to 0 on the way back from
        // the name editor.
        _cardKeepTab = true;
        _enterNext = LicensePage;
        _settleNext = true;
    }

    /// <summary>
    /// Runs the entry queued by LeaveName, if any; -1 means nothing is pending.
    /// </summary>
    private void EnterNext(MenuEngine menu)
    {
        if (_enterNext < 0)
        {
            return;
        }
        // The request is copied and cleared before Enter runs, so a new request queued during
        // Enter is not erased by the reset.
        int page = _enterNext;
        bool settle = _settleNext;
        _enterNext = -1;
        _settleNext = false;
        menu.Enter(page);
        if (settle)
        {
            menu.Settle();
        }
    }

    /// <summary>
    /// Fills the card fields only when the keyboard path is enabled and the file has the license
    /// page; every early return leaves _card false.
    /// </summary>
    private void BindCard(MenuFile file, MenuStrings strings)
    {
        _card = false;
        if (!_keyboard || file.Pages.Count <= LicensePage)
        {
            return;
        }
        // Caches the display text of every tab title, weapon name and the "of" and "-" words that
        // CardLines later passes through Word.
        IEnumerable<string> tabs = CardTitles.SelectMany(x => x).Concat(WeaponNames).Append("of").Append("-");
        foreach (string s in tabs)
        {
            _text[s] = Text(strings, t => t == s);
        }
        // Shared lookup context for the stock page; the rom page kept here is the stock layout,
        // and it is still read after ReplacePage below.
        var k = new CardPageBind { strings = strings, rom = file.Pages[LicensePage], file = file, cardOwner = this };
        MenuPage rom = k.rom;
        // Each lookup below returns a stock item index, or a negative value when it is not found;
        // all of them are checked together after the searches.
        int[] tabItems = Enumerable.Range(1, 5).Select(k.FindCardTab).ToArray();
        int[] rankItems = Enumerable.Range(1, 3).Select(k.FindCardGcTitle).ToArray();
        int[] pointItems = { k.FindCardText("gc num 1"), k.FindCardText("gc num 2"), k.FindCardText("gcnum3") };
        // All name items share one string slot later; the black, gold and rank-five variants are
        // told apart by their own predicates.
        int[] nameAll = k.FindCardTexts(it => it == "HNTR NAME");
        _nameBlack = nameAll.FirstOrDefault(k.IsBlackName, -1);
        _nameGold = nameAll.FirstOrDefault(k.IsGoldName, -1);
        int nameRank5 = nameAll.FirstOrDefault(k.IsOtherName, -1);
        _rankTitle = RankTitles.Select(k.FindCardText).ToArray();
        _rankStar = RankStars.Select(k.FindCardWidget).ToArray();
        _medals = [k.FindCardWidget("bronzemedal"), k.FindCardWidget("silvermedal"), k.FindCardWidget("goldmedal")];
        _portraits = Portraits.Select(k.FindCardWidget).ToArray();
        _headerGold = k.FindCardWidget("cardheadergold");
        _frame = k.FindCardWidget("frame200");
        _frameGold = FindItem(rom, k.IsGoldFrame);
        _swirl = k.FindCardWidget("alimbicswirl");
        _octolith = k.FindCardWidget("octolith");
        int nameValue = k.FindCardText("99");
        int nextValue = k.FindCardText("89");
        int pointsLabel = k.FindCardText("ranking points:");
        int nextLabel = k.FindCardText("next rank:");
        int[] background = [k.FindCardWidget("cardbgUS"), k.FindCardWidget("cardbgJAP"), k.FindCardWidget("cardbgEURO")];
        int nameKeyboard = k.FindCardText("YourNamE");
        int youAre = k.FindCardText("you are:");
        int youPanel = k.FindCardWidget("yourpanel");
        int dim = k.FindCardWidget("blackdrop");
        int[] cardNames = k.FindCardItems(it => Calls(it).Contains(CardNameCall));
        int rank = k.FindCardWidget("textarea");
        // The keyboard mask is the item whose actions call CardEditCall; the stock edit highlight
        // is found separately and is rewired further down.
        k.keyboardMask = FindItem(rom, it => it.Actions.Any(a => a.Calls.Any(c => c.Item2 == CardEditCall)));
        k.editHighlight = FindItem(rom, k.IsEditHighlight);
        _edit = [k.FindCardWidget("edit"), k.FindCardText("edit name"), k.editHighlight];
        // If any needed item is missing, the page has no tab-pick action, or it has no name call,
        // the card is not built and the stock page stays in use.
        if (
            tabItems.Concat(rankItems).Concat(pointItems).Concat(_rankTitle).Concat(_rankStar).Concat(_medals).Concat(_portraits).Concat(background).Concat(_edit)
                .Concat(new[] { _nameBlack, _nameGold, nameRank5, _headerGold, _frame, _frameGold, _swirl, _octolith,
                nameValue, nextValue, pointsLabel, nextLabel, nameKeyboard, youAre, k.keyboardMask, youPanel, dim, rank }).Any(i => i < 0)
            || !rom.Actions.Any(a => a.Calls.Any(c => c.Item2 == CardTabCall))
            || !PageCalls(rom, new[] { CardNameCall }))
        {
            Log?.Invoke("multiplayer: no hunter license card (page 60 isn't the expected layout): the door opens the name keyboard");
            return;
        }
        _cardTabs = tabItems;
        // Only the US background is always shown; the other two regional backgrounds are added to
        // the hidden set below.
        _cardShow = [background[0], pointsLabel, nextLabel, nameValue, nextValue, rank];
        // Items in this set have their visibility chosen per license by EnterCard and EmitCard
        // rather than fixed.
        k.conditional = new(_rankTitle.Concat(_rankStar).Concat(_medals).Concat(_portraits).Concat(_edit)
            .Concat(new[] { _headerGold, _frame, _frameGold, _swirl, _octolith, _nameBlack, _nameGold }));
        k.rosterWidgets = ["bigpanel", "rivalbar_long", "friendbar_long", "uparrow", "downarrow", "unlocked", "locked", "pending", "delete", "adbot", "cardmessage"];
        // Distinct removes items that fall into more than one of these groups, so each is hidden
        // once.
        _cardHide = k.FindCardItems(k.IsHiddenOnCard)
            .Append(background[1]).Append(background[2]).Append(nameRank5)
            .Concat(new[] { nameKeyboard, youAre, youPanel, dim })
            .Concat(cardNames)
            .Distinct().ToArray();
        k.ours = new();
        // One new empty string is shared by all name items, so writing _sCardName updates every
        // name variant together.
        int name = strings.Add(string.Empty);
        foreach (int i in nameAll)
        {
            k.ours[i] = name;
        }
        k.ours[nameValue] = strings.Add(string.Empty);
        k.ours[nextValue] = strings.Add(string.Empty);
        // Gives each of the three stat rows its own title slot and value slot; pointItems matches
        // rankItems by position.
        for (int j = 0; j < 3; j++)
        {
            k.ours[rankItems[j]] = strings.Add(string.Empty);
            k.ours[pointItems[j]] = strings.Add(string.Empty);
        }
        k.rankBox = rank;
        // The page is rebuilt empty, and then every stock item is cloned back in with rewritten
        // actions.
        MenuPage page = file.ReplacePage(LicensePage, k.EmptyCardPage);
        // These labels and values are moved 48 units left when cloned, and the rank box is moved
        // by RankBoxLower.
        HashSet<int> shifted = [pointsLabel, nextLabel, nameValue, nextValue];
        foreach (MenuItem it in rom.Items)
        {
            var stock = new CardStockItem { it = it, stockBind = k };
            // The edit highlight's press goes to the name editor; the other actions keep their calls.
            List<MenuAction> actions = it.Actions.Select(stock.RewriteStockAction).ToList();
            // Only the five tab items get an extra tap action, with the tab's position in tabItems
            // as its column.
            int tab = Array.IndexOf(tabItems, it.Index);
            if (tab >= 0)
            {
                actions.Add(TabTap(it, tab));
            }
            page.AddItem(new CardStockClone { dx = shifted.Contains(it.Index) ? -48f : 0f, dy = it.Index == rank ? -RankBoxLower : 0f, actions = actions, stockItem = stock }.CloneStockItem);
        }
        // The edit items are read from the stock page, which keeps their original indices; the
        // import clones are added after every stock clone.
        k.editIcon = rom.Items[_edit[0]];
        k.editLabel = rom.Items[_edit[1]];
        k.editLight = rom.Items[_edit[2]];
        k.importIcon = page.Items.Count;
        page.AddItem(k.CloneImportIcon);
        k.importLabel = page.Items.Count;
        k.importString = strings.Add(ImportLabel);
        // When the edit label's text has align 0, the import label is moved left by 3 units per
        // extra character. For example, an 11-character label against the 9 characters of "edit
        // name" gives -6.
        k.labelDx = k.editLabel.States.FirstOrDefault(st => st.Text != null)?.Text?.Align is 0 ? -(ImportLabel.Length - "edit name".Length) * 3f : 0f;
        page.AddItem(k.CloneImportLabel);
        // The import highlight reuses the edit highlight's links, retargeted by
        // RetargetImportLink, and the edit highlight's press action.
        k.importLinks = k.editLight.Links.Select(k.RetargetImportLink).ToArray();
        k.press = k.editLight.Actions.First(k.IsEditPress);
        int importHighlight = page.Items.Count;
        page.AddItem(k.CloneImportHighlight);
        _import = [k.importIcon, k.importLabel, importHighlight];
        // String ids are copied out of the context only after the whole page is built, and _card
        // is set last.
        _sCardName = name;
        _sPoints = k.ours[nameValue];
        _sNext = k.ours[nextValue];
        for (int j = 0; j < 3; j++)
        {
            _sTitle[j] = k.ours[rankItems[j]];
            _sNum[j] = k.ours[pointItems[j]];
        }
        _card = true;
    }

    /// <summary>
    /// Copies an action with its hit rectangle and kind, replaces its calls with a single
    /// CardEditCall, removes any page change and zeroes Field17.
    /// </summary>
    private static MenuAction EditNow(MenuAction a) => new ()
    {
        Kind = a.Kind, Field2 = a.Field2, Flags = a.Flags, Field4 = a.Field4,
        RectX = a.RectX, RectY = a.RectY, RectW = a.RectW, RectH = a.RectH,
        Calls = [(0, CardEditCall)], Item = a.Item, TargetPage = MenuAction.NoPage, Field17 = 0,
    };

    /// <summary>
    /// Makes a hit area for tab column index, relative to the tab item's own position: columns are
    /// 25 wide from x 38, and the row runs from y 245 to 264. For index 2 and tab.X 40, RectX is
    /// 38+50-40=48 and RectW is 38+75-1-40=72.
    /// </summary>
    private static MenuAction TabTap(MenuItem tab, int index)
    {
        float left = MathF.Round(38 + 25 * index - tab.X);
        float top = MathF.Round(245 - tab.Y);
        return new MenuAction
        {
            Kind = 1,
            RectX = (short)left, RectW = (short)MathF.Round(38 + 25 * (index + 1) - 1 - tab.X),
            RectY = (short)top, RectH = (short)MathF.Round(264 - tab.Y),
            Calls = [(0, CardTabPickCall)], Item = (ushort)tab.Index, TargetPage = MenuAction.NoPage, Field17 = 0,
        };
    }

    /// <summary>
    /// Refresh is passed on to every ShowAtEntry call; tab state and tab text are then redrawn by
    /// CardTab.
    /// </summary>
    private void EnterCard(MenuEngine menu, bool refresh = false)
    {
        HunterLicense l = _license;
        foreach (int i in _cardHide)
        {
            ShowAtEntry(menu, i, false, refresh);
        }
        foreach (int i in _cardShow)
        {
            ShowAtEntry(menu, i, true, refresh);
        }
        foreach (int i in _edit)
        {
            ShowAtEntry(menu, i, true, refresh);
        }
        foreach (int i in _import)
        {
            ShowAtEntry(menu, i, true, refresh);
        }
        // Rank levels outside 0..4 are clamped, so each license shows exactly one of the five
        // titles and stars.
        int title = Math.Clamp(l.RankLevel, 0, 4);
        for (int k = 0; k < 5; k++)
        {
            ShowAtEntry(menu, _rankTitle[k], k == title, refresh);
            ShowAtEntry(menu, _rankStar[k], k == title, refresh);
        }
        // At top rank (4) the gold header and black name are used; every lower rank uses the gold
        // name.
        ShowAtEntry(menu, _headerGold, title == 4, refresh);
        ShowAtEntry(menu, _nameBlack, title == 4, refresh);
        ShowAtEntry(menu, _nameGold, title != 4, refresh);
        int wins = l.Wins;
        // Medal tiers: 25 or more wins gives bronze (0), 100 or more silver (1), 200 or more gold
        // (2). Fewer than 25 gives -1, which hides all three.
        int medal = wins >= 200 ? 2 : wins >= 100 ? 1 : wins >= 25 ? 0 : -1;
        for (int k = 0; k < 3; k++)
        {
            ShowAtEntry(menu, _medals[k], k == medal, refresh);
        }
        // From 500 matches on, one frame shows: the gold frame at top rank, the plain frame below
        // it.
        bool over500 = l.Matches >= 500;
        ShowAtEntry(menu, _frameGold, over500 && title == 4, refresh);
        ShowAtEntry(menu, _frame, over500 && title != 4, refresh);
        // The swirl and the octolith exclude each other, and neither shows until BeatGame is set.
        ShowAtEntry(menu, _swirl, l.BeatGame && !l.Completed, refresh);
        ShowAtEntry(menu, _octolith, l.BeatGame && l.Completed, refresh);
        for (int k = 0; k < 7; k++)
        {
            ShowAtEntry(menu, _portraits[k], k == l.HunterOfChoice().Item1, refresh);
        }
        Put(_sCardName, StreamerPrivacy.Name(l.Name, true));
        Put(_sPoints, l.RankPoints.ToString(CultureInfo.InvariantCulture));
        // Shows the threshold for the next rank; top rank has none and shows "--".
        Put(_sNext, title < 4 ? HunterLicense.RankThresholds[title].ToString(CultureInfo.InvariantCulture) : "--");
        // A tab kept by LeaveName survives one entry only, because the flag is cleared right
        // after.
        if (!_cardKeepTab)
        {
            _cardTab = 0;
        }
        _cardKeepTab = false;
        CardTab(menu, true);
        SaveTime();
    }

    /// <summary>
    /// Tab 0 has no highlight state of its own; only tabs 1 to 4 switch between Selected and Idle.
    /// When not entering, states are set only where they differ.
    /// </summary>
    private void CardTab(MenuEngine menu, bool entering = false)
    {
        for (int k = 1; k < 5; k++)
        {
            MenuState state = k == _cardTab ? MenuState.Selected : MenuState.Idle;
            if (entering || menu.ItemState(_cardTabs[k]) != state)
            {
                menu.SetState(_cardTabs[k], state);
            }
        }
        (string Title, string Value)[] lines = CardLines(_cardTab, _license);
        for (int k = 0; k < 3; k++)
        {
            Put(_sTitle[k], lines[k].Title);
            Put(_sNum[k], lines[k].Value);
        }
    }

    /// <summary>
    /// Returns the three title and value rows for a stat tab; any tab outside 0 to 3 falls to the
    /// time rows.
    /// </summary>
    private (string Title, string Value)[] CardLines(int tab, HunterLicense l)
    {
        string W(string text) => Word(text);
        static string N(long n) => n.ToString(CultureInfo.InvariantCulture);
        // Caps at 100 and prints one decimal: 87.456 gives "87.5%".
        static string Pct(double v) => Math.Min(v, 100).ToString("0.0", CultureInfo.InvariantCulture) + "%";
        static string Time(double seconds)
        {
            long t = (long)seconds;
            // Zero seconds shows "-- -- --"; 3725 seconds gives "1h 02m 05s".
            return t == 0 ? "-- -- --" : $"{t / 3600}h {t / 60 % 60:00}m {t % 60:00}s";
        }
        bool played = l.Matches > 0;
        string[] t = CardTitles[tab].Select(W).ToArray();
        return tab switch
        {
            0 => [(t[0], $"{N(l.WifiWins)} {W("of")} {N(l.OnlineMatches)}"), (t[1], $"{N(l.WirelessWins)} {W("of")} {N(l.LocalMatches)}"),
                 (t[2], Pct(l.Disconnects == 0 ? 100 : 100.0 * l.Matches / (l.Matches + (double)l.Disconnects)))],
            1 => [(t[0], Pct(played ? 100.0 * l.Wins / l.Matches : 0)), (t[1], N(l.WifiBestWinStreak + (long)l.WirelessBestWinStreak)),
                (t[2], played ? ArenaNameOfRoom(l.LuckyArena) : W("-"))],
            2 => [(t[0], played ? W(WeaponNames[Math.Clamp(l.FavoriteWeapon, 0, 8)]) : W("-")), (t[1], N(l.HeadshotKills)), (t[2], played ? W(CardModes[Math.Clamp(l.FavoriteMode, 0, 6)]) : W("-"))],
            3 => [(t[0], N(l.BipedKills)), (t[1], N(l.AltFormKills)),
                (t[2], N(l.WifiBestKillStreak + (long)l.WirelessBestKillStreak))],
            _ => [(t[0], Time(l.WifiSeconds)), (t[1], Time(l.WirelessSeconds)), (t[2], Time(l.TotalSeconds))]
        };
    }

    /// <summary>
    /// Renders a card for any license, name and tab as sorted triangles in output, without changing
    /// item states on the engine. It returns false if the card was never bound or nothing was
    /// drawn.
    /// </summary>
    public bool EmitCard(MenuEngine menu, HunterLicense l, string name, int tab, List<WidgetTri> output)
    {
        if (!_card || menu.File.Pages.Count <= LicensePage)
        {
            return false;
        }
        MenuPage page = menu.File.Pages[LicensePage];
        tab = Math.Clamp(tab, 0, 4);
        int title = Math.Clamp(l.RankLevel, 0, 4);
        // Later writes override earlier ones, so the shown set wins over the hidden set, and then
        // the edit and import controls are forced off.
        Dictionary<int, bool> _visible = new();
        foreach (int i in _cardHide)
        {
            _visible[i] = false;
        }
        foreach (int i in _cardShow)
        {
            _visible[i] = true;
        }
        foreach (int i in _edit.Concat(_import))
        {
            _visible[i] = false;
        }
        for (int k = 0; k < 5; k++)
        {
            _visible[_rankTitle[k]] = k == title;
            _visible[_rankStar[k]] = k == title;
        }
        _visible[_headerGold] = title == 4;
        _visible[_nameBlack] = title == 4;
        _visible[_nameGold] = title != 4;
        int wins = l.Wins;
        int medal = wins >= 200 ? 2 : wins >= 100 ? 1 : wins >= 25 ? 0 : -1;
        for (int k = 0; k < 3; k++)
        {
            _visible[_medals[k]] = k == medal;
        }
        bool over500 = l.Matches >= 500;
        _visible[_frameGold] = over500 && title == 4;
        _visible[_frame] = over500 && title != 4;
        _visible[_swirl] = l.BeatGame && !l.Completed;
        _visible[_octolith] = l.BeatGame && l.Completed;
        for (int k = 0; k < 7; k++)
        {
            _visible[_portraits[k]] = k == l.HunterOfChoice().Item1;
        }
        Dictionary<int, string> text = new()
        {
            [_sCardName] = name,
            [_sPoints] = Math.Clamp(l.RankPoints, 0, HunterLicense.RankThresholds[4] - 1).ToString(CultureInfo.InvariantCulture),
            [_sNext] = title < 4 ? HunterLicense.RankThresholds[title].ToString(CultureInfo.InvariantCulture) : "--"
        };
        (string Title, string Value)[] lines = CardLines(tab, l);
        for (int k = 0; k < 3; k++)
        {
            text[_sTitle[k]] = lines[k].Title;
            text[_sNum[k]] = lines[k].Value;
        }
        List<WidgetTri> scratch = new();
        List<(float Key, int Order, WidgetTri Tri)> baked = new();
        foreach (MenuItem it in page.Items)
        {
            // Items with no visibility rule are drawn unless their Field34 is 1.
            if (!(_visible.TryGetValue(it.Index, out bool shown) ? shown : it.Field34 != 1))
            {
                continue;
            }
            int tabIndex = Array.IndexOf(_cardTabs, it.Index);
            // The chosen tab (1 to 4) draws with state 3; all other items and tab 0 use state 2,
            // and an item with neither state is skipped.
            MenuItemState? st = tabIndex >= 1 && tabIndex == tab ? it.GetState(3) : null;
            st ??= it.GetState(2);
            if (st == null)
            {
                continue;
            }
            scratch.Clear();
            if (st.Text != null)
            {
                MenuTextStyle t = st.Text;
                (int r, int g, int b, int alpha) = MenuTextStyle.Channels(t.StartColor);
                // Text with zero alpha is skipped. The colour channels run on a 0 to 31 scale and
                // are divided by 31 below; size 0 falls back to 8.
                if (alpha <= 0)
                {
                    continue;
                }
                // Card slots take the values built above; any other string id is read from the
                // menu's strings.
                string value = text.TryGetValue(t.StringId, out string? s) ? s : menu.Strings[t.StringId];
                menu.Font.Emit(value, it.X, it.Y, t.Align, t.WrapWidth, t.Size != 0 ? t.Size : (ushort)8,
                    r / 31f, g / 31f, b / 31f, alpha / 31f, MenuEngine.TextDepthZ(it.Depth), scratch);
            }
            else if (st.WidgetIndex >= 0)
            {
                menu.Widgets.Evaluate(st.WidgetIndex, 0, true, 1f, scratch);
                if (it.StretchX != 0 || it.StretchDown != 0)
                {
                    MenuEngine.Stretch(scratch, 0, it.StretchX, it.StretchDown);
                }
                // Widget triangles are evaluated at the origin and then moved by the item's
                // position and depth.
                for (int k = 0; k < scratch.Count; k++)
                {
                    WidgetTri tri = scratch[k];
                    tri.A.X += it.X;
                    tri.B.X += it.X;
                    tri.C.X += it.X;
                    tri.A.Y += it.Y;
                    tri.B.Y += it.Y;
                    tri.C.Y += it.Y;
                    tri.Z += it.Depth;
                    scratch[k] = tri;
                }
            }
            if (scratch.Count == 0)
            {
                continue;
            }
            float top = scratch.Min(t => MathF.Min(t.A.Y, MathF.Min(t.B.Y, t.C.Y)));
            float bottom = scratch.Max(t => MathF.Max(t.A.Y, MathF.Max(t.B.Y, t.C.Y)));
            // Items whose vertical centre lies above y 0 are off the card and are dropped.
            if ((top + bottom) / 2 < 0)
            {
                continue;
            }
            float left = scratch.Min(t => MathF.Min(t.A.X, MathF.Min(t.B.X, t.C.X)));
            float right = scratch.Max(t => MathF.Max(t.A.X, MathF.Max(t.B.X, t.C.X)));
            // Drops any item at least 250 wide and 185 tall whose triangles are all untextured or
            // use textures no larger than 16 on both sides.
            if (scratch.All(t => t.TextureId < 0 || (menu.Widgets.Textures[t.TextureId] is { } tex && tex.Width <= 16 && tex.Height <= 16))
                && right - left >= 250 && bottom - top >= 185)
            {
                continue;
            }
            foreach (WidgetTri t in scratch)
            {
                WidgetTri tri = t;
                tri.Item = it.Index;
                baked.Add((t.Z, baked.Count, tri));
            }
        }
        // Remembers where this card's triangles begin in output so AddChoicePicture can work on
        // that part.
        int substitute = output.Count;
        // Sorts by depth; ties keep insertion order through the Order key.
        output.AddRange(baked.OrderBy(o => o.Key).ThenBy(o => o.Order).Select(o => o.Tri));
        AddChoicePicture(menu, output, substitute, l);
        return baked.Count > 0;
    }
}
