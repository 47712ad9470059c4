/*
 * Builds and fills the multiplayer results page, and starts, lists and ends LAN sessions.
 * BindResults finds the page's items by their screen position, gives the mode, name and value
 * texts strings of their own, and copies the first rows into extra rows once per menu file.
 * Results then fills those strings from MatchResults.Last, scrolling through stat columns that
 * OnResultsCall moves, while ResultsTick selects the local player's name bar once it has settled.
 * StartBrowse, HostLan and EndLan replace LanSession.Current and the multicast lock, and Rows
 * lists the browsed hosts in the four join rows.
 */
using System.Globalization;
using MphRead;
using MphRecomp.Config;
using MphRecomp.Frontend;
using MphRecomp.Multiplayer;
using MphRecomp.Save;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    /// <summary>
    /// The columns are a mode-specific head followed by StatTail. For example, mode 2 gives points,
    /// deaths, efficiency and kills, then the tail. Any id not listed falls to the survival-time
    /// head.
    /// </summary>
    private static (Stat, string)[] StatColumns(int mode)
    {
        (Stat, string) deaths = (Stat.Deaths, "deaths");
        (Stat, string) efficiency = (Stat.Efficiency, "efficiency");
        (Stat, string) kills = (Stat.Kills, "kills");
        (Stat, string)[] head = mode switch
        {
            2 => [(Stat.Points, "points"), deaths, efficiency, kills],
            3 => [(Stat.Points, "bounties"), kills, (Stat.Interceptions, "intrcpt."), (Stat.Field268, "fumbles"), deaths, efficiency],
            4 => [(Stat.Points, "captures"), kills, (Stat.Interceptions, "intrcpt."), (Stat.Field268, "fumbles"), deaths, efficiency],
            5 => [(Stat.Time, "time in ring"), kills, deaths, efficiency],
            6 => [(Stat.Points, "points"), kills, (Stat.Field260, "node\ncaptures"), (Stat.Field268, "nodes lost"), deaths, efficiency],
            7 => [(Stat.Time, "p. h.\ntime"), kills, (Stat.Field268, "prime\nmutations"), (Stat.Field260, "prime kills"), deaths, efficiency],
            _ => [(Stat.Time, "survival time"), deaths, efficiency, kills],
        };
        IEnumerable<(Stat, string)> tail = StatTail;
        // Mode 7 never shows a friend-kills column, so it is dropped from the tail here, before
        // ResultColumns filters again.
        if (mode == 7)
        {
            tail = StatTail.Where(t => t.Item1 != Stat.FriendKills);
        }
        return head.Concat(tail).ToArray();
    }

    /// <summary>
    /// Returns a copy of item in which each state that has text takes its start and end colours
    /// from the state in from that has the same Code; every other field is kept. A null from
    /// returns item itself.
    /// </summary>
    private static MenuItem Recolour(MenuItem item, MenuItem? from)
    {
        if (from == null)
        {
            return item;
        }
        List<MenuItemState> states = item.States.Select(st =>
        {
            // When from has several states with one code, the first of them gives the colour.
            MenuTextStyle? colour = from.States.FirstOrDefault(f => f.Code == st.Code)?.Text;
            // States without text, or with no matching coloured state in from, are passed through
            // unchanged.
            if (st.Text == null || colour == null)
            {
                return st;
            }
            MenuTextStyle text = st.Text;
            return new MenuItemState
            {
                Code = st.Code,
                Kind = st.Kind,
                Field2 = st.Field2,
                WidgetIndex = st.WidgetIndex,
                WidgetFlags = st.WidgetFlags,
                Text = new MenuTextStyle
                {
                    StringId = text.StringId,
                    StringField = text.StringField,
                    StartColor = colour.StartColor,
                    EndColor = colour.EndColor,
                    WrapWidth = text.WrapWidth,
                    Duration = text.Duration,
                    Size = text.Size,
                    Format1 = text.Format1,
                    Format2 = text.Format2,
                    Align = text.Align,
                    Flags = text.Flags,
                    Field15 = text.Field15,
                    Field16 = text.Field16
                }
            };
        }).ToList();
        return new MenuItem
        {
            Index = item.Index,
            Delay = item.Delay,
            Field18 = item.Field18,
            Field1C = item.Field1C,
            X = item.X,
            Y = item.Y,
            StretchX = item.StretchX,
            StretchDown = item.StretchDown,
            Depth = item.Depth,
            Field30 = item.Field30,
            Field34 = item.Field34,
            Field35 = item.Field35,
            Flags = item.Flags,
            Field39 = item.Field39,
            Field3A = item.Field3A,
            States = states,
            Links = item.Links,
            Actions = item.Actions
        };
    }

    /// <summary>
    /// Unknown modes fall back to id 2, so they get mode 2's columns.
    /// </summary>
    private static int ModeId(MphRead.GameMode mode)
    {
        return Modes.FirstOrDefault(m => m.Solo == mode || m.Teams == mode)?.Id ?? 2;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so friend kills are kept only in team matches with
    /// friendly fire on; every other column always passes.
    /// </summary>
    private (Stat, string)[] ResultColumns(MatchResults r)
    {
        return StatColumns(ModeId(r.Mode))
            .Where(c => c.Item1 != Stat.FriendKills || r.Teams && r.FriendlyFire)
            .ToArray();
    }

    /// <summary>
    /// Turns one stat into its cell text. Time is shown as m:ss, with the fraction dropped: 125.7
    /// gives 125 seconds, so "2:05". A negative time shows the "max" word.
    /// </summary>
    private string StatValue(MatchResults.Player p, Stat stat)
    {
        switch (stat)
        {
            case Stat.Time:
                if (p.Time < 0f)
                {
                    return Word("max");
                }
                int seconds = (int)p.Time;
                return $"{seconds / 60}:{seconds % 60:00}";
            case Stat.Efficiency:
                return p.Efficiency.ToString(CultureInfo.InvariantCulture) + "%";
            case Stat.BestWeapon:
                // The clamp keeps an out-of-range weapon index on the first or last word rather
                // than throwing.
                return Word(WeaponWords[Math.Clamp(p.BestWeapon, 0, WeaponWords.Length - 1)]);
            default:
                int value = stat switch
                {
                    Stat.Points => p.Points,
                    Stat.Kills => p.Kills,
                    Stat.Deaths => p.Deaths,
                    Stat.SelfDestructs => p.SelfDestructs,
                    Stat.DamageDealt => p.DamageDealt,
                    Stat.AltFormKills => p.AltFormKills,
                    Stat.HeadshotKills => p.HeadshotKills,
                    Stat.FriendKills => p.FriendKills,
                    Stat.Interceptions => p.Interceptions,
                    Stat.Field260 => p.Field260,
                    _ => p.Field268
                };
                return value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Bots show their character name if they have one, else their hunter's bot name. Players, and
    /// bots with neither, show their nickname through StreamerPrivacy, with mine telling it the
    /// name is the local player's.
    /// </summary>
    private string MenuName(MatchResults.Player p, bool mine)
    {
        if (p.Bot && p.Character != null)
        {
            return p.Character.ToLowerInvariant();
        }
        if (p.Bot && BotNames.TryGetValue(p.Hunter, out string? name))
        {
            return Word(name);
        }
        return StreamerPrivacy.Name(p.Nickname, mine).ToLowerInvariant();
    }

    /// <summary>
    /// The results page's pieces: per row its three name bars (told apart by their focused colour: solo, first team,
    /// second team) and its values in the three columns; the column headers; the mode (given a string of its own),
    /// player and place texts; the medals, lightning, team divide, letterbox bars and scroll arrows; and rows 5 to 8,
    /// copies of rows 1 to 4 with strings of their own. False when a row, header or text isn't there.
    /// </summary>
    private bool BindResults(MenuFile file, MenuStrings strings)
    {
        // The results page index must exist in this file; otherwise nothing is bound.
        if (file.Pages.Count <= ResultsPage)
        {
            return false;
        }
        // Where the page's texts stand: the rows (names and values share a row), the value columns, the headers
        // over them, and the mode, player and place texts on the top screen.
        var q = new ResultsLookup
        {
            p = file.Pages[ResultsPage], file = file, columnX = [148f, 187f, 226f],
            rowY = [117f, 89f, 61f, 33f], valueY = [117f, 89f, 61f, 33f],
            medals = ["goldmedal", "silvermedal", "bronzemedal"],
        };
        // Top-screen rows for the mode, player and place texts, and the header row above the value
        // columns.
        const float HeaderY = 141f, ModeY = 357f, PlayerY = 333f, PlaceY = 309f;
        for (int row = 0; row < ResultsRowsShown; row++)
        {
            var r = new ResultsRowLookup { row = row, pageLookup = q };
            // Each shown row gets one name item per bar and one value item per column x.
            _resultName[row] = ResultBars.Select(r.FindRowName).ToArray();
            _resultValue[row] = q.columnX.Select(r.FindRowValue).ToArray();
            // The row's name string is read from its first bar only.
            _resultNameString[row] = StringOf(q.p, _resultName[row][0]);
        }
        for (int k = 0; k < 3; k++)
        {
            _resultHeader[k] = StringOf(q.p, TextAt(q.p, q.columnX[k], HeaderY));
        }
        int mode = q.TopScreenTextAt(ModeY, ResultsModeX);
        _resultsPlayer = StringOf(q.p, q.TopScreenTextAt(PlayerY, ResultsPlaceX));
        _resultsPlace = StringOf(q.p, q.TopScreenTextAt(PlaceY, ResultsPlaceX));
        for (int m = 0; m < 3; m++)
        {
            _medal[m] = FindItem(q.p, new MedalLookup { m = m, resultsLookup = q }.IsMedal);
        }
        _crossbar = FindItem(q.p, q.IsCrossbar);
        _topbar = FindItem(q.p, q.IsTopBar);
        _lightning = FindItem(q.p, q.IsLightning);
        _teamDivide = FindItem(q.p, q.IsTeamDivide);
        _arrowsMore = [FindItem(q.p, q.IsBlackArrowRight), FindItem(q.p, q.IsHighlightArrowRight)];
        _arrowsBack = [FindItem(q.p, q.IsHighlightArrowLeft), FindItem(q.p, q.IsBlackArrowLeft)];
        // Lookups report a missing item as a negative index, so any negative here means the page
        // isn't laid out as expected.
        if (_resultName.Concat(_resultValue).Any(items => items.Any(i => i < 0)) || _resultHeader.Any(i => i < 0)
            || mode < 0 || _resultsPlayer < 0 || _resultsPlace < 0)
        {
            Log?.Invoke("multiplayer: no results page (page 47 isn't the expected layout)");
            return false;
        }
        // The mode's text shows a string of its own, which Results sets.
        MenuItem modeItem = q.p.Items[mode];
        // The new string starts empty. The mode item is swapped for a clone that points at it, and
        // Results sets its text on entry.
        _resultsMode = strings.Add("");
        q.p.ReplaceItem(mode, n => SoundsLike(RecompMenus.Clone(modeItem, n, stringId: _resultsMode), modeItem.Index));
        // Rows 5 to 8 are built once per menu file and cached, so binding the same file again
        // reuses them instead of adding items and strings a second time.
        if (s_results8.TryGetValue(file, out ResultsCopies copies))
        {
            _results8 = copies;
            return true;
        }
        // One copied row for each row that can exist beyond those shown.
        int more = ResultsRowsMax - ResultsRowsShown;
        var c = new ResultsCopier { p = q.p, strings = strings, resultsMenu = this };
        // Each copied row gets a blank name string and three blank value strings.
        _results8 = new ResultsCopies
        {
            NameString = Enumerable.Range(0, more).Select(c.AddBlankString).ToArray(),
            ValueString = Enumerable.Range(0, more).Select(_ => Enumerable.Range(0, 3).Select(c.AddBlankString).ToArray()).ToArray(),
            Name = new int[more][],
            Value = new int[more][],
        };
        for (int r = 0; r < more; r++)
        {
            var row = new ResultsRowCopier { r = r, resultsCopier = c };
            // Row r copies the bars and values of shown row r, and all its name bars point at that
            // row's single new name string.
            _results8.Name[r] = _resultName[r].Select(new ResultsNameCopier { name = _results8.NameString[r], rowCopier = row }.CopyNameItem).ToArray();
            _results8.Value[r] = _resultValue[r].Select(row.CopyValueItem).ToArray();
        }
        s_results8.AddOrUpdate(file, _results8);
        return true;
    }

    /// <summary>
    /// Fills the page from the last match results and does nothing until the page is bound and
    /// results exist. With entering set, it resets the scroll, visibility and place texts; without
    /// it, only headers, names, values and arrows are refreshed.
    /// </summary>
    private void Results(MenuEngine menu, bool entering = false)
    {
        MatchResults? r = MatchResults.Last;
        if (!_resultsBound || r == null)
        {
            return;
        }
        if (entering)
        {
            _resultsScroll = 0;
            _selectWhenIn = -1;
            // The extra rows are laid out only when more than four players took part.
            LayoutResults8(menu, r.Rows.Count > 4);
        }
        MenuStrings strings = _strings;
        (Stat, string)[] columns = ResultColumns(r);
        // Column 0 stays fixed, and the scroll picks the other two. With 10 columns, scroll runs 0
        // to 7, and 7 shows columns 0, 8 and 9.
        _resultsScroll = Math.Clamp(_resultsScroll, 0, Math.Max(0, columns.Length - 3));
        MatchResults.Player?[] shown = ResultsShown(r);
        int[] shownColumns = [0, _resultsScroll + 1, _resultsScroll + 2];
        for (int k = 0; k < 3; k++)
        {
            // A header with no column left under it is blanked.
            strings.Fill(_resultHeader[k], shownColumns[k] < columns.Length ? Word(columns[shownColumns[k]].Item2) : "");
        }
        for (int row = 0; row < shown.Length; row++)
        {
            MatchResults.Player? p = shown[row];
            PutString(strings, ResultNameString(row), p == null ? "" : MenuName(p, p.Seat == r.LocalSeat));
            // Bar -1 means an empty row and hides all three bars. Otherwise 0 is the solo bar, and
            // 1 or 2 are the team bars, with the team clamped to 0 or 1.
            int bar = p == null ? -1 : !r.Teams ? 0 : 1 + Math.Clamp(p.Team, 0, 1);
            for (int k = 0; k < 3; k++)
            {
                int item = ResultNameItems(row)[k];
                if (entering)
                {
                    ShowAtEntry(menu, item, k == bar);
                    // k == bar means bar is not negative, so p is set here. The local player's bar
                    // is remembered so that ResultsTick can select it.
                    if (k == bar && p!.Seat == r.LocalSeat)
                    {
                        _selectWhenIn = item;
                    }
                }
            }
            for (int k = 0; k < 3; k++)
            {
                PutString(strings, ResultValueString(menu.Page, row, k),
                    p == null || shownColumns[k] >= columns.Length ? "" : StatValue(p, columns[shownColumns[k]].Item1));
            }
        }
        bool back = _resultsScroll > 0;
        bool more = _resultsScroll + 3 < columns.Length;
        foreach (int item in _arrowsBack)
        {
            Arrow(item, back);
        }
        foreach (int item in _arrowsMore)
        {
            Arrow(item, more);
        }
        // Mode, player, place, medals, lightning and team divide change only on entry, not on
        // scrolling.
        if (!entering)
        {
            return;
        }
        MatchResults.Player? local = r.Local;
        ModeInfo? mode = Modes.FirstOrDefault(m => m.Solo == r.Mode || m.Teams == r.Mode);
        strings.Set(_resultsMode, mode == null ? "" : Word(mode.Name));
        strings.Fill(_resultsPlayer, local == null ? "" : MenuName(local, true));
        // Place is 0-based and clamped to 0..3. It is tied when any other row shares it.
        int place = local == null ? -1 : Math.Clamp(local.Place, 0, 3);
        bool tied = local != null && r.Rows.Any(o => o.Seat != local.Seat && o.Place == local.Place);
        // Tied words exist only for the first three places, so a tied fourth place shows the plain
        // word.
        string placeText = place < 0 ? "" : Word(tied && place < 3 ? TiedWords[place] : PlaceWords[place]);
        int medal = place;
        // Lightning shows unless the local player came last. With four players, place 3 shows
        // none.
        bool lightning = place >= 0 && place < r.Rows.Count - 1;
        // With more than four players, the place text, medal and lightning come from
        // ResultsPlaceWide instead.
        if (local != null && r.Rows.Count > 4)
        {
            (placeText, medal, lightning) = ResultsPlaceWide(r, local, tied);
        }
        strings.Fill(_resultsPlace, placeText);
        // Only the medal whose index equals the place is shown, so place 3 shows no medal.
        foreach ((int index, int item) in _medal)
        {
            ShowAtEntry(menu, item, index == medal);
        }
        ShowAtEntry(menu, _lightning, lightning);
        if (lightning)
        {
            menu.Host?.OnSound(menu, LightningSound, "results lightning");
        }
        ShowAtEntry(menu, _teamDivide, r.Teams);
        Log?.Invoke($"multiplayer: results {r.Mode}, {r.Rows.Count} players, local place {place + 1}{(tied ? " (tied)" : "")}");

        // On entry, visibility changes go through ShowAtEntry. While scrolling, Show is used
        // instead.
        void Arrow(int item, bool visible)
        {
            if (entering)
            {
                ShowAtEntry(menu, item, visible);
            }
            else
            {
                Show(menu, item, visible);
            }
        }
    }

    /// <summary>
    /// Shows or hides an item, treating Field34 == 1 as hidden. The state is set only when
    /// visibility would change or force is set. A negative item is ignored.
    /// </summary>
    private static void ShowAtEntry(MenuEngine menu, int item, bool visible, bool force = false)
    {
        if (item < 0)
        {
            return;
        }
        bool shownNow = menu.Page.Items[item].Field34 != 1;
        if (force || visible != shownNow)
        {
            menu.SetState(item, visible ? MenuState.Idle : MenuState.Hidden);
        }
    }

    /// <summary>
    /// Waits for the remembered name bar to become idle, and not in transition, before selecting
    /// it. The wait is dropped when the page changes or a page change is pending.
    /// </summary>
    private void ResultsTick(MenuEngine menu)
    {
        if (_selectWhenIn < 0)
        {
            return;
        }
        if (menu.Page?.Index != ResultsPage || menu.PendingPage != -1)
        {
            _selectWhenIn = -1;
            return;
        }
        if (menu.ItemState(_selectWhenIn) == MenuState.Idle && !MenuStateCode.IsTransition(menu.ItemCode(_selectWhenIn)))
        {
            menu.SetState(_selectWhenIn, MenuState.Selected);
            _selectWhenIn = -1;
        }
    }

    /// <summary>
    /// Codes 194 and 195 scroll the stat columns forward and back, and 196 and 197 leave the page.
    /// Any other code returns false for the caller to handle.
    /// </summary>
    private bool OnResultsCall(MenuEngine menu, int b)
    {
        switch (b)
        {
            case 194:
            case 195:
                MatchResults? r = MatchResults.Last;
                if (r == null)
                {
                    return true;
                }
                int count = ResultColumns(r).Length;
                int scroll = _resultsScroll + (b == 194 ? 1 : -1);
                // A step that would leave the range is swallowed. With 6 columns at scroll 3,
                // forward gives 4, and 4 + 3 > 6, so nothing changes.
                if (scroll < 0 || scroll + 3 > count)
                {
                    return true;
                }
                _resultsScroll = scroll;
                Results(menu);
                return true;
            case 196:
            case 197:
                break;
            default:
                return false;
        }
        // A pending online return is consumed once. OnlineResultsDone, if set, is told whether 196
        // was pressed; otherwise the menu goes straight back to the stored page.
        if (s_onlineResultsReturn >= 0)
        {
            int page = s_onlineResultsReturn;
            s_onlineResultsReturn = -1;
            if (OnlineResultsDone != null)
            {
                OnlineResultsDone(menu, b == 196);
            }
            else
            {
                menu.GoTo(page);
            }
            return true;
        }
        // With 196, a joiner that still knows its host rejoins; anyone else goes back to setup.
        // 197 asks to end the session.
        if (b == 196)
        {
            if (_lastWasJoiner && _lastHost != null)
            {
                Rejoin(menu);
            }
            else
            {
                menu.GoTo(_lastWasJoiner ? CreateJoinPage : HunterPage);
            }
        }
        else
        {
            AskEndSession(menu);
        }
        return true;
    }

    /// <summary>
    /// Returns a disposable that StartBrowse holds in _multicast while browsing and EndLan
    /// disposes.
    /// </summary>
    public static System.Func<System.IDisposable>? MulticastLock { get; set; }

    private static MphRecomp.Multiplayer.Net.LanSession? Lan => MphRecomp.Multiplayer.Net.LanSession.Current;

    private static bool Hosting
    {
        get
        {
            MphRecomp.Multiplayer.Net.LanSession? lan = Lan;
            return lan != null && lan.IsHost;
        }
    }

    private static string RomKey => MphRecomp.Multiplayer.Net.LanSession.RomKeyFor(MphRead.Paths.MphKey);

    /// <summary>
    /// True when any seat after the first is empty or a bot. With only one seat, the loop never
    /// runs and the result is false.
    /// </summary>
    private static bool LanAllowed()
    {
        for (int i = 1; i < _setup.Seats.Length; i++)
        {
            if (!_setup.Seats[i].Used || _setup.Seats[i].Bot)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Array.FindIndex gives -1 when no used remote seat exists.
    /// </summary>
    private static int JoinerSeat()
    {
        return Array.FindIndex(_setup.Seats, s => s.Used && s.Remote);
    } // the remote seat's slot, when a joiner is in

    /// <summary>
    /// EndCurrent returning true means the last replay is still being sent, and its session ends
    /// after that. Seats taken from a host are replaced by the local player's own seat and empty
    /// seats. Any remaining remote seats are then cleared.
    /// </summary>
    private static void EndLan()
    {
        if (MphRecomp.Multiplayer.Net.LanSession.EndCurrent())
        {
            Console.WriteLine("multiplayer: lan: the last match's replay is still going across: its session ends after it");
        }
        _multicast?.Dispose();
        _multicast = null;
        _joinState = 0;
        if (_setupFromHost)
        {
            RestoreOwnSeats();
        }
        for (int i = 1; i < _setup.Seats.Length; i++)
        {
            if (_setup.Seats[i].Remote)
            {
                _setup.Seats[i] = new Seat();
            }
        }
    }

    /// <summary>
    /// Rebuilds seat 0 from the player's own hunter, skin, character and colour, and empties every
    /// other seat.
    /// </summary>
    private static void RestoreOwnSeats()
    {
        _setupFromHost = false;
        _setup.Seats[0] = new Seat
        {
            Used = true,
            Ready = true,
            Hunter = _setup.MyHunter,
            Skin = _setup.MySkin,
            Character = _setup.MyCharacter,
            ColourPick = _setup.MyColour
        };
        for (int i = 1; i < _setup.Seats.Length; i++)
        {
            _setup.Seats[i] = new Seat();
        }
    }

    private void StartBrowse()
    {
        MphRecomp.Multiplayer.Net.LanSession? lan = Lan;
        // A session already joined as a non-host with join state 0 is kept rather than restarted.
        if (lan != null && !lan.IsHost && _joinState == 0)
        {
            return;
        }
        EndLan();
        try
        {
            // The lock is taken before browsing starts, and failures are only logged.
            _multicast = MulticastLock?.Invoke();
            MphRecomp.Multiplayer.Net.LanSession.Current = MphRecomp.Multiplayer.Net.LanSession.Browse(RomKey);
            Log?.Invoke("multiplayer: lan: " + MphRecomp.Multiplayer.Net.LanSession.Current.Status);
        }
        catch (Exception e)
        {
            Log?.Invoke("multiplayer: lan: can't listen: " + e.Message);
        }
    }

    private void HostLan()
    {
        // After a failure, _hostRetry is set to 300, and hosting is not tried again while it stays
        // above zero.
        if (_hostRetry > 0)
        {
            return;
        }
        try
        {
            MphRecomp.Multiplayer.Net.LanSession.Current = MphRecomp.Multiplayer.Net.LanSession.Host(
                BuildMatch(), RomKey, _setup.Nickname, _setup.Seats.Length, 47770);
            // The arena check is attached once the session exists, so joins can be checked against
            // the chosen arena.
            MphRecomp.Multiplayer.Net.LanSession.Current.ArenaCheck = JoinArenaCheck;
            Log?.Invoke("multiplayer: lan: " + MphRecomp.Multiplayer.Net.LanSession.Current.Status);
        }
        catch (Exception e)
        {
            _hostRetry = 300;
            Log?.Invoke("multiplayer: lan: can't host: " + e.Message);
        }
    }

    private void Rows(MenuEngine menu, bool entering = false)
    {
        MphRecomp.Multiplayer.Net.LanSession? lan = Lan;
        // With an address row, only the hosts that fit above it are listed. For example, with
        // _addressRow 2, hosts fill rows 0 and 1, row 2 reads "enter address", and row 3 is
        // hidden.
        int take = _addressRow >= 0 ? _addressRow : 4;
        MphRecomp.Multiplayer.Net.LanHostInfo[] hosts = lan == null || lan.IsHost
            ? []
            : lan.Hosts.Where(h => h.RomKey != "FIRST HUNT" && (!h.Running || h.HeldFor(_setup.Nickname))).Take(take).ToArray();
        _rows = hosts;
        for (int k = 0; k < 4; k++)
        {
            bool address = k == _addressRow;
            bool visible = address || k < hosts.Length;
            if (visible && _rowText[k] >= 0)
            {
                // A row whose text item is missing is still shown or hidden, but gets no text.
                _strings.Fill(StringOf(menu.Page, _rowText[k]), address ? "enter address" : RowName(hosts, k));
            }
            if (entering)
            {
                ShowAtEntry(menu, _rowBar[k], visible);
                ShowAtEntry(menu, _rowText[k], visible);
            }
            else
            {
                Show(menu, _rowBar[k], visible);
                Show(menu, _rowText[k], visible);
            }
        }
    }

    /// <summary>
    /// Row label is the lowercased name cut to 10 characters. A running host reads "rejoin" plus at
    /// most 6 characters. Names shared by several hosts get the last address byte, or, when
    /// addresses are hidden, a number counting same-named hosts from the top: "room #1", "room #2".
    /// </summary>
    private static string RowName(MphRecomp.Multiplayer.Net.LanHostInfo[] hosts, int k)
    {
        string name = hosts[k].Name.ToLowerInvariant();
        if (name.Length > 10)
        {
            name = name.Substring(0, 10);
        }
        // Names are compared ignoring case, so "Room" and "room" count as shared.
        bool shared = hosts.Where((h, i) => i != k && h.Name.Equals(hosts[k].Name, StringComparison.OrdinalIgnoreCase)).Any();
        if (hosts[k].Running)
        {
            return "rejoin " + (name.Length > 6 ? name.Substring(0, 6) : name);
        }
        if (!shared)
        {
            return name;
        }
        if (!StreamerPrivacy.HideAddress)
        {
            byte[] bytes = hosts[k].Address.Address.GetAddressBytes();
            return $"{name} {bytes[bytes.Length - 1]}";
        }
        int number = hosts.Take(k).Count(h => h.Name.Equals(hosts[k].Name, StringComparison.OrdinalIgnoreCase)) + 1;
        return $"{name} #{number}";
    }
}
