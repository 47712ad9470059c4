/*
 * Runs the multiplayer setup screens. It keeps the shared `_setup` record consistent as the player
 * picks a mode, steps rule values and cycles arenas, then writes the result into the menu's string
 * slots. OnPageEntered reacts to each page change: it ends the LAN session when the new page is
 * outside the role's pages, rebuilds the arena list on the create/join page and refills the
 * strings. Tick runs every frame and counts down the lead-in that goes through the loading page to
 * the into-game page and starts the match. ArenaRooms and ArenaModes are parallel arrays, each
 * room paired with a row of '1'/'0' mode flags. The arena preview uses a stage model next to the
 * screenshot widget, or else an imported arena's thumbnail stretched over the preview triangles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MphRead;
using MphRecomp.Config;
using MphRecomp.Input;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    /// <summary>The mode's goal rule (points, nodes, octoliths or lives); lives when it has none.</summary>
    private static Rule GoalRule(ModeInfo m) =>
        m.Rules.FirstOrDefault(r => r is Rule.PointGoal or Rule.NodesGoal or Rule.OctolithGoal or Rule.Lives, Rule.Lives);

    /// <summary>
    /// Assumes the table is non-empty and ascending. It clamps to the first and last entries only,
    /// so the result need not be one of the table's inner entries.
    /// </summary>
    private static int ClampTo(int[] table, int value) => Math.Clamp(value, table[0], table[^1]);

    /// <summary>
    /// Resets every rule to the mode's defaults. Picking the same mode again after defaults exist
    /// keeps the player's edits. Team play starts on only for Capture.
    /// </summary>
    private static void PickMode(int id)
    {
        // The early return needs `_defaultsSet`, so the first pick always writes defaults, even
        // when Mode already equals id.
        if (_defaultsSet && _setup.Mode == id)
            return;
        _setup.Mode = id;
        _defaultsSet = true;
        ModeInfo info = CurrentMode;
        _setup.Goal = GoalTable(GoalRule(info))[info.GoalDefault];
        _setup.TimeLimit = TimeLimitMinutes[info.TimeLimitDefault];
        // The time goal default is one shared index, not a per-mode value like the goal and time
        // limit.
        _setup.TimeGoal = TimeGoalSeconds[TimeGoalDefault];
        _setup.TeamPlay = info.Solo == MphRead.GameMode.Capture;
        _setup.AutoReset = info.Rules.Contains(Rule.AutoReset);
        _setup.Radar = false;
        _setup.Damage = 1;
        _setup.Affinity = false;
        _setup.FriendlyFire = false;
        _setup.Arena = 0;
        // Arena 0 may not support the new mode, so this walks forward to the first arena that
        // does.
        if (!ArenaAllowed(_setup.Arena))
            StepArena(1);
    }

    /// <summary>
    /// Mode - 2 picks the column in the room's flag row, so mode 2 reads the first character. With
    /// no unlock data, every arena counts as open.
    /// </summary>
    private static bool ArenaAllowed(int index) =>
        ArenaModes[index][_setup.Mode - 2] == '1' && (_unlocks?.ArenaOpen(ArenaRooms[index]) ?? true);

    /// <summary>
    /// Rebuilds the arena list from the vanilla rooms plus imported rooms with ids above 119.
    /// Imports are included only when the setup comes from the host or the extra-arenas rule is on,
    /// and dev rooms are excluded. A failure to enumerate leaves just the vanilla list.
    /// </summary>
    private void RefreshArenas()
    {
        List<RoomMetadata> imports;
        try
        {
            imports = MatchArenas.All.Where(r => r.Id > 119
                && (_setupFromHost || s_extraRules.Arenas)
                && !MphRecomp.Arenas.FirstHuntArena.IsDevRoom(r.Name)).ToList();
        }
        catch (Exception ex)
        {
            Log?.Invoke($"multiplayer: no imported arenas: {ex.Message}");
            imports = new();
        }

        // `[..^1]` drops the vanilla list's last slot, which is the random entry. Imports go
        // before it and RandomArena is appended again, so random always stays last.
        int[] rooms = VanillaArenaRooms[..^1].Concat(imports.Select(r => r.Id)).Append(RandomArena).ToArray();
        // An unchanged list returns before the selection or the log is touched.
        if (rooms.SequenceEqual(ArenaRooms))
            return;
        // Built in the same order as rooms, so rooms[i] and modes[i] stay paired. The last vanilla
        // mode row is reattached for the random slot.
        string[] modes = VanillaArenaModes[..^1].Concat(imports.Select(ImportedModes)).Append(VanillaArenaModes[^1]).ToArray();
        // Remembers the selected room id rather than its index, so the selection follows the room
        // when the list changes. If the room is gone, IndexOf gives -1 and Max turns that into 0.
        int was = ArenaRooms[Math.Clamp(_setup.Arena, 0, ArenaRooms.Length - 1)];
        ArenaRooms = rooms;
        ArenaModes = modes;
        _setup.Arena = Math.Max(0, Array.IndexOf(rooms, was));
        if (_setup.Mode >= 2 && !ArenaAllowed(_setup.Arena))
            StepArena(1);
        // Imported arena i's mode row sits at VanillaArenaRooms.Length - 1 + i, after the vanilla
        // rooms minus the random slot.
        Log?.Invoke($"multiplayer: {imports.Count} imported arena(s) in the list"
            + string.Concat(imports.Select((r, i) => $", {r.InGameName} {modes[VanillaArenaRooms.Length - 1 + i]}")));
    }

    /// <summary>One imported arena's seven-mode row. An arena that cannot be checked gets
    /// BATTLE and nothing else.</summary>
    private string ImportedModes(RoomMetadata room)
    {
        try
        {
            // One character per entry in ArenaModeColumns, so the row lines up with the columns
            // that ArenaAllowed indexes.
            return new string(ArenaModeColumns.Select(m => MatchArenas.Supports(room, m, 4) ? '1' : '0').ToArray());
        }
        catch (Exception ex)
        {
            Log?.Invoke($"multiplayer: {room.InGameName} census failed ({ex.Message}): battle only");
            return "1000000";
        }
    }

    /// <summary>Walks by <paramref name="step"/> until the mode's arena is selectable.</summary>
    private static void StepArena(int step)
    {
        // At most one full lap. If no arena is allowed, the index ends where it started.
        for (int i = 0; i < ArenaRooms.Length; i++)
        {
            // Adding the length keeps a step of -1 from going negative: with 5 rooms and arena 0,
            // (0 - 1 + 5) % 5 = 4.
            _setup.Arena = (_setup.Arena + step + ArenaRooms.Length) % ArenaRooms.Length;
            if (ArenaAllowed(_setup.Arena))
                return;
        }
    }

    /// <summary>
    /// The double modulo keeps the result in [0, count) even for negative sums: Wrap(0, -1, 4) =
    /// ((-1 % 4) + 4) % 4 = 3.
    /// </summary>
    private static int Wrap(int value, int step, int count) => ((value + step) % count + count) % count;

    /// <summary>Steps a value, wrapping at the ends; a held repeat stops at the limit instead.</summary>
    private static int StepValue(int value, int step, int min, int max)
    {
        // With value 9, step 1, min 1 and max 9, next is 10. A single press wraps to 1, while a
        // held repeat stays at 9. An overshoot wraps to the far end, not to the remainder.
        int next = value + step;
        if (next > max)
            return HeldRepeat ? max : min;
        if (next < min)
            return HeldRepeat ? min : max;
        return next;
    }

    /// <summary>
    /// Snapshots the three numeric fields so RuleMoved is set only when a number actually changed.
    /// Team-play and auto-reset toggles, and a held step pinned at a limit, leave RuleMoved
    /// untouched.
    /// </summary>
    private void StepRule(MultiplayerMenu.Rule rule, int step)
    {
        (int goal, int time, int timeGoal) = (_setup.Goal, _setup.TimeLimit, _setup.TimeGoal);
        StepRuleValue(rule, step);
        (int goal2, int time2, int timeGoal2) = (_setup.Goal, _setup.TimeLimit, _setup.TimeGoal);
        if (goal != goal2 || time != time2 || timeGoal != timeGoal2)
            RuleMoved = true;
    }

    /// <summary>
    /// RuleStepped is set for every numeric rule, even when the value did not change.
    /// </summary>
    private void StepRuleValue(MultiplayerMenu.Rule rule, int step)
    {
        switch (rule)
        {
            case Rule.PointGoal or Rule.NodesGoal or Rule.OctolithGoal or Rule.Lives:
                int[] goals = GoalTable(rule);
                // Clamping first brings a goal left over from another table into range. Values
                // then move by step between the table's first and last entries.
                _setup.Goal = StepValue(ClampTo(goals, _setup.Goal), step, goals[0], goals[^1]);
                RuleStepped = true;
                break;
            case Rule.TimeLimit:
                _setup.TimeLimit = StepValue(ClampTo(TimeLimitMinutes, _setup.TimeLimit), step, TimeLimitMinutes[0], TimeLimitMinutes[^1]);
                RuleStepped = true;
                break;
            case Rule.TimeGoal:
                // For example, 100 seconds snaps to 96, and one step up gives 102.
                int current = ClampTo(TimeGoalSeconds, _setup.TimeGoal) / 6 * 6; // snap onto the 6-second grid
                _setup.TimeGoal = StepValue(current, step * 6, TimeGoalSeconds[0], TimeGoalSeconds[^1]);
                RuleStepped = true;
                break;
            case Rule.TeamPlay:
                // Capture and PrimeHunter keep their team-play setting, so the toggle is ignored.
                if (CurrentMode.Solo is MphRead.GameMode.Capture or MphRead.GameMode.PrimeHunter) break;
                _setup.TeamPlay = !_setup.TeamPlay;
                break;
            case Rule.AutoReset:
                _setup.AutoReset = !_setup.AutoReset;
                break;
        }
    }

    /// <summary>
    /// Tenths are truncated: 90 s gives "1.5", 100 s gives "1.6" (40 * 10 / 60 = 6), and 45 s gives
    /// "0.7".
    /// </summary>
    private static string Minutes(int seconds) => seconds % 60 == 0
        ? (seconds / 60).ToString(CultureInfo.InvariantCulture)
        : $"{seconds / 60}.{seconds % 60 * 10 / 60}";

    /// <summary>
    /// The default branch covers the goal rules and shows the goal clamped to its table.
    /// </summary>
    private string RuleValue(MultiplayerMenu.Rule rule) => rule switch
    {
        Rule.TimeLimit => _setup.TimeLimit.ToString(CultureInfo.InvariantCulture),
        Rule.TimeGoal => Minutes(_setup.TimeGoal),
        Rule.TeamPlay => (_setup.TeamPlay ? Word("on") : Word("off")).ToUpperInvariant(),
        Rule.AutoReset => (_setup.AutoReset ? Word("on") : Word("off")).ToUpperInvariant(),
        _ => ClampTo(GoalTable(rule), _setup.Goal).ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>The rule labels from the mode page's own text block; the rule names when the page
    /// has none.</summary>
    private string[] RuleLabels(ModeInfo m)
    {
        // The first text item whose blank-line-separated blocks number from the rule count up to
        // four, and which contains "TIME LIMIT", supplies the labels. The result always has
        // exactly Rules.Length entries.
        foreach (MenuItem item in _file.Pages[m.Page].Items)
        {
            if (!item.IsText)
                continue;
            string text = _strings[item.States[0].Text.StringId];
            string[] lines = text.Split("\n\n", StringSplitOptions.None);
            if (lines.Length >= m.Rules.Length && lines.Length <= 4 && text.Contains("TIME LIMIT", StringComparison.Ordinal))
                return lines.Take(m.Rules.Length).ToArray();
        }
        return m.Rules.Select(r => r.ToString().ToUpperInvariant()).ToArray();
    }

    private string ArenaName(int index)
    {
        // A room unknown to the metadata yields an empty name.
        int room = ArenaRooms[index];
        if (room == RandomArena)
            return Word("random");
        return ArenaWord(Metadata.GetRoomById(room, true)?.InGameName ?? "");
    }

    private static string ArenaWord(string name) => name.ToLowerInvariant();

    /// <summary>
    /// An ArenaSize entry takes precedence over the room metadata. Sizes up to 2 read small, 3
    /// reads medium, and anything else reads large.
    /// </summary>
    private string MapSize(int index)
    {
        if (index == _setup.Arena && _hostMap != null && Lan is { IsHost: false })
            return ""; // the host's secret map: sizing a room we haven't rolled yet isn't our room
        int room = ArenaRooms[index];
        if (!ArenaSize.TryGetValue(room, out int size))
        {
            // The random slot has no metadata, so without an ArenaSize entry it shows no size.
            MphRead.RoomSize? own = room == RandomArena ? null : Metadata.GetRoomById(room, true)?.Size;
            if (own is not (>= MphRead.RoomSize.Small and <= MphRead.RoomSize.Large))
                return "";
            size = (int)own.Value;
        }
        return Word("map size: ") + Word(size <= 2 ? "small" : size == 3 ? "medium" : "large");
    }

    /// <summary>
    /// Returns a 1-based position among allowed arenas and their total. If allowed indices are 0, 2
    /// and 5 and arena 2 is selected, the result is (2, 3). It is (0, n) when the current arena is
    /// not allowed.
    /// </summary>
    private System.ValueTuple<int, int> ArenaPosition()
    {
        int count = 0, selected = 0;
        for (int i = 0; i < ArenaRooms.Length; i++)
        {
            if (!ArenaAllowed(i))
                continue;
            count++;
            if (i == _setup.Arena)
                selected = count;
        }
        return (selected, count);
    }

    private void FillStrings()
    {
        MenuStrings s = _strings;
        ModeInfo info = CurrentMode;
        string? net = ActiveModMode()?.Name.ToLowerInvariant();
        // The mode name stays blank until a mode is chosen, and an active mod mode's name replaces
        // the built-in one.
        s.Fill(_gameModeValue, _setup.ModeChosen ? net ?? Word(info.Name) : "");
        bool shown = _setup.RulesSeen;
        string[] labels = RuleLabels(info);
        for (int i = 0; i < 4; i++)
        {
            // There are four fixed rule slots. Slots past the mode's rule count are blanked, and
            // everything stays blank until the rules have been seen.
            bool live = shown && i < info.Rules.Length;
            s.Fill(_settingLabel[i], live ? labels[i] : "");
            s.Fill(_settingValue[i], live ? RuleValue(info.Rules[i]) : "");
        }
        string[] advanced =
        {
            Word(_setup.Radar ? "radar on" : "radar off"),
            Word(_setup.Damage == 0 ? "damage low" : _setup.Damage == 1 ? "damage med" : "damage high"),
            Word(_setup.FriendlyFire ? "f.f. on" : "f.f. off"),
            Word(_setup.Affinity ? "affinity weapons" : "default weapons"),
        };
        for (int i = 0; i < 4; i++)
            s.Fill(_advanced[i], shown ? advanced[i] : "");
        s.Fill(_arenaName, shown ? ArenaName(_setup.Arena) : "");
        s.Fill(_mapSize, shown ? MapSize(_setup.Arena) : "");
        (int selected, int count) = ArenaPosition();
        s.Fill(_arenaCount, $"{selected}/{count}");
        // Assumes the page's value slots are no more than the mode's rules, because each slot i
        // reads Rules[i].
        if (_rowValues.TryGetValue(info.Page, out int[]? values))
            for (int i = 0; i < values.Length; i++)
                s.Fill(values[i], RuleValue(info.Rules[i]));
        s.Fill(_advRadar, (_setup.Radar ? Word("on") : Word("off")).ToUpperInvariant());
        s.Fill(_advDamage, Word(_setup.Damage == 0 ? "low" : _setup.Damage == 1 ? "med" : "high").ToUpperInvariant());
        s.Fill(_advWeapons, Word(_setup.Affinity ? "affinity weapons" : "default weapons"));
        s.Fill(_advFriendlyFire, (_setup.FriendlyFire ? Word("on") : Word("off")).ToUpperInvariant());
        FillExtraRules(s, shown);
        FillMatchMusic(s);
        FillModModes(s);
        FillSideView(s);
        for (int i = 0; i < _setup.Seats.Length; i++)
        {
            Seat seat = _setup.Seats[i];
            // While the setup comes from the host and the join state is not 2, every seat name is
            // blanked.
            bool hostsInRoom = _setupFromHost && _joinState is not 2;
            // The first four seats use the `_players` slots through Fill, and later seats use
            // `_seats8` through Set. A negative id means the seat has no slot and is skipped.
            int id = i < 4 ? _players[i] : _seats8.Strings[i - 4];
            if (id < 0)
                continue;
            string? name = !seat.Used || hostsInRoom ? ""
                : seat.Bot ? BotWord(seat)
                : seat.Remote ? (seat.Name ?? "").ToLowerInvariant()
                : StreamerPrivacy.Name(_setup.Nickname, true);
            if (i < 4)
                s.Fill(id, name);
            else
                s.Set(id, name);
        }
    }

    private void BeginLeadIn(MenuEngine menu)
    {
        // -2 marks "waiting for the loading page"; Tick counts `_intoExitTicks` until
        // OnPageEntered sees that page arrive.
        _pendingInto = -2;
        _intoExitTicks = 0;
        menu.GoTo(LoadingPage);
    }

    public void OnPageEntered(MenuEngine menu, int page)
    {
        if (!Bound)
            return;
        // Reaching any other page cancels the dim and the into-game countdown.
        if (page != IntoGamePage)
            IntoGameDim = _intoTicks = -1;
        if (page == LoadingPage && _pendingInto == -2)
        {
            // Frames already spent are subtracted from a 38-frame total, with a minimum of 1. For
            // example, 5 elapsed ticks leave 38 - 6 = 32.
            _pendingInto = Math.Max(1, 38 - (_intoExitTicks + 1));
            return;
        }
        // -3 is set by Tick just before it navigates here. Resetting `_intoTicks` to 0 starts
        // Tick's dim ramp and its match-start count.
        if (page == IntoGamePage && _pendingInto == -3)
        {
            _pendingInto = -1;
            _intoTicks = 0;
            IntoGameDim = 0f;
            for (int i = 0; i < menu.Page.Items.Count; i++)
            {
                if (menu.Page.Items[i].States.Any(st => st.WidgetIndex >= 0
                    && menu.File.Widgets[st.WidgetIndex].ModelPath.Contains("intogamefade", StringComparison.OrdinalIgnoreCase)))
                    menu.SetState(i, MenuState.Hidden);
            }
            return;
        }

        // A LAN session ends when one exists, no game is running, and the page is outside the
        // role's set. A host keeps ModePage through HunterPage plus LobbyPage, and a client keeps
        // the create/join, join-hunter, join-lobby and address pages.
        bool leaving = Lan != null && !(OverGame?.Invoke() ?? false);
        if (leaving)
        {
            bool stays = Hosting
                ? page >= ModePage && (page <= HunterPage || page == LobbyPage)
                : page is CreateJoinPage or JoinHunterPage or JoinLobbyPage or AddressPage;
            leaving = !stays;
        }
        if (leaving)
            EndLan();
        if (page == 49)
            GoodEnding();
        // Pages this class does not own get only the LAN and ending handling above.
        if (!Owns(page))
            return;

        // Captured before the calls below so later steps can read the entered page's items.
        MenuPage current = menu.Page;
        Panel8(menu, null);
        UpdateLocks();
        if (page is TypePage or CreateJoinPage)
            EndOnlineSetup();
        if (s_onlineEdit && page >= ModePage && page < HunterPage)
            s_onlineRulesEdited = true;
        // A hunter-only online edit skips the mode and rule pages and goes straight to the hunter
        // page.
        if (s_onlineHunterOnly && page >= ModePage && page < HunterPage)
        {
            menu.GoTo(HunterPage);
            return;
        }
        if (page == TypePage)
            RefreshUnlocks();
        if (page == CreateJoinPage)
        {
            // The arena list is rebuilt on each entry, and the selection is revalidated before the
            // rows are built.
            RefreshArenas();
            if (_setup.Mode >= 2 && !ArenaAllowed(_setup.Arena))
                StepArena(1);
            EnterCreateJoin(menu, current);
        }
        if (page is HunterPage or JoinHunterPage)
            ShowHunterLocks(menu, page);
        EnterPicker(menu, page);
        _valEdit = null;
        if (page == AddressPage)
            EnterAddress(menu);
        if (page == NamePage)
            EnterName(menu);
        if (page == LicensePage)
            EnterCard(menu, false);
        // Relies on the create/join through join-lobby pages forming one contiguous range.
        if (page >= CreateJoinPage && page <= JoinLobbyPage)
        {
            ShowMatchMusic(menu, page);
            ShowModModes(menu, page);
            ShowSideView(menu, page);
            FillStrings();
            Tabs(menu, current, page);
            Preview(menu, current);
        }
        if (page == LobbyPage)
            Lobby(menu, true);
        if (page == JoinLobbyPage)
        {
            _joinShown = false;
            JoinLobby(menu, true);
        }
        if (page == ResultsPage)
        {
            CountMatch();
            Results(menu, true);
        }
    }

    public void Tick(MenuEngine menu)
    {
        // Drains every action queued on `_licensePosted` before the frame's other work.
        while (_licensePosted.TryDequeue(out Action? post))
            post();
        EnterNext(menu);
        ResultsTick(menu);
        LanTick(menu);
        TickTime();
        WarmPictures(menu);
        TickLooks(menu);
        if (_pendingInto == -2)
            _intoExitTicks++;
        // `_pendingInto` cycles through -2 (waiting for the loading page), a positive frame count,
        // -3 (going to the into-game page) and -1 (idle).
        if (_pendingInto > 0 && --_pendingInto == 0)
        {
            _pendingInto = -3;
            menu.GoTo(IntoGamePage);
        }
        if (_intoTicks >= 0 && menu.Page?.Index == IntoGamePage)
        {
            _intoTicks++;
            // The dim stays at 0 for IntoGameHold ticks, then ramps to 1 over IntoGameFade ticks.
            IntoGameDim = Math.Clamp((_intoTicks - IntoGameHold) / (float)IntoGameFade, 0f, 1f);
            // The match starts on tick 23, whatever the dim has reached by then.
            if (_intoTicks == 23)
            {
                _intoTicks = -1;
                StartMatch(menu);
            }
        }
    }

    private void EnterCreateJoin(MenuEngine menu, MenuPage p)
    {
        StartBrowse();
        Rows(menu, true);
    }

    /// <summary>Lights the tab strip up to the page's own tab.</summary>
    private void Tabs(MenuEngine menu, MenuPage p, int page)
    {
        // Pages 28 to 34 all count as the second tab.
        int tab = page == ModePage ? 0
            : page >= 28 && page <= 34 ? 1
            : page == HunterPage ? 2
            : page == LobbyPage ? 3
            : -1;
        if (tab < 0)
            return;

        // Sorting by X makes left-to-right order match the tab index.
        int[] ByX(Func<int, bool> pick) =>
            Enumerable.Range(0, p.Items.Count).Where(pick).OrderBy(i => p.Items[i].X).ToArray();

        int[] tabs = ByX(i => HasWidget(_file, p.Items[i], "tab"));
        int[] dots = ByX(i => HasWidget(_file, p.Items[i], "bluedot"));
        // Tab labels are picked as text items in a narrow Y band, between 177 and 178.5.
        int[] labels = ByX(i => p.Items[i].IsText && p.Items[i].Y > 177f && p.Items[i].Y < 178.5f);
        if (BotPicking && page == HunterPage)
        {
            foreach (int i in tabs.Concat(dots).Concat(labels))
                ShowAtEntry(menu, i, false, false);
            return;
        }
        // At most three tabs are handled, and tabs after the current one are left alone. Earlier
        // tabs go idle, the current tab is selected, and only dots before it light, so the lobby
        // page lights the first three tabs as idle.
        for (int i = 0; i < tabs.Length && i < 3; i++)
        {
            if (i > tab)
                continue;
            menu.SetState(tabs[i], i == tab ? MenuState.Selected : MenuState.Idle);
            if (i < labels.Length)
                menu.SetState(labels[i], MenuState.Idle);
            if (i < dots.Length && i < tab)
                menu.SetState(dots[i], MenuState.Idle);
        }
    }

    /// <summary>Points the screenshot item at the selected arena's stage model, or at an imported
    /// arena's picture when no stage model exists.</summary>
    private void Preview(MenuEngine menu, MenuPage p)
    {
        _previewItem = FindItem(p, it => HasWidget(_file, it, "screenshot"));
        // -1 means there is no preview model, which also happens before the rules are seen.
        _previewWidget = -1;
        if (_previewItem < 0 || !_setup.RulesSeen)
            return;
        MenuItemState? state = p.Items[_previewItem].States.FirstOrDefault(s => s.WidgetIndex >= 0);
        if (state == null)
            return;
        string shot = _file.Widgets[state.WidgetIndex].ModelPath;
        int room = ArenaRooms[_setup.Arena];
        string? model = StageModel(shot, room);
        // A picture is looked for only when the room has no stage model of its own. The random
        // model then serves as the base it is drawn on.
        _previewPicture = model == null ? ImportedPicture(room) : null;
        _previewPictureKey = null;
        model ??= StageModel(shot, RandomArena);
        if (model == null)
            return;
        _previewWidget = _file.WidgetIndex(model, null);
        menu.SetState(_previewItem, MenuState.Idle);
    }

    internal static string? ImportedPicture(int room)
    {
        RoomMetadata? meta = room == RandomArena ? null : Metadata.GetRoomById(room, true);
        string? dir = meta is null ? null : MphRecomp.Arenas.EchoesArena.HdDir(meta.Name);
        string? path = dir == null ? null : Path.Combine(dir, "thumb.png");
        return path != null && File.Exists(path) ? path : null;
    }

    private static UiTexture LoadPicture(MenuEngine menu, string key, string file) =>
        menu.Widgets.Textures.GetOrAdd(key, () =>
        {
            byte[] pixels = MphRecomp.Import.PngOut.Read(file, out int width, out int height);
            return (width, height, pixels);
        });

    /// <summary>Stretches the picture over the preview's triangles.</summary>
    private void UsePicture(MenuEngine menu, List<WidgetTri> picture)
    {
        UiTexture texture;
        try
        {
            // The key includes the file's write time, so a changed file gets a new texture entry
            // instead of the cached one.
            _previewPictureKey ??= $"arena picture {_previewPicture} {File.GetLastWriteTimeUtc(_previewPicture!).Ticks}";
            texture = menu.Widgets.Textures.TryGet(_previewPictureKey, out UiTexture? cached)
                ? cached
                : LoadPicture(menu, _previewPictureKey, _previewPicture!);
        }
        catch (Exception ex)
        {
            Log?.Invoke($"multiplayer: no arena picture: {ex.Message}");
            _previewPicture = null;
            return;
        }

        // Finds the UV bounds of all the triangles. Spread then maps them onto 0..1 so the whole
        // picture covers the preview: with U from 0.25 to 0.75, 0.25 maps to 0 and 0.5 maps to
        // 0.5.
        float u0 = float.MaxValue, u1 = float.MinValue, v0 = float.MaxValue, v1 = float.MinValue;
        foreach (WidgetTri tri in picture)
        {
            u0 = MathF.Min(u0, MathF.Min(tri.A.U, MathF.Min(tri.B.U, tri.C.U)));
            u1 = MathF.Max(u1, MathF.Max(tri.A.U, MathF.Max(tri.B.U, tri.C.U)));
            v0 = MathF.Min(v0, MathF.Min(tri.A.V, MathF.Min(tri.B.V, tri.C.V)));
            v1 = MathF.Max(v1, MathF.Max(tri.A.V, MathF.Max(tri.B.V, tri.C.V)));
        }
        // Skips a preview whose triangles have no UV extent, because that would mean dividing by
        // zero.
        if (u1 - u0 < 1e-6f || v1 - v0 < 1e-6f)
            return;

        UiVertex Spread(UiVertex v)
        {
            v.U = (v.U - u0) / (u1 - u0);
            v.V = (v.V - v0) / (v1 - v0);
            return v;
        }

        for (int i = 0; i < picture.Count; i++)
        {
            WidgetTri tri = picture[i];
            tri.A = Spread(tri.A);
            tri.B = Spread(tri.B);
            tri.C = Spread(tri.C);
            tri.TextureId = texture.Id;
            // Wrapping is reset to its default for the new texture.
            tri.WrapS = tri.WrapT = default(UiWrap);
            picture[i] = tri;
        }
    }

    /// <summary>The stage model beside the screenshot model for a room, or null when none ships.</summary>
    internal static string? StageModel(string screenshotPath, int room)
    {
        // Keeps everything up to and including the last backslash. A path without one gives an
        // empty directory.
        string dir = screenshotPath[..(screenshotPath.LastIndexOf('\\') + 1)];
        if (room == RandomArena)
            return dir + "random_Model.bin";
        RoomMetadata? meta = Metadata.GetRoomById(room, true);
        if (meta?.EntityPath == null)
            return null;
        // Takes the entity file name after the last separator and drops an `_Ent.bin` suffix.
        string file = meta.EntityPath[(meta.EntityPath.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];
        string name = (file.EndsWith("_Ent.bin", StringComparison.OrdinalIgnoreCase) ? file[..^8] : file).ToLowerInvariant();
        if (StageNames.Contains(name))
            return dir + name + "_Model.bin";
        // For example, "abc_def_dm1" that is not listed is cut to "abc_def", then underscores are
        // removed to give "abcdef", which is used if StageNames contains it.
        int dm = name.IndexOf("_dm", StringComparison.Ordinal);
        if (dm >= 0)
            name = name[..dm];
        name = name.Replace("_", "");
        return StageNames.Contains(name) ? dir + name + "_Model.bin" : null;
    }
}
