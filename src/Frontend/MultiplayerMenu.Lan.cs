/*
 * Handles the LAN side of the multiplayer menu. It fills the shared static _setup from a host's
 * beacon or its match settings, runs joining on a background task, and drives a per-tick loop for
 * the host lobby and the joiner lobby. A join goes through _joinState: JoinAs sets it to 1, the
 * task sets it to 2 or -1, and JoinTick polls it and reloads lobby settings whenever LobbyVersion
 * changes. HostTick seats new joiners and frees the seats of those who left, and every 30th tick
 * it republishes the match template and the seat map. BindAddress rebuilds the ROM's code-entry
 * keypad as an address keypad with an added '.' key, and points the create page's join button at
 * it.
 */
using System.Net;
using MoonSharp.Interpreter;
using MphRead;
using MphRecomp.Config;
using MphRecomp.Mods;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;
public sealed partial class MultiplayerMenu
{
    /// <summary>
    /// Matches the beacon's mode id against either the solo or the team id of each mode; team play
    /// is on only when it matched the team id and that id differs from the solo one, so a mode
    /// whose Solo equals Teams is always solo.
    /// </summary>
    private static void LoadBeacon(LanHostInfo host)
    {
        ModeInfo? m = Modes.FirstOrDefault(x => x.Solo == host.Mode || x.Teams == host.Mode);
        if (m != null)
        {
            _setup.Mode = m.Id;
            _setup.TeamPlay = host.Mode == m.Teams && m.Teams != m.Solo;
            _defaultsSet = true;
        }
        // When no mode matches, ModeChosen becomes false and the previous _setup.Mode is kept.
        _setup.ModeChosen = m != null;
        _setup.RulesSeen = false;
        _setupFromHost = true;
        // The extra rules are applied even when the mode was not recognised.
        HostExtraRules(host.ExtraPickups, host.ExtraCharacters);
    }

    /// <summary>
    /// Returns early and leaves _setup untouched for an unknown mode; otherwise it overwrites the
    /// mode, rules, options, arena and every seat.
    /// </summary>
    private static void LoadSetup(MatchSettings s)
    {
        ModeInfo? m = Modes.FirstOrDefault(x => x.Solo == s.Mode || x.Teams == s.Mode);
        if (m == null) return;
        _setup.Mode = m.Id;
        _defaultsSet = true;
        _setup.TeamPlay = s.Mode == m.Teams && m.Teams != m.Solo;
        _setup.ModeChosen = _setup.RulesSeen = true;
        foreach (Rule r in m.Rules)
        {
            switch (r)
            {
                // All goal-type rules read the single PointGoal value, clamped against the table
                // for that rule; a null value keeps the current goal.
                case Rule.PointGoal or Rule.NodesGoal or Rule.OctolithGoal or Rule.Lives:
                    if (s.PointGoal is { } g) _setup.Goal = ClampTo(GoalTable(r), g);
                    break;
                case Rule.TimeGoal:
                    if (s.TimeGoalSeconds is { } tg) _setup.TimeGoal = ClampTo(TimeGoalSeconds, (int)MathF.Round(tg));
                    break;
                case Rule.AutoReset:
                    _setup.AutoReset = s.OctolithReset ?? _setup.AutoReset;
                    break;
            }
        }
        // Seconds are converted to rounded minutes before clamping, e.g. 290 s gives 4.83 and then
        // 5.
        if (s.TimeLimitSeconds is { } tl) _setup.TimeLimit = ClampTo(TimeLimitMinutes, (int)MathF.Round(tl / 60f));
        // Values the host left out fall back to damage level 1 and the other options off.
        _setup.Damage = s.DamageLevel ?? 1;
        _setup.Radar = s.RadarPlayers ?? false;
        _setup.Affinity = s.AffinityWeapons ?? false;
        _setup.FriendlyFire = s.FriendlyFire ?? false;
        // A null counts as enabled here; only an explicit false turns these off.
        HostExtraRules(
            s.PirateBlaster != false,
            s.ExtraCharacters != false);
        // An arena that can't be found, or isn't in ArenaRooms, keeps the current arena index.
        RoomMetadata? arena = MatchArenas.Find(s.Arena);
        int ai = arena == null ? -1 : Array.IndexOf(ArenaRooms, arena.Id);
        if (ai >= 0) _setup.Arena = ai;
        // Seats past the end of s.Players become empty. The local seat keeps its own colour and a
        // null name, the others are marked remote with their nickname, and negative teams are
        // clamped to 0.
        for (int k = 0; k < _setup.Seats.Length; k++)
        {
            MatchPlayer? p = k < s.Players.Count ? s.Players[k] : null;
            bool mine = k == s.LocalSeat;
            _setup.Seats[k] = p == null ? new Seat()
                : new Seat
                {
                    Used = true, Ready = true,
                    Bot = p.Bot, Hunter = p.Hunter, Level = p.BotLevel, Team = Math.Max(0, p.Team),
                    Remote = !mine, Name = mine ? null : p.Nickname,
                    Skin = p.Skin, Character = p.Character,
                    ColourPick = mine ? _setup.MyColour : p.ColourPick,
                };
        }
        _setupFromHost = true;
    }

