/*
 * Extends the multiplayer menu from four seats to eight. ResultsShown and LayoutResults8 place up
 * to eight result rows, reading rows 0 to 3 from the page's own items and rows 4 to 7 from the
 * _results8 copies. BindSeats8 and BindSideView clone menu items once per MenuFile and cache them.
 * LayoutSeats8 and Panel8 then shrink and move those items whenever Eight, which reads the shared
 * static _setup seats, finds a seat past the fourth in use. Seat8Call and FromSeat8Call encode and
 * decode the per-seat calls of seats 4 to 7, and the rest handles the mod mode picker, a dev-build
 * side view row and the try picker layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRead.Formats;
using MphRecomp.Config;
using MphRecomp.Mods;
using MphRecomp.Multiplayer;
using MphRecomp.Save;
using MphRecomp.Sim;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    /// <summary>
    /// Width limit, in the mod font's Measure units, that FitMod shortens mod mode names to.
    /// </summary>
    private const float ModMaxWidth = 44f;

    /// <summary>
    /// Places up to eight result rows into eight fixed slots and leaves unfilled slots null. In
    /// team games the first row's team fills the first half (two or four slots) and everyone else
    /// the second half, so each team stays together on screen. Otherwise rows keep their order.
    /// </summary>
    internal static MatchResults.Player[] ResultsShown(MatchResults r)
    {
        var shown = new MatchResults.Player[8];
        bool teams = r.Teams;
        if (r.Rows.Count <= 4)
        {
            // two a side at most: the first row's team takes the top two places, the other team the two below
            if (teams && r.Rows.Count(p => p.Team == r.Rows[0].Team) <= 2
                && r.Rows.Count(p => p.Team != r.Rows[0].Team) <= 2)
            {
                // at fills slots 0 and 1, foe slots 2 and 3. For example, rows on teams A, B, A, B
                // land as A at 0 and 1 and B at 2 and 3.
                int at = 0, foe = 2;
                foreach (MatchResults.Player p in r.Rows)
                {
                    shown[p.Team == r.Rows[0].Team ? at++ : foe++] = p;
                }
            }
            else
            {
                for (int i = 0; i < r.Rows.Count; i++)
                {
                    shown[i] = r.Rows[i];
                }
            }
        }
        else if (!teams)
        {
            // Without teams, only the first eight rows are shown.
            for (int i = 0; i < r.Rows.Count && i < 8; i++)
            {
                shown[i] = r.Rows[i];
            }
        }
        else
        {
            // the first row's team fills the first four places, the others the last four
            int red = r.Rows[0].Team;
            int at = 0, foe = 4;
            foreach (MatchResults.Player p in r.Rows)
            {
                if (p.Team == red && at < 4)
                {
                    shown[at++] = p;
                }
                else if (foe < 8)
                {
                    shown[foe++] = p;
                }
                else if (at < 4)
                {
                    shown[at++] = p;
                }
            }
        }
        return shown;
    }

    /// <summary>
    /// When compact, scales each result row by CompactScale and pulls rows 2k and 2k+1 together
    /// around rowY[k], offset by +CompactHalf for even rows and -CompactHalf for odd. Otherwise the
    /// row transforms are cleared.
    /// </summary>
    private void LayoutResults8(MenuEngine menu, bool compact)
    {
        float[] rowY = [117f, 89f, 61f, 33f];
        for (int i = 0; i < 8; i++)
        {
            int slot = i % 4;
            float baseY = rowY[slot];
            float my = baseY - 189f;
            // Example: row 5 has its own line at 89 - 189 = -100 and is sent to rowY[2] - 189 -
            // CompactHalf = -128 - CompactHalf. It therefore moves by -28 - CompactHalf.
            float groupY = rowY[i / 2] - 189f + (i % 2 == 0 ? CompactHalf : -CompactHalf);
            foreach (int k in ResultNameItems(i).Concat(Enumerable.Range(0, 3).Select(c => ResultValueItem(i, c))))
            {
                // Items the page lacks are -1 and are skipped.
                if (k < 0)
                {
                    continue;
                }
                if (compact)
                {
                    menu.SetItemTransform(k, CompactScale, menu.Page.Items[k].X, my, 0f, groupY - my);
                }
                else
                {
                    menu.ClearItemTransform(k);
                }
            }
        }
    }

    /// <summary>
    /// Rows 0 to 3 read the page's own result items, and rows 4 to 7 the copies kept in _results8.
    /// </summary>
    private int[] ResultNameItems(int row) => row < 4 ? _resultName[row] : _results8.Name[row - 4];
    private int ResultNameString(int row) => row < 4 ? _resultNameString[row] : _results8.NameString[row - 4];
    private int ResultValueItem(int row, int c) => row < 4 ? _resultValue[row][c] : _results8.Value[row - 4][c];
    /// <summary>
    /// For rows 0 to 3 the string id is looked up from the item through StringOf; the copies' ids
    /// were stored when they were bound.
    /// </summary>
    private int ResultValueString(MenuPage page, int row, int c) => row < 4
        ? StringOf(page, _resultValue[row][c])
        : _results8.ValueString[row - 4][c];

    private static void PutString(MenuStrings s, int id, string text)
    {
        s.Fill(id, text);
        s.Set(id, text);
    }

    /// <summary>
    /// Returns the local player's place text, the word index used (or -1) and a flag. A player
    /// whose place is above 0 and not beaten by anyone's higher place gets PlaceWords[3] with
    /// false. Places 0 to 2 get their word, or the tied word. From place 3 on the text is built:
    /// place 4 gives "5th place" or "tied for 5th place".
    /// </summary>
    private (string, int, bool) ResultsPlaceWide(MatchResults r, MatchResults.Player local, bool tied)
    {
        // Negative places count as place 0.
        int place = Math.Max(0, local.Place);
        if (place > 0 && r.Rows.All(q => q.Place <= place))
        {
            return (Word(PlaceWords[3]), 3, false);
        }
        if (place < 3)
        {
            return (Word(tied ? TiedWords[place] : PlaceWords[place]), place, true);
        }
        string text = $"{place + 1}th place";
        return (tied ? "tied for " + text : text, -1, true);
    }

    private bool OnModModeCall(MenuEngine menu, int b)
    {
        // Calls outside the mod mode range return false so other handlers see them; true means the
        // call was used here.
        if (b is not (>= ModNextCall and <= ModPickCall))
        {
            return false;
        }
        if (_modChoices.Count == 0)
        {
            // With no mod modes, the buttons do nothing but still consume the call.
            return true;
        }
        if (b != ModPickCall)
        {
            // Steps forward on ModNextCall and back on any other non-pick call in the range,
            // wrapping both ways. The second modulo keeps the index non-negative: with 3 choices,
            // going back from 0 gives (-1 % 3 + 3) % 3 = 2.
            _modAt = ((_modAt + (b == ModNextCall ? 1 : -1)) % _modChoices.Count + _modChoices.Count) % _modChoices.Count;
            FillStrings();
            return true;
        }
        LiveMods.ModeChoice choice = _modChoices[Math.Clamp(_modAt, 0, _modChoices.Count - 1)];
        // `choice` is always the player's pick, `plays` on what it plays as
        ModeInfo? plays = Modes.FirstOrDefault(m => m.Solo == choice.Base) ?? Modes.FirstOrDefault(m => m.Teams == choice.Base);
        if (plays is null)
        {
            Log?.Invoke($"multiplayer: mod mode {choice.Key} plays as {choice.Base}, not a match mode");
            return true;
        }
        // Only a switch to a different mod mode resets defaults and applies the mod's goal, time
        // limit, time goal (each clamped to its table) and team play. Picking the same mod again
        // keeps the player's edited settings.
        bool fresh = _setup.ModMode != choice.Key;
        if (fresh)
        {
            _defaultsSet = false;
        }
        RefreshArenas();
        PickMode(plays.Id);
        if (fresh)
        {
            if (choice.PointGoal is int goal)
            {
                _setup.Goal = ClampTo(GoalTable(GoalRule(plays)), goal);
            }
            if (choice.TimeLimitMinutes is int minutes)
            {
                _setup.TimeLimit = ClampTo(TimeLimitMinutes, minutes);
            }
            if (choice.TimeGoalSeconds is int seconds)
            {
                _setup.TimeGoal = ClampTo(TimeGoalSeconds, seconds);
            }
            if (choice.Base == plays.Teams && plays.Teams != plays.Solo)
            {
                // the mod picked the team variant of the mode
                _setup.TeamPlay = true;
            }
        }
        _setup.ModMode = choice.Key;
        _setup.ModeChosen = true;
        _setup.RulesSeen = true;
        Log?.Invoke($"multiplayer: mod mode {choice.Key} ({choice.Name}), plays as {plays.Name}");
        // Opens the page of the mode the mod plays as.
        menu.GoTo(plays.Page);
        return true;
    }

    /// <summary>
    /// Fills the label, name and description strings of the mod mode row. It does nothing when that
    /// row was never bound (Name below 0).
    /// </summary>
    private void FillModModes(MenuStrings s)
    {
        if (_modBound.Name < 0)
        {
            return;
        }
        int count = _modChoices.Count;
        LiveMods.ModeChoice? c = count > 0 ? _modChoices[Math.Clamp(_modAt, 0, count - 1)] : null;
        // The counter appears only with two or more choices, as in "mod mode 2/3".
        s.Set(_modBound.Label, count > 1 ? $"mod mode {_modAt + 1}/{count}" : "mod mode");
        s.Set(_modBound.Name, c is null ? "" : FitMod(c.Name.ToLowerInvariant()));
        // Unlike the pick, this takes the first mode matching either its solo or its team id.
        string plays = Modes.FirstOrDefault(x => x.Solo == c?.Base || x.Teams == c?.Base)?.Name ?? "";
        // Gives "NAME: description (modid mod, plays as mode)", leaving out the description and
        // its space when it is blank.
        s.Set(_modBound.Desc, c is null ? "" : $"{c.Name.ToUpperInvariant()}: {(string.IsNullOrWhiteSpace(c.Description) ? "" : c.Description.Trim() + " ")}({c.ModId} mod, plays as {plays})");
    }

    /// <summary>
    /// Shortens text for the mod name box by dropping characters from the end, trimming trailing
    /// spaces and appending "...", and returns the longest such form that fits ModMaxWidth. With no
    /// font, or when even one character plus "..." is too wide, the text comes back unchanged.
    /// </summary>
    private string FitMod(string text)
    {
        if (_modFont is null || _modFont.Measure(text) <= ModMaxWidth)
        {
            return text;
        }
        for (int n = text.Length - 1; n > 0; n--)
        {
            string s = text[..n].TrimEnd() + "...";
            if (_modFont.Measure(s) <= ModMaxWidth)
            {
                return s;
            }
        }
        return text;
    }

    /// <summary>
    /// True when any seat from index 4 on is used, which switches the lobby and the name panels to
    /// the eight-seat layout.
    /// </summary>
    private static bool Eight
    {
        get
        {
            for (int i = 4; i < _setup.Seats.Length; i++)
            {
                if (_setup.Seats[i].Used)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Gives seats 4 to 7 their own copies of the per-seat calls 140 to 199 by adding Seat8CallBase
    /// plus the seat's stride offset; other calls pass through unchanged. Example: seat 5 with call
    /// 150 becomes Seat8CallBase + Seat8CallStride + 150.
    /// </summary>
    private static int Seat8Call(int seat, int call)
    {
        if (call < 140 || call >= 200)
        {
            return call;
        }
        return Seat8CallBase + (seat - 4) * Seat8CallStride + call;
    }

    /// <summary>
    /// Undoes Seat8Call for any call at or above Seat8CallBase, rewriting call to the shared call
    /// and returning its seat. The round trip holds while Seat8CallStride is above 199. Calls below
    /// the base return false with seat -1.
    /// </summary>
    private static bool FromSeat8Call(ref int call, out int seat)
    {
        seat = -1;
        if (call < Seat8CallBase)
        {
            return false;
        }
        seat = 4 + (call - Seat8CallBase) / Seat8CallStride;
        call = (call - Seat8CallBase) % Seat8CallStride;
        return true;
    }

    // The extra seats copy seat 1 or seat 3, alternating
    private static int Seat8Source(int seat) => 1 + 2 * ((seat - 4) % 2);

    /// <summary>
    /// Lists the items whose height differs between seat columns, in a fixed order so that position
    /// j is the same piece for every seat. Missing items come through as -1.
    /// </summary>
    private static IEnumerable<int> MirroredPieces(SeatItems si)
    {
        foreach (int item in new[] { si.Name, si.ArrowFrame, si.Left, si.Right, si.Check, si.TeamA, si.TeamB })
        {
            yield return item;
        }
        foreach (int star in si.Stars)
        {
            yield return star;
        }
    }

    /// <summary>
    /// Builds per-item vertical offsets for the eight-seat layout, in page units before scaling. A
    /// top seat not copied from seat 2 gets, for each piece, the distance from seat 1's matching
    /// piece to seat 2's; a lower seat copied from seat 2 gets the reverse. Seat 0 is not visited.
    /// </summary>
    private Dictionary<int, float> SideMoves(MenuPage page)
    {
        var moves = new Dictionary<int, float>();
        if (_seats is null)
        {
            return moves;
        }
        int[] seat2 = MirroredPieces(_seats[2]).ToArray();
        int[] seat1 = MirroredPieces(_seats[1]).ToArray();
        for (int seat = 1; seat < 8; seat++)
        {
            int source = seat < 4 ? seat : Seat8Source(seat);
            bool top = seat < 4;
            bool fromSeat2 = source == 2;
            if (top == fromSeat2)
            {
                continue;
            }
            int[] pieces = MirroredPieces(_seats[seat]).ToArray();
            int[] from = fromSeat2 ? seat2 : seat1;
            int[] to = top ? seat2 : seat1;
            for (int j = 0; j < pieces.Length; j++)
            {
                if (pieces[j] >= 0 && from[j] >= 0 && to[j] >= 0)
                {
                    moves[pieces[j]] = page.Items[to[j]].Y - page.Items[from[j]].Y;
                }
            }
        }
        // Next, the team buttons of seats 0 to 3 are lined up at seat 1's button height plus
        // TopBarLift, replacing any offset set above.
        foreach (Func<SeatItems, int> team in new Func<SeatItems, int>[] { si => si.TeamA, si => si.TeamB })
        {
            int anchor = team(_seats[1]);
            if (anchor < 0)
            {
                continue;
            }
            for (int seat = 0; seat < 4; seat++)
            {
                int item = team(_seats[seat]);
                if (item >= 0)
                {
                    moves[item] = page.Items[anchor].Y + TopBarLift - page.Items[item].Y;
                }
            }
        }
        return moves;
    }

    /// <summary>
    /// Lists every item that makes up a seat, portraits included, so that LayoutSeats8 scales and
    /// moves them together.
    /// </summary>
    private static IEnumerable<int> SeatPieces(SeatItems si)
    {
        foreach (int item in si.Portrait.Values)
        {
            yield return item;
        }
        foreach (int item in new[] { si.Grid, si.Spot, si.Name, si.ArrowFrame, si.Left, si.Right, si.Check, si.Remove, si.TeamA, si.TeamB })
        {
            yield return item;
        }
        foreach (int star in si.Stars)
        {
            yield return star;
        }
    }

    /// <summary>
    /// Seats 5 to 8 on the two lobby pages: copies of seat 2's or seat 4's items (Seat8Source), hidden at first,
    /// their calls their own seat's (Seat8Call) and their names their own strings; and on each setup page that lists
    /// the players, a second column of the four name rows for seats 5 to 8.
    /// </summary>
    private void BindSeats8(MenuFile file, MenuStrings strings)
    {
        // Cached per menu file, so the copies are made once and later menus reuse them.
        if (s_seats8.TryGetValue(file, out Seats8Bound bound))
        {
            _seats8 = bound;
            return;
        }
        // Creates four new name strings. Seat s's name copy uses index s - 4 and panel row r's
        // copy uses index r, so seat 4 + r and panel row r show one string. The entry is
        // registered before the items are made.
        _seats8 = new Seats8Bound { Strings = Enumerable.Range(0, 4).Select(_ => strings.Add("")).ToArray() };
        s_seats8.AddOrUpdate(file, _seats8);
        // Walks pages CreateJoinPage to JoinLobbyPage inclusive. Only the two lobby pages get seat
        // copies, but any of these pages can get a name panel.
        for (int index = CreateJoinPage; index < file.Pages.Count && index <= JoinLobbyPage; index++)
        {
            var a = new Seat8Page { page = file.Pages[index] };
            if (index is LobbyPage or JoinLobbyPage)
            {
                var seats = new SeatItems[4];
                for (int s = 4; s < 8; s++)
                {
                    var copy = new Seat8Copier { s = s };
                    // Each copy is taken from this page's seat 1 or seat 3 items, and a goes by
                    // ref so CopySeatItem can add to it.
                    SeatItems from = FindSeat(a.page, Seat8Source(s));
                    SeatItems to = seats[s - 4] = new SeatItems();
                    foreach ((Hunter hunter, int item) in from.Portrait)
                    {
                        to.Portrait[hunter] = copy.CopySeatItem(item, -1, ref a);
                    }
                    // Only the name copy gets its own string; the others pass -1.
                    to.Name = copy.CopySeatItem(from.Name, _seats8.Strings[s - 4], ref a);
                    to.Left = copy.CopySeatItem(from.Left, -1, ref a);
                    to.Right = copy.CopySeatItem(from.Right, -1, ref a);
                    to.ArrowFrame = copy.CopySeatItem(from.ArrowFrame, -1, ref a);
                    to.TeamA = copy.CopySeatItem(from.TeamA, -1, ref a);
                    to.TeamB = copy.CopySeatItem(from.TeamB, -1, ref a);
                    to.Check = copy.CopySeatItem(from.Check, -1, ref a);
                    to.Remove = copy.CopySeatItem(from.Remove, -1, ref a);
                    to.Spot = copy.CopySeatItem(from.Spot, -1, ref a);
                    to.Grid = copy.CopySeatItem(from.Grid, -1, ref a);
                    for (int i = 0; i < 3; i++)
                    {
                        to.Stars[i] = copy.CopySeatItem(from.Stars[i], -1, ref a);
                    }
                }
                _seats8.Seats[index] = seats;
            }
            // The players' names, as the create page lists them (its rows at x 194).
            int[] names = new[] { 226f, 216f, 206f, 196f }.Select(y => TextAt(a.page, 194f, y)).ToArray();
            // The panel is made only when all four name rows are found.
            if (names.All(i => i >= 0))
            {
                int[] more = new int[4];
                for (int r = 0; r < 4; r++)
                {
                    more[r] = new Seat8Copier { s = 4 + r }.CopySeatItem(names[r], _seats8.Strings[r], ref a);
                }
                _seats8.Panel[index] = (names, more);
            }
        }
    }

    /// <summary>
    /// Scales each seat's pieces by Seats8Scale about its source column at -SeatBlockY. It moves
    /// them to column seat % 4 on the first row (seats 0 to 3) or the second row (4 to 7) and adds
    /// SideMoves offsets scaled the same way. With four seats or fewer, every transform is cleared.
    /// It needs eight seat bindings, and the name panel follows.
    /// </summary>
    private void LayoutSeats8(MenuEngine menu, Action<int, bool> show)
    {
        if (_seats is null || _seats.Length < 8)
        {
            return;
        }
        bool eight = Eight;
        Dictionary<int, float> moves = eight ? SideMoves(menu.Page) : new Dictionary<int, float>();
        for (int seat = 0; seat < 8; seat++)
        {
            SeatItems si = _seats[seat];
            int source = seat < 4 ? seat : Seat8Source(seat);
            float fromX = Seat8ColumnX[source];
            float fromY = -SeatBlockY;
            float toX = Seat8ColumnX[seat % 4];
            float toY = -(seat < 4 ? Seats8Row1Y : Seats8Row2Y);
            foreach (int k in SeatPieces(si))
            {
                if (k < 0)
                {
                    continue;
                }
                float dy = moves.TryGetValue(k, out float move) ? move * Seats8Scale : 0f;
                if (eight)
                {
                    menu.SetItemTransform(k, Seats8Scale, fromX, fromY, toX - fromX, toY - fromY + dy);
                }
                else
                {
                    menu.ClearItemTransform(k);
                }
            }
            if (seat >= 4)
            {
                // The grids of the lower seats show only in the eight-seat layout.
                show(si.Grid, eight);
            }
        }
        Panel8(menu, show);
    }

    /// <summary>
    /// On a page with a name panel, moves the four original rows to Panel8LeftX and their copies to
    /// Panel8RightX, scaled about x 194, and shows the copies only while Eight holds. Otherwise it
    /// clears the transforms and hides the copies. With no show given, it uses Show on the menu.
    /// </summary>
    private void Panel8(MenuEngine menu, Action<int, bool>? show = null)
    {
        if (menu.Page is null || !_seats8.Panel.TryGetValue(menu.Page.Index, out var panel))
        {
            return;
        }
        show ??= (item, visible) => Show(menu, item, visible);
        bool eight = Eight;
        for (int i = 0; i < 4; i++)
        {
            foreach ((int item, float x) in new[] { (panel.Item1[i], Panel8LeftX), (panel.Item2[i], Panel8RightX) })
            {
                MenuItem it = menu.Page.Items[item];
                if (eight)
                {
                    menu.SetItemTransform(item, Panel8Scale, 194f, it.Y - 192f, x - 194f, 0f);
                }
                else
                {
                    menu.ClearItemTransform(item);
                }
            }
            show(panel.Item2[i], eight);
        }
    }

    private static float SeatScale => Eight ? Seats8Scale : 1f;

    // Up to four players fit the first four seats, so the extra ones move up into free seats
    private static void CompactSeats()
    {
        // With more than four seats in use, nothing moves.
        if (_setup.Seats.Count(s => s.Used) > 4)
        {
            return;
        }
        for (int i = 4; i < _setup.Seats.Length; i++)
        {
            if (!_setup.Seats[i].Used)
            {
                continue;
            }
            // The search starts at seat 1, so seat 0 is never filled here. Once seats 1 to 3 are
            // all taken, the rest stay where they are.
            int free = Array.FindIndex(_setup.Seats, 1, x => !x.Used);
            if (free < 0 || free >= 4)
            {
                return;
            }
            _setup.Seats[free] = _setup.Seats[i];
            // The moved seat's old place is left as an empty Seat.
            _setup.Seats[i] = new Seat();
        }
    }

    /// <summary>
    /// Picks a seat for a new bot: the first free seat of 3, 2 and 1, then the lowest free seat
    /// from 4 on. Seat 0 is never returned, and -1 means every seat is used.
    /// </summary>
    private static int AddBotSeat()
    {
        for (int i = 3; i >= 1; i--)
        {
            if (!_setup.Seats[i].Used)
            {
                return i;
            }
        }
        for (int i = 4; i < _setup.Seats.Length; i++)
        {
            if (!_setup.Seats[i].Used)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Offered only with offline mod modes on and outside public builds; the picked check also
    /// requires it to be offered.
    /// </summary>
    private static bool SideViewOffered => ModModesOffline && !RecompSettings.PublicBuild;

    private static bool SideViewPicked() => s_sideView && SideViewOffered;

    /// <summary>
    /// Adds the side view row (dev builds) to the mode page beside the mod mode row: a copy of the BATTLE label, and
    /// of the ARENA row's box (which picks it and, focused, shows its own description item), right arrow and value,
    /// made as the mod mode row makes them.
    /// </summary>
    private void BindSideView(MenuFile file, MenuStrings strings)
    {
        // On reuse, the description item is appended again when it is missing from this menu's
        // _modeDescriptions.
        if (s_sideBound.TryGetValue(file, out SideViewBound bound))
        {
            _sideBound = bound;
            if (bound.DescItem >= 0 && !_modeDescriptions.Contains(bound.DescItem))
            {
                _modeDescriptions = _modeDescriptions.Append(bound.DescItem).ToArray();
            }
            return;
        }
        _sideBound = new SideViewBound();
        s_sideBound.AddOrUpdate(file, _sideBound);
        // Needs page 28, used here as the arena page, and at least one mode description to copy.
        if (file.Pages.Count <= 28 || _modeDescriptions.Length == 0)
        {
            return;
        }
        MenuPage arena = file.Pages[28];
        var q = new SideRowCloner { file = file, sideMenu = this, added = new List<int>(), modes = file.Pages[ModePage] };
        int box = FindItem(arena, q.IsSideTypeBox);
        int right = FindItem(arena, q.IsSideRightArrow);
        int value = TextAt(arena, ArenaNameX, ArenaNameY);
        int battle = TextAt(q.modes, BattleLabelX, BattleLabelY);
        int sound = FindItem(q.modes, it => Calls(it).Contains(Modes[0].Call));
        // If any source item is missing, the row is logged and left unbuilt, and _sideBound keeps
        // its defaults.
        if (new[] { box, right, value, battle, sound }.Any(i => i < 0))
        {
            Log?.Invoke("multiplayer: the ARENA row or BATTLE not found, no side view row");
            return;
        }
        q.sound = q.modes.Items[sound].Index;
        _sideBound.Label = strings.Add("");
        _sideBound.Name = strings.Add("");
        _sideBound.Desc = strings.Add("");
        q.desc0 = q.modes.Items[_modeDescriptions[0]];
        // The description clone joins _modeDescriptions so it is handled like the modes' own
        // descriptions.
        _sideBound.DescItem = AddTo(q.modes, q.CloneSideDescription);
        _modeDescriptions = _modeDescriptions.Append(_sideBound.DescItem).ToArray();
        float dx = ModDx + SideRowDx, dy = ModDy + SideRowDy;
        MenuItem boxItem = arena.Items[box];
        MenuAction touch = boxItem.Actions.First(a => (a.Kind & MenuAction.TouchKind) != 0);
        // The box's touch band, narrowed as the box is, picks it.
        float x0 = boxItem.X + dx + touch.RectX, x1 = boxItem.X + dx + touch.RectW + SideStretch;
        q.AddSideClone(q.modes.Items[battle], SideRowDx, ModLabelDy + SideRowDy, _sideBound.Label, wrap: SideLabelWrap);
        // The item count before the next clone is the box clone's index, kept so that focus on it
        // can be checked.
        _sideBound.Box = q.modes.Items.Count;
        // Focusing the box shows the description and leaving it hides it. Pressing A or tapping
        // inside x0 to x1 sends SideViewPickCall.
        q.AddSideClone(boxItem, dx, dy, -1, SideStretch, [
            new MenuLink(MenuStateCode.Transition(MenuState.Any, MenuState.Focused), MenuState.Idle, _sideBound.DescItem),
            new MenuLink(MenuStateCode.Transition(MenuState.Focused, MenuState.Any), MenuState.Hidden, _sideBound.DescItem),
            ], [RecompMenus.Call(MenuKeys.A, SideViewPickCall), .. TapZones(boxItem, dx, [(x0, x1, SideViewPickCall)])]);
        q.AddSideClone(arena.Items[right], dx + SideStretch, dy);
        q.AddSideClone(arena.Items[value], dx, dy, _sideBound.Name);
        _sideBound.Items = q.added.ToArray();
    }

    /// <summary>
    /// On the mode page, shows the side view row only while it is offered. Hidden items return to
    /// Idle without touching other items' states, and the description is hidden unless the box has
    /// focus.
    /// </summary>
    private void ShowSideView(MenuEngine menu, int page)
    {
        if (page != ModePage || _sideBound.Items.Length == 0)
        {
            return;
        }
        // While no mode has been chosen, the side view flag is also cleared.
        if (!_setup.ModeChosen)
        {
            s_sideView = false;
        }
        bool offered = SideViewOffered;
        foreach (int item in _sideBound.Items)
        {
            if (!offered)
            {
                menu.SetState(item, MenuState.Hidden);
            }
            else if (menu.ItemState(item) == MenuState.Hidden)
            {
                menu.SetState(item, MenuState.Idle);
            }
        }
        if (menu.ItemState(_sideBound.DescItem) != MenuState.Hidden
            && (!offered || menu.FocusedItem() != _sideBound.Box))
        {
            menu.SetState(_sideBound.DescItem, MenuState.Hidden);
        }
    }

    /// <summary>
    /// Handles the side view pick; other calls return false so later handlers get them.
    /// </summary>
    private bool OnSideViewCall(MenuEngine menu, int b)
    {
        if (b != SideViewPickCall)
        {
            // any other mode pick leaves the side view
            if (b == ModPickCall || Modes.Any(m => m.Call == b))
            {
                s_sideView = false;
            }
            return false;
        }
        if (!SideViewOffered)
        {
            return true;
        }
        // Leaving a mod mode resets defaults, as a switch between mods does.
        if (_setup.ModMode is not null)
        {
            _setup.ModMode = null;
            _defaultsSet = false;
        }
        ModeInfo battle = Modes[0];
        RefreshArenas();
        PickMode(battle.Id);
        // Sets SideViewRoom as the arena when ArenaRooms holds it; otherwise the arena stays as
        // PickMode left it.
        int arena = Array.IndexOf(ArenaRooms, SideViewRoom);
        if (arena >= 0)
        {
            _setup.Arena = arena;
        }
        _setup.ModeChosen = true;
        _setup.RulesSeen = true;
        s_sideView = true;
        Log?.Invoke("multiplayer: side view (dev): Battle on Data Shrine, side-on");
        menu.GoTo(battle.Page);
        return true;
    }

    private void FillSideView(MenuStrings s)
    {
        if (_sideBound.Name < 0)
        {
            return;
        }
        s.Set(_sideBound.Label, "side view (dev)");
        s.Set(_sideBound.Name, "data shrine");
        s.Set(_sideBound.Desc, "SIDE VIEW (dev builds): BATTLE on Data Shrine seen from the side, the bots standing still. The reticle follows the mouse; hold L2 or right mouse to stand and aim (laser). In the match: [ ] jump, ; ' run speed, - = zoom, 9 0 KO gap, \\ resets.");
    }

    // Slot 9 of the try picker is the zero suit
    private static Character TryCharacter(int slot) => slot != TryZeroSlot ? SlotCharacter(slot) : Characters.ZeroSuit;

    private static Hunter TryHunter(int slot) => slot != TryZeroSlot ? SlotHunter(slot) : Characters.ZeroSuit.Base;

    private string? TrySkin(int slot) => slot != TryZeroSlot ? DisplaySkin(slot) : SkinsOf(Characters.ZeroSuit).FirstOrDefault();

    /// <summary>
    /// The bots row comes right after the last slot row.
    /// </summary>
    private int BotsRow => _try.Slots.Count;

    private float TpNameY => TpIconTop + _try.Rows * TpGap + 6f;
    private float TpDividerY => TpNameY + 8f;
    private float TpBotsY => TpDividerY + 10f;
    private float TpY1 => TpBotsY + 6f + 31f;
}
