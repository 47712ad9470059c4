/*
 * Adds extra rows to the multiplayer menu's loaded menu file: ON/OFF switches for extra pickups,
 * characters and arenas inside each mode page's ADVANCED box, a MUSIC row under each ARENA row, a
 * mod mode row on the mode page, and mode descriptions moved to one spot. Each Bind method runs
 * per MenuFile and stores its string ids and item indices in a static table keyed by that file, so
 * a later bind reuses them instead of adding items twice. The Show, Fill and call handlers then
 * set item states and text from that stored state on each display. FitAdvancedBox reshapes the
 * box's drawn triangles each frame, and the static Find helpers build matches by swapping the
 * shared setup in and out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MphRecomp.Config;
using MphRecomp.Mods;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;
using MphRecomp.PrimeMusic;
using MphRecomp.Profile;
using MphRead;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    /// <summary>
    /// Writes the texts into the strings BindExtraRules reserved; it must run after that bind,
    /// since the indices come from _extraBound. The summary line is empty unless rules is true.
    /// </summary>
    private void FillExtraRules(MenuStrings s, bool rules)
    {
        // Each switch reads as the looked-up "on" or "off" word, upper-cased with invariant
        // culture.
        string On(bool on) => (on ? Word("on") : Word("off")).ToUpperInvariant();
        s.Set(_extraBound.PickupsValue, On(ShownPickups));
        s.Set(_extraBound.CharactersValue, On(ShownCharacters));
        // ArenasValue is -1 when no extra arena was owned at bind time, so there is no arena row
        // to fill.
        if (_extraBound.ArenasValue >= 0) {
            s.Set(_extraBound.ArenasValue, On(ShownArenas));
        }
        // Characters wins over pickups: characters on gives "extras: all" whatever pickups is;
        // pickups on with characters off gives "extras: pickups"; both off gives "extras: off".
        string highlight = ShownCharacters ? "extras: all" : ShownPickups ? "extras: pickups" : "extras: off";
        s.Set(_extraBound.Summary, rules ? highlight : "");
    }

    /// <summary>
    /// The first bind for a file reserves empty value strings, which FillExtraRules fills later,
    /// then label strings, and adds the rows to every mode page and the summary line to every setup
    /// page. Later binds only reload the cached indices.
    /// </summary>
    private void BindExtraRules(MenuFile file, MenuStrings strings) {
        if (s_extraBound.TryGetValue(file, out ExtraRulesBound bound)) {
            _extraBound = bound;
            return;
        }
        // The arena row is decided once per file, so buying an extra arena after the first bind
        // adds no row to that file.
        bool arenasRow = ExtraArenas.AnyOwned;
        _extraBound = new ExtraRulesBound {
            PickupsValue = strings.Add(""), CharactersValue = strings.Add(""),
            ArenasValue = arenasRow ? strings.Add("") : -1,
            Summary = strings.Add(""),
        };
        int pickupsLabel = strings.Add("extra pickups");
        int charactersLabel = strings.Add("extra characters");
        int arenasLabel = arenasRow ? strings.Add("extra arenas") : -1;
        // A mode whose page index is past the file's page count is skipped.
        foreach (ModeInfo mode in Modes) {
            if (file.Pages.Count > mode.Page) {
                BindExtraBox(file, strings, file.Pages[mode.Page],
                    pickupsLabel, charactersLabel, arenasLabel);
            }
        }
        // Only pages from CreateJoinPage to JoinLobbyPage, inclusive, that pass IsSetupPage get
        // the summary line; BindAdvancedLines reads _extraBound.Summary, so _extraBound must
        // already be set here.
        for (int i = CreateJoinPage; i < file.Pages.Count && i <= JoinLobbyPage; i++) {
            var page = file.Pages[i];
            if (IsSetupPage(page)) {
                BindAdvancedLines(page);
            }
        }
        // The bound indices are stored only after every page is changed, so a repeat bind finds
        // them and adds nothing.
        s_extraBound.AddOrUpdate(file, _extraBound);
    }

    /// <summary>
    /// Moves an item by dx, dy, keeping its links and actions.
    /// </summary>
    private static void Move(MenuPage page, int item, float dx, float dy) {
        // A negative index, as FindItem gives on a miss, is ignored, so callers can pass optional
        // rows without checking them.
        if (item < 0) {
            return;
        }
        var old = page.Items[item];
        page.ReplaceItem(item, n => SoundsLike(
            RecompMenus.Clone(old, n, dx, dy, -1, null, old.Links, old.Actions, 0f, 0f, 0, null, false), old.Index));
    }

    /// <summary>
    /// Adds the extra rules rows to a mode page's ADVANCED box and moves the box's own rows to make room.
    /// </summary>
    private void BindExtraBox(MenuFile file, MenuStrings strings, MenuPage page,
        int pickupsLabel, int charactersLabel, int arenasLabel) {
        // Every row is found by its ROM position or by the call its item makes, not by index, so
        // the code follows the file's own layout.
        int box = FindItem(page, it => it.IsBox && it.X == RomAdvancedBoxX && it.Y == RomAdvancedBoxY);
        int backTab = FindItem(page, it => Calls(it).Contains(117));
        // Each tuple holds a row's label (skin), its placeholder value text, and the item that
        // makes the row's call.
        var damage = (skin: Named("damage level"), value: Named("dam"), drag: Calling(119));
        var ffire = (skin: Named("friendly fire"), value: Named("ff"), drag: Calling(121));
        var guns = (skin: Named("available weapons"), value: Named("gun"), drag: Calling(120));
        // The radar label is the text item with a Left-condition link to Hidden that also makes
        // SetRadarCall.
        var radar = (skin: FindItem(page, it => it.IsText && it.Links.Any(l => l.Condition == MenuCondition.Left
            && l.State == MenuState.Hidden) && Calls(it).Contains(SetRadarCall)),
            value: Named("rad"), drag: Calling(SetRadarCall));
        int title = TextAt(page, RomBoxTitleX, RomBoxTitleY);
        // Only the box, the back tab and the whole damage row are required; the friendly fire,
        // radar and title rows are optional.
        if (box < 0 || backTab < 0 || damage.skin < 0 || damage.value < 0 || damage.drag < 0) {
            Log?.Invoke($"multiplayer: page {page.Index}'s ADVANCED box not found, no extra rules rows");
            return;
        }
        // With a full friendly fire row, new rows are copied from it (inset); otherwise they are
        // copied from the damage row and all shifted 20 further down by ffSlip.
        bool inset = ffire.skin >= 0 && ffire.value >= 0 && ffire.drag >= 0;
        var content = inset ? ffire : damage;
        float intoBox = inset ? RomFriendlyFireBoxY : RomDamageBoxY;
        var added = new List<int>();
        float ffSlip = inset ? 0f : 20f;
        // The arena row fits inset only if the radar row and title can be lifted as well, so every
        // part of them must be found.
        bool reachable = arenasLabel >= 0 && inset && radar.skin >= 0 && radar.value >= 0 && radar.drag >= 0
            && title >= 0;
        // Without inset the arena row always fits; with inset it needs reachable, and the log
        // records when an owned arena row is dropped.
        bool arenasRow = arenasLabel >= 0 && (reachable || !inset);
        if (arenasLabel >= 0 && !arenasRow) {
            Log?.Invoke($"multiplayer: page {page.Index}'s ADVANCED box: no room found for extra arenas");
        }
        // slip lifts the rows by ArenasLift when the radar and title move too. slideUp is how much
        // less the weapons row moves to make room: with no arena row it is 0, and with the arena
        // row but no inset, slip is 0 and slideUp is 20.
        float slip = reachable ? ArenasLift : 0f;
        float slideUp = arenasRow ? 20f - slip : 0f;
        // Each Pair copies the source row's three items to the target y; values come from
        // _extraBound so every page shares the same strings.
        Pair(pickupsLabel, _extraBound.PickupsValue, ExtraPickupsCall, PickupsBoxY + ffSlip + slip);
        Pair(charactersLabel, _extraBound.CharactersValue, ExtraCharactersCall, CharactersBoxY + ffSlip + slip);
        if (arenasRow) {
            // The arena row sits at y 32 before the shared ffSlip and slip offsets.
            Pair(arenasLabel, _extraBound.ArenasValue, ExtraArenasCall, 32f + ffSlip + slip);
        }
        // The damage row moves down by 3.800003 plus slip, and the friendly fire row below by
        // 9.199997 plus slip.
        foreach (int index in new[] { damage.skin, damage.value, damage.drag }) {
            Move(page, index, 0f, 3.800003f + slip);
        }
        if (inset) {
            foreach (int index in new[] { ffire.skin, ffire.value, ffire.drag }) {
                Move(page, index, 0f, 9.199997f + slip);
            }
        }
        // Radar, its parts and the box title move only by slip, so they lift together with the new
        // rows.
        if (reachable) {
            foreach (int index in new[] { radar.skin, radar.value, radar.drag, title }) {
                Move(page, index, 0f, slip);
            }
        }
        // The weapons label and value use their own offsets; the value offset also moves the
        // weapons switch.
        Move(page, guns.skin, 0f, WeaponsLabelDy + ffSlip - slideUp);
        Move(page, guns.value, 0f, WeaponsValueDy + ffSlip - slideUp);
        Move(page, guns.drag, 0f, WeaponsValueDy + ffSlip - slideUp);
        Move(page, backTab, BoxOkDx, BoxOkDy);
        // The box keeps its own links and gains, for every added item, a link to Idle under
        // condition 2, then one to Hidden under condition 10. Those targets are also what
        // FitAdvancedBox later gathers as box content.
        MenuItem boxItem = page.Items[box];
        var links = boxItem.Links.ToList();
        foreach (int index in added) {
            links.Add(new MenuLink(2, MenuState.Idle, index));
        }
        foreach (int index in added) {
            links.Add(new MenuLink(10, MenuState.Hidden, index));
        }
        page.ReplaceItem(box, n => SoundsLike(RecompMenus.Clone(boxItem, n, 0f, 0f, -1, null, links,
            boxItem.Actions, 0f, 0f, 0, null, false), boxItem.Index));
        // Return before the local functions below, which share page, strings, content, intoBox and
        // added.
        return;

        // Matches a text item whose first state's string is exactly the given text, through this
        // method's strings, not _strings.
        int Named(string text) => FindItem(page, it => it.IsText && strings.Get(it.States[0].Text.StringId) == text);

        int Calling(int call) => FindItem(page, it => Calls(it).Contains(call));

        // A label, value and switch copied from the source row, moved to the given row.
        void Pair(int label, int value, int call, float rowDy) {
            // The offset is relative to the source row's ROM y. For example, copying the friendly
            // fire row to the pickups row moves it by PickupsBoxY plus the slips minus
            // RomFriendlyFireBoxY.
            float dy = rowDy - intoBox;
            // Label and value copies get no actions; only the switch copy gets an A press making
            // the row's call.
            Add(content.skin, dy, label, Array.Empty<MenuAction>());
            Add(content.value, dy, value, Array.Empty<MenuAction>());
            Add(content.drag, dy, -1, new[] { RecompMenus.Call(MenuKeys.A, call) });
        }

        // The new item's index is recorded as the item count before the add, and the copy keeps no
        // links of its source.
        void Add(int index, float dy, int text, IReadOnlyList<MenuAction> actions) {
            MenuItem source = page.Items[index];
            added.Add(page.Items.Count);
            page.AddItem(n => SoundsLike(RecompMenus.Clone(source, n, 0f, dy, text, null,
                Array.Empty<MenuLink>(), actions, 0f, 0f, 0, null, false), source.Index));
        }
    }

    /// <summary>
    /// The r-th ADVANCED line's text item at its Rom row, else at its vanilla row.
    /// </summary>
    private static int AdvancedLine(MenuPage page, int r) {
        // Checks the ROM y for row r first, then the vanilla y, both at x 57.
        int rom = TextAt(page, 57f, AdvancedRomY[r]);
        return rom >= 0 ? rom : TextAt(page, 57f, AdvancedY[r]);
    }

    /// <summary>
    /// The string of the ADVANCED box's value item that shows the game's placeholder text ("rad", "dam", "gun",
    /// "ff"), or -1.
    /// </summary>
    private int AdvancedString(MenuPage page, string text) =>
        StringOf(page, FindItem(page, it => it.IsText && _strings[it.States[0].Text.StringId] == text));

    /// <summary>
    /// Needs every ADVANCED line at its ROM row; if any is missing, the page is left as it is.
    /// </summary>
    private void BindAdvancedLines(MenuPage page) {
        int[] ints = AdvancedRomY.Select(y => TextAt(page, 57f, y)).ToArray();
        if (ints.Any(i => i < 0)) {
            return;
        }
        // The last line is read before the moves, so its clone starts at the ROM position and
        // lands, shifted by the same delta, where the last line itself is moved.
        var last = page.Items[ints[^1]];
        int summary = _extraBound.Summary;
        page.AddItem(n => SoundsLike(RecompMenus.Clone(last, n, 0f, AdvancedY[^1] - AdvancedRomY[^1], summary,
            null, Array.Empty<MenuLink>(), Array.Empty<MenuAction>(), 0f, 0f, 0, null, false), last.Index));
        // Each line moves from its ROM y to its vanilla y, by AdvancedY[i] minus AdvancedRomY[i].
        for (int i = 0; i < ints.Length; i++) {
            Move(page, ints[i], 0f, AdvancedY[i] - AdvancedRomY[i]);
        }
    }

    /// <summary>
    /// Fits the ADVANCED box's frame around the visible items it links to on the shown page. Returns the box's
    /// item, or -1 when there is none.
    /// </summary>
    public int FitAdvancedBox(MenuEngine menu, List<WidgetTri> tris) {
        // Returns -1 before anything is bound or when no page is shown, leaving tris unchanged.
        if (!Bound || menu.Page is not { } page) {
            return -1;
        }
        // The box index and its content targets are found again only when the shown page object
        // changes; links from the box to itself are not content.
        if (!ReferenceEquals(page, _fitPage)) {
            _fitPage = page;
            _fitContent.Clear();
            _fitBox = FindItem(page, it => it.IsBox && it.X == RomAdvancedBoxX && it.Y == RomAdvancedBoxY);
            if (_fitBox >= 0) {
                foreach (MenuLink link in page.Items[_fitBox].Links) {
                    if (link.Target != _fitBox) {
                        _fitContent.Add(link.Target);
                    }
                }
            }
        }
        int box = _fitBox;
        // A hidden box is not reshaped.
        if (box < 0 || menu.ItemState(box) == MenuState.Hidden) {
            return -1;
        }
        // Two bounding rectangles are built: o for the box's own outline triangles and c for its
        // visible content.
        float ox0 = float.MaxValue, oy0 = ox0, ox1 = float.MinValue, oy1 = ox1;
        float cx0 = float.MaxValue, cy0 = cx0, cx1 = float.MinValue, cy1 = cx1;
        for (int i = 0; i < tris.Count; i++) {
            var t = tris[i];
            float tx0 = MathF.Min(t.A.X, MathF.Min(t.B.X, t.C.X));
            float tx1 = MathF.Max(t.A.X, MathF.Max(t.B.X, t.C.X));
            float ty0 = MathF.Min(t.A.Y, MathF.Min(t.B.Y, t.C.Y));
            float ty1 = MathF.Max(t.A.Y, MathF.Max(t.B.Y, t.C.Y));
            // Only triangles at least 250 wide and at least 185 tall are left out, so a 300 by 100
            // one still counts.
            if (tx1 - tx0 < 250f || ty1 - ty0 < 185f) {
                if (t.Item == box) {
                    ox0 = MathF.Min(ox0, tx0);
                    oy0 = MathF.Min(oy0, ty0);
                    ox1 = MathF.Max(ox1, tx1);
                    oy1 = MathF.Max(oy1, ty1);
                } else if (_fitContent.Contains(t.Item) && menu.ItemState(t.Item) != MenuState.Hidden) {
                    cx0 = MathF.Min(cx0, tx0);
                    cy0 = MathF.Min(cy0, ty0);
                    cx1 = MathF.Max(cx1, tx1);
                    cy1 = MathF.Max(cy1, ty1);
                }
            }
        }
        // With no outline or no visible content, the triangles stay as drawn.
        if (ox0 > ox1 || cx0 > cx1) {
            return box;
        }
        // The width is kept symmetric about the outline's centre. For example, an outline at 100
        // to 200 gives mid 150, and content at 80 to 190 gives a half-width of max(70, 40) plus
        // BoxPadX; the frame is never narrower than the outline.
        float mid = (ox0 + ox1) / 2f;
        float w = MathF.Max(mid - cx0, cx1 - mid) + BoxPadX;
        float tx0f = MathF.Min(ox0, mid - w);
        float tx1f = MathF.Max(ox1, mid + w);
        // The frame reaches 5 below the lowest content and 10 above the topmost, and never draws
        // inside its own outline.
        float ty0f = MathF.Min(oy0, cy0 - BoxPadBottom);
        float ty1f = MathF.Max(oy1, cy1 + BoxPadTop);
        // When the padded top passes BoxTabsY, the top is pinned to BoxScreenTop, and stray text
        // inside the frame is then dropped in the pass below.
        bool rom = ty1f > BoxTabsY;
        if (rom) {
            ty1f = BoxScreenTop;
        }
        // yMid, like mid, sorts each vertex to the near or far edge it should follow.
        float yMid = (oy0 + oy1) / 2f;
        int j = 0;
        // The list is compacted in place: kept triangles are copied down to j and the tail is
        // removed.
        for (int i = 0; i < tris.Count; i++) {
            var t = tris[i];
            if (t.Item == box) {
                float tw = Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)) - Math.Min(t.A.X, Math.Min(t.B.X, t.C.X));
                float th = Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)) - Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y));
                // The same size test as the measuring pass, so only the triangles that were
                // measured are moved.
                if (tw < 250f || th < 185f) {
                    t.A = Refit(t.A);
                    t.B = Refit(t.B);
                    t.C = Refit(t.C);
                }
            } else if (rom && t.Item > 0 && t.Item < page.Items.Count && page.Items[t.Item].IsText
                && !_fitContent.Contains(t.Item)) {
                float cx = (t.A.X + t.B.X + t.C.X) / 3f, cy = (t.A.Y + t.B.Y + t.C.Y) / 3f;
                if (cx > tx0f && cx < tx1f && cy > ty0f && cy < ty1f) {
                    continue;
                }
            }
            tris[j++] = t;
        }
        tris.RemoveRange(j, tris.Count - j);

        // A vertex left of mid moves by tx0f minus ox0 and one at or right of mid by tx1f minus
        // ox1; for example, ox0 100 and tx0f 90 move left vertices 10 to the left. The same rule
        // applies vertically about yMid.
        UiVertex Refit(UiVertex vertex) {
            vertex.X += vertex.X < mid ? tx0f - ox0 : tx1f - ox1;
            vertex.Y += vertex.Y < yMid ? ty0f - oy0 : ty1f - oy1;
            return vertex;
        }
        return box;
    }

    /// <summary>
    /// Lists, per mode, the arena names that are flagged '1' at position mode.Id - 2 of ArenaModes,
    /// open per _unlocks (a null _unlocks counts as open), found in metadata and accepted by
    /// MatchArenas. Keys are mode.Solo.ToString(), the same key BuildFindMatch matches.
    /// </summary>
    public static Dictionary<string, List<string>> FindArenas() {
        var dict = new Dictionary<string, List<string>>();
        foreach (var mode in Modes) {
            var names = new List<string>();
            for (int i = 0; i < ArenaRooms.Length; i++) {
                if (ArenaRooms[i] != RandomArena && ArenaModes[i][mode.Id - 2] == '1'
                    && _unlocks?.ArenaOpen(ArenaRooms[i]) != false) {
                    var meta = MphRead.Metadata.GetRoomById(ArenaRooms[i], true);
                    if (meta is not null && MatchArenas.IsArena(meta.Name)) {
                        names.Add(meta.Name);
                    }
                }
            }
            dict[mode.Solo.ToString()] = names;
        }
        return dict;
    }

    /// <summary>
    /// Refreshes the arena list for the Find game.
    /// </summary>
    public void RefreshFindArenas() => RefreshArenas();

    /// <summary>
    /// Builds a match for the given mode and arena (a random open one when that arena isn't allowed) with the
    /// player's own hunter, skin and character, leaving the menu's setup as it was.
    /// </summary>
    public static MatchSettings BuildFindMatch(string mode, string arena) {
        // An unknown mode key throws ArgumentException before any shared state is touched.
        var info = Modes.FirstOrDefault(m => m.Solo.ToString() == mode)
            ?? throw new ArgumentException("no mode " + mode);
        // The shared static setup and defaults flag are saved and restored in finally, so even a
        // throw leaves the menu's own setup as it was.
        var old = _setup;
        bool was = _defaultsSet;
        try {
            // The temporary setup copies only the player's identity fields; everything else comes
            // from PickMode.
            _setup = new Setup {
                MyHunter = old.MyHunter, MySkin = old.MySkin, MyCharacter = old.MyCharacter,
                Nickname = old.Nickname, Rank = old.Rank,
            };
            _defaultsSet = false;
            PickMode(info.Id);
            // The asked arena, else any eligible one.
            int arenaPick = MatchArenas.IsArena(arena) ? Array.FindIndex(ArenaRooms,
                r => r != RandomArena && MphRead.Metadata.GetRoomById(r, true)?.Name == arena) : -1;
            if (arenaPick >= 0 && !ArenaAllowed(arenaPick)) {
                arenaPick = -1;
            }
            if (arenaPick < 0) {
                // A random pick leaves out the extra arenas.
                int[] pickable = Enumerable.Range(0, ArenaRooms.Length)
                    .Where(i => ArenaRooms[i] != RandomArena && ArenaAllowed(i)
                        && MphRead.Metadata.GetRoomById(ArenaRooms[i], true) is { } meta
                        && MatchArenas.IsArena(meta.Name) && !ExtraArenas.IsExtra(meta.Name)).ToArray();
                if (pickable.Length == 0) {
                    throw new InvalidOperationException("no open arena for " + info.Name);
                }
                arenaPick = pickable[_random.Next(pickable.Length)];
            }
            _setup.Arena = arenaPick;
            // Seat 0 is set after PickMode, so the player's hunter, skin and character are what
            // BuildMatch sees.
            var me = _setup.Seats[0];
            me.Hunter = old.MyHunter;
            me.Skin = old.MySkin;
            me.Character = old.MyCharacter;
            return BuildMatch();
        } finally {
            _setup = old;
            _defaultsSet = was;
        }
    }

    /// <summary>
    /// When MusicSettings is null or returns null, the picker counts as off and next and prev
    /// change nothing.
    /// </summary>
    public Func<RecompSettings>? MusicSettings { get; set; }
    public Action? SaveMusicSettings { get; set; }
    // Opens the song picker.
    public Action<MenuEngine>? OpenSongs { get; set; }

    /// <summary>
    /// The MUSIC row, under each mode's ARENA row, its name's item opens the song picker, the ◄ ► arrows step
    /// through the picks.
    /// </summary>
    private void BindMatchMusic(MenuFile file, MenuStrings strings) {
        // Same per-file caching as BindExtraRules: one value string is shared by the MUSIC row of
        // every mode page.
        if (s_musicBound.TryGetValue(file, out MatchMusicBound bound)) {
            _musicBound = bound;
            return;
        }
        _musicBound = new MatchMusicBound { Value = strings.Add("") };
        int label = strings.Add("MUSIC");
        foreach (var mode in Modes) {
            if (file.Pages.Count > mode.Page) {
                BindMusicRow(file, file.Pages[mode.Page], label);
            }
        }
        s_musicBound.AddOrUpdate(file, _musicBound);
    }

    private void BindMusicRow(MenuFile file, MenuPage page, int label) {
        // All six ARENA row items must be found on a page, or that page gets no music row.
        int backTab = FindItem(page, it => Calls(it).Contains(OpenSpecificPageCall));
        int box = FindItem(page, it => it.IsBox && it.X == RomArenaBoxX && it.Y == RomArenaBoxY);
        int left = FindItem(page, it => Calls(it).Contains(PrevArenaCall));
        int right = FindItem(page, it => Calls(it).Contains(NextArenaCall));
        int arenasName = TextAt(page, ArenaLabelX, ArenaLabelY);
        int arenasValue = TextAt(page, ArenaNameX, ArenaNameY);
        if (new[] { backTab, box, left, right, arenasName, arenasValue }.Any(i => i < 0)) {
            Log?.Invoke($"multiplayer: page {page.Index}'s ARENA row not found, no music row");
            return;
        }
        var added = new List<int>();
        // gap pulls the label and the left arrow 13 right and the right arrow 13 left of the plain
        // music offset.
        const float gap = 13f;
        Clone(arenasName, MusicDx + gap, MusicDy + MusicLabelDy, label, 0f, false);
        // The back tab copy and the box copy are stretched by MusicStretch; only the box and the
        // arrows are tapped and get actions.
        Clone(backTab, MusicDx, MusicDy, -1, MusicStretch, false);
        Clone(box, MusicDx, MusicDy, -1, MusicStretch, true);
        Clone(left, MusicDx + gap, MusicDy, -1, 0f, true);
        Clone(right, MusicDx - gap, MusicDy, -1, 0f, true);
        Clone(arenasValue, MusicDx, MusicDy, _musicBound.Value, 0f, false);
        // Item indices are stored per page index so ShowMatchMusic can toggle exactly that page's
        // row.
        _musicBound.Items[page.Index] = added.ToArray();

        void Clone(int item, float dx, float dy, int text, float stretch, bool tap) {
            MenuItem source = page.Items[item];
            // Right steps forward, the box opens the picker, and anything else steps back. Only
            // tapped clones get an action: A on them, and the source's own taps making that call.
            int call = item == right ? MusicNextCall : item == box ? MusicOpenCall : MusicPrevCall;
            added.Add(page.Items.Count);
            page.AddItem(n => SoundsLike(RecompMenus.Clone(source, n, dx, dy, text, null, Array.Empty<MenuLink>(),
                tap ? [RecompMenus.Call(MenuKeys.A, call), .. MusicActions(source, n, call)] : Array.Empty<MenuAction>(), stretch, 0f, 0, null, false), source.Index));
        }
    }

    /// <summary>
    /// Whether the music picker is on, so the MUSIC row shows.
    /// </summary>
    private bool MusicPickerOn => MusicLibrary.On && (MusicSettings?.Invoke()?.MusicPicker ?? false);

    /// <summary>
    /// Stores the menu font for Fit before the page check, so later fills can measure text even on
    /// pages without a music row.
    /// </summary>
    private void ShowMatchMusic(MenuEngine menu, int page) {
        _musicFont = menu.Font;
        if (!_musicBound.Items.TryGetValue(page, out var items)) {
            return;
        }
        bool on = MusicPickerOn;
        // When the picker is on, only Hidden items are set to Idle, so a focused item keeps its
        // focus.
        foreach (int index in items) {
            if (!on) {
                menu.SetState(index, MenuState.Hidden);
            } else if (menu.ItemState(index) == MenuState.Hidden) {
                menu.SetState(index, MenuState.Idle);
            }
        }
    }

    /// <summary>
    /// Every pick in order: arena music, shuffle, then the shown songs.
    /// </summary>
    internal List<string> MusicChoices(RecompSettings settings)
        => new List<string> { "", ShuffleChoice }.Concat(MusicLibrary.Shown(ProfileDir, settings.HiddenSongs).Select(t => t.Id)).ToList();

    /// <summary>
    /// Returns true when the call is handled. A next or prev call with no settings still returns
    /// true, with nothing changed; any other call returns false.
    /// </summary>
    private bool OnMatchMusicCall(MenuEngine menu, int b) {
        if (b == MusicOpenCall) {
            OpenSongs?.Invoke(menu);
            return true;
        }
        if (b != MusicNextCall && b != MusicPrevCall || MusicSettings?.Invoke() is not { } settings) {
            return b is MusicNextCall or MusicPrevCall;
        }
        var list = MusicChoices(settings);
        // A setting not in the list counts as index 0. The step wraps both ways: with 5 choices,
        // prev from 0 gives ((0 - 1) % 5 + 5) % 5 = 4, and next from 4 gives 0.
        int at = Math.Max(0, list.IndexOf(settings.MatchMusic));
        settings.MatchMusic = list[((at + (b == MusicNextCall ? 1 : -1)) % list.Count + list.Count) % list.Count];
        SaveMusicSettings?.Invoke();
        return true;
    }

    /// <summary>
    /// The row's text each Fill, a removed pick reads back as arena music, and a longer name's cut to fit.
    /// </summary>
    private void FillMatchMusic(MenuStrings s) {
        // Skips the fill when no value string has been reserved.
        if (_musicBound.Value < 0) {
            return;
        }
        string setting = MusicSettings?.Invoke()?.MatchMusic ?? "";
        var track = MusicLibrary.Find(setting);
        // A setting that no longer finds a usable track reads as "arena music"; the track's letter
        // is passed on so Fit can keep it.
        string name = setting == ShuffleChoice ? ShuffleChoice
            : track is not null && TrackCatalog.Usable(ProfileDir, track) ? MusicLibrary.PickerTitle(track) : "arena music";
        s.Set(_musicBound.Value, Fit(name, track is not null ? MusicLibrary.Letter(track) : ""));
    }

    /// <summary>
    /// A name is left as it is when no font has been recorded yet or when it already fits
    /// MusicNameWidth.
    /// </summary>
    private string Fit(string text, string letter) {
        if (_musicFont is null || _musicFont.Measure(text) <= MusicNameWidth) {
            return text;
        }
        // A trailing space plus the letter is kept as a tail, and characters are cut from the end
        // with "..." until the result fits. For "Long Title X" with letter "X", the first try is
        // "Long Titl... X". If no cut fits, the name without the tail is returned.
        string tail = letter.Length > 0 && text.EndsWith(" " + letter, StringComparison.Ordinal)
            ? " " + letter : "";
        text = text[..^tail.Length];
        for (int cut = text.Length - 1; cut > 0; cut--) {
            string fit = text[..cut].TrimEnd() + "..." + tail;
            if (_musicFont.Measure(fit) <= MusicNameWidth) {
                return fit;
            }
        }
        return text;
    }

    /// <summary>
    /// Indices of the mode page's description texts, which BindModModes extends with its own
    /// description item.
    /// </summary>
    public IReadOnlyList<int> ModeDescriptions => _modeDescriptions;

    /// <summary>
    /// Runs on every bind with no cache; a file with too few pages is skipped.
    /// </summary>
    private void BindModeDescriptions(MenuFile file) {
        if (file.Pages.Count <= ModePage) {
            return;
        }
        MenuPage page = file.Pages[ModePage];
        for (int i = 0; i < page.Items.Count; i++) {
            MenuItem it = page.Items[i];
            // Texts within 1 horizontally and 2 vertically of the Rom description spot are moved
            // to x 128 and y 26.
            if (it.IsText && MathF.Abs(it.X - RomDescX) < 1f && MathF.Abs(it.Y - RomDescY) < 2f) {
                // The shift is the target minus the item's own position, so each match lands
                // exactly at DescX, 26, keeping its string, links and actions and growing its wrap
                // by DescWrapGrow.
                page.ReplaceItem(i, n => SoundsLike(RecompMenus.Clone(it, n, DescX - it.X, 26f - it.Y,
                    it.States[0].Text.StringId, null, it.Links, it.Actions, 0f, 0f, DescWrapGrow, null, false), it.Index));
            }
        }
        // The description list is rebuilt from the items now at DescX, 26, so the count can differ
        // from the number of modes, which is only logged.
        _modeDescriptions = Enumerable.Range(0, page.Items.Count)
            .Where(i => page.Items[i].IsText && MathF.Abs(page.Items[i].X - DescX) < 1f
                && MathF.Abs(page.Items[i].Y - 26f) < 1f)
            .ToArray();
        if (_modeDescriptions.Length < Modes.Length) {
            Log?.Invoke($"multiplayer: {_modeDescriptions.Length} mode descriptions moved (expected {Modes.Length})");
        }
    }

    // The folder the mod modes are read from.
    public string ModsDir { get; set; } = "";

    /// <summary>
    /// Adds the mod mode row to the mode page, built from the ARENA row's items on the create page, with its own
    /// description item.
    /// </summary>
    private void BindModModes(MenuFile file, MenuStrings strings) {
        // On a cached file, the mod description item is added back to _modeDescriptions only if it
        // is missing, so it is never listed twice.
        if (s_modBound.TryGetValue(file, out ModModesBound bound)) {
            _modBound = bound;
            if (bound.DescItem >= 0 && !_modeDescriptions.Contains(bound.DescItem)) {
                _modeDescriptions = _modeDescriptions.Append(bound.DescItem).ToArray();
            }
            return;
        }
        _modBound = new ModModesBound();
        // The bound is stored before any lookup, so a file whose items are missing is not searched
        // again.
        s_modBound.AddOrUpdate(file, _modBound);
        // Page 28 is the source of the ARENA row's items here, and the mode descriptions must be
        // bound first, since the first one is copied.
        if (file.Pages.Count <= 28 || _modeDescriptions.Length == 0) {
            return;
        }
        var modes = file.Pages[ModePage];
        var arena = file.Pages[28];
        int backTab = FindItem(arena, it => Calls(it).Contains(OpenSpecificPageCall));
        int name = FindItem(arena, it => it.IsText && it.X == RomArenaLabelX && it.Y == 123f);
        int left = FindItem(arena, it => Calls(it).Contains(PrevArenaCall));
        int right = FindItem(arena, it => Calls(it).Contains(NextArenaCall));
        int value = TextAt(arena, ArenaNameX, ArenaNameY);
        int battle = TextAt(modes, BattleLabelX, BattleLabelY);
        int sound = FindItem(modes, it => Calls(it).Contains(Modes[0].Call));
        if (new[] { backTab, name, left, right, value, battle, sound }.Any(i => i < 0)) {
            Log?.Invoke("multiplayer: the ARENA row or BATTLE not found, no mod mode row");
            return;
        }
        _modBound.Label = strings.Add("");
        _modBound.Name = strings.Add("");
        _modBound.Desc = strings.Add("");
        // The new description is an unmoved copy of the first mode description; its index is the
        // count before the add.
        MenuItem desc0 = modes.Items[_modeDescriptions[0]];
        _modBound.DescItem = modes.Items.Count;
        modes.AddItem(n => SoundsLike(RecompMenus.Clone(desc0, n), desc0.Index));
        _modeDescriptions = _modeDescriptions.Append(_modBound.DescItem).ToArray();
        // dx pulls the left arrow 35.75 right and the right arrow 35.75 left of the row offset.
        const float dx = 35.75f;
        // Focusing the name item shows the mod description as Idle, and leaving focus hides it.
        int onRow = MenuStateCode.Transition(MenuState.Any, MenuState.Focused);
        int onHidden = MenuStateCode.Transition(MenuState.Focused, MenuState.Any);
        var added = new List<int>();

        // The label is copied from the mode page's BATTLE label; the other five items come from
        // page 28 and are added to the mode page.
        Clone(modes.Items[battle], 0f, ModLabelDy, _modBound.Label, 0f, null, null);
        Clone(arena.Items[backTab], ModDx, ModDy, -1, ModStretch, null, null); // frame only
        // The name item takes A to pick, Y or Left for the previous mode, and X or Right for the
        // next.
        Clone(arena.Items[name], ModDx, ModDy, -1, ModStretch, [
            new MenuLink(onRow, MenuState.Idle, _modBound.DescItem),
            new MenuLink(onHidden, MenuState.Hidden, _modBound.DescItem),
            ], [
                RecompMenus.Call(MenuKeys.A, ModPickCall), RecompMenus.Call(MenuKeys.Y, ModPrevCall),
                RecompMenus.Call(MenuKeys.X, ModNextCall), RecompMenus.Call(MenuKeys.Left, ModPrevCall),
                RecompMenus.Call(MenuKeys.Right, ModNextCall)]);
        // Arrows get touch zones instead of key actions: the left arrow's zone steps back, and the
        // right arrow's two zones pick and step forward.
        Clone(arena.Items[left], ModDx + dx, ModDy, -1, 0f, null,
            TapZones(arena.Items[left], ModDx + dx, [(ModTapLeft, ModTapPick, ModPrevCall)]));
        Clone(arena.Items[right], ModDx - dx, ModDy, -1, 0f, null,
            TapZones(arena.Items[right], ModDx - dx, [(ModTapPick, ModTapRight, ModPickCall), (ModTapRight, ModTapEnd, ModNextCall)]));
        Clone(arena.Items[value], ModDx, ModDy, _modBound.Name, 0f, null, null);
        // Items keep add order (label, frame, name, left arrow, right arrow, value), so Items[2]
        // is the name item ShowModModes checks for focus.
        _modBound.Items = added.ToArray();

        void Clone(MenuItem source, float cloneDx, float cloneDy, int text, float stretch,
            IReadOnlyList<MenuLink>? links, IReadOnlyList<MenuAction>? actions) {
            // Every clone takes its sound from the first mode's item instead of its own source.
            added.Add(modes.Items.Count);
            modes.AddItem(n => SoundsLike(RecompMenus.Clone(source, n, cloneDx, cloneDy, text, null,
                links ?? Array.Empty<MenuLink>(), actions ?? Array.Empty<MenuAction>(), stretch, 0f, 0, null, false),
                modes.Items[sound].Index));
        }
    }

    /// <summary>
    /// Touch actions for a copy of the item moved by dx: one per zone, across the screen's x from From to To, over
    /// the item's own touch band (its first action's when it takes no touch), each making its call.
    /// </summary>
    private static IReadOnlyList<MenuAction> TapZones(MenuItem it, float dx, (float From, float To, int Call)[] zones) {
        // The touch band comes from the first touch action, else the first action. RectX is From
        // minus the moved x and RectW is To minus that x: an item at 100 moved by 35.75 with a
        // zone from 150 to 200 gets RectX 14 and RectW 64.
        MenuAction touch = it.Actions.FirstOrDefault(a => (a.Kind & MenuAction.TouchKind) != 0) ?? it.Actions[0];
        float x = it.X + dx;
        return zones.Select(z => new MenuAction {
            Kind = MenuAction.TouchKind, RectX = (short)MathF.Round(z.From - x), RectY = touch.RectY,
            RectW = (short)MathF.Round(z.To - x), RectH = touch.RectH, Calls = [(0, z.Call)],
        }).ToArray();
    }

    /// <summary>
    /// Whether the menu is in an offline setup, the only place mod modes are offered.
    /// </summary>
    private static bool ModModesOffline => !InOnlineSetup && !s_onlineEdit
        && !_setupFromHost && JoinerSeat() < 0 && Lan is not { IsHost: false };

    /// <summary>
    /// The picked mod mode when offline, else null.
    /// </summary>
    private static LiveMods.ModeChoice? ActiveModMode() => _setup.ModMode is { } key && ModModesOffline
        ? _modChoices.FirstOrDefault(c => c.Key == key) : null;

    /// <summary>
    /// Acts only on the mode page and only when the row was built. Choices are reloaded on every
    /// show; in a public build, online, or when loading throws (which is logged), the list is empty
    /// and the row is hidden.
    /// </summary>
    private void ShowModModes(MenuEngine menu, int page) {
        if (page != ModePage || _modBound.Items.Length == 0) {
            return;
        }
        _modFont = menu.Font;
        _modChoices = [];
        if (ModModesOffline && !RecompSettings.PublicBuild) {
            try {
                _modChoices = LiveMods.Modes(ModsDir, MusicSettings?.Invoke());
            } catch (Exception e) {
                Log?.Invoke("multiplayer: no mod modes: " + e.Message);
            }
        }
        // _modAt follows the setup's key when it is found, and otherwise is clamped into range,
        // which is 0 for an empty list.
        int at = _modChoices.FindIndex(c => c.Key == _setup.ModMode);
        _modAt = at >= 0 ? at : Math.Clamp(_modAt, 0, Math.Max(0, _modChoices.Count - 1));
        bool on = _modChoices.Count > 0;
        foreach (int index in _modBound.Items) {
            if (!on) {
                menu.SetState(index, MenuState.Hidden);
            } else if (menu.ItemState(index) == MenuState.Hidden) {
                menu.SetState(index, MenuState.Idle);
            }
        }
        // The mod description stays visible only while the row is shown and its name item has
        // focus.
        if (menu.ItemState(_modBound.DescItem) != MenuState.Hidden
            && (!on || menu.FocusedItem() != _modBound.Items[2])) {
            menu.SetState(_modBound.DescItem, MenuState.Hidden);
        }
    }
}