    /// <summary>
    /// Buttons 139–145 are consumed with no action, and 132–138 pick HunterOrder by offset, e.g.
    /// 134 gives HunterOrder[2]. Any other id returns false so it is handled elsewhere, and a
    /// locked hunter is consumed without joining.
    /// </summary>
    private bool OnJoinHunterCall(MenuEngine menu, int b)
    {
        if (b is >= 139 and <= 145) return true;
        if (b is < 132 or > 138) return false;
        Hunter h = HunterOrder[b - 132];
        if (!HunterOpen(h)) return true;
        JoinAs(menu, h, null, null);
        return true;
    }

    private void JoinAs(MenuEngine menu, Hunter hunter, string? character, string? skin)
    {
        _setup.MyHunter = hunter;
        // A missing session, a session that is hosting, or no target means the game is gone, so
        // this goes back to the create/join page.
        LanSession? lan = Lan;
        LanHostInfo? target = _joinTarget;
        if (lan == null || lan.IsHost || target == null) { Popup?.Inform("that game is gone."); menu.GoTo(CreateJoinPage); return; }
        // The task works on copies taken here, and _rejoin is used up so only this join takes the
        // retry path.
        _joinState = 1;
        string nick = _setup.Nickname;
        int rank = _setup.Rank;
        int colour = _setup.MyColour;
        bool rejoin = _rejoin;
        _rejoin = false;
        // _joinFailure is written before _joinState, so by the time JoinTick sees -1 the failure
        // text is already set.
        Task.Run(() =>
        {
            bool ok = rejoin
                ? RejoinHost(lan, target, hunter, nick, rank, character, skin, colour)
                : lan.Join(target.Address, hunter, nick, 5000, rank, character, skin, colour);
            _joinFailure = ok ? "" : lan.Status;
            _joinState = ok ? 2 : -1;
        });
        Log?.Invoke($"multiplayer: lan: joining {target.Address} as {hunter}");
        // Goes to the lobby page straight away; JoinTick picks up the result when the task
        // finishes.
        menu.GoTo(JoinLobbyPage);
    }

    /// <summary>
    /// Restarts browsing, falling back to the create/join page if no session exists, then aims at
    /// the last host with _rejoin set so JoinAs uses RejoinHost.
    /// </summary>
    private void Rejoin(MenuEngine menu)
    {
        EndLan();
        StartBrowse();
        if (Lan == null) { menu.GoTo(CreateJoinPage); return; }
        _joinTarget = _lastHost;
        _joinFromKeypad = false;
        _rejoin = true;
        LoadBeacon(_lastHost);
        Log?.Invoke($"multiplayer: lan: back to {_lastHost.Name} at {_lastHost.Address}");
        menu.GoTo(JoinHunterPage);
    }

