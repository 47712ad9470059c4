/*
 * Fits the multiplayer screens onto a loaded menu file and holds the online and bot-pick setup
 * state. Bind first checks that the expected pages carry the expected call ids. It then finds text
 * items by their position and records their string ids, and runs the Bind* steps that rewrite
 * items and strings in place; it returns false when a required piece is missing. Static fields
 * hold the online-setup state: BeginOnlineSetup and BeginBotPick set it, BotPicked and the hunter
 * page read it, and EndOnlineSetup clears it. Lookup helpers return -1 on a miss, and the
 * OnlineBot overloads build bot players.
 */
using MphRecomp.Multiplayer;
using MphRead;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    /// <summary>
    /// Draws a widget's triangles scaled and centred on a point and tags them with the given item.
    /// An empty evaluation adds nothing.
    /// </summary>
    private static void Halo(MenuEngine menu, List<WidgetTri> tris, int item, int widget, float cx, float cy, float size, int tick)
    {
        List<WidgetTri> src = new();
        // The frame argument is tick modulo 25, so it cycles through 0 to 24.
        menu.Widgets.Evaluate(widget, tick % 25, enabled: true, 1f, src);
        if (src.Count == 0)
        {
            return;
        }
        // Fit the widget's bounding square to `size`, centred on (cx, cy).
        float minX = src.Min(t => MathF.Min(t.A.X, MathF.Min(t.B.X, t.C.X)));
        float maxX = src.Max(t => MathF.Max(t.A.X, MathF.Max(t.B.X, t.C.X)));
        float minY = src.Min(t => MathF.Min(t.A.Y, MathF.Min(t.B.Y, t.C.Y)));
        float maxY = src.Max(t => MathF.Max(t.A.Y, MathF.Max(t.B.Y, t.C.Y)));
        // The longer side of the bounding box is scaled to size. For example, a 20 by 10 box with
        // size 40 gives gs = 2. The 0.001 floor keeps a zero-width widget from dividing by zero.
        float gs = size / MathF.Max(0.001f, MathF.Max(maxX - minX, maxY - minY));
        float mx = (minX + maxX) / 2f, my = (minY + maxY) / 2f;
        // Maps each vertex about the box centre (mx, my), so the centre lands exactly on (cx, cy).
        UiVertex Move(UiVertex v) { v.X = cx + (v.X - mx) * gs; v.Y = cy + (v.Y - my) * gs; return v; }
        foreach (WidgetTri t0 in src)
        {
            // The loop works on a local copy, and the moved copy is what gets added to tris.
            WidgetTri t = t0;
            t.A = Move(t.A);
            t.B = Move(t.B);
            t.C = Move(t.C);
            t.Item = item;
            tris.Add(t);
        }
    }

    /// <summary>Whether a page index is one this class binds.</summary>
    public static bool Owns(int page) => page >= TypePage && page <= 48 ||
        page == AddressPage && _keypad || page == NamePage && _keyboard || page == LicensePage && _card;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true for a page in the
    /// CreateJoinPage..JoinLobbyPage range with Field1D 7, or for the results page with Field1D 10.
    /// </summary>
    public static bool IsSetupPage(MenuPage page) =>
        page.Index >= CreateJoinPage && page.Index <= JoinLobbyPage && page.Field1D == 7 || page.Index == ResultsPage && page.Field1D == 10;

    public static bool IsCardPage(MenuPage page) => page.Index == LicensePage && _card;

    public static bool IsKeypadPage(MenuPage page) => page.Index == AddressPage && _keypad;

    public static bool IsKeyboardPage(MenuPage page) => page.Index == NamePage && _keyboard;

    public MenuPopup? Popup { get; set; }
    public Action<string>? Log { get; set; }
    public Action<FrontendRequest>? Request { get; set; }
    public Action<string>? WorkInProgress { get; set; }
    /// <summary>Replay browser, opened by the REPLAYS button.</summary>
    public Action<MenuEngine>? OpenReplays { get; set; }
    /// <summary>Online scene, opened by this menu's online door.</summary>
    public Action<MenuEngine>? OpenOnline { get; set; }

    /// <summary>
    /// Returns the local setup's hunter, skin and character as one tuple.
    /// </summary>
    public static (Hunter, string?, string?) MyLook => (_setup.MyHunter, _setup.MySkin, _setup.MyCharacter);

    public static int MyColour => _setup.MyColour;

    /// <summary>
    /// Reads and clears the flag, so a second call returns false until the flag is set again.
    /// </summary>
    public static bool TakeOnlineRulesEdit()
    {
        bool edited = s_onlineRulesEdited;
        s_onlineRulesEdited = false;
        return edited;
    }

    /// <summary>
    /// s_onlineNext stays at -1 outside online setup, because EndOnlineSetup resets it there.
    /// </summary>
    public static bool InOnlineSetup => s_onlineNext >= 0;

    public static bool OnlineEditing => s_onlineEdit;

    public static bool OnlineHunterPicked { get; private set; }

    /// <summary>
    /// Gives the page to show after a hunter is chosen. Outside online setup that is LobbyPage.
    /// </summary>
    private static int AfterHunter => s_onlineNext < 0 ? LobbyPage : s_onlineNext;

    /// <summary>
    /// A call that isn't fresh only jumps to first, or to HunterPage, and keeps the current mode
    /// and seats. It is hunter-only unless edit is set. A fresh call ignores edit, ends LAN, clears
    /// the mode and rules flags and seats 1 onward, then starts at ModePage.
    /// </summary>
    public void BeginOnlineSetup(MenuEngine menu, int next, int back, bool fresh, bool edit = false, int first = -1)
    {
        s_onlineNext = next;
        s_onlineBack = back;
        s_onlineHunterOnly = !fresh && !edit;
        s_onlineEdit = edit && !fresh;
        s_onlineRulesEdited = false;
        OnlineHunterPicked = false;
        // Clearing the bot callback makes the hunter page act for the local choice rather than a
        // bot.
        s_botPick = null;
        if (!fresh)
        {
            menu.GoTo(first >= 0 ? first : HunterPage);
            return;
        }
        EndLan();
        _setup.ModeChosen = false;
        _setup.RulesSeen = false;
        // Seat 0 is kept and marked ready; only seats from index 1 are replaced with new ones.
        for (int i = 1; i < _setup.Seats.Length; i++)
        {
            _setup.Seats[i] = new Seat();
        }
        _setup.Seats[0].Ready = true;
        menu.GoTo(ModePage);
    }

    public static void EndOnlineSetup()
    {
        s_onlineNext = s_onlineBack = -1;
        s_onlineHunterOnly = s_onlineEdit = false;
        s_botPick = null;
    }

    private static bool BotPicking => s_botPick != null;

    /// <summary>
    /// Reuses the hunter page for a bot. Setting next and back both to back makes AfterHunter
    /// return there after the pick. s_botPicked starts false, so exactly one pick is passed on.
    /// </summary>
    public void BeginBotPick(MenuEngine menu, int back, MatchPlayer bot, bool extras, Action<Hunter, string?, string?> picked)
    {
        s_onlineNext = s_onlineBack = back;
        s_onlineHunterOnly = true;
        s_onlineEdit = s_onlineRulesEdited = false;
        OnlineHunterPicked = false;
        s_botPick = picked;
        s_botLook = (bot.Hunter, bot.Skin);
        s_botExtras = extras;
        s_botPicked = false;
        menu.GoTo(HunterPage);
    }

    /// <summary>
    /// The s_botPicked guard makes the callback run at most once for each BeginBotPick. Afterwards
    /// the menu goes to AfterHunter, which here is the back page.
    /// </summary>
    private void BotPicked(MenuEngine menu, Hunter hunter, string? skin, string? character)
    {
        if (s_botPicked || s_botPick == null)
        {
            return;
        }
        s_botPicked = true;
        // Logs a line such as "multiplayer: bot picked X in S (C)". The skin and character parts
        // appear only when those values are non-null.
        Log?.Invoke($"multiplayer: bot picked {hunter}{(skin != null ? " in " + skin : "")}{(character != null ? " (" + character + ")" : "")}");
        s_botPick(hunter, skin, character);
        menu.GoTo(AfterHunter);
    }

    /// <summary>
    /// Builds label and value pairs for a summary. The mode gets " teams" only when team play is on
    /// and the mode's team and solo variants differ. TeamPlay and Advanced rows are skipped. The
    /// time limit shows as whole minutes, so 10 becomes "10:00".
    /// </summary>
    public IReadOnlyList<(string, string)> OnlineSummary()
    {
        ModeInfo mode = CurrentMode;
        List<(string, string)> lines = new()
        {
            ("mode", Word(mode.Name) + (_setup.TeamPlay && mode.Teams != mode.Solo ? " teams" : "")),
            ("arena", ArenaName(_setup.Arena)),
        };
        // labels is indexed by the same i as mode.Rules, so the two must line up.
        string[] labels = RuleLabels(mode);
        for (int i = 0; i < mode.Rules.Length; i++)
        {
            Rule rule = mode.Rules[i];
            if (rule is Rule.TeamPlay or Rule.Advanced)
            {
                continue;
            }
            string value = rule == Rule.TimeLimit ? $"{_setup.TimeLimit}:00" : RuleValue(rule);
            lines.Add((labels[i].ToLowerInvariant(), value.ToLowerInvariant()));
        }
        return lines;
    }

    /// <summary>
    /// The nickname is the hunter's BotNames entry, upper-cased, and RankLevel is -1.
    /// </summary>
    public static MatchPlayer OnlineBot(Hunter hunter, int level) =>
        new MatchPlayer { Hunter = hunter, Bot = true, BotLevel = level, Nickname = BotNames[hunter].ToUpperInvariant(), RankLevel = -1 };

    /// <summary>
    /// Returns an empty list unless some HD root is known and neither setting is false.
    /// CharacterHdRoot wins over s_profileHd. Trooper and DarkSamus are each added only when at
    /// least one skin for them exists under the root.
    /// </summary>
    public static List<Character> OnlineBotExtras(MatchSettings s)
    {
        List<Character> extras = new();
        string? root = CharacterHdRoot ?? s_profileHd;
        if (root == null || s.PirateBlaster == false || s.ExtraCharacters == false)
        {
            return extras;
        }
        foreach (Character character in new[] { Characters.Trooper, Characters.DarkSamus })
        {
            if (Characters.Skins(character, root).Count > 0)
            {
                extras.Add(character);
            }
        }
        return extras;
    }

    /// <summary>
    /// Starts from the base hunter's bot, then sets the character id and the character's name as
    /// nickname. The skin is the first one found under the root; it is null when there is no root
    /// or no skin.
    /// </summary>
    public static MatchPlayer OnlineBot(Character c, int level)
    {
        MatchPlayer bot = OnlineBot(c.Base, level);
        string? root = CharacterHdRoot ?? s_profileHd;
        bot.Character = c.Id;
        bot.Skin = root == null ? null : Characters.Skins(c, root).FirstOrDefault();
        bot.Nickname = c.Name;
        return bot;
    }

    /// <summary>
    /// Uses the given look as is. The nickname changes from the BotNames name only when a character
    /// is given and Characters.Of finds one whose HasOriginal is false.
    /// </summary>
    public static MatchPlayer OnlineBot(Hunter hunter, string? skin, string? character, int level)
    {
        MatchPlayer bot = OnlineBot(hunter, level);
        bot.Skin = skin;
        bot.Character = character;
        if (character != null)
        {
            Character? known = Characters.Of(hunter, skin);
            if (known != null && !known.HasOriginal)
            {
                bot.Nickname = known.Name;
            }
        }
        return bot;
    }

    /// <summary>
    /// Always copies the skin. The character and nickname are copied only when the source has a
    /// character; otherwise the BotNames nickname stays.
    /// </summary>
    public static MatchPlayer OnlineBotLike(MatchPlayer p, int level)
    {
        MatchPlayer bot = OnlineBot(p.Hunter, level);
        bot.Skin = p.Skin;
        if (p.Character == null)
        {
            return bot;
        }
        bot.Character = p.Character;
        bot.Nickname = p.Nickname;
        return bot;
    }

    public bool Bound { get; private set; }

    /// <summary>
    /// Team modes share their solo mode's column, so BountyTeams reads the Bounty column. The
    /// result is null for a room not in the table, for RandomArena, or for a mode with no column.
    /// Otherwise it is true when that table cell is '1'.
    /// </summary>
    public static bool? VanillaOffers(int roomId, GameMode mode)
    {
        GameMode solo = mode switch
        {
            GameMode.BattleTeams => GameMode.Battle,
            GameMode.SurvivalTeams => GameMode.Survival,
            GameMode.BountyTeams => GameMode.Bounty,
            GameMode.NodesTeams => GameMode.Nodes,
            GameMode.DefenderTeams => GameMode.Defender,
            _ => mode,
        };
        int row = Array.IndexOf(VanillaArenaRooms, roomId);
        int column = Array.IndexOf(ArenaModeColumns, solo);
        if (row < 0 || roomId == RandomArena || column < 0)
        {
            return null;
        }
        return VanillaArenaModes[row][column] == '1';
    }

    /// <summary>
    /// When the pending page is the results page but no results exist, the getter sends the player
    /// to the online return page instead. Outside online play that is LobbyPage.
    /// </summary>
    public static int PendingReturn
    {
        get
        {
            if (_pendingReturn != ResultsPage || MatchResults.Last != null)
            {
                return _pendingReturn;
            }
            return s_onlineResultsReturn < 0 ? LobbyPage : s_onlineResultsReturn;
        }
        set => _pendingReturn = value;
    }

    public static bool OnlineResults => s_onlineResultsReturn >= 0;

    public Action<MenuEngine, bool>? OnlineResultsDone { get; set; }

    /// <summary>
    /// Clearing MatchResults.Last makes PendingReturn skip the results page until new results
    /// exist. When results are bound, the return goes through ResultsPage first.
    /// </summary>
    public void ArmOnlineMatch(MatchSettings settings, int returnPage, bool rejoin = false)
    {
        MatchResults.Last = null;
        ArmMatch(settings, true, rejoin);
        s_onlineResultsReturn = returnPage;
        PendingReturn = _resultsBound ? ResultsPage : returnPage;
    }

    /// <summary>
    /// Matches a state whose widget model path ends in "\name_Model.bin", ignoring case. For
    /// example, "singlecart" matches a path ending "\singlecart_Model.bin".
    /// </summary>
    private static bool HasWidget(MenuFile file, MenuItem it, string name) =>
        it.States.Any(s => s.WidgetIndex >= 0 && file.Widgets[s.WidgetIndex].ModelPath.EndsWith(@"\" + name + "_Model.bin", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the index of the first matching item, or -1 when none matches.
    /// </summary>
    private static int FindItem(MenuPage page, Func<MenuItem, bool> match)
    {
        for (int i = 0; i < page.Items.Count; i++)
        {
            if (match(page.Items[i]))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Flattens every call id across all of an item's actions.
    /// </summary>
    private static IEnumerable<int> Calls(MenuItem it) => it.Actions.SelectMany(a => a.Calls.Select(c => c.Call));

    /// <summary>
    /// True only when each id appears on some item of the page; the ids may sit on different items.
    /// With no ids it is true.
    /// </summary>
    private static bool PageCalls(MenuPage page, params int[] calls) =>
        calls.All(c => page.Items.Any(it => Calls(it).Contains(c)));

    /// <summary>The text item at (x, y), or -1.</summary>
    private static int TextAt(MenuPage page, float x, float y) =>
        FindItem(page, it => it.IsText && MathF.Abs(it.X - x) < 1.5f && MathF.Abs(it.Y - y) < 1.5f);

    /// <summary>
    /// Passes -1 through and otherwise returns state 0's string id.
    /// </summary>
    private static int StringOf(MenuPage page, int item) => item < 0 ? -1 : page.Items[item].States[0].Text.StringId;

    /// <summary>
    /// _file and _strings are stored before any check, so they stay set even when binding fails.
    /// Only page indices up to LobbyPage are covered by the count check.
    /// </summary>
    public bool Bind(MenuFile file, MenuStrings strings)
    {
        _file = file;
        _strings = strings;
        if (file.Pages.Count <= LobbyPage)
        {
            return false;
        }
        MenuPage battle = file.Pages[TypePage];
        MenuPage ongame = file.Pages[CreateJoinPage];
        MenuPage arena = file.Pages[ModePage];
        MenuPage hunter = file.Pages[HunterPage];
        MenuPage commands = file.Pages[LobbyPage];
        // The call ids act as a fingerprint: if any page lacks its expected calls, nothing is
        // bound.
        if (!PageCalls(battle, 90, 91, 92)
            || !PageCalls(ongame, 94)
            || !PageCalls(arena, Modes.Select(m => m.Call).ToArray())
            || !PageCalls(hunter, 132, 133, 134, 135, 136, 137, 138)
            || !PageCalls(commands, 146, 173, 176, 179, 182))
        {
            return false;
        }
        foreach (ModeInfo mode in Modes)
        {
            MenuPage page = file.Pages[mode.Page];
            if (!PageCalls(page, 109, 110, NextArenaCall, PrevArenaCall))
            {
                return false;
            }
            AddArtLayer(page);
            // Rule value rows are text items near x 222.4 with Y between 0 and 192. They are
            // sorted by descending Y, and their count must equal the mode's rule count so that row
            // i holds rule i.
            int[] rowsOnPage = Enumerable.Range(0, page.Items.Count)
                .Where(i => page.Items[i].IsText && MathF.Abs(page.Items[i].X - 222.4f) < 3f && page.Items[i].Y is > 0f and < 192f)
                .OrderByDescending(i => page.Items[i].Y).Select(i => StringOf(page, i)).ToArray();
            if (rowsOnPage.Length != mode.Rules.Length)
            {
                return false;
            }
            _rowValues[mode.Page] = rowsOnPage;
        }
        // TextAt allows 1.5 units of error on each axis, so these coordinates must match the
        // layout closely.
        _gameModeValue = StringOf(ongame, TextAt(ongame, 194f, 357f));
        _arenaName = StringOf(ongame, TextAt(ongame, 194f, 333f));
        _mapSize = StringOf(ongame, TextAt(ongame, 194f, 325f));
        float[] settingRowYs = new[] { 359f, 331f, 303f, 275f };
        for (int r = 0; r < 4; r++)
        {
            _settingLabel[r] = StringOf(ongame, TextAt(ongame, 57f, settingRowYs[r]));
            // Each value sits 10 units below its label; for example, the label at 359 has its
            // value at 349.
            _settingValue[r] = StringOf(ongame, TextAt(ongame, 57f, settingRowYs[r] - 10f));
        }
        for (int r = 0; r < 4; r++)
        {
            _advanced[r] = StringOf(ongame, AdvancedLine(ongame, r));
        }
        float[] playerRowYs = new float[] { 226f, 216f, 206f, 196f };
        for (int r = 0; r < 4; r++)
        {
            _players[r] = StringOf(ongame, TextAt(ongame, 194f, playerRowYs[r]));
        }
        MenuPage scrollPage = file.Pages[Modes[0].Page];
        _arenaCount = StringOf(scrollPage, TextAt(scrollPage, ArenaLabelX, 131f));
        _advRadar = AdvancedString(scrollPage, "rad");
        _advDamage = AdvancedString(scrollPage, "dam");
        _advWeapons = AdvancedString(scrollPage, "gun");
        _advFriendlyFire = AdvancedString(scrollPage, "ff");
        // Any required id still at -1 fails the bind. The word lookups below may stay at -1,
        // because Word falls back to English.
        if (new[] { _gameModeValue, _arenaName, _mapSize, _arenaCount, _advRadar, _advDamage, _advWeapons, _advFriendlyFire }.Any(s => s < 0) ||
            _settingLabel.Concat(_settingValue).Concat(_advanced).Concat(_players).Any(s => s < 0))
        {
            return false;
        }
        foreach (string word in new[] { "on", "off", "small", "medium", "large", "map size: ", "random",
            "radar off", "radar on", "damage low", "damage med", "damage high", "default weapons", "affinity weapons", "f.f. off", "f.f. on", "low", "med", "high",
            "battle", "bounty", "capture", "defender", "nodes", "prime hunter", "survival" }.Concat(BotNames.Values))
        {
            // Maps each word to its ROM string index, or to -1 when the word is not found.
            _text[word] = Text(strings, s => s == word);
        }
        _endWireless = Text(strings, s => s.StartsWith("this will end wireless communications", StringComparison.OrdinalIgnoreCase));
        for (int r = 0; r < 4; r++)
        {
            // Picks the r-th item with JumpSoundId 30, or -1 when fewer than r + 1 exist. _rowText
            // likewise picks the r-th text item that uses the share_wait_text_s model.
            _rowBar[r] = Enumerable.Range(0, ongame.Items.Count).Where(i => ongame.Items[i].JumpSoundId == 30).Skip(r).DefaultIfEmpty(-1).First();
            _rowText[r] = Enumerable.Range(0, ongame.Items.Count).Where(i => ongame.Items[i].IsText && ongame.Items[i].JumpSoundId != 30 && ongame.Items[i].States[0].WidgetIndex >= 0 &&
                file.Widgets[ongame.Items[i].States[0].WidgetIndex].ModelPath.EndsWith("share_wait_text_s.bin", StringComparison.OrdinalIgnoreCase)).Skip(r).DefaultIfEmpty(-1).First();
        }
        BindValuePad(file, strings);
        BindAddress(file, strings, ongame);
        BindKeyboard(file, strings);
        BindCard(file, strings);
        BindHunterLocks(file);
        BindPicker(file, strings);
        BindStarBars(file);
        BindSeats8(file, strings);
        BindExtraRules(file, strings);
        BindMatchMusic(file, strings);
        BindModeDescriptions(file);
        BindModModes(file, strings);
        BindSideView(file, strings);
        BindDoors(file, strings, battle);
        BindReplays(file, strings, battle);
        // Bound is set only after every step has run; whether results were bound is kept apart in
        // _resultsBound.
        _resultsBound = BindResults(file, strings);
        Bound = true;
        return true;
    }

    /// <summary>
    /// The doors are moved before relabelling. The license label uses the ROM's "hunter license"
    /// text when it exists and the English words otherwise. Each rename matches by prefix, and a
    /// text that isn't found is skipped.
    /// </summary>
    private void BindDoors(MenuFile file, MenuStrings strings, MenuPage type)
    {
        MoveDoors(file, strings, type);
        int license = Text(strings, s => s == "hunter license");
        string licenseName = license >= 0 ? strings[license] : "hunter license";
        (string rom, string text)[] renames =
        {
            ("single-card play", licenseName),
            ("multi-card play", "local play"),
            ("nintendo wi-fi connection", "online play"),
            ("allow up to 3 other players to download", "view your hunter license and your roster of friends and rivals."),
            ("hunt anyone in the world with nintendo wi-fi connection", "hunt anyone in the world online."),
        };
        foreach ((string rom, string text) in renames)
        {
            int item = FindItem(type, it => it.IsText && strings[it.States[0].Text.StringId].StartsWith(rom, StringComparison.OrdinalIgnoreCase));
            if (item >= 0)
            {
                strings.Fill(StringOf(type, item), text);
            }
        }
        // The license icon is found after the move, for UseLicenseDoorPicture to retexture.
        _licenseIconSpot = FindItem(type, it => HasWidget(file, it, "singlecart"));
    }

    /// <summary>
    /// Puts LOCAL PLAY first: the single-card and multi-card doors (each the item making its call, 90 or 91, its
    /// picture and its label) trade places, and so that focus starts on LOCAL PLAY and moves through the doors in
    /// their new order, the two door items trade start states and key links, the page's key links to either turned
    /// to the other. The page stays as the game has it when a piece isn't there.
    /// </summary>
    private void MoveDoors(MenuFile file, MenuStrings strings, MenuPage type)
    {
        // Slot 0 holds the item making the call, slot 1 the picture and slot 2 the label. Because
        // of the else-if order, an item making a door call is filed by that call even if it also
        // has a picture.
        int[] single = { -1, -1, -1 }, multi = { -1, -1, -1 };
        for (int i = 0; i < type.Items.Count; i++)
        {
            MenuItem it = type.Items[i];
            string text = it.IsText ? strings[it.States[0].Text.StringId] : "";
            if (Calls(it).Contains(90)) single[0] = i;
            else if (Calls(it).Contains(91)) multi[0] = i;
            else if (HasWidget(file, it, "singlecart")) single[1] = i;
            else if (HasWidget(file, it, "multicart")) multi[1] = i;
            else if (text.StartsWith("single-card play", StringComparison.OrdinalIgnoreCase)) single[2] = i;
            else if (text.StartsWith("multi-card play", StringComparison.OrdinalIgnoreCase)) multi[2] = i;
        }
        if (single.Concat(multi).Any(i => i < 0))
        {
            Log?.Invoke("multiplayer: the doors aren't as expected; they stay in the game's order");
            return;
        }
        // Each group shifts by the offset between the two call items, so each part keeps its place
        // within its door. For example, single at (50,100) and multi at (50,60) move by (0,-40)
        // and (0,+40).
        MenuItem first = type.Items[single[0]], second = type.Items[multi[0]];
        foreach (int i in single)
            Move(type, i, second.X - first.X, second.Y - first.Y);
        foreach (int i in multi)
            Move(type, i, first.X - second.X, first.Y - second.Y);
        // Other swaps the two door indexes and leaves every other index as it is. Turned retargets
        // conditional links and keeps unconditional ones.
        int Other(int target) => target == single[0] ? multi[0] : target == multi[0] ? single[0] : target;
        MenuLink Turned(MenuLink l) => l.Condition == MenuCondition.None ? l : l with { Target = Other(l.Target) };
        // The snapshot lets each door read its partner's links and Field34 from before any
        // replacement.
        MenuItem[] moved = type.Items.ToArray();
        for (int i = 0; i < moved.Length; i++)
        {
            MenuItem it = moved[i], keys = moved[Other(i)];
            // Items other than the doors keep their own links, with conditional ones retargeted.
            // Each door keeps its own unconditional links and takes its partner's conditional
            // links, retargeted. A door also takes its partner's Field34, while for other items
            // keys is the item itself.
            IEnumerable<MenuLink> links = i == Other(i) ? it.Links.Select(Turned)
                : it.Links.Where(l => l.Condition == MenuCondition.None).Concat(keys.Links.Where(l => l.Condition != MenuCondition.None).Select(Turned));
            type.ReplaceItem(i, n => it with { Field34 = keys.Field34, Links = links.ToList() });
        }
    }

    /// <summary>
    /// Needs page 24 as the source of the movie pieces. The radar button becomes a clone of the
    /// highlight item that keeps radar's links and makes radar's calls. A movie icon and a new
    /// "replays" label are appended. When a piece is missing, the page is left as it was.
    /// </summary>
    private void BindReplays(MenuFile file, MenuStrings strings, MenuPage type)
    {
        if (file.Pages.Count <= 24)
        {
            return;
        }
        MenuPage extras = file.Pages[24];
        int radar = FindItem(type, it => HasWidget(file, it, "rivalradar") && Calls(it).Contains(SideViewRoom));
        int radarLabel = FindItem(type, it => it.IsText && strings[it.States[0].Text.StringId] == "rival radar");
        int radarHint = FindItem(type, it => it.IsText && strings[it.States[0].Text.StringId].StartsWith("find new rivals", StringComparison.OrdinalIgnoreCase));
        int movies = FindItem(extras, it => HasWidget(file, it, "movies"));
        // The template must have an action that targets a page and makes no calls. The
        // REPLAYS action below is built from it.
        int highlight = FindItem(extras, it => HasWidget(file, it, "small_highlight") && it.Actions.Any(a => a.TargetPage != MenuAction.NoPage && a.Calls.Count == 0));
        int moviesLabel = FindItem(extras, it => it.IsText && strings[it.States[0].Text.StringId] == "movies");
        if (radar < 0 || movies < 0 || highlight < 0 || moviesLabel < 0)
        {
            Log?.Invoke("multiplayer: no REPLAYS button (this ROM's MOVIES or RIVAL RADAR pieces aren't where expected)");
            return;
        }
        MenuItem radarItem = type.Items[radar];
        MenuItem highlightItem = extras.Items[highlight];
        MenuAction radarAction = radarItem.Actions.First(a => a.Calls.Any(c => c.Call == SideViewRoom));
        MenuAction highlightAction = highlightItem.Actions.First(a => a.TargetPage != MenuAction.NoPage);
        // The geometry comes from the highlight action, and the calls from radar's. NoPage means
        // pressing the button makes the calls without changing page.
        MenuAction action = new MenuAction
        {
            Kind = highlightAction.Kind,
            Field2 = highlightAction.Field2,
            Flags = highlightAction.Flags,
            Field4 = highlightAction.Field4,
            RectX = highlightAction.RectX,
            RectY = highlightAction.RectY,
            RectW = highlightAction.RectW,
            RectH = highlightAction.RectH,
            Calls = radarAction.Calls,
            Item = (ushort)radar,
            TargetPage = MenuAction.NoPage,
            Field17 = highlightAction.Field17,
        };
        type.ReplaceItem(radar, i => RecompMenus.Clone(highlightItem, i, 0f, 0f, -1, null, radarItem.Links, new[] { action }));
        MenuItem iconItem = extras.Items[movies];
        MenuItem labelItem = extras.Items[moviesLabel];
        // Zero offsets keep the copied icon and label at their positions on page 24.
        type.AddItem(i => RecompMenus.Clone(iconItem, i));
        int replays = strings.Add("replays");
        type.AddItem(i => RecompMenus.Clone(labelItem, i, 0f, 0f, replays));
        if (radarLabel >= 0)
        {
            // The radar label is emptied, because the new "replays" label takes its place.
            strings.Fill(StringOf(type, radarLabel), "");
        }
        if (radarHint >= 0)
        {
            strings.Fill(StringOf(type, radarHint), "watch replays of your recent matches.");
        }
    }

    /// <summary>
    /// Swaps the texture of the license icon's triangles from start onward. The texture is fetched
    /// by name with GetOrAdd. An index outside the current page's items does nothing.
    /// </summary>
    private void UseLicenseDoorPicture(MenuEngine menu, List<WidgetTri> tris, int start)
    {
        if (_licenseIconSpot < 0 || _licenseIconSpot >= menu.Page.Items.Count)
        {
            return;
        }
        int texture = menu.Widgets.Textures.GetOrAdd("hunter license door", LicenseDoorPicture.Draw).Id;
        for (int i = start; i < tris.Count; i++)
        {
            if (tris[i].Item == _licenseIconSpot)
            {
                WidgetTri t = tris[i];
                t.TextureId = texture;
                tris[i] = t;
            }
        }
    }

    /// <summary>
    /// Searches only the first RomCount strings, read from the array _romText yields for this
    /// strings object. It returns the first matching index or -1, so strings added later, such as
    /// "replays", are never found here.
    /// </summary>
    private static int Text(MenuStrings strings, Func<string, bool> match)
    {
        string[] rom = _romText.GetValue(strings, s => Enumerable.Range(0, s.RomCount).Select(i => s[i]).ToArray());
        for (int i = 0; i < rom.Length; i++)
        {
            if (match(rom[i]))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns the ROM's own text for a known word, or the English word as given.
    /// </summary>
    private string Word(string english) =>
        _text.TryGetValue(english, out int id) && id >= 0 ? _strings[id] : english;

    /// <summary>
    /// First throws when no mode matches _setup.Mode.
    /// </summary>
    private static ModeInfo CurrentMode => Modes.First(m => m.Id == _setup.Mode);

    /// <summary>
    /// Any rule without its own goal table uses LivesValues.
    /// </summary>
    private static int[] GoalTable(Rule rule) => rule switch
    {
        Rule.PointGoal => BattleGoals,
        Rule.NodesGoal => NodesGoals,
        Rule.OctolithGoal => OctolithGoals,
        _ => LivesValues,
    };
}
