/*
 * Runs the menus as a small phase machine. Open resets per-page state and starts the page's
 * opening clip, and Tick waits for the running clip to finish before moving Opening to Idle or
 * handing a pressed item to Act. Touch and Pad choose items through Buttons and Usable, and
 * HighlightItem and Press play their _hi, _dehi and _sel clips. Act then opens another page,
 * raises a dialog or fires StartGame, PlayMovie, Music and Sound. A dialog takes over _screen and
 * remembers the page beneath in _popupFrom, which StepLobby, Evaluate and BackToPage read back.
 * StepLobby polls FhLobby on every tick. Evaluate merges the page, dialog, frame, cursor trail and
 * sparks into one depth-sorted list, snapped to the DS pixel grid while DsPixels is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OpenTK.Mathematics;
using MphRead;
using MphRecomp.FirstHunt.Movies;
using MphRecomp.Frontend;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;

namespace MphRecomp.FirstHunt;

// The menu front end: the pages, their dialogs and the LAN lobby. Each page is
// a model whose states animate it; this moves the cursor, plays the states,
// fills the text nodes and reports what was chosen to the shell.
public sealed class FhFrontend
{
    /// <summary>
    /// Animation clips read from menu_state.bin, looked up by name through State; a missing name
    /// gives null, which callers pass on to Play unchanged.
    /// </summary>
    private readonly Dictionary<string, FhMenuState> _states;
    /// <summary>
    /// Indexed by the FhMenuData screen constants; _screen, _popupFrom and item tags all index into
    /// this list.
    /// </summary>
    private readonly List<FhMenuScreen> _screens;
    private readonly FhMenuModel _frame;
    private readonly FhMenuModel _bottom;
    /// <summary>
    /// Page models cached by screen index and built on first use by Page.
    /// </summary>
    private readonly Dictionary<int, FhMenuModel> _pages = new Dictionary<int, FhMenuModel>();
    /// <summary>
    /// Backdrop models by name; a null value records that no backdrop file exists, so the disk is
    /// checked once per name.
    /// </summary>
    private readonly Dictionary<string, FhMenuModel?> _backdrops = new Dictionary<string, FhMenuModel?>();
    private readonly FhMenuFont _font;
    /// <summary>
    /// Node names hidden on the current page; Open clears it, and Hide, Show and the per-page rules
    /// in Open fill it.
    /// </summary>
    private readonly HashSet<string> _hidden = new HashSet<string>();
    /// <summary>
    /// Text per node for the current page, rebuilt from labels by RefreshTexts and then overwritten
    /// through SetText.
    /// </summary>
    private readonly Dictionary<string, FhText> _texts = new Dictionary<string, FhText>();
    /// <summary>
    /// Index of the screen being shown; while a dialog is up this is FhMenuData.Popup and the page
    /// underneath is in _popupFrom.
    /// </summary>
    private int _screen;
    private Phase _phase;
    /// <summary>
    /// Index into the current screen's Items of the lit item, or -1 when nothing is lit.
    /// </summary>
    private int _highlight = -1;
    /// <summary>
    /// Item whose selection clip is playing; once that clip finishes, Tick passes this item to Act.
    /// </summary>
    private int _pressed = -1;
    /// <summary>
    /// The clip Tick waits on before changing phase; null lets the phase change on the next tick.
    /// </summary>
    private FhMenuState? _running;
    /// <summary>
    /// Song last requested from Music; -1 makes the next Open request its song again even if it is
    /// the same one.
    /// </summary>
    private int _music = -1;
    /// <summary>
    /// Set when a press leaves the page. It keeps the frame in its 30..59 loop, and it stops sparks
    /// during the Selecting phase.
    /// </summary>
    private bool _boltBlue;
    /// <summary>
    /// Counts Tick calls; even ticks step the frame, sparks and trail, and odd ticks only fade the
    /// trail.
    /// </summary>
    private int _ticks;
    /// <summary>
    /// Ticks spent idle on the title; any touch or pad stroke resets it, and reaching AttractTicks
    /// plays the opening movie.
    /// </summary>
    private int _idleTicks;

    private enum Phase { Opening, Idle, Selecting, Leaving }

    public FirstHuntSave Save { get; }
    public MphRecomp.Frontend.UiTextureCache Textures { get; } = new UiTextureCache();
    public Action<int>? Sound { get; set; }
    public Action<int, bool>? Music { get; set; }
    public Action<FhGameStart>? StartGame { get; set; }
    public Action<FhMovie>? PlayMovie { get; set; }
    public Action? Exit { get; set; }

    /// <summary>
    /// Base of the dialog table in the ARM9 binary. Each type's entry is 0x14 bytes: OpenPopup
    /// reads line words at offsets 0, 4, 8 and 12 and a button mask at offset 16.
    /// </summary>
    private const int PopupTable = 0x0207AB04;
    public const int PopupMovie = 0;
    public const int PopupErase = 11;
    public const int PopupErased = 12;

    /// <summary>
    /// Button mask of the open dialog: bit 1 shows yes and no, bit 2 OK, bit 4 cancel, and bit 8
    /// the connection icon with its borders.
    /// </summary>
    private int _popupButtons;
    /// <summary>
    /// Run when popup_yes is chosen; _popupDone runs for every other button. When the chosen
    /// callback is null, Act reopens the page underneath.
    /// </summary>
    private Action? _popupYes;
    private Action? _popupDone;
    /// <summary>
    /// Page a dialog was opened over, or -1 when no dialog is up.
    /// </summary>
    private int _popupFrom = -1;
    private FirstHuntSave.Table _recordsTable = FirstHuntSave.Table.Regulator;
    private bool _recordsMultiplayer;
    private string _editName = "";
    private bool _editUpper = true;
    /// <summary>
    /// Character mode: the letter keys type from the 26-entry table read by _charaKey instead of
    /// A..Z.
    /// </summary>
    private bool _editChara;
    /// <summary>
    /// Control type chosen on the configuration page; it only reaches the save when OK is pressed
    /// and it differs.
    /// </summary>
    private int _pickedControl;
    /// <summary>
    /// Control type whose picture the configuration backdrop shows; hovering over a type button
    /// changes it before anything is picked.
    /// </summary>
    private int _configImage;
    private FhMatchResult? _match;
    /// <summary>
    /// Guards the save's multiplayer tally so reopening the score page for the same match does not
    /// count it twice.
    /// </summary>
    private bool _matchRecorded;
    private readonly HashSet<string> _popupHidden = new HashSet<string>();
    private readonly Dictionary<string, FhText> _popupTexts = new Dictionary<string, FhText>();

    // The name editor's character keys, read four to a word from the ARM9
    // binary; anything unprintable reads as a space.
    private static char _charaKey(int index)
    {
        // Built on first use and kept in a static field, so every instance shares one table.
        if (_charaKeys == null)
        {
            char[] chars = new char[26];
            // Seven words cover the 26 keys; in the last word, at offset 24, only the first two
            // bytes are used.
            for (int offset = 0; offset < 26; offset += 4)
            {
                // When the word cannot be read, the fallback holds four 0x20 bytes, so all four
                // keys become spaces.
                int group = FirstHuntRules.ReadArm9Int(0x02084B40 + offset) ?? 0x2020_2020;
                for (int j = 0; j < 4 && offset + j < 26; j++)
                {
                    // Bytes are taken low byte first, so key offset+j comes from bits 8*j to
                    // 8*j+7.
                    byte b = (byte)(group >> (8 * j));
                    chars[offset + j] = b < 0x20 || b >= 0x7F
                        ? ' ' : (char)b;
                }
            }
            _charaKeys = chars;
        }
        return _charaKeys[index];
    }

    private static char[]? _charaKeys;

    // Whether the score pages draw the frame's header too.
    public bool ScoreFrameTop { get; set; }

    /// <summary>
    /// In character mode the key's distance from 'A' indexes the table, so only 'A'..'Z' are valid;
    /// for example, 'C' reads entry 2. Otherwise the key stays upper case or is lowered.
    /// </summary>
    private char _editKey(char key) => _editChara ? _charaKey(key - 'A') : _editUpper ? key : char.ToLowerInvariant(key);

    // The result a training run just earned, kept to fill the hiscore screen.
    private FhTrainingResult? _result;
    public FhTrainingResult? Result => _result;
    public FhMatchResult? MatchResult => _match;

    // The arena the host picked.
    private int _arena;
    /// <summary>
    /// Arena whose hexagon clip is currently showing. It follows the highlighted hexagon and falls
    /// back to _arena when the cursor leaves the hexagons.
    /// </summary>
    private int _shownArena;
    public int Arena => _arena;

    // The games the client has found, and the join in progress.
    private List<LanHostInfo> _games = new List<LanHostInfo>();
    /// <summary>
    /// Index in _games of the first of the three visible rows; it is clamped so the last page is
    /// full whenever there are more than three games.
    /// </summary>
    private int _gamesScroll;
    /// <summary>
    /// Join running on a worker thread; StepLobby reads its result once it completes, and
    /// CancelJoin drops it.
    /// </summary>
    private Task<bool>? _join;
    /// <summary>
    /// Session the join was started on; a join result that arrives after the session has changed is
    /// ignored.
    /// </summary>
    private LanSession? _joinLan;
    private LanHostInfo? _joinGame;
    /// <summary>
    /// True once the join has succeeded and before the game launches or the host leaves.
    /// </summary>
    private bool _joined;
    /// <summary>
    /// Tick counter for the lobby polls, which run when it reaches a multiple of 15.
    /// </summary>
    private int _lobbyTicks;
    public IReadOnlyList<LanHostInfo> Games => _games;
    public bool Joined => _joined;

    // The text nodes a page prints on; the dialog's when a dialog is up.
    public IReadOnlyDictionary<string, FhText> Texts => _screen == FhMenuData.Popup ? _popupTexts : _texts;

    // What the page underneath says, for views that draw a dialog over it.
    public IReadOnlyDictionary<string, FhText> PageTexts => _texts;
    /// <summary>
    /// Raw screen index, which is FhMenuData.Popup while a dialog is up.
    /// </summary>
    public int Screen => _screen;

    public string ScreenName => _screens[_screen].Name;

    // The page a dialog is drawn over, or the screen itself.
    public string PageName => _screens[_screen == FhMenuData.Popup && _popupFrom >= 0 ? _popupFrom : _screen].Name;

    /// <summary>
    /// File.ReadAllBytes throws when menu_state.bin is absent, so construction fails without it.
    /// The save is loaded here and written back through Save.Save as pages change it.
    /// </summary>
    public FhFrontend(string savePath)
    {
        _states = FhMenuData.ReadStates(File.ReadAllBytes(Paths.Combine(Paths.FhFileSystem, "menusTD/menu_state.bin")));
        _screens = FhMenuData.ReadScreens();
        _frame = new FhMenuModel("frame", true) { Tag = TagFrame };
        _bottom = new FhMenuModel("bottom_bg", false) { Flat = true, Tag = TagBottom };
        _font = new FhMenuFont();
        Save = FirstHuntSave.Load(savePath);
    }

    /// <summary>
    /// Sets both results and picks the first page: a match opens the multiplayer scores, a training
    /// result opens the training scores, and otherwise the title opens. Setting _music to -1 makes
    /// that page request its song.
    /// </summary>
    public void Start(FhTrainingResult? result = null, FhMatchResult? match = null)
    {
        _result = result; _match = match; _matchRecorded = false; _music = -1;
        Open(match != null ? FhMenuData.MultiHiScore : result != null ? FhMenuData.TrainingHiScore : FhMenuData.Title);
    }

    /// <summary>
    /// A null result keeps the earlier one. Only a new match clears _matchRecorded, so reopening
    /// the score page without one does not tally again.
    /// </summary>
    public void Show(int screen, FhTrainingResult? result = null, FhMatchResult? match = null)
    {
        _result = result ?? _result;
        if (match != null) { _match = match; _matchRecorded = false; }
        Open(screen);
    }

    // ---------------------------------------------------------------- models

    // Which model and node a triangle's item tag points at.
    public (string, string) NodeOf(int item)
    {
        // The high bits carry the model tag and the low 12 bits carry the node index plus one, so
        // 0 means no node. For example, item 0x4003 gives tag 4, the page of screen 3, and node 2.
        int tag = item >> 12;
        int node = (item & 0xFFF) - 1;
        FhMenuModel? model = tag switch
        {
            TagBackdrop => _backdrops.Values.FirstOrDefault(m => m != null),
            TagBottom => _bottom,
            TagFrame => _frame,
            _ => tag >= 1 && tag <= _screens.Count ? Page(tag - 1) : null,
        };
        // Unknown tags and out-of-range nodes give ("?", "?") rather than throwing.
        if (model == null || node < 0 || node >= model.Model.Nodes.Count)
            return ("?", "?");
        return (model.Name, model.Model.Nodes[node].Name);
    }

    /// <summary>
    /// Same decoding as NodeOf, but only the frame and page models report a frame; every other item
    /// gives -1.
    /// </summary>
    public int FrameOf(int item)
    {
        int tag = item >> 12;
        int node = (item & 0xFFF) - 1;
        FhMenuModel? model = tag == TagFrame ? _frame : tag >= 1 && tag <= _screens.Count ? Page(tag - 1) : null;
        return model != null && node >= 0 && node < model.Model.Nodes.Count
            ? model.FrameOf(model.Model.Nodes[node].Name) : -1;
    }

    /// <summary>
    /// A page's tag is its screen index plus one, which NodeOf and FrameOf undo with tag - 1.
    /// </summary>
    private FhMenuModel Page(int screen) => _pages.TryGetValue(screen, out FhMenuModel? sheet)
        ? sheet : _pages[screen] = new FhMenuModel(_screens[screen].Name, true) { Tag = screen + 1 };

    // Every screen's own backdrop, loaded the first time the page underneath
    // asks for it. Absent when no <name>_bg_Model.bin file exists.
    private FhMenuModel? Backdrop(string name) => name.Length == 0 ? null
        : _backdrops.TryGetValue(name, out FhMenuModel? model) ? model
        : _backdrops[name] = File.Exists(Paths.Combine(Paths.FhFileSystem, $"menusTD/{name}_bg_Model.bin"))
            ? new FhMenuModel(name + "_bg", false) { Flat = true, Tag = TagBackdrop }
            : null;

    // Draws a backdrop on its own.
    public void EvaluateBackdrop(string name, List<WidgetTri> output) =>
        Backdrop(name)?.Evaluate(Textures, output, 1, null, default, null, null, true, true);

    /// <summary>
    /// Returns null for names absent from menu_state.bin; Play and Finished receive that null
    /// as-is.
    /// </summary>
    private FhMenuState? State(string name) => _states.TryGetValue(name, out FhMenuState? state) ? state : null;

    // ------------------------------------------------------ screens and states

    public int Highlight => _highlight;

    // Input waits while a page or a press is animating.
    public bool Busy => _phase != Phase.Idle;

    /// <summary>
    /// Order matters here: per-page rules may replace the clip name and fill _hidden before
    /// _running is set and played, and RefreshTexts runs after the clip starts.
    /// </summary>
    private void Open(int screen)
    {
        _screen = screen;
        FhMenuScreen sheet = _screens[screen];
        FhMenuModel model = Page(screen);
        // Sparks from the previous page are cleared so none carry over onto the new one.
        Array.Clear(_sparks);
        _highlight = -1;
        _pressed = -1;
        _boltBlue = false;
        _hidden.Clear();
        _popupFrom = -1;
        string animation = sheet.Name + "_open";
        bool looped = true;
        // Any page but hosting and joining ends the lobby.
        if (screen is not FhMenuData.HostStart and not FhMenuData.ClientStart)
            FhLobby.End();

        // Plays the mode's looping open clip, then the rank clip once. For example, a Survivor
        // result at rank 0 plays <name>_open_2 and then <name>_open_2_1, which becomes _running.
        // Only the mode node whose index matches the result's mode stays enabled.
        if (screen == FhMenuData.TrainingHiScore && _result != null)
        {
            // The scoring mode that produced the result, and its rank.
            int call = ResultMode;
            model.Play(State($"{animation}_{call}"), true);
            string[] modes = { "regulator", "survivor", "morphballCourse" };
            foreach (Node node in model.Model.Nodes)
            {
                int index = Array.IndexOf(modes, node.Name);
                if (index >= 0) node.Enabled = index + 1 == call;
            }
            animation = $"{animation}_{call}_{_result.Rank + 1}";
            looped = false;
            string[] ranks = { "FIRST", "SECOND", "THIRD", "FOURTH", "FIFTH" };
            // Every rank cell except the one earned is hidden.
            for (int i = 0; i < ranks.Length; i++)
                if (i != _result.Rank) _hidden.Add(ranks[i]);
            // Without an unlocked movie, the movie button's nodes and its label and hexagon pieces
            // are all hidden, so Usable skips the button too.
            if (!_result.MovieUnlocked)
            {
                Hide(screen, "training_hi_score_movie");
                _hidden.UnionWith(new[] { "PLAY_MOVIE", "hex_frPlayMovieL", "hex_frPlayMovieR" });
            }
        }

        // The open clip variant is the control type plus one, and both the picked type and the
        // pictured type start from the saved type.
        if (screen == FhMenuData.Configuration)
        {
            _pickedControl = Save.ControlType;
            _configImage = Save.ControlType;
            animation = $"{animation}_{Save.ControlType + 1}";
        }
        // The movie hexagon is hidden on the title until the save has the movie available.
        if (screen == FhMenuData.Title && !Save.MovieAvailable)
            _hidden.Add("hiddenHex");
        if (screen == FhMenuData.EditName) { _editName = Save.Name; _editUpper = true; _editChara = false; }
        if (screen == FhMenuData.Records) { _recordsTable = FirstHuntSave.Table.Regulator; _recordsMultiplayer = false; }
        // LocalSlot is clamped to 0..3 to choose the clip. Cells for slots at or beyond Players
        // are hidden. For example, with Players = 2, THIRD, FOURTH, PLAYERNAME_3 and PLAYERNAME_4
        // are hidden, and so is out2.
        if (screen == FhMenuData.MultiHiScore && _match is { } am)
        {
            // The local slot's variant, and every cell of an absent player
            // hidden.
            animation = $"{animation}_{Math.Clamp(am.LocalSlot, 0, 3) + 1}";
            string[] outCells = { "FIRST", "SECOND", "THIRD", "FOURTH" };
            for (int i = am.Players; i < 4; i++)
            {
                _hidden.Add(outCells[i]);
                _hidden.Add($"PLAYERNAME_{i + 1}");
            }
            for (int i = 2; i <= Math.Min(am.Players, 4); i++)
                _hidden.Add($"out{i}");
            if (!_matchRecorded)
            {
                // The match joins the save's multiplayer tally once.
                _matchRecorded = true;
                // A local slot at or beyond Players records zero kills and zero deaths.
                int slot = am.LocalSlot;
                Save.RecordMultiplayer(am.LocalRank,
                    slot < am.Players ? am.Kills[slot] : 0,
                    slot < am.Players ? am.Deaths[slot] : 0);
                // The tally is written to disk at once.
                Save.Save();
            }
        }
        // Hosting is open from the moment its screen is shown; joining
        // starts browsing the same way.
        if (screen == FhMenuData.HostStart)
        {
            LanSession? hosting = FhLobby.Lan;
            // An existing host session is kept with its arena, for example when returning from a
            // match. Otherwise the arena resets to 0 and a new host session starts under the
            // player's name.
            if (hosting == null || !hosting.IsHost) { _arena = 0; FhLobby.Host(_arena, PlayerName); }
            // Only the host's own seat counts as shown, so the next poll plays the in clips for
            // any seated clients.
            _seatsShown = 1;
            _lobbyTicks = 0;
        }
        if (screen == FhMenuData.ClientStart)
        {
            LanSession? browsing = FhLobby.Lan;
            // Browsing restarts when there is no session, when the session is a host, or after an
            // earlier join; an existing browse session is reused.
            if (browsing == null || browsing.IsHost || _joined) FhLobby.Browse();
            _joined = false;
            _join = null;
            _joinLan = null;
            _joinGame = null;
            // The list starts empty and is filled by the next 15-tick poll in StepLobby.
            _games = new List<LanHostInfo>();
            _gamesScroll = 0;
            _gamesShown = -1;
            _litGame = -1;
            _lobbyTicks = 0;
        }
        // For the host page, the arena clip played below is not waited on; only this page clip
        // gates the Opening phase.
        _running = State(animation);
        model.Play(_running, looped);
        if (screen == FhMenuData.HostStart)
        {
            _shownArena = 0;
            if (_arena != 0)
            {
                // When an arena other than 0 was already picked, its selected clip plays so the
                // page shows that arena again.
                model.Play(State($"host_start_{_arena + 1}_sel_1"), false);
                _shownArena = _arena;
            }
        }
        // Tick moves the phase to Idle once _running finishes; until then Busy is true and Pad
        // ignores input.
        _phase = Phase.Opening;
        RefreshTexts();
        if (sheet.OpenSound >= 0)
            Sound?.Invoke(sheet.OpenSound);
        // Song 2 plays on both score pages and song 0 everywhere else; Music is only called when
        // the song changes.
        int song = screen is FhMenuData.TrainingHiScore or FhMenuData.MultiHiScore ? 2 : 0;
        if (song != _music)
        {
            _music = song;
            Music?.Invoke(song, true);
        }
    }

    // A message dialog over whatever page is showing: its lines come from the
    // type's table entry unless given, and the buttons the type does not ask
    // for are hidden.
    internal void OpenPopup(int type, Action? yes, Action? done, string[]? lines = null)
    {
        // Address of this type's table entry; for example, type 11 starts 11 * 0x14 = 0xDC bytes
        // past PopupTable.
        int entry = PopupTable + type * 0x14;
        // A dialog opened over another dialog keeps the original page, so closing returns there
        // and not to the first dialog.
        int from = _screen == FhMenuData.Popup ? _popupFrom : _screen;
        _screen = FhMenuData.Popup;
        _popupFrom = from;
        // An unreadable mask falls back to 2, which shows only OK.
        _popupButtons = FirstHuntRules.ReadArm9Int(entry + 16) ?? 2;
        _popupYes = yes;
        _popupDone = done;
        _highlight = -1;
        _pressed = -1;
        _popupHidden.Clear();
        _popupTexts.Clear();

        IReadOnlyList<FhMenuItem> items = _screens[FhMenuData.Popup].Items;
        int line = 0;
        foreach (FhMenuItem item in items)
        {
            // Only text items, found with the same 0x8000 flag test RefreshTexts uses, take lines
            // in item order.
            if (item.IsButton || (item.Flags & 0x8000) == 0) continue;
            // Given lines take precedence, and missing ones are blank. Otherwise the table
            // supplies at most four lines, and any further text items are blank.
            string text = lines != null ? (line < lines.Length ? lines[line] : "")
                : line < 4 ? FhMenuData.Str(FirstHuntRules.ReadArm9Int(entry + line * 4) ?? 0, 32) : "";
            _popupTexts[item.Node] = new FhText(text, item.Flags, (int)item.TextParam);
            line++;
        }

        // Buttons the mask does not enable are hidden together with their extra nodes, and
        // PopupButton also makes them unusable.
        foreach (FhMenuItem item in items)
            if (item.IsButton && !PopupButton(item))
            {
                _popupHidden.Add(item.Node);
                foreach (string node in PopupButtonNodes(item.StateBase))
                    _popupHidden.Add(node);
            }

        // The connection icon and its borders show only when the type asks.
        if ((_popupButtons & 8) == 0)
        {
            _popupHidden.Add("wifiIcon");
            _popupHidden.Add("textBorderTop");
            _popupHidden.Add("textBorderBottom");
        }

        // The dialog's open clip gates the phase like a page's own clip, so input waits until it
        // finishes.
        _running = State("popup_open");
        Page(FhMenuData.Popup).Play(_running, true);
        _phase = Phase.Opening;
    }

    // Back to the page a dialog was opened on, with that page's own texts.
    private void BackToPage()
    {
        // Returns to the page without replaying its open clip; with no recorded page it falls back
        // to screen 0. The phase becomes Idle at once.
        if (_screen == FhMenuData.Popup) { _screen = _popupFrom >= 0 ? _popupFrom : 0; _popupFrom = -1; }
        _highlight = -1;
        _pressed = -1;
        _boltBlue = false;
        _running = null;
        _phase = Phase.Idle;
        RefreshTexts();
    }

    /// <summary>
    /// Yes and no share bit 1, so they always appear together.
    /// </summary>
    private bool PopupButton(FhMenuItem item) => item.StateBase switch
    {
        "popup_yes" or "popup_no" => (_popupButtons & 1) != 0,
        "popup_ok" => (_popupButtons & 2) != 0,
        "popup_cancel" => (_popupButtons & 4) != 0,
        _ => false,
    };

    // The extra nodes each dialog button hides with.
    private static string[] PopupButtonNodes(string stateBase) => stateBase switch
    {
        "popup_yes" => new[] { "yes1", "yes_off" },
        "popup_no" => new[] { "no1", "no_off" },
        "popup_ok" => new[] { "ok", "ok_off" },
        "popup_cancel" => new[] { "cancel", "cancel_off" },
        _ => Array.Empty<string>(),
    };

    // 1..3 are Regulator, Survivor, Morphball.
    private int ResultMode => _result?.Mode switch { FhMode.Regulator => 1, FhMode.Survivor => 2, _ => 3 };

    /// <summary>
    /// Hides every node of the screen's items that play the given state base, skipping items
    /// without a node.
    /// </summary>
    private void Hide(int screen, string stateBase)
    {
        foreach (FhMenuItem item in _screens[screen].Items)
            if (item.StateBase == stateBase && item.Node.Length > 0)
                _hidden.Add(item.Node);
    }

    // The three game rows of the client page, scrolled through the list.
    private int GameRow(FhMenuItem item) => _screen == FhMenuData.ClientStart && item.Node.Length == 5 && item.Node.StartsWith("host") &&
        item.Node[4] >= '1' && item.Node[4] <= '3' ? item.Node[4] - '1' : -1;

    /// <summary>
    /// An item is usable when it is a button, or a game row with a game behind it and no join
    /// running. Flag bit 2 must be clear and its node not hidden, using the dialog's set while a
    /// dialog is up. The title's movie needs the movie available, and dialog buttons must be
    /// enabled by the mask.
    /// </summary>
    private bool Usable(FhMenuItem item) => (item.IsButton ||
        GameRow(item) is var row && row >= 0 && _gamesScroll + row < _games.Count && _join == null) &&
        (item.Flags & 2) == 0 &&
        !(_screen == FhMenuData.Popup ? _popupHidden : _hidden).Contains(item.Node) &&
        !(_screen == FhMenuData.Title && item.StateBase == "title_movie" && !Save.MovieAvailable) &&
        (_screen != FhMenuData.Popup || PopupButton(item));

    // Usable buttons in reading order, top to bottom then left to right.
    private List<int> Buttons()
    {
        // Sorted by Top, then by Left; Pad steps through this order and Touch tests hits in it.
        List<int> list = new List<int>();
        IReadOnlyList<FhMenuItem> items = _screens[_screen].Items;
        for (int i = 0; i < items.Count; i++)
            if (Usable(items[i])) list.Add(i);
        list.Sort((a, b) => items[a].Top != items[b].Top
            ? items[a].Top.CompareTo(items[b].Top) : items[a].Left.CompareTo(items[b].Left));
        return list;
    }

    // Text nodes start from their labels; each page then fills its own.
    private void RefreshTexts()
    {
        // Fills five rows from a table. For Survivor, the row's second value goes in the
        // kill_count cell and the time cell is blank; the other tables show it as a time.
        void Rows(FirstHuntSave.Table table)
        {
            string[] keys = { "first", "second", "third", "fourth", "fifth" };
            for (int row = 0; row < 5; row++)
            {
                (uint score, uint frames) = Save.Row(table, row);
                SetText(keys[row] + "1", score.ToString());
                SetText(keys[row] + "2", table == FirstHuntSave.Table.Survivor ? "" : Time(table, frames));
                SetText($"kill_count_{row + 1}", table == FirstHuntSave.Table.Survivor ? frames.ToString() : "");
            }
        }
        // Match names pass through the streamer privacy filter, with the local player's slot
        // flagged.
        string Name(int player) => Config.StreamerPrivacy.Name(_match!.Names[player], player == _match.LocalSlot);
        // A dialog keeps the page's texts untouched; the dialog's own texts are built in
        // OpenPopup.
        if (_screen == FhMenuData.Popup)
            return;
        // Every text node restarts from its label, so each case below only overwrites the nodes it
        // fills.
        _texts.Clear();
        foreach (FhMenuItem item in _screens[_screen].Items)
            if (!item.IsButton && (item.Flags & 0x8000) != 0 && item.Node.Length > 0)
                _texts[item.Node] = new FhText(item.Label, item.Flags, (int)item.TextParam);

        switch (_screen)
        {
            case FhMenuData.Options:
                // The options page shows the saved name after the privacy filter, both in the
                // character cells and in op_name.
                string shown = Config.StreamerPrivacy.Name(Save.Name, true);
                SetName(shown);
                SetText("op_name", shown);
                break;
            case FhMenuData.EditName:
                SetName(_editName);
                // The 26 letter keys are relabelled to whatever they would type in the current
                // case or character mode.
                for (char c = 'A'; c <= 'Z'; c++)
                    SetText("hex_" + c, _editKey(c).ToString());
                break;
            case FhMenuData.TrainingHiScore when _result != null:
                FirstHuntSave.Table table = _result.Mode switch
                {
                    FhMode.Morphball => FirstHuntSave.Table.Morphball,
                    FhMode.Regulator => FirstHuntSave.Table.Regulator,
                    _ => FirstHuntSave.Table.Survivor,
                };
                // Survivor shows points and kills; the timed modes show points and the run's time
                // in that table's format.
                SetText("ScoreFont", table == FirstHuntSave.Table.Survivor
                    ? $"{_result.Score}pts {_result.Kills}kills"
                    : $"{_result.Score}pts {Time(table, (uint)_result.DsFrames)}");
                Rows(table);
                break;
            case FhMenuData.Records:
                if (_recordsMultiplayer)
                {
                    SetText("wins", Save.GamesWon.ToString());
                    SetText("kills", Save.TotalKills.ToString());
                    SetText("deaths", Save.TotalDeaths.ToString());
                }
                else
                    Rows(_recordsTable);
                // The player name cells are blanked on both record views.
                for (int row = 1; row <= 5; row++)
                    SetText($"player{row}", "");
                break;
            case FhMenuData.HostStart:
                // Without a host session, only the player's own name is listed. Seats 1..3 then
                // take the seated names in order, and empty ones read NO ENTRY.
                List<string> seated = FhLobby.Lan is { IsHost: true } games
                    ? FhLobby.HostSeats(games, PlayerName) : new() { PlayerName };
                SetText("hostPlayerName", PlayerName);
                for (int seat = 1; seat < 4; seat++)
                {
                    SetText($"client{seat}PlayerName", seat < seated.Count ? seated[seat] : "");
                    SetText($"client{seat}StatusText", seat < seated.Count ? "" : "NO ENTRY");
                }
                break;
            case FhMenuData.ClientStart:
            {
                // The page has four server slots, but only the first three are filled, from
                // _gamesScroll on.
                string[] lit = { "serverOne", "serverTwo", "serverThree", "serverFour" };
                for (int slot = 0; slot < lit.Length; slot++)
                {
                    int game = _gamesScroll + slot;
                    SetText(lit[slot], slot < 3 && game < _games.Count ? _games[game].Name : "");
                }
                // The scroll buttons, arrows and their hexagons show only with more than three
                // games.
                bool scrolls = _games.Count > 3;
                bool above = _games.Count > _gamesScroll;
                foreach (string node in new[] { "ButtonUp", "upArrow", "hex_frUpL", "hex_frUpR",
                    "ButtonDown", "downArrow", "hex_frDownL", "hex_frDownR" })
                    Show(node, scrolls);
                Show("gameNotRunning1", above);
                Show("playerIcon1", above);
                Show("gameRunning1", false);
                // The game described is the one being joined, or else the lit row's game.
                LanHostInfo? viewed = _joinGame ?? (_litGame >= 0 && _gamesScroll + _litGame < _games.Count
                    ? _games[_gamesScroll + _litGame] : null);
                // Joined, the seated names come from the lobby's settings.
                List<string> ranAgainstLive = new List<string>();
                // Once joined, names come from the lobby settings, or from the match settings when
                // there are none.
                if (_joined && FhLobby.Lan is { IsHost: false } joined && (joined.LobbySettings ?? joined.Settings) is { } begun)
                    ranAgainstLive = begun.Players.Select(p => p.Nickname ?? "").ToList();
                // Without joined names, the seat count is the viewed game's Seats plus one; for
                // example, Seats = 1 gives two seats.
                int seats = ranAgainstLive.Count > 0 ? ranAgainstLive.Count : (viewed?.Seats ?? 0) + 1;
                // Before joining, the local player takes the last seat; once joined, the session's
                // LocalSeat is used when present.
                int local = _joined ? FhLobby.Lan?.Settings?.LocalSeat ?? seats - 1 : seats - 1;
                SetText("hostPlayerName", viewed?.Name ?? "");
                SetText("hostStatusText", "HOST");
                SetText("stageName", viewed != null ? FhLobby.ArenaName(FhLobby.ArenaIndex(viewed.Arena)) : "");
                SetText("youPlayerName", PlayerName);
                SetText("youPlayerNum", (local + 1).ToString());
                // Seats nobody holds read NO ENTRY.
                int cell = 1;
                for (int seat = 1; seat < seats && cell <= 2; seat++)
                {
                    if (seat == local) continue;
                    SetText($"client{cell}PlayerName", seat < ranAgainstLive.Count ? ranAgainstLive[seat] : "");
                    SetText($"client{cell}PlayerNum", ((seat + 1)).ToString());
                    SetText($"client{cell}StatusText", "");
                    cell++;
                }
                for (; cell <= 2; cell++)
                {
                    SetText($"client{cell}PlayerName", "");
                    SetText($"client{cell}StatusText", "NO ENTRY");
                }
                break;
            }
            case FhMenuData.MultiHiScore when _match != null:
                // Finishers in rank order, ties by slot.
                List<int> order = Enumerable.Range(0, _match.Players).OrderBy(i => _match.Ranks[i]).ThenBy(i => i).ToList();
                string[] finish = { "FirstFont", "SecondFont", "ThirdFont", "FourthFont" };
                for (int rank = 0; rank < finish.Length; rank++)
                    SetText(finish[rank], rank < order.Count ? Name(order[rank]) : "");
                for (int player = 0; player < 4; player++)
                {
                    bool playing = player < _match.Players;
                    SetText($"player{player}", playing ? Name(player) : "");
                    SetText($"p{player + 1}KillTotal", playing ? _match.Kills[player].ToString() : "");
                    SetText($"deaths{player + 1}", playing ? _match.Deaths[player].ToString() : "");
                    // Cell p{killer}_{victim} shows how many times the killer got that victim; a
                    // player's own cell is skipped, and absent players are blank.
                    for (int loser = 0; loser < 4; loser++)
                        if (loser != player)
                            SetText($"p{player + 1}_{loser + 1}", playing && loser < _match.Players ? _match.KillTable[player, loser].ToString() : "");
                }
                break;
            case FhMenuData.Configuration:
                break;
        }
    }

    // Regulator records read minutes and seconds, the others seconds and a
    // two-digit fraction.
    public static string Time(FirstHuntSave.Table table, uint frames) => table == FirstHuntSave.Table.Regulator
        ? $"{frames / 1800}:{frames / 30 % 60:00}"
        : $"{frames / 30:00}:{frames % 30 * 1000U / 300:00}";

    // ------------------------------------------------------------ per frame

    public void Tick()
    {
        // Lobby polling runs first, so a dialog it opens is the screen evaluated for the rest of
        // this tick.
        StepLobby();
        // The attract movie only counts while the title is idle and a PlayMovie handler is set;
        // every other case resets the count.
        if (_screen == FhMenuData.Title && _phase == Phase.Idle && PlayMovie != null)
        {
            if (++_idleTicks >= AttractTicks)
            {
                _idleTicks = 0;
                PlayMovie(FhMovie.Opening);
            }
        }
        else
            _idleTicks = 0;
        FhMenuModel model = Page(_screen);
        model.Tick();
        // The frame, trail touch and sparks advance every other tick, and odd ticks only fade the
        // trail.
        if (++_ticks % 2 == 0)
            StepFrame();
        else
            StepTrail(-1, default);

        // Nothing changes phase until the running clip finishes.
        if (_running != null && !model.Finished(_running))
            return;

        switch (_phase)
        {
            case Phase.Opening:
                _phase = Phase.Idle;
                break;
            case Phase.Selecting:
                // After the selection clip, a button with a _sel_D clip (plain or with the
                // variant) plays it before Act runs. Act may open another page, which replaces
                // _running and the phase.
                FhMenuItem item = _screens[_screen].Items[_pressed];
                if (item.IsButton && (State(item.StateBase + "_sel_D")
                    ?? State(item.StateBase + "_sel" + Variant + "_D")) is { } leaving)
                    model.Play(leaving, false);
                _phase = Phase.Idle;
                _running = null;
                Act(_screens[_screen].Items[_pressed]);
                break;
            // The Leaving phase hands the pressed item to Act as Selecting does, without the _D
            // clip.
            case Phase.Leaving:
                _phase = Phase.Idle;
                _running = null;
                Act(_screens[_screen].Items[_pressed]);
                break;
        }
    }

    // The frame loops frames 0..29; while the bolt is blue or the cursor
    // lights a button it loops 30..59 instead.
    private void StepFrame()
    {
        // For example, frame 12 with a lit button jumps to 42 and steps to 43, and frame 59 wraps
        // to 30; with nothing lit, 43 steps to (13 + 1) % 30 = 14.
        int frame = _frame.DefaultFrame;
        // A lit button only keeps the 30..59 loop when it was lit by hovering or the pad, not by a
        // press.
        if (_boltBlue || (_highlight >= 0 && !_litByPress))
        {
            frame = frame < 30 ? frame + 30 : frame;
            frame = frame + 1 >= 60 ? 30 : frame + 1;
        }
        else
            frame = (frame % 30 + 1) % 30;
        _frame.DefaultFrame = frame;

        // A touch lights the trail cell under the stylus, reusing the cell
        // already there or else the next one.
        int highlight = -1;
        Vector2 point = default;
        if (_stylus)
        {
            // The touch snaps to the hexagon grid: 8 by 14 blocks, with the lower part of a block
            // shifted half a cell. For example, (13, 25) lands in block (8, 14); 25 - 14 = 11 is
            // at least 9 and 13 - 8 = 5 is at least 4, so the cell is (12, 21).
            int sx = (int)MathF.Floor(_stylusAt.X), sy = (int)MathF.Floor(-_stylusAt.Y);
            int cx = (int)MathF.Floor(sx / 8f) * 8, cy = (int)MathF.Floor(sy / 14f) * 14;
            if (sy - cy >= 9)
            {
                cx += sx - cx >= 4 ? 4 : -4;
                cy += 7;
            }
            point = new Vector2(cx, -cy);
            // A live cell already at that point is relit, so holding still does not use up the
            // ring.
            for (int i = 0; i < _trail.Length; i++)
                if (_trail[i].died > 0 && _trail[i].at == point)
                    highlight = i;
            if (highlight < 0)
            {
                // Otherwise the next cell of the 16-slot ring is taken, overwriting the oldest
                // use.
                highlight = _trailNext;
                _trailNext = (_trailNext + 1) % _trail.Length;
            }
        }
        StepTrail(highlight, point);
        StepSparks();
    }

    // Trail cells fade by 6 a step; the given cell restarts at 255.
    private void StepTrail(int cell, Vector2 at)
    {
        // Every cell but the given one fades by 6; -1 fades all of them. A cell lit at 255 stays
        // drawable (above 7) for 41 more fades.
        for (int i = 0; i < _trail.Length; i++)
            _trail[i] = i == cell
                ? (at, 255)
                : (_trail[i].at, Math.Max(0, _trail[i].died - 6));
    }

    // At most one live spark, on the lit button; the others fade by 8 a step
    // and a new one takes the faintest slot.
    private void StepSparks()
    {
        // A spark lights the highlighted item unless it is a circle, and only while idle or while
        // selecting without a leaving press.
        int lit = _highlight >= 0 && ((_phase == Phase.Idle || _phase == Phase.Selecting && !_boltBlue)
            && !_screens[_screen].Items[_highlight].Circle) ? _highlight : -1;
        int match = -1, fresh = 0;
        for (int i = 0; i < _sparks.Length; i++)
        {
            // A slot already sparking on this item keeps full life; every other slot fades by 8.
            if (lit >= 0 && _sparks[i].died > 0 && _sparks[i].screen == _screen && _sparks[i].item == lit)
                match = i;
            else
                _sparks[i].died = Math.Max(0, _sparks[i].died - 8);
            // Tracks the dimmest slot, and the first such on ties, as the place for a new spark.
            if (_sparks[i].died < _sparks[fresh].died) fresh = i;
        }
        if (lit >= 0)
        {
            // With no matching slot, the dimmest one is overwritten.
            if (match < 0) match = fresh;
            _sparks[match] = (_screen, lit, 255);
        }
    }

    // Each spark draws a lightning quad along its button's top and bottom
    // edges, fading with its life.
    private void EmitSparks(List<WidgetTri> output)
    {
        foreach ((int screen, int item, int life) in _sparks)
        {
            // Life 0..255 becomes 0..31 steps of brightness; life below 8 draws nothing, and
            // sparks from another screen are skipped.
            int clicks = life >> 3;
            if (clicks == 0 || screen != _screen) continue;
            FhMenuItem button = _screens[screen].Items[item];
            // Control-type buttons use the short texture, with a 32-texel run instead of 128.
            bool tail = button.Label.StartsWith("type");
            string material = tail ? "lightning_small" : "lightning_small1";
            float extent = tail ? 32 : 128;
            const float thickness = 8;
            float u = clicks / 31f;
            float x0 = button.X0, x1 = button.X1;
            // One quad spans 4 units either side of the top edge and one the bottom edge, with the
            // texels flipped between them.
            foreach ((float y, bool descending) in new[] { (button.Y0, true), (button.Y1, false) })
            {
                float a = y + 4, b = y - 4;
                Vector2[] corners =
                {
                    new Vector2(x0, a), new Vector2(x0, b), new Vector2(x1, b), new Vector2(x1, a),
                };
                Vector2[] texels = descending
                    ? new[] { new Vector2(extent, thickness), new Vector2(extent, 0), new Vector2(0, 0), new Vector2(0, thickness) }
                    : new[] { new Vector2(0, 0), new Vector2(0, thickness), new Vector2(extent, thickness), new Vector2(extent, 0) };
                // SparkZ puts the sparks above the lifted scene copies, whose depth Occlude raises
                // by 500001.
                _frame.EmitMaterialQuad(Textures, output, material, corners, texels, u, SparkZ);
            }
        }
    }
    private const float SparkZ = 1000000;

    /// <summary>
    /// Each case handles its own items and returns; the rest fall through to navigation by label at
    /// the end.
    /// </summary>
    private void Act(FhMenuItem item)
    {
        string label = item.Label;
        string state = item.StateBase;
        switch (_screen)
        {
            // _screen is restored before the callback runs, so the callback sees the page; with no
            // callback, the page is reopened.
            case FhMenuData.Popup: // a dialog's buttons
                Action? done = state == "popup_yes" ? _popupYes : _popupDone;
                _screen = _popupFrom >= 0 ? _popupFrom : 0;
                _popupFrom = -1;
                if (done != null) done();
                else Open(_screen);
                return;
            case FhMenuData.Training: // GAME MODE
                // Only six-character labels "Game X" start a run: A is Regulator, B Survivor, and
                // any other letter Morphball.
                if (label.StartsWith("Game ") && label.Length == 6)
                {
                    // Game A is Regulator, Game B Survivor, the rest Morphball.
                    (FhMode mode, int game, string scene) = label[5] switch
                    {
                        'A' => (FhMode.Regulator, 4, "Level SP Regulator"),
                        'B' => (FhMode.Survivor, 5, "Level SP Survivor"),
                        _ => (FhMode.Morphball, 3, "Level SP Morphball"),
                    };
                    // The menu music stops and _music resets, so returning to the menu requests
                    // the song again.
                    _music = -1;
                    Music?.Invoke(-1, false);
                    StartGame?.Invoke(new FhGameStart(mode, game, scene, null));
                    return;
                }
                break;
            case FhMenuData.Title: // TITLE
                if (state == "title_movie")
                {
                    // Yes reopens the title, then starts the teaser; any other button just reopens
                    // the title.
                    OpenPopup(PopupMovie, () =>
                    {
                        Open(FhMenuData.Title);
                        PlayMovie?.Invoke(FhMovie.Teaser);
                    }, () => Open(FhMenuData.Title));
                    return;
                }
                if (state == "title_touch")
                {
                    Open(FhMenuData.MainMenu);
                    return;
                }
                break;
            case FhMenuData.Options: // OPTIONS — erasing the save asks first
                // Yes erases and saves at once, then shows the erased notice, which returns to the
                // options page.
                if (state == "options_erase_data")
                {
                    OpenPopup(PopupErase, () =>
                    {
                        Save.Reset();
                        Save.Save();
                        OpenPopup(PopupErased, null, () => Open(FhMenuData.Options));
                    }, () => Open(FhMenuData.Options));
                    return;
                }
                break;
            case FhMenuData.EditName: // EDIT NAME
                // OK stores the edited name and saves; the item then continues to label navigation
                // like any other button.
                if (state == "edit_name_2_ok")
                {
                    Save.Name = _editName;
                    Save.Save();
                }
                else if (state == "edit_name_2_del")
                {
                    // Delete removes the last character and does nothing on an empty name.
                    if (_editName.Length > 0)
                        _editName = _editName[..^1];
                }
                else if (state is "edit_name_2_upper" or "edit_name_2_lower")
                {
                    _editUpper = state == "edit_name_2_upper";
                    _editChara = false;
                }
                else if (state == "edit_name_2_chara")
                    _editChara = true;
                else if (label.Length == 1 && char.IsLetter(label[0]))
                {
                    // Names stop at ten characters, the number of char cells SetName fills.
                    if (_editName.Length < 10)
                        _editName += _editKey(char.ToUpperInvariant(label[0]));
                }
                // Every edit-page press refreshes the texts, so key labels follow case changes at
                // once.
                RefreshTexts();
                break;
            case FhMenuData.Configuration: // CONFIGURATION
                // Choosing a type only records it; nothing is saved until OK.
                if (label.StartsWith("type"))
                {
                    _pickedControl = ControlTypeOf(label);
                    _configImage = _pickedControl;
                    return;
                }
                // OK writes the save only when the type changed; it then navigates by label.
                if (state == "configuration_ok" && Save.ControlType != _pickedControl)
                {
                    Save.ControlType = _pickedControl;
                    Save.Save();
                }
                break;
            case FhMenuData.HostStart: // HOST — a stage hexagon, start
                // A stage hexagon sets the arena and pushes a new template to a running session.
                if (HexOf(item) is var hex and >= 0)
                {
                    _arena = hex;
                    _shownArena = hex;
                    FhLobby.Lan?.UpdateTemplate(FhLobby.Template(_arena, PlayerName));
                    return;
                }
                if (state == "host_start_start")
                {
                    StartHosted();
                    return;
                }
                break;
            case FhMenuData.ClientStart: // CLIENT START — a game row and the scroll arrows
                if (GameRow(item) is var row && row >= 0)
                {
                    JoinGame(_gamesScroll + row);
                    return;
                }
                if (label == "scroll_up" || label == "scroll_down")
                {
                    // Scrolls one row, clamped so the last page stays full; for example, five
                    // games allow scroll 0..2.
                    _gamesScroll = Math.Clamp(_gamesScroll + (label == "scroll_down" ? 1 : -1), 0, Math.Max(0, _games.Count - 3));
                    _gamesShown = -1; // the rows refill on the next poll
                    _litGame = -1;
                    RefreshTexts();
                    return;
                }
                break;
            case FhMenuData.MultiHiScore: // multiplayer hi-score — PLAY AGAIN goes back to hosting or joining
                if (state == "multi_hi_score_play")
                {
                    // PLAY AGAIN returns the host to hosting and a client to browsing, and clears
                    // the match.
                    bool hosting = _match?.Host == true;
                    _match = null;
                    Open(hosting ? FhMenuData.HostStart : FhMenuData.ClientStart);
                    return;
                }
                break;
            case FhMenuData.TrainingHiScore: // training hi-score
                if (state == "training_hi_score_movie")
                {
                    OpenPopup(PopupMovie, () =>
                    {
                        _result = null;
                        Open(FhMenuData.Title);
                        PlayMovie?.Invoke(FhMovie.Teaser);
                    }, () => Open(FhMenuData.TrainingHiScore));
                    return;
                }
                // Playing again drops the result before navigation, so the score page does not
                // reuse it.
                if (state == "training_hi_score_play")
                    _result = null;
                break;
        }
        // Any other item opens the screen whose label equals the item's label; with no match, the
        // page stays as it is.
        int next = _screens.FindIndex(s => s.Label == label);
        // While streamer privacy hides the name, the name editor is replaced by a dialog built
        // from the privacy lines.
        if (next == FhMenuData.EditName && Config.StreamerPrivacy.HideName)
            // Nothing overwrites the name mid-stream.
            OpenPopup(9, null, BackToPage, Config.StreamerPrivacy.NameLockedLines);
        else if (next >= 0)
            Open(next);
    }

    /// <summary>
    /// Lighting the lit item again does nothing. Otherwise the old item plays its _dehi clip; game
    /// rows use the row-numbered clip.
    /// </summary>
    private void HighlightItem(int index)
    {
        if (index == _highlight)
            return;
        // A hover or pad highlight clears the press flag, so the frame goes back to its lit loop.
        _litByPress = false;
        IReadOnlyList<FhMenuItem> items = _screens[_screen].Items;
        FhMenuModel model = Page(_screen);
        if (_highlight >= 0)
        {
            FhMenuItem old = items[_highlight];
            model.Play(State(GameRow(old) >= 0 ? $"client_start_G{GameRow(old) + 1}_dehi" : old.StateBase + "_dehi"), false);
        }
        _highlight = index;
        // On the host page, the arena picture follows the cursor: a hexagon shows its own arena,
        // and anything else shows _arena again.
        if (_screen == FhMenuData.HostStart)
        {
            // Off a hexagon the picked arena shows again.
            int hexAt = index >= 0 && HexOf(items[index]) >= 0 ? HexOf(items[index]) : _arena;
            if (hexAt != _shownArena)
            {
                // The clip name carries both ends; for example, going from arena 0 to arena 2
                // plays host_start_3_hi_1.
                model.Play(State($"host_start_{hexAt + 1}_hi_{_shownArena + 1}"), false);
                _shownArena = hexAt;
            }
        }
        if (index >= 0)
        {
            string stateBase = items[index].StateBase;
            // A game row lights in three clips: the row, a player-icon clip for Seats + 1 clamped
            // to 2..4, and the arena clip, with an unknown arena treated as 0.
            if (GameRow(items[index]) is var row && row >= 0)
            {
                // The row lights, then the player icons, then the map name —
                // each its own animation.
                _litGame = row;
                model.Play(State($"client_start_sel_G{row + 1}"), false);
                LanHostInfo game = _games[_gamesScroll + row];
                model.Play(State($"client_start_{Math.Clamp(game.Seats + 1, 2, 4)}_in"), false);
                model.Play(State($"client_start_GAME{Math.Max(FhLobby.ArenaIndex(game.Arena), 0) + 1}_in"), false);
                RefreshTexts();
            }
            else
                model.Play(State(stateBase + "_hi"), false);
            // Sound 1 on the back buttons, 0 on everything else.
            Sound?.Invoke(IsBack(stateBase) ? 1 : 0);
            if (_screen == FhMenuData.Configuration && items[index].Label.StartsWith("type"))
                _configImage = ControlTypeOf(items[index].Label);
            // Hovering over a records tab switches the table shown; any tab other than the
            // multiplayer one leaves the single-player view.
            if (_screen == FhMenuData.Records && stateBase != "records_back")
            {
                _recordsMultiplayer = stateBase == "records_multiplayer";
                FirstHuntSave.Table table = stateBase switch
                {
                    "records_survivor" => FirstHuntSave.Table.Survivor,
                    "records_morphball" => FirstHuntSave.Table.Morphball,
                    _ => FirstHuntSave.Table.Regulator,
                };
                _recordsTable = table;
                RefreshTexts();
            }
        }
    }

    /// <summary>
    /// Any label other than the four listed maps to type 4.
    /// </summary>
    private static int ControlTypeOf(string label) => label switch
    {
        "typeA" => 0, "typeB1" => 1, "typeB2" => 2, "typeC1" => 3, _ => 4,
    };

    /// <summary>
    /// Plays the selection clip and sets Selecting; Tick passes the item to Act once the clip ends.
    /// </summary>
    private void Press(int index)
    {
        FhMenuItem item = _screens[_screen].Items[index];
        // The host page's back button does not select; it opens a confirm dialog, where yes ends
        // hosting and returns to the multiplayer page.
        if (_screen == FhMenuData.HostStart && item.StateBase == "host_start_back")
        {
            // Leaving the lobby asks first; yes ends the session.
            HighlightItem(-1);
            Sound?.Invoke(7);
            OpenPopup(7, () => { FhLobby.End(); Open(FhMenuData.Multiplayer); }, BackToPage);
            _boltBlue = true;
            return;
        }
        _pressed = index;
        _highlight = index;
        _litByPress = true;
        // A press that leaves the page turns the bolt blue, which stops the spark and keeps the
        // frame lit.
        _boltBlue = Leaves(item);
        // Back-type buttons sound 7, others 9.
        Sound?.Invoke(IsBack(item.StateBase) ? 7 : 9);
        FhMenuModel model = Page(_screen);
        // A button plays _sel, or _sel with the variant when there is none. A game row has no
        // clip, so Tick hands it to Act on the next tick.
        FhMenuState? selecting = item.IsButton
            ? State(item.StateBase + "_sel") ?? State(item.StateBase + "_sel" + Variant)
            : null;
        _running = selecting;
        model.Play(selecting, false);
        _phase = Phase.Selecting;
    }

    private bool Leaves(FhMenuItem item)
    {
        // Dialogs, the title and the name editor's OK and cancel always
        // leave; elsewhere a button leaves when it has a _D clip.
        bool gated = _screen == FhMenuData.Popup || _screen == FhMenuData.Title
            || (_screen == FhMenuData.EditName && (item.StateBase.EndsWith("_ok") || item.StateBase.EndsWith("_cancel")));
        // Any other button leaves only when a _D clip exists for it.
        return gated || State(item.StateBase + "_sel_D") != null
            || State(item.StateBase + "_sel" + Variant + "_D") != null;
    }

    // Which of the screen's sel_N clips a chosen button plays.
    private string Variant => _screen switch
    {
        FhMenuData.TrainingHiScore => $"_{ResultMode}",
        FhMenuData.HostStart => $"_{_shownArena + 1}",
        _ => "",
    };

    /// <summary>
    /// Only host_start_1..host_start_3 on the host page are hexagons, giving arenas 0..2;
    /// everything else gives -1.
    /// </summary>
    private int HexOf(FhMenuItem item) => _screen == FhMenuData.HostStart && item.StateBase.Length == 12 &&
        item.StateBase.StartsWith("host_start_") && item.StateBase[11] >= '1' && item.StateBase[11] <= '3'
        ? item.StateBase[11] - '1' : -1;

    // The name the lobby shows; Player when the save has none.
    private string PlayerName => Save.Name.Length > 0 ? Save.Name : "Player";

    // Starting a hosted game: with no session there is nothing to start, and
    // fewer than two seated players stops the start.
    private void StartHosted()
    {
        // The start needs a live host session; without one, the dialog returns to the multiplayer
        // page.
        LanSession? session = FhLobby.Lan;
        if (session == null || !session.IsHost)
        {
            OpenPopup(10, null, () => Open(FhMenuData.Multiplayer));
            return;
        }
        // With fewer than two seats filled, including the host, the dialog returns to the host
        // page.
        if (FhLobby.HostSeats(session, PlayerName).Count < 2)
        {
            OpenPopup(18, null, () => Open(FhMenuData.HostStart));
            return;
        }
        // The template is refreshed before SendStart, so the game starts on the arena picked here.
        session.UpdateTemplate(FhLobby.Template(_arena, PlayerName));
        session.SendStart();
        // The arena comes from the session's settings, the same source a client launches from.
        Launch("host", session.Settings!.Arena);
    }

    /// <summary>
    /// Stops the menu music and starts a multiplayer game, using arena index 0 when the name is
    /// unknown. The net argument is "host" or "client".
    /// </summary>
    private void Launch(string net, string arena)
    {
        _music = -1;
        Music?.Invoke(-1, false);
        StartGame?.Invoke(new FhGameStart(FhMode.Multiplayer, Math.Max(FhLobby.ArenaIndex(arena), 0), arena, net));
    }

    // The client picking a game: the join runs on a worker thread while a
    // waiting dialog is up; cancelling goes back to browsing.
    private void JoinGame(int g)
    {
        // Needs a browsing session and a valid index; anything else ignores the pick.
        LanSession? lan = FhLobby.Lan;
        if (lan == null || lan.IsHost || g < 0 || g >= _games.Count) return;
        LanHostInfo game = _games[g];
        string name = PlayerName;
        _joinGame = game;
        _joinLan = lan;
        _joined = false;
        // The join runs off the menu thread; StepLobby checks it on each tick and acts once it
        // completes.
        _join = Task.Run(() => lan.Join(game.Address, Hunter.Samus, name, 5000, -1, null, null, -1));
        RefreshTexts();
        // The waiting dialog's only way out is CancelJoin.
        OpenPopup(3, null, CancelJoin);
    }

    /// <summary>
    /// Restarting browsing drops the pending join, and a result that arrives later is ignored
    /// because _join is null.
    /// </summary>
    private void CancelJoin()
    {
        FhLobby.Browse();
        _join = null;
        _joinLan = null;
        _joinGame = null;
        _joined = false;
        _gamesShown = -1;
        _litGame = -1;
        BackToPage();
    }

    // The lobby's polling: seats for the host, the join's outcome, the start
    // and the game list for the client.
    private void StepLobby()
    {
        // Polls for the page under a dialog as well, so a join completes while its waiting dialog
        // is up.
        int screen = _screen == FhMenuData.Popup ? _popupFrom : _screen;
        LanSession? session = FhLobby.Lan;
        if (screen == FhMenuData.HostStart && session is { IsHost: true })
        {
            // Every 15 ticks the seats are counted and the rows swing in or out.
            if (++_lobbyTicks % 15 != 0)
                return;
            int seated = FhLobby.HostSeats(session, PlayerName).Count;
            if (seated != _seatsShown)
            {
                FhMenuModel bar = Page(8);
                for (int seat = 1; seat < 4; seat++)
                {
                    // Seat rows swing in or out only when they change; for example, going from 1
                    // to 3 seated plays player_1_in and player_2_in.
                    bool up = seat < seated, was = seat < _seatsShown;
                    if (up != was)
                        bar.Play(State($"host_start_player_{seat}_{(up ? "in" : "out")}"), false);
                }
                _seatsShown = seated;
                RefreshTexts();
            }
            return;
        }
        if (screen != FhMenuData.ClientStart || session == null || session.IsHost)
            return;
        if (_join != null)
        {
            // Until the join completes, nothing else on the client page polls.
            if (!_join.IsCompleted) return;
            bool outcome = _join.Result;
            _join = null;
            // A result for a session that has since been replaced is discarded.
            if (!ReferenceEquals(_joinLan, session))
                return;
            if (outcome)
            {
                // On success, the waiting dialog closes and a second dialog waits for the host,
                // whose cancel also backs out through CancelJoin.
                _joined = true;
                BackToPage();
                OpenPopup(14, null, CancelJoin);
            }
            else
            {
                // On failure, the game list stays, the row clips replay on the next poll, and a
                // notice returns to the page.
                _joinGame = null;
                _gamesShown = -1;
                OpenPopup(13, null, BackToPage);
            }
        }
        else if (_joined)
        {
            // The host's start launches the game; a host that leaves puts
            // the client back to browsing.
            if (session.Started && session.Settings != null)
            {
                _joined = false;
                BackToPage();
                Launch("client", session.Settings.Arena);
            }
            else if (session.PeerLeft)
            {
                FhLobby.Browse();
                _joined = false;
                _joinGame = null;
                _gamesShown = -1;
                OpenPopup(9, null, BackToPage);
            }
        }
        else if (_screen == FhMenuData.ClientStart && ++_lobbyTicks % 15 == 0)
        {
            List<LanHostInfo> found = FhLobby.Games(session);
            // Rows are compared by name, arena and seats; when the counts differ the indexed
            // comparison is never reached.
            bool changed = found.Count != _games.Count ||
                found.Where((r, i) => r.Name != _games[i].Name || r.Arena != _games[i].Arena
                    || r.Seats != _games[i].Seats).Any();
            _games = found;
            _gamesScroll = Math.Clamp(_gamesScroll, 0, Math.Max(0, found.Count - 3));
            // Visible rows, 0..3, after the scroll clamp.
            int shown = Math.Min(3, found.Count - _gamesScroll);
            // The row-count clip only plays while idle; otherwise _gamesShown stays unchanged and
            // the next poll tries again.
            if (shown != _gamesShown && _phase == Phase.Idle)
            {
                FhMenuModel model = Page(10);
                model.Play(State($"client_start_{shown}_game"), false);
                _gamesShown = shown;
                // A highlight on a row that no longer has a game is cleared.
                if (_highlight >= 0 && GameRow(_screens[screen].Items[_highlight]) >= shown)
                    HighlightItem(-1);
                changed = true;
            }
            if (changed)
                RefreshTexts();
        }
    }

    /// <summary>
    /// Changes page visibility only; the dialog's hidden set is not touched.
    /// </summary>
    private void Show(string node, bool show)
    {
        if (show) _hidden.Remove(node);
        else _hidden.Add(node);
    }
    /// <summary>
    /// Whether the stylus was down on the last Touch call; a new press is a change from up to down.
    /// </summary>
    private bool _touchDown;
    /// <summary>
    /// True when the highlight came from a press; StepFrame then keeps the frame in its plain loop.
    /// </summary>
    private bool _litByPress;
    /// <summary>
    /// Whether the current touch began on an item; if so, dragging does not move the highlight.
    /// </summary>
    private bool _touchPressed;
    private int _seatsShown = 1;
    private int _gamesShown = -1;
    private int _litGame = -1;

    // The title's movie hexagon is hit within a 32-unit circle; everything
    // else by its own shape.
    private bool Hit(FhMenuItem item, float x, float y) => _screen == FhMenuData.Title && item.StateBase == "title_movie"
        ? (x - item.X0) * (x - item.X0) + (y + item.Y0) * (y + item.Y0) <= 32 * 32
        : item.Contains(x, y);

    /// <summary>
    /// Back-type state bases: these sound differently, and Pad's back button looks for them.
    /// </summary>
    private static bool IsBack(string b) => b.EndsWith("_back") || b.EndsWith("_cancel") || b.EndsWith("_quit")
        || b == "popup_no";

    // A press lights and presses whatever is under it; a held touch that
    // pressed nothing lights what it moves over.
    private bool _stylus;
    private Vector2 _stylusAt;
    /// <summary>
    /// Input is read in screen coordinates, and the stylus state is kept for the trail before any
    /// phase check.
    /// </summary>
    public void Touch(bool down, float x, float y)
    {
        _idleTicks = 0;
        _stylus = down;
        // Stored with Y negated; StepFrame negates it again when it snaps to the grid.
        _stylusAt = new Vector2(x, -y);
        if (_phase != Phase.Idle)
        {
            // While the title is still opening, a touch skips it.
            if (_phase == Phase.Opening && _screen == FhMenuData.Title && down && !_touchDown)
            {
                _touchDown = true;
                _running = null;
                _phase = Phase.Idle;
                IReadOnlyList<FhMenuItem> page = _screens[_screen].Items;
                foreach (int at in Buttons())
                    if (page[at].StateBase == "title_movie" && Hit(page[at], x, y))
                    {
                        _touchPressed = true;
                        HighlightItem(-1);
                        Press(at);
                        return;
                    }
                Open(FhMenuData.MainMenu);
                return;
            }
            // While busy, other touches only track up and down, so the press edge is not lost.
            _touchDown = down;
            return;
        }
        // The first usable item in reading order under the stylus wins.
        int pressedAt = -1;
        IReadOnlyList<FhMenuItem> items = _screens[_screen].Items;
        foreach (int i in Buttons())
            if (Hit(items[i], x, y)) { pressedAt = i; break; }
        // On a new press, an item that leaves the page is not highlighted first, and any other
        // highlight is cleared; an item that stays is lit and then pressed.
        if (down && !_touchDown)
        {
            _touchPressed = pressedAt >= 0;
            if (pressedAt >= 0 && Leaves(items[pressedAt]))
            {
                if (_highlight != pressedAt) HighlightItem(-1);
            }
            else
                HighlightItem(pressedAt);
            if (pressedAt >= 0) Press(pressedAt);
        }
        else if (!_touchPressed && _touchDown)
            HighlightItem(down ? pressedAt : -1);
        _touchDown = down;
    }

    // When nothing is lit the first stroke highlights rather than moves.
    public void Pad(FhPad pressed)
    {
        if (pressed != 0)
            _idleTicks = 0;
        if (_phase != Phase.Idle || pressed == 0)
            return;
        List<int> buttons = Buttons();
        IReadOnlyList<FhMenuItem> items = _screens[_screen].Items;
        // Back presses the first back-type button in reading order; on the title, with none
        // usable, it calls Exit.
        if ((pressed & FhPad.Back) != 0)
        {
            foreach (int i in buttons)
                if (IsBack(items[i].StateBase))
                {
                    HighlightItem(i);
                    Press(i);
                    return;
                }
            if (_screen == FhMenuData.Title)
                Exit?.Invoke();
            return;
        }
        if (buttons.Count == 0)
            return;
        // Confirm presses the lit item. With nothing lit, it lights the first item and presses it
        // only when it is the page's sole item.
        if ((pressed & FhPad.Confirm) != 0)
        {
            if (_highlight >= 0)
                Press(_highlight);
            else
            {
                HighlightItem(buttons[0]);
                if (buttons.Count == 1)
                    Press(buttons[0]);
            }
            return;
        }
        // Directions step through reading order and wrap; for example, with four items, Down from
        // the last one goes to the first. From nothing lit, Down starts at the first and Up at the
        // last.
        int step = buttons.IndexOf(_highlight);
        if ((pressed & (FhPad.Down | FhPad.Right)) != 0)
            step = step < 0 ? 0 : (step + 1) % buttons.Count;
        else if ((pressed & (FhPad.Up | FhPad.Left)) != 0)
            step = step < 0 ? buttons.Count - 1 : (step - 1 + buttons.Count) % buttons.Count;
        else
            return;
        HighlightItem(buttons[step]);
    }

    // The connection icon on the lobby and browser pages: none, waiting or
    // connected.
    private void SignalIcon(int pageScreen)
    {
        // The host shows icon 3 once anyone else is seated and icon 0 otherwise. A joined client
        // shows 3; every other case hides the icon and its border.
        int lit = -1;
        if (pageScreen is FhMenuData.HostStart or FhMenuData.ClientStart && FhLobby.Lan is { } link)
            lit = link.IsHost ? FhLobby.HostSeats(link, PlayerName).Count > 1 ? 3 : 0 : _joined ? 3 : -1;
        foreach (Node node in _frame.Model.Nodes)
        {
            // Nodes named icon0..icon9 are enabled only when their digit equals the chosen icon.
            if (node.Name == "iconBorder")
                node.Enabled = lit >= 0;
            else if (node.Name.Length == 5 && node.Name.StartsWith("icon"))
                node.Enabled = node.Name[4] - '0' == lit;
        }
    }

    // ---------------------------------------------------------------- output

    // Frame nodes no state covers: the cursor, which the trail draws instead,
    // and on the title two header bars.
    private static readonly HashSet<string> _frameHidden = new() { "cursor" };
    /// <summary>
    /// The title also hides two header bars, on top of the cursor.
    /// </summary>
    private static readonly HashSet<string> _frameHiddenTitle = new() { "cursor", "headerBar1", "headerBar5" };

    // The backdrop and bottom screen go straight out; the page, a dialog over
    // it, the frame, the trail and the sparks are sorted by depth, with the
    // translucent ones kept in the order they were drawn.
    public void Evaluate(List<WidgetTri> output, bool back = true, bool front = true, bool frame = true)
    {
        // Page, dialog, frame, trail and sparks go into tris for sorting; the backdrop and bottom
        // screen go straight to output, beneath them.
        List<WidgetTri> tris = new List<WidgetTri>();
        HashSet<int> rastered = new HashSet<int>();
        // A dialog draws over the page it came from; the page's texts and hidden set are used for
        // the page underneath.
        bool popup = _screen == FhMenuData.Popup && _popupFrom >= 0;
        int page = popup ? _popupFrom : _screen;
        if (Backdrop(_screens[page].Backdrop) is { } scene && back)
        {
            // The configuration backdrop shows the pictured control type's pair of images,
            // starting at index type * 2.
            scene.ImagePair = page == FhMenuData.Configuration ? _configImage * 2 : 0;
            scene.Evaluate(Textures, output, 1, null, default, null, null, true, true);
        }
        if (back)
            _bottom.Evaluate(Textures, output, 1, null, default, null, null, true, true);
        if (front)
            Page(page).Evaluate(Textures, tris, 1, _hidden, default, _texts, _font, true, true);
        if (popup && front)
            Page(FhMenuData.Popup).Evaluate(Textures, tris, 1, _popupHidden, default, _popupTexts, _font, true, true);
        bool score = page is FhMenuData.TrainingHiScore or FhMenuData.MultiHiScore;
        if (frame)
        {
            SignalIcon(page);
            // The score pages draw the frame's header only when ScoreFrameTop is set.
            _frame.Evaluate(Textures, tris, 1,
                page == FhMenuData.Title ? _frameHiddenTitle : _frameHidden, default, null, null,
                !score || ScoreFrameTop, true);
        }

        // The trail: a cursor per live cell, cut into hexagon cells, and the
        // scene under its boxes lifted over it.
        if (frame && page != FhMenuData.EditName)
        {
            int frameStart = tris.Count;
            List<(float X0, float Y0, float X1, float Y1)> drawn = new();
            List<(List<WidgetTri> Tris, Vector2 At)> cursors = new();
            foreach ((Vector2 at, int died) in _trail)
                if (died > 7)
                {
                    int atStart = tris.Count;
                    _frame.EvaluateNodeAt(Textures, tris, "cursor",
                        new Vector3(at.X, at.Y, TrailZ), (died >> 3) / 31f);
                    Retag(tris, atStart, TagTrail);
                    List<WidgetTri> sample = tris.GetRange(atStart, tris.Count - atStart);
                    // The cursor's triangles leave tris here; only their hexagon-cut pieces from
                    // TrailCells are drawn.
                    tris.RemoveRange(atStart, sample.Count);
                    if (DsPixels)
                        for (int s = 0; s < sample.Count; s++)
                            sample[s] = DsRaster(sample[s], true);
                    cursors.Add((sample, at));
                    // Box each cursor covers, from 28 left to 36 right and from 37 below to 28
                    // above its point, used to lift the scene over the trail.
                    drawn.Add((at.X - 28, at.Y - 37, at.X + 36, at.Y + 28));
                }
            TrailCells(tris, cursors, rastered);
            // Scene triangles deeper than 0.5 under the boxes are copied over the trail.
            Occlude(tris, frameStart, drawn, 0.5f, rastered);
        }
        if (frame)
        {
            int sparkStart = tris.Count;
            EmitSparks(tris);
            Retag(tris, sparkStart, TagSparks);
        }
        int[] order = new int[tris.Count];
        for (int i = 0; i < order.Length; i++) order[i] = i;
        // Stable by depth: equal depths keep their drawing order.
        Array.Sort(order, (a, b) => tris[a].Z == tris[b].Z ? a.CompareTo(b) : tris[a].Z.CompareTo(tris[b].Z));

        // Translucent triangles keep their slots in the sorted order but are
        // filled back in the order they were drawn.
        List<int> translucent = new();
        // Translucent slots are found in sorted order, then refilled with the same triangles in
        // drawing order. For example, sorted [7, 2, 5] with 7 and 5 translucent becomes [5, 2, 7].
        for (int i = 0; i < order.Length; i++)
            if (tris[order[i]].A.A < 1)
                translucent.Add(i);
        int[] submitted = translucent.Select(k => order[k]).OrderBy(i => i).ToArray();
        for (int i = 0; i < translucent.Count; i++)
            order[translucent[i]] = submitted[i];
        foreach (int i in order)
            output.Add(DsPixels && !rastered.Contains(i) ? DsRaster(tris[i]) : tris[i]);
    }

    // Each trail cursor is sampled over the hexagon grid around it; every
    // cell any cursor covers goes to the cursor covering it most, and that
    // cursor's triangles are cut to the cell's hexagon.
    private void TrailCells(List<WidgetTri> tris, List<(List<WidgetTri> Tris, Vector2 At)> cursors, HashSet<int> rastered)
    {
        // Converts a point in grid space (Y down) to scene space, snapped without the row cap when
        // DsPixels is set.
        Vector2 Place(float px, float py)
        {
            if (!DsPixels)
                return new Vector2(px, -py);
            UiVertex v = DsRaster(new UiVertex { X = px, Y = -py }, false, true);
            return new Vector2(v.X, v.Y);
        }
        Dictionary<(int, int), (float Cover, int Cursor)> cells = new();
        for (int c = 0; c < cursors.Count; c++)
        {
            int cx = (int)MathF.Round(cursors[c].At.X);
            int cy = (int)MathF.Round(-cursors[c].At.Y);
            // Each cursor covers an 11 by 9 block of cells around its rounded position, with odd
            // rows shifted 4 to the right.
            for (int row = -4; row <= 4; row++)
                for (int col = -5; col <= 5; col++)
                {
                    float x = cx + 4 + 8 * col + ((row & 1) != 0 ? 4 : 0);
                    float y = cy + 5.5f + 7 * row;
                    float cover = 0;
                    foreach ((float dx, float dy) in HexSamples)
                    {
                        Vector2 p = Place(x + dx, y + dy);
                        foreach (WidgetTri t in cursors[c].Tris)
                            cover += AlphaAt(t, p);
                    }
                    if (cover <= 0)
                        continue;
                    (int, int) key = ((int)x, (cy + 7 * row) / 7);
                    // The cursor with the most sampled alpha takes the cell, and a later cursor
                    // wins ties.
                    if (!cells.TryGetValue(key, out (float Cover, int Cursor) best) || cover >= best.Cover)
                        cells[key] = (cover, c);
                }
        }
        foreach (KeyValuePair<(int, int), (float Cover, int Cursor)> cell in cells)
        {
            float x = cell.Key.Item1;
            // Rebuilds the cell's centre from its row, 7 units a row plus 5.5.
            float y = cell.Key.Item2 * 7 + 5.5f;
            // A hexagon 8 wide and 10 tall around the centre, snapped like the points it was
            // sampled at.
            Vector2[] hexagon =
            {
                Place(x + 4, y - 2), Place(x, y - 5), Place(x - 4, y - 2),
                Place(x - 4, y + 2), Place(x, y + 5), Place(x + 4, y + 2),
            };
            foreach (WidgetTri t in cursors[cell.Value.Cursor].Tris)
            {
                int from = tris.Count;
                ClipTri(t, hexagon, tris);
                if (DsPixels)
                    for (int k = from; k < tris.Count; k++)
                        rastered.Add(k);
            }
        }
    }

    // Scene triangles above z that reach under the trail's boxes are copied
    // over the trail, cut to the boxes. An opaque one also punches a hole,
    // and later copies crossing a hole are cut to it first.
    private void Occlude(List<WidgetTri> tris, int scene, List<(float X0, float Y0, float X1, float Y1)> boxes,
        float z, HashSet<int> rastered)
    {
        // Without trail boxes nothing is lifted.
        if (boxes.Count == 0)
            return;
        // Only scene triangles drawn before the trail and deeper than z take part, nearest first,
        // with drawing order breaking ties.
        List<int> input = Enumerable.Range(0, scene).Where(i => tris[i].Z > z)
            .OrderBy(i => tris[i].Z).ThenBy(i => i).ToList();
        // Boxes are made disjoint first, so overlapping cursors do not copy a triangle twice into
        // the same area.
        foreach ((float X0, float Y0, float X1, float Y1) in Disjoint(boxes))
        {
            List<(float, float, float, float)> cut = new();
            List<(float, float, float, float)>? armed = null;
            foreach (int i in input)
            {
                WidgetTri t = tris[i];
                (float X0, float Y0, float X1, float Y1) r = Bounds(t);
                if (!Overlaps(r, (X0, Y0, X1, Y1)))
                    continue;
                // Raised by 500001, so the pieces added below sort above the trail at TrailZ.
                t.Z += 500001;
                // A triangle crossing an earlier hole is also added cut to the holes, made
                // disjoint and cached until the next hole.
                if (cut.Count > 0 && cut.Any(s => Overlaps(s, r)))
                {
                    armed ??= Disjoint(cut);
                    foreach ((float x0, float y0, float x1, float y1) in armed)
                        Clip(t, (x0, y0, x1, y1));
                }
                // A translucent triangle stops here, so only its parts inside earlier holes are
                // added.
                if (t.A.A < 1)
                    continue;
                // An untextured or fully opaque triangle punches a hole the size of its bounds
                // within the box.
                if (t.TextureId < 0 || Solid(t.TextureId))
                {
                    (float, float, float, float) hole = (MathF.Max(r.X0, X0), MathF.Max(r.Y0, Y0),
                        MathF.Min(r.X1, X1), MathF.Min(r.Y1, Y1));
                    cut.Add(hole);
                    armed = null;
                }
                // Textured copies use the opaque-texel texture, so partly clear edges do not blend
                // over the trail.
                if (t.TextureId >= 0)
                    t.TextureId = OpaqueTexels(t.TextureId);
                Clip(t, (X0, Y0, X1, Y1));
            }
        }

        // Adds t's pieces inside the box to tris.
        void Clip(WidgetTri t, (float X0, float Y0, float X1, float Y1) r)
        {
            if (!DsPixels)
            {
                ClipTri(t, new[] { new Vector2(r.X0, r.Y0), new Vector2(r.X1, r.Y0), new Vector2(r.X1, r.Y1), new Vector2(r.X0, r.Y1) }, tris);
                return;
            }
            // On the pixel grid the box's corners and the triangle are snapped
            // alike before the cut, and the pieces are not snapped again.
            bool topSide = t.A.Y + t.B.Y + t.C.Y >= 0;
            UiVertex q0 = DsRaster(new UiVertex { X = r.X0, Y = r.Y0 }, topSide);
            UiVertex q1 = DsRaster(new UiVertex { X = r.X1, Y = r.Y1 }, topSide);
            int from = tris.Count;
            ClipTri(DsRaster(t), new[] { new Vector2(q0.X, q0.Y), new Vector2(q1.X, q0.Y), new Vector2(q1.X, q1.Y), new Vector2(q0.X, q1.Y) }, tris);
            for (int k = from; k < tris.Count; k++)
                rastered.Add(k);
        }
    }

    // A union of boxes as disjoint ones: the runs of each row band of the grid
    // their edges make.
    private static List<(float, float, float, float)> Disjoint(List<(float X0, float Y0, float X1, float Y1)> boxes)
    {
        // For example, boxes (0,0,10,10) and (5,5,15,15) give the edges 0, 5, 10, 15 on both axes
        // and the runs (0,0,10,5), (0,5,15,10) and (5,10,15,15).
        float[] xs = boxes.SelectMany(b => new[] { b.X0, b.X1 }).Distinct().OrderBy(v => v).ToArray();
        float[] ys = boxes.SelectMany(b => new[] { b.Y0, b.Y1 }).Distinct().OrderBy(v => v).ToArray();
        List<(float, float, float, float)> runs = new();
        for (int row = 0; row + 1 < ys.Length; row++)
        {
            float cy = (ys[row] + ys[row + 1]) / 2;
            int start = -1;
            for (int col = 0; col + 1 < xs.Length; col++)
            {
                float cx = (xs[col] + xs[col + 1]) / 2;
                // Each grid cell is tested at its centre, so shared edges never count as inside.
                bool inside = boxes.Any(b => cx > b.X0 && cx < b.X1 && cy > b.Y0 && cy < b.Y1);
                if (inside && start < 0)
                    start = col;
                if (!inside && start >= 0)
                {
                    runs.Add((xs[start], ys[row], xs[col], ys[row + 1]));
                    start = -1;
                }
            }
            // A run reaching the right edge closes at the last x.
            if (start >= 0)
                runs.Add((xs[start], ys[row], xs[xs.Length - 1], ys[row + 1]));
        }
        return runs;
    }

    // A copy of a texture whose partly clear texels are fully clear.
    private int OpaqueTexels(int id)
    {
        // Cached under the texture's key, so each texture is converted once: fully opaque texels
        // stay and every other texel becomes clear.
        UiTexture texture = Textures[id];
        return Textures.GetOrAdd(texture.Key + "|opaque", () =>
        {
            byte[] rgba = (byte[])texture.Rgba.Clone();
            for (int i = 3; i < rgba.Length; i += 4)
                rgba[i] = rgba[i] == 255 ? (byte)255 : (byte)0;
            return (texture.Width, texture.Height, rgba);
        }).Id;
    }

    /// <summary>
    /// Sixteen trail cells of position and remaining life, reused in a ring by _trailNext.
    /// </summary>
    private readonly (Vector2 at, int died)[] _trail = new (Vector2, int)[16];
    private int _trailNext;
    /// <summary>
    /// Seven spark slots of screen, item and life.
    /// </summary>
    private readonly (int screen, int item, int died)[] _sparks = new (int, int, int)[7];

    // Where each hexagon cell is sampled for cover, around its centre.
    private static readonly (float, float)[] HexSamples =
    {
        (0, 0), (2, -1), (0, -2.5f), (-2, -1), (-2, 1), (0, 2.5f), (2, 1),
    };

    /// <summary>
    /// Barycentric weights of p in t; outside the triangle, or for a degenerate one, it gives 0.
    /// The vertex alpha is interpolated, then scaled by the texel's alpha when a texture is
    /// present.
    /// </summary>
    private float AlphaAt(WidgetTri t, Vector2 p)
    {
        float area = (t.B.X - t.A.X) * (t.C.Y - t.A.Y) - (t.C.X - t.A.X) * (t.B.Y - t.A.Y);
        if (MathF.Abs(area) < 1e-6f) return 0;
        float wb = ((p.X - t.A.X) * (t.C.Y - t.A.Y) - (t.C.X - t.A.X) * (p.Y - t.A.Y)) / area;
        float wc = ((t.B.X - t.A.X) * (p.Y - t.A.Y) - (p.X - t.A.X) * (t.B.Y - t.A.Y)) / area;
        float wa = 1 - wb - wc;
        if (wa < 0 || wb < 0 || wc < 0)
            return 0;
        float alpha = wa * t.A.A + wb * t.B.A + wc * t.C.A;
        if (t.TextureId < 0 || alpha <= 0)
            return MathF.Max(0, alpha);
        UiTexture texture = Textures[t.TextureId];
        float u = wa * t.A.U + wb * t.B.U + wc * t.C.U, v = wa * t.A.V + wb * t.B.V + wc * t.C.V;
        // UV maps to a texel index that is folded by the wrap mode, so coordinates outside 0..1
        // still land in the texture.
        int x = Wrap((int)MathF.Floor(u * texture.Width), texture.Width, t.WrapS);
        int y = Wrap((int)MathF.Floor(v * texture.Height), texture.Height, t.WrapT);
        return alpha * texture.Rgba[(y * texture.Width + x) * 4 + 3] / 255;
    }

    // A texel index under the texture's wrap mode.
    private static int Wrap(int i, int n, UiWrap mode)
    {
        // For example, with n = 4, Repeat turns -1 into 3, and Mirror turns 5 into 2 and -1 into
        // 0; any other mode clamps to 0..n-1.
        switch (mode)
        {
            case UiWrap.Repeat:
                return (i % n + n) % n;
            case UiWrap.Mirror:
                int m = ((i % (2 * n)) + 2 * n) % (2 * n);
                return m >= n ? 2 * n - 1 - m : m;
            default:
                return Math.Clamp(i, 0, n - 1);
        }
    }

    /// <summary>
    /// Cuts a triangle to a convex polygon one edge at a time. The inside of each edge is the side
    /// holding the polygon's centroid, so either winding works, and repeated corners are skipped.
    /// </summary>
    private static void ClipTri(WidgetTri t, Vector2[] polygon, List<WidgetTri> output)
    {
        List<UiVertex> poly = new List<UiVertex> { t.A, t.B, t.C };
        float cx = 0, cy = 0;
        foreach (Vector2 p in polygon) { cx += p.X; cy += p.Y; }
        cx /= polygon.Length; cy /= polygon.Length;
        for (int i = 0; i < polygon.Length && poly.Count > 0; i++)
        {
            Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Length];
            if (a == b)
                continue;
            float inside = MathF.Sign((b.X - a.X) * (cy - a.Y) - (b.Y - a.Y) * (cx - a.X));
            float Side(UiVertex p) => inside * ((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X));
            List<UiVertex> result = new List<UiVertex>();
            for (int j = 0; j < poly.Count; j++)
            {
                UiVertex p0 = poly[j], p1 = poly[(j + 1) % poly.Count];
                float d0 = Side(p0), d1 = Side(p1);
                if (d0 >= 0) result.Add(p0);
                if (d0 >= 0 != d1 >= 0)
                {
                    // The crossing point's position, texture coordinates and colour are
                    // interpolated together.
                    float s = d0 / (d0 - d1);
                    result.Add(new UiVertex
                    {
                        X = p0.X + (p1.X - p0.X) * s, Y = p0.Y + (p1.Y - p0.Y) * s,
                        U = p0.U + (p1.U - p0.U) * s, V = p0.V + (p1.V - p0.V) * s,
                        R = p0.R + (p1.R - p0.R) * s, G = p0.G + (p1.G - p0.G) * s,
                        B = p0.B + (p1.B - p0.B) * s, A = p0.A + (p1.A - p0.A) * s,
                    });
                }
            }
            poly = result;
        }
        // The clipped polygon is fanned from its first vertex; fewer than three vertices add
        // nothing.
        for (int i = 1; i + 1 < poly.Count; i++)
            output.Add(t with { A = poly[0], B = poly[i], C = poly[i + 1] });
    }

    // Model tags, stored above the 12 bits of node index in a triangle's Item.
    public const int TagFrame = 64;
    public const int TagBottom = 65;
    public const int TagBackdrop = 66;
    public const int TagTrail = 67;
    public const int TagSparks = 68;
    /// <summary>
    /// 2400 ticks, 80 seconds at the 30 ticks a second Time assumes.
    /// </summary>
    public const int AttractTicks = 30 * 80;

    /// <summary>
    /// Retagged triangles carry node index 0, so NodeOf and FrameOf report no node for trail and
    /// spark pieces.
    /// </summary>
    private static void Retag(List<WidgetTri> tris, int start, int tag)
    {
        for (int i = start; i < tris.Count; i++)
        {
            WidgetTri t = tris[i];
            t.Item = tag << 12;
            tris[i] = t;
        }
    }

    // ---------------------------------------------------------------- DS style

    private readonly Dictionary<int, bool> _solid = new();

    // Whether every texel of a texture is opaque.
    private bool Solid(int id) => _solid.TryGetValue(id, out bool solid) ? solid : _solid[id] =
        Textures[id] is { Rgba: var rgba } && rgba.AsEnumerable().Where((_, i) => i % 4 == 3).All(a => a == 255);

    private const float CartTrailZ = 0.5f;
    /// <summary>
    /// Trail depth; Occlude lifts scene copies 500001 above their own depth, which is over 0.5, so
    /// they land above this.
    /// </summary>
    private const float TrailZ = 500000;

    // The name, one glyph per charN node.
    private void SetName(string name)
    {
        // Ten char cells, one glyph each, with the rest blank.
        for (int i = 0; i < 10; i++)
            SetText($"char{i + 1}", i < name.Length ? name[i].ToString() : "");
    }

    /// <summary>
    /// Only nodes already in _texts change, so names a page does not have are ignored.
    /// </summary>
    private void SetText(string node, string text) { if (_texts.TryGetValue(node, out FhText value)) _texts[node] = value with { Text = text }; }
    internal static (float X0, float Y0, float X1, float Y1) Bounds(WidgetTri t) => (
        MathF.Min(t.A.X, MathF.Min(t.B.X, t.C.X)), MathF.Min(t.A.Y, MathF.Min(t.B.Y, t.C.Y)),
        MathF.Max(t.A.X, MathF.Max(t.B.X, t.C.X)), MathF.Max(t.A.Y, MathF.Max(t.B.Y, t.C.Y)));
    /// <summary>
    /// Strict comparisons: boxes that only touch do not overlap.
    /// </summary>
    internal static bool Overlaps((float X0, float Y0, float X1, float Y1) a, (float X0, float Y0, float X1, float Y1) b) =>
        a.X0 < b.X1 && a.X1 > b.X0 && a.Y0 < b.Y1 && a.Y1 > b.Y0;
    /// <summary>
    /// Static, so the setting is shared by every instance.
    /// </summary>
    public static bool DsPixels = true;

    // Snaps a triangle to the DS pixel grid and, unless its texture already
    // lands on whole rows, shifts its texture coordinates by 31/64 of a
    // texel, clamping wraps that stay inside the texture.
    private WidgetTri DsRaster(WidgetTri t, bool trail = false)
    {
        // Trail triangles skip the top-screen mapping and snap like free vertices.
        bool top = !trail && t.A.Y + t.B.Y + t.C.Y >= 0;
        t.A = DsRaster(t.A, top, trail);
        t.B = DsRaster(t.B, top, trail);
        t.C = DsRaster(t.C, top, trail);
        float dx = t.B.X - t.A.X, dy = t.B.Y - t.A.Y;
        float fx = t.C.X - t.A.X, fy = t.C.Y - t.A.Y;
        // du and dc are how u and v change per unit of Y, and dv is how v changes per unit of X; a
        // degenerate triangle keeps its coordinates.
        float den = dx * fy - fx * dy;
        if (MathF.Abs(den) > 1e-6f)
        {
            float u1 = t.B.U - t.A.U, v1 = t.B.V - t.A.V;
            float u2 = t.C.U - t.A.U, v2 = t.C.V - t.A.V;
            float du = (u2 * dx - u1 * fx) / den;
            float dv = (v1 * fy - v2 * dy) / den;
            float dc = (v2 * dx - v1 * fx) / den;
            int th = t.TextureId >= 0 && t.TextureId < Textures.Count ? Textures[t.TextureId].Height : 0;
            float low = MathF.Max(t.A.Y, MathF.Max(t.B.Y, t.C.Y));
            float span = MathF.Abs(dc) * th;
            float edge = (t.A.V + dc * (low - t.A.Y)) * th;
            // One texel a row, starting on a whole texel, with no slant.
            bool standsStill = MathF.Abs(span - 1) < 0.001f
                && MathF.Abs(edge - MathF.Round(edge)) < 0.001f && MathF.Abs(dv) * th < 0.001f;
            if (th > 0 && !standsStill)
            {
                // A repeat wrap whose coordinates stay within 0..1 becomes a clamp, so the shift
                // does not pull texels from the opposite edge.
                if (t.WrapT == UiWrap.Repeat && Math.Min(t.A.V, Math.Min(t.B.V, t.C.V)) > -1e-3f
                    && Math.Max(t.A.V, Math.Max(t.B.V, t.C.V)) < 1 + 1e-3f)
                    t.WrapT = UiWrap.Clamp;
                if (t.WrapS == UiWrap.Repeat && Math.Min(t.A.U, Math.Min(t.B.U, t.C.U)) > -1e-3f
                    && Math.Max(t.A.U, Math.Max(t.B.U, t.C.U)) < 1 + 1e-3f)
                    t.WrapS = UiWrap.Clamp;
                // Adds 31/64 of one row's change in u and v to every vertex.
                float du0 = du * 31 / 64, dv0 = dc * 31 / 64;
                t.A.U += du0; t.B.U += du0; t.C.U += du0;
                t.A.V += dv0; t.B.V += dv0; t.C.V += dv0;
            }
        }
        return t;
    }

    // X floors; Y scales by 129/128 and floors, measured from the top
    // screen's lower edge when on the top screen and capped at 192 rows.
    // Free vertices are scaled and floored without the cap.
    private static UiVertex DsRaster(UiVertex v, bool top, bool free = false)
    {
        v.X = MathF.Floor(v.X);
        // For example, on the top screen Y = 10 gives 192 - floor(182 * 129 / 128) = 192 - 183 =
        // 9. On the bottom screen, Y = -191 scales to 192.49, floors to 192, and becomes -192 at
        // the cap.
        v.Y = free ? -MathF.Floor(-v.Y * (129f / 128)) : top ? 192 - MathF.Min(MathF.Floor((192 - v.Y) * (129f / 128)), 192) : -MathF.Min(MathF.Floor(-v.Y * (129f / 128)), 192);
        return v;
    }
}