    /// <summary>
    /// Retries until 180000 ms of Environment.TickCount64 have passed or LanSession.Current is no
    /// longer this session. Each pass takes the endpoint from any current beacon with the same IP
    /// address, whatever its port, and a status starting with "refused" ends it early.
    /// </summary>
    private static bool RejoinHost(LanSession lan, LanHostInfo target, Hunter hunter, string nickname,
        int rank, string? character, string? skin, int colour)
    {
        long deadline = Environment.TickCount64 + 180000;
        IPEndPoint address = target.Address;
        while (Environment.TickCount64 < deadline && LanSession.Current == lan)
        {
            LanHostInfo? fresh = lan.Hosts.FirstOrDefault(h => h.Address.Address.Equals(address.Address));
            if (fresh != null) address = fresh.Address;
            if (lan.Join(address, hunter, nickname, 3000, rank, character, skin, colour)) return true;
            if (lan.Status.StartsWith("refused", StringComparison.Ordinal)) return false;
        }
        return false;
    }

    /// <summary>
    /// Does nothing while a page change is pending, and binds the seat items on entry or first use.
    /// Until _joinState is 2 every seat part is hidden; after that the portrait dot, bot stars and
    /// team markers follow each used seat, and the editing chrome stays hidden.
    /// </summary>
    private void JoinLobby(MenuEngine menu, bool entering = false)
    {
        if (menu.PendingPage != -1) return;
        if (entering || _seats == null) BindLobby(menu.Page);
        Action<int, bool> Call = new LobbyVisibility { entering = entering, menu = menu }.SetLobbyItemVisible;
        bool joined = _joinState == 2;
        for (int k = 0; k < _seats.Length; k++)
        {
            Seat s = _setup.Seats[k];
            SeatItems u = _seats[k];
            bool filled = joined && s.Used;
            foreach ((Hunter h, int dot) in u.Portrait) Call(dot, filled && s.Hunter == h);
            foreach (int chrome in new[] { u.ArrowFrame, u.Left, u.Right, u.Check, u.Remove }) Call(chrome, false);
            for (int l = 0; l < 3; l++) Call(u.Stars[l], filled && s.Bot && s.Level == l);
            Call(u.TeamA, filled && _setup.TeamPlay && s.Team == 0);
            Call(u.TeamB, filled && _setup.TeamPlay && s.Team == 1);
            Call(u.Name, filled);
        }
        LayoutSeats8(menu, Call);
        FillStrings();
    }

    /// <summary>
    /// Skipped while unbound, with no page, during a page change or behind an open popup;
    /// _hostRetry only counts down when this runs. The create/join rows refresh on every 15th tick.
    /// </summary>
    private void LanTick(MenuEngine menu)
    {
        if (!Bound || menu.Page == null || menu.PendingPage != -1 || (Popup?.IsOpen ?? false)) return;
        if (_hostRetry > 0) _hostRetry--;
        switch (menu.Page.Index)
        {
            case CreateJoinPage:
                if (++_lanTick % 15 == 0) Rows(menu);
                break;
            case LobbyPage:
                HostTick(menu);
                break;
            case JoinLobbyPage:
                JoinTick(menu);
                break;
        }
    }

    private void HostTick(MenuEngine menu)
    {
        LanSession? lan = Lan;
        // A seated joiner while no longer hosting means the session ended, so the lobby is rebuilt
        // without it.
        if (JoinerSeat() >= 0 && (lan == null || !lan.IsHost))
        {
            Log?.Invoke("multiplayer: lan: the session ended");
            EndLan();
            Lobby(menu);
            lan = null;
        }
        if (lan != null && lan.IsHost)
        {
            bool changed = false;
            foreach (LanJoinerInfo j in lan.Joiners)
            {
                // FindIndex gives -1 when no seat matches, and the checks below use seat > 0, so
                // seat 0 is never freed or updated here.
                int seat = Array.FindIndex(_setup.Seats, s => s.Used && s.Remote && s.JoinerId == j.Id);
                if (j.Left)
                {
                    // Seats are compacted after a joiner's seat is cleared.
                    if (seat > 0) { Log?.Invoke($"multiplayer: lan: {j.Player.Nickname} left, seat {seat + 1}"); _setup.Seats[seat] = new Seat(); CompactSeats(); changed = true; }
                    continue;
                }
                if (seat > 0)
                {
                    // For a joiner who is already seated, only the colour choice is synced.
                    if (_setup.Seats[seat].ColourPick != j.Player.ColourPick) { _setup.Seats[seat].ColourPick = j.Player.ColourPick; changed = true; }
                    continue;
                }
                // A new joiner takes the first free seat from index 1, or else overwrites the last
                // bot seat; with neither there is no seat.
                int room = Array.FindIndex(_setup.Seats, 1, s => !s.Used);
                if (room < 0) room = Array.FindLastIndex(_setup.Seats, s => s.Used && s.Bot);
                if (room > 0)
                {
                    MatchPlayer p = j.Player;
                    _setup.Seats[room] = new Seat
                    {
                        Used = true, Ready = true, Remote = true,
                        Hunter = p.Hunter, Name = p.Nickname, Rank = p.RankLevel,
                        Skin = p.Skin, Character = p.Character,
                        JoinerId = j.Id, ColourPick = p.ColourPick, Team = FewerTeam(),
                    };
                    Log?.Invoke($"multiplayer: lan: {p.Nickname} ({p.Hunter}) joined, seat {room + 1}");
                    changed = true;
                }
            }
            if (changed) Lobby(menu);
        }
        // _lanTick is one counter shared by all three pages, so this runs on every 30th LanTick
        // call while the lobby is shown.
        if (++_lanTick % 30 != 0) return;
        bool open = LanAllowed() && ActiveModMode() == null;
        if (open && lan == null) HostLan();
        else if (lan != null && lan.IsHost)
        {
            // When hosting is no longer allowed, the session ends only once no joiner holds a
            // seat; until then the template and lobby keep being sent.
            if (!open && JoinerSeat() < 0) EndLan();
            else
            {
                MatchSettings setup = BuildMatch();
                lan.UpdateTemplate(setup);
                lan.SendLobby(setup, JoinerSeats());
            }
        }
        HostHint(menu.Page);
    }

    /// <summary>
    /// Maps each joiner id to its index among used seats, counting local and bot seats too, e.g.
    /// host, bot, empty, joiner 7 gives {7: 2}.
    /// </summary>
    private static Dictionary<int, int> JoinerSeats()
    {
        Dictionary<int, int> seats = [];
        int n = 0;
        foreach (Seat s in _setup.Seats.Where(s => s.Used))
        {
            if (s.Remote && s.JoinerId > 0) seats[s.JoinerId] = n;
            n++;
        }
        return seats;
    }

    /// <summary>
    /// Ties go to team 0; two on team 0 and one on team 1 gives 1.
    /// </summary>
    private static int FewerTeam()
    {
        int a = _setup.Seats.Count(s => s.Used && s.Team == 0);
        return _setup.Seats.Count(s => s.Used && s.Team == 1) < a ? 1 : 0;
    }

    private void JoinTick(MenuEngine menu)
    {
        LanSession? lan = Lan;
        // On failure this shows the scrubbed, lowercased status, or a default text when it is
        // empty, and returns to the keypad only if the join came from it and the keypad is bound.
        if (_joinState == -1)
        {
            string why = _joinFailure.Length > 0 ? StreamerPrivacy.Scrub(_joinFailure).ToLowerInvariant() : "no answer from that game.";
            Log?.Invoke("multiplayer: lan: join failed: " + _joinFailure);
            EndLan();
            Popup?.Inform(why);
            menu.GoTo(_joinFromKeypad && _keypad ? AddressPage : CreateJoinPage);
            return;
        }
        // Everything after this needs a finished join as a non-host.
        if (_joinState != 2 || lan == null || lan.IsHost) return;
        if (lan.PeerLeft)
        {
            Log?.Invoke("multiplayer: lan: the host left");
            EndLan();
            Popup?.Inform("the host left.");
            menu.GoTo(CreateJoinPage);
            return;
        }
        if (!_joinShown && lan.Settings != null)
        {
            _joinShown = true;
            _joinLobbyVersion = lan.LobbyVersion;
            // The first time, LobbySettings is preferred and Settings is the fallback.
            LoadSetup(lan.LobbySettings ?? lan.Settings);
            JoinLobby(menu);
            Preview(menu, menu.Page);
            Log?.Invoke($"multiplayer: lan: seated as seat {lan.Settings.LocalSeat + 1} of {lan.Settings.Players.Count}");
        }
        else if (_joinShown && !lan.Started && lan.LobbyVersion != _joinLobbyVersion && lan.LobbySettings is { } ls)
        {
            _joinLobbyVersion = lan.LobbyVersion;
            int was = _setup.Seats.Count(s => s.Used);
            LoadSetup(ls);
            JoinLobby(menu);
            Preview(menu, menu.Page);
            // The seat line is logged only when the number of used seats changed.
            if (_setup.Seats.Count(s => s.Used) != was) Log?.Invoke($"multiplayer: lan: the host's lobby: seat {ls.LocalSeat + 1} of {ls.Players.Count}");
        }
        // keep what the host has seen up to date.
        if (_joinShown && !lan.Started && ++_lanTick % 30 == 0 && lan.LobbySettings is { } mine
            && mine.LocalSeat >= 0 && mine.LocalSeat < mine.Players.Count && mine.Players[mine.LocalSeat].ColourPick != _setup.MyColour)
            lan.SendLook(_setup.MyColour);
        // The lead-in starts once the session has started and no page entry is pending.
        if (lan.Started && _pendingInto == -1) BeginLeadIn(menu);
    }

    /// <summary>
    /// Leaves the keypad off unless join-by-address is on, the address page exists and row 3 has a
    /// bar and text.
    /// </summary>
    private void BindAddress(MenuFile file, MenuStrings strings, MenuPage create)
    {
        _keypad = false;
        _addressRow = -1;
        if (!JoinByAddress || file.Pages.Count <= AddressPage || _rowBar[3] < 0 || _rowText[3] < 0) return;
        var q = new AddressKeypadLookup { strings = strings, rom = file.Pages[AddressPage], file = file };
        MenuPage rom = q.rom;
        int[] keyBoxes = Enumerable.Range(0, rom.Items.Count).Where(q.IsNumKey).ToArray();
        int[] digitGlyphs = q.FindKeypadTexts(t => t.Length == 1 && t[0] is >= '0' and <= '9');
        int delete = FindItem(rom, q.IsNumBack);
        int ok = FindItem(rom, q.IsOkHighlight);
        int okText = FindItem(rom, q.IsOkLabel);
        int intro = q.FindSingleKeypadText(t => t.StartsWith("enter the code of someone", StringComparison.Ordinal));
        int enterCode = q.FindSingleKeypadText(t => t == "ENTER NEW CODE");
        int yourCode = q.FindSingleKeypadText(t => t == "YOUR CODE");
        int newCode = q.FindSingleKeypadText(t => t == "NEW CODE");
        int yourName = q.FindSingleKeypadText(t => t == "yourname");
        int echoText = q.FindSingleKeypadText(t => t == "xxxxxxxxxx");
        int[] yours = q.FindKeypadTexts(t => t is "1234" or "2345" or "3456");
        int[] typed = q.FindKeypadTexts(t => t == "XXXX");
        // Needs exactly 10 key boxes, 10 digit glyphs, three items each for the shown code and the
        // typed code, and every single item found; otherwise the keypad stays off.
        if (keyBoxes.Length != 10 || digitGlyphs.Length != 10 || yours.Length != 3 || typed.Length != 3
            || new[] { delete, ok, okText, intro, enterCode, yourCode, newCode, yourName, echoText }.Any(i => i < 0))
        {
            Log?.Invoke("multiplayer: no join by address (this ROM's ENTER NEW CODE keypad isn't as expected)");
            return;
        }
        // Rows are ranked by descending Y and columns by ascending X, so each digit glyph can be
        // paired with the key in the same cell.
        q.keyRow = Ranks(keyBoxes.Select(q.KeyBoxY), descending: true);
        q.keyCol = Ranks(keyBoxes.Select(q.KeyBoxX), descending: false);
        q.digitRow = Ranks(digitGlyphs.Select(q.DigitGlyphY), descending: true);
        q.digitCol = Ranks(digitGlyphs.Select(q.DigitGlyphX), descending: false);
        Dictionary<char, int> boxes = [];
        _keyDigits.Clear();
        for (int k = 0; k < keyBoxes.Length; k++)
        {
            int p = Enumerable.Range(0, digitGlyphs.Length).FirstOrDefault(new KeyDigitPair { k = k, keypadRanks = q }.SharesCellWithKey, -1);
            // Stops at the first key with no glyph in its cell; the count check below then rejects
            // the page.
            if (p < 0) break;
            char digit = q.KeypadLabel(rom.Items[digitGlyphs[p]])[0];
            boxes[digit] = keyBoxes[k];
            _keyDigits[Calls(rom.Items[keyBoxes[k]]).First()] = digit;
        }
        // '0' and '2' are required because the '.' key is built from them.
        if (boxes.Count != 10 || !boxes.ContainsKey('0') || !boxes.ContainsKey('2'))
        {
            Log?.Invoke("multiplayer: no join by address (the keypad's keys and digits don't line up)");
            return;
        }
        _deleteCall = Calls(rom.Items[delete]).First();
        _okCall = Calls(rom.Items[ok]).First();
        _okItem = okText;
        _okHighlight = ok;
        _signals = Enumerable.Range(0, rom.Items.Count).Where(q.IsKeypadSignalIcon).ToArray();

        // The page is rebuilt only if no item already calls DotCall, so a page that already has
        // the '.' key is left alone.
        if (!Enumerable.Any(rom.Items, it => Calls(it).Contains(DotCall)))
        {
            Dictionary<int, int> ours = new()
            {
                [intro] = strings.Add("enter the address of the game you want to join. the host's lobby shows its address."),
                [enterCode] = strings.Add("ENTER ADDRESS"),
                [yourCode] = strings.Add("YOUR ADDRESS"),
                [newCode] = strings.Add("HOST ADDRESS"),
                [yourName] = strings.Add(""),
                [echoText] = strings.Add(""),
            };
            // The code and typed fields start out blank.
            foreach (int i in yours.Concat(typed)) ours[i] = strings.Add("");
            MenuPage next = file.ReplacePage(AddressPage, q.NewEmptyAddressPage);
            var dot = new DotKeyBuilder { ours = ours, keypadSource = q };
            foreach (MenuItem it in rom.Items)
                next.AddItem(new AddressItemCopy { it = it, dotBuilder = dot }.CopyAddressItem);
            // The '.' key is the '2' key moved down to the '0' row, and its label the '2' label moved likewise.
            dot.two = rom.Items[boxes['2']];
            dot.twoText = rom.Items[digitGlyphs.First(q.IsTwoGlyph)];
            dot.zeroText = rom.Items[digitGlyphs.First(q.IsZeroGlyph)];
            // dy is the vertical gap from the '2' key down to the '0' key, and moving the copy by
            // it puts the '.' key on the '0' row.
            dot.dy = rom.Items[boxes['0']].Y - dot.two.Y;
            dot.press = dot.two.Actions.First(a => a.Calls.Count > 0);
            next.AddItem(dot.CloneDotKey);
            next.AddItem(dot.CloneDotLabel);
            rom = next;
        }
        // String slots are read from the page after any rebuild, so they refer to the new page.
        _sYourName = StringOf(rom, yourName);
        _sHostName = StringOf(rom, echoText);
        for (int k = 0; k < 3; k++)
        {
            _sYours[k] = StringOf(rom, yours[k]);
            _sTyped[k] = StringOf(rom, typed[k]);
        }

        // Items on the create page with an action to JoinHunterPage whose calls include one with
        // second value 98 are cloned, with those actions retargeted to AddressPage and all others
        // kept.
        for (int i = 0; i < create.Items.Count; i++)
        {
            MenuItem it = create.Items[i];
            if (!it.Actions.Any(a => a.TargetPage == JoinHunterPage && a.Calls.Any(c => c.Item2 == 98))) continue;
            create.ReplaceItem(i, n => RecompMenus.Clone(it, n, links: it.Links.ToList(), actions: it.Actions
                .Select(a => a.TargetPage == JoinHunterPage ? CopyAction(a, target: AddressPage) : a).ToList()));
        }
        _addressRow = 3;
        _keypad = true;
    }

    /// <summary>
    /// Groups sorted values into levels and gives each value the index of its level. A value starts
    /// a new level when it is more than 4 from the level's first value, so ascending 10, 12, 40,
    /// 41, 80 gives 0, 0, 1, 1, 2, while 10, 13, 16 gives 0, 0, 1.
    /// </summary>
    private static int[] Ranks(IEnumerable<float> values, bool descending)
    {
        float[] raw = values.ToArray();
        List<float> levels = [];
        foreach (float v in descending ? raw.OrderByDescending(x => x) : raw.OrderBy(x => x))
        {
            if (levels.Count == 0 || MathF.Abs(levels[^1] - v) > 4) levels.Add(v);
        }
        return raw.Select(x => levels.FindIndex(l => MathF.Abs(l - x) <= 4)).ToArray();
    }

    /// <summary>
    /// Copies every field, replacing Calls when calls is non-null, and Item or TargetPage when item
    /// or target is non-negative.
    /// </summary>
    private static MenuAction CopyAction(MenuAction a, IReadOnlyList<(int, int)>? calls = null, int item = -1, int target = -1) => new()
    {
        Kind = a.Kind, Field2 = a.Field2, Flags = a.Flags, Field4 = a.Field4, RectX = a.RectX, RectY = a.RectY, RectW = a.RectW, RectH = a.RectH,
        Calls = calls ?? a.Calls, Item = item < 0 ? a.Item : (ushort)item, TargetPage = target < 0 ? a.TargetPage : (byte)target, Field17 = a.Field17,
    };

    /// <summary>
    /// Copies the item with Index set to soundOf; States, Links and Actions are assigned directly,
    /// not cloned.
    /// </summary>
    private static MenuItem SoundsLike(MenuItem it, int soundOf) => new()
    {
        Index = soundOf, Delay = it.Delay, Field18 = it.Field18, Field1C = it.Field1C, X = it.X, Y = it.Y, StretchX = it.StretchX, StretchDown = it.StretchDown,
        Depth = it.Depth, Field2C = it.Field2C, Field30 = it.Field30, Field34 = it.Field34, Field35 = it.Field35, Flags = it.Flags, Field39 = it.Field39, Field3A = it.Field3A,
        States = it.States, Links = it.Links, Actions = it.Actions,
    };

    private void EnterAddress(MenuEngine menu)
    {
        if (Lan == null) StartBrowse();
        // The prefill is empty when addresses are hidden; otherwise it is the last address, or the
        // network prefix if there is none.
        _typed = StreamerPrivacy.HideAddress ? "" : _lastAddress.Length > 0 ? _lastAddress : NetworkPrefix();
        foreach (int s in _signals) ShowAtEntry(menu, s, false, false);
        RefreshAddress(menu, entering: true);
    }
}
