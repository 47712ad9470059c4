/*
 * Edits a numeric rule value in place on the Versus pages through one shared _valEdit record.
 * Keys, presses and taps first check EditLive: if a box is open they go to EditType,
 * EditBackspace, CommitEdit or CancelEdit, and if not, a digit or a tap finds the rule's row and
 * calls StartEdit. Rows are matched to a mode's rules by position. ValueRows sorts the
 * value-column items top first, and the i-th row belongs to the i-th rule. While the box is open,
 * DrawValueEdit advances a tick that makes the caret blink, and the partial class's state fields
 * follow.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using MphRead;

namespace MphRecomp.Frontend;

// The value box over a numeric rule row on the Versus pages: digits typed from the keys
// or a tap open it, backspace erases a digit, and A or return commits the value.
public sealed partial class MultiplayerMenu
{
    // one digit into the open box, overwriting the value on first touch
    void EditType(char c)
    {
        var e = _valEdit;
        // Caps the number of typed characters. The time goal gets four, leaving room for a decimal
        // point. Other rules get the digit count of the rule's largest value, so a maximum of 99
        // allows two digits.
        int maxLen = e.Rule == Rule.TimeGoal ? 4 : ValueRange(e.Rule).Max.ToString(System.Globalization.CultureInfo.InvariantCulture).Length;
        // Characters other than digits or a point are dropped before the box changes, so a stray
        // key neither clears a fresh value nor resets Fresh.
        if (c is < '0' or > '9' && c != '.')
            return;
        // The first accepted character replaces the shown value instead of being appended to it.
        if (e.Fresh)
        {
            e.Text = "";
            e.Fresh = false;
        }
        if (c == '.')
        {
            // one '.', after a digit, and only where a number reads as a decimal
            if (e.Rule == Rule.TimeGoal && e.Text.Length > 0 && !e.Text.Contains('.') && e.Text.Length < maxLen)
                e.Text += ".";
            // A point that fails the checks is still swallowed, so it never falls through to the
            // digit path.
            return;
        }
        // Outside the time goal, a lone leading zero is replaced, so typing 0 then 5 gives "5",
        // not "05". The time goal keeps the zero so "0.5" can be typed.
        if (e.Text == "0" && e.Rule != Rule.TimeGoal)
            e.Text = "";
        // Digits past the cap are ignored rather than pushing earlier ones out. With a two-digit
        // cap, "12" stays "12" when 3 is typed.
        if (e.Text.Length < maxLen)
            e.Text += c;
    }

    void EditBackspace()
    {
        var e = _valEdit;
        // On a fresh value, one backspace clears the whole value, just as the first digit replaces
        // it. Empty text stays empty instead of being sliced.
        e.Text = e.Fresh || e.Text.Length == 0 ? "" : e.Text[..^1];
        e.Fresh = false;
    }

    // a typed character: into an open box, or a digit that opens the box for the
    // focused numeric row (else the page's first numeric row)
    public bool TypeEditChar(MenuEngine menu, char c)
    {
        // While a box is open, every character is consumed, even one that is not a digit, so no
        // other handler sees it.
        if (EditLive(menu))
        {
            if ((c is >= '0' and <= '9') || c == '.')
                EditType(c);
            return true;
        }
        // Only a digit can open a box; a point cannot. A box also cannot open before the rules
        // have been seen, without a page, or while a page change is pending.
        if (c is < '0' or > '9' || !_setup.RulesSeen || menu.Page == null || menu.PendingPage != -1)
            return false;
        var mode = Modes.FirstOrDefault(k => k.Page == menu.Page.Index);
        if (mode == null || AdvancedOpen(menu))
            return false;
        int[] rows = ValueRows(menu.Page);
        Rule? rule = null;
        int focused = menu.FocusedItem();
        // The focused item's calls are matched against RuleCalls. If several map to this mode's
        // rules, the last match wins.
        if (focused >= 0 && focused < menu.Page.Items.Count)
            foreach (int call in Calls(menu.Page.Items[focused]))
                if (RuleCalls.TryGetValue(call, out var hit) && mode.Rules.Contains(hit.Rule))
                    rule = hit.Rule;
        // If the focused row is not a numeric rule, or nothing is focused, the mode's first
        // numeric rule is used instead.
        if (rule == null || !IsNumeric(rule.Value))
            rule = mode.Rules.Where(IsNumeric).Select(r => (Rule?)r).FirstOrDefault();
        // The rule's position in mode.Rules is also its index into ValueRows, so rules beyond the
        // last visible row cannot be edited.
        int index = rule == null ? -1 : Array.IndexOf(mode.Rules, rule.Value);
        if (index < 0 || index >= rows.Length)
            return false;
        // The typed digit is passed on, so the box opens already holding it.
        StartEdit(menu, rule.Value, RowMenuY(menu.Page, rows[index]), c);
        return true;
    }

    // backspace or return over an open box
    public bool EditKey(MenuEngine menu, bool backspace)
    {
        // Returning false lets backspace and return reach the page's own handling when no box is
        // open.
        if (!EditLive(menu))
            return false;
        if (backspace)
            EditBackspace();
        else
            CommitEdit(menu, true);
        return true;
    }

    bool EditPress(MenuEngine menu, MenuKeys keys)
    {
        // With a box open, every press is consumed, but only A commits and only B cancels.
        if (!EditLive(menu))
            return false;
        if ((keys & MenuKeys.A) != 0)
            CommitEdit(menu, true);
        else if ((keys & MenuKeys.B) != 0)
            CancelEdit(menu);
        return true;
    }

    /// <summary>
    /// Reports navigation as handled while a box is open, which holds the page's focus in place.
    /// </summary>
    bool EditNavigate(MenuEngine menu) => EditLive(menu);

    /// <summary>
    /// Example: value items at Y 150 and Y 120 become rows 0 and 1, so the first rule sits at Y
    /// 150, which RowMenuY turns into -38.
    /// </summary>
    static int[] ValueRows(MenuPage p)
    {
        // a value row: a text item at the value column's x (222.4) and on screen, top first
        return Enumerable.Range(0, p.Items.Count)
            .Where(i => p.Items[i].IsText && MathF.Abs(p.Items[i].X - 222.4f) < 3f
                && p.Items[i].Y > 0 && p.Items[i].Y < 192)
            .OrderByDescending(i => p.Items[i].Y).ToArray();
    }

    // an item's Y in the menu engine's space
    static float RowMenuY(MenuPage p, int item) => p.Items[item].Y - 188f;

    // a tap over a numeric value box opens its editor; the mouse path to the keys above
    bool TryValueTap(MenuEngine menu, float x, float my)
    {
        // An open box takes every tap first, and EditTouch decides whether the tap passes through.
        if (EditLive(menu))
            return EditTouch(menu, x, my);
        // A tap outside the box column between VeBoxX0 and VeBoxX1 can never open a box.
        if (!_setup.RulesSeen || menu.Page == null || menu.PendingPage != -1
            || x is < VeBoxX0 or > VeBoxX1)
            return false;
        var mode = Modes.FirstOrDefault(k => k.Page == menu.Page.Index);
        if (mode == null || AdvancedOpen(menu))
            return false;
        int[] rows = ValueRows(menu.Page);
        // The loop stops when either the rows or the rules run out. A hit on a non-numeric row
        // lets the loop go on to later rows.
        for (int row = 0; row < rows.Length && row < mode.Rules.Length; row++)
        {
            float rowY = RowMenuY(menu.Page, rows[row]);
            // The hit band spans the box's half height plus one unit on each side of the row
            // centre.
            if (MathF.Abs(my - rowY) <= VeBoxHalf + 1f && IsNumeric(mode.Rules[row]))
            {
                // '\0' opens the box without a typed character, so it shows the current value as
                // selected.
                StartEdit(menu, mode.Rules[row], rowY, '\0');
                // Reports a hit only if StartEdit actually left a box open.
                return _valEdit != null;
            }
        }
        return false;
    }

    // another tap over an open box keeps it; a tap beside it commits the value
    bool EditTouch(MenuEngine menu, float x, float my)
    {
        var e = _valEdit;
        // While the editor is in a popup, taps are consumed without committing.
        if (e.InPopup)
            return true;
        // A tap inside the band that opened the box keeps the box open.
        if (MathF.Abs(my - e.RowY) <= VeBoxHalf + 1f && x is >= VeBoxX0 and <= VeBoxX1)
            return true;
        // A tap elsewhere commits the value, then returns false so the tap still reaches whatever
        // lies beneath.
        CommitEdit(menu, true);
        return false;
    }

    // the open box, drawn over the page: a gold frame, a dark field and the value in it
    public void DrawValueEdit(MenuEngine menu, List<WidgetTri> tris)
    {
        // Nothing is drawn, and Tick does not advance, when no box is open or the box is in a
        // popup.
        if (!EditLive(menu) || _valEdit.InPopup)
            return;
        var e = _valEdit;
        e.Tick++;
        int layer = e.Layer;
        float rowY = e.RowY;
        // The gold rectangle covers the whole box. The dark one, inset 0.7 on every side, leaves a
        // thin gold rim.
        Fill(tris, layer, VeBoxX0, rowY + VeBoxHalf, VeBoxX1, rowY - VeBoxHalf, 255, 220, 90);
        Fill(tris, layer, VeBoxX0 + 0.7f, rowY + VeBoxHalf - 0.7f, VeBoxX1 - 0.7f, rowY - VeBoxHalf + 0.7f, 6, 4, 2);
        // The field is centred in the box and sits 2.5 units inside the frame's half height. Its
        // text is drawn at 0.84 scale and at most 31 units wide.
        DrawField(menu, tris, layer, e, (VeBoxX0 + VeBoxX1) / 2, rowY, VeBoxHalf - 2.5f, 0.84f, 31f);
    }

    static void DrawField(MenuEngine menu, List<WidgetTri> tris, int layer, ValueEdit e, float cx, float cy,
        float half, float scale, float room)
    {
        string t = e.Text;
        // Width is the font measure times the scale, clamped to the room. This keeps the band and
        // caret inside the box even when the text is longer.
        float width = t.Length == 0 ? 0 : MathF.Min(room, menu.Font.Measure(t) * scale);
        if (e.Fresh)
        {
            // The band reaches one unit past the text on each side.
            Fill(tris, layer, cx - width / 2 - 1, cy + half, cx + width / 2 + 1, cy - half, 255, 220, 90);
            // an untouched value shows selected: dark text on a gold band
            Text(menu, tris, layer, t, cx, cy, scale, 16, 8, 0);
            return;
        }
        // the typed text, and a blinking caret after it
        if (t.Length > 0)
            Text(menu, tris, layer, t, cx, cy, scale, 255, 255, 255);
        // The caret shows for 18 ticks and hides for 18: ticks 0 to 17 show it, and 18 to 35 hide
        // it.
        if (e.Tick / 18 % 2 == 0)
        {
            // With no text the width is 0, so the caret sits one unit right of centre.
            float caret = cx + width / 2 + 1;
            Fill(tris, layer, caret, cy + half, caret + 0.9f, cy - half, 255, 255, 255);
        }
    }

    /// <summary>
    /// Keyed without regard to case. Each entry holds a success flag and a long value.
    /// </summary>
    readonly Dictionary<string, (bool Ok, long At)> _badgeImported = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<string>> _skinLists = new();
    Dictionary<int, PickerItems> _picker = new();
    Dictionary<int, int[]> _lobbyLayers = new();
    int _picturesWarmed = -1;
    /// <summary>
    /// Sized for eight entries, as is _badges.
    /// </summary>
    readonly (float R, float G, float B)[] _colourBadges = new (float, float, float)[8];
    readonly Dictionary<string, (ValueTuple<byte, byte, byte> Dark, ValueTuple<byte, byte, byte> Light)> _dominant = new(StringComparer.Ordinal);
    readonly Dictionary<string, float[]> _colourShares = new(StringComparer.Ordinal);
    readonly (float X, float Y, float Gloss)[] _badges = new (float, float, float)[8];
    readonly Dictionary<string, (int V, float U0, float U1, float V0, float V1)> _bodyTextures = new();
    readonly Dictionary<int, int> _artLayers = new();
    readonly LobbyLooks _looks = new();
    readonly Dictionary<Hunter, string> _romIconKeys = new();
    readonly Dictionary<string, string> _iconKeys = new(StringComparer.Ordinal);
    readonly List<WidgetTri> _bodyQuad = new();
    readonly Dictionary<string, int> _text = new();
    /// <summary>
    /// These ints, and most of the single-int fields below, start at -1.
    /// </summary>
    int _gameModeValue = -1, _arenaName = -1, _mapSize = -1;
    /// <summary>
    /// Each of these four arrays has four slots, all starting at -1.
    /// </summary>
    readonly int[] _settingLabel = { -1, -1, -1, -1 };
    readonly int[] _settingValue = { -1, -1, -1, -1 };
    readonly int[] _advanced = { -1, -1, -1, -1 };
    readonly int[] _players = { -1, -1, -1, -1 };
    int _advRadar = -1;
    int _advDamage = -1;
    int _advWeapons = -1;
    int _advFriendlyFire = -1;
    int _arenaCount = -1;
    readonly Dictionary<int, int[]> _rowValues = new();
    int _endWireless = -1;
    /// <summary>
    /// Starts at -1 and can only be set from inside this class.
    /// </summary>
    public float IntoGameDim { get; private set; } = -1f;

    int _pendingInto = -1;
    int _intoTicks = -1;
    int _licenseIconSpot = -1;

    int _previewItem = -1;
    int _previewWidget = -1;
    readonly List<WidgetTri> _pictureTris = new();
    readonly List<WidgetTri> _splitTris = new();
    int _advancedBox = -1;
    readonly List<(int Layer, MenuState State)> _covered = new();
    int _addBot = -1;
    int _addBotIcon = -1;
    int _addBotText = -1;
    int _hint = -1;
    int _illegal = -1;
    int[] _start = Array.Empty<int>();
    int _resultsMode = -1;
    int _resultsPlayer = -1;
    int _resultsPlace = -1;
    /// <summary>
    /// Four inner arrays, each null until assigned, the same as _resultValue.
    /// </summary>
    readonly int[][] _resultName = new int[4][];
    readonly int[] _resultNameString = { -1, -1, -1, -1 };
    readonly int[][] _resultValue = new int[4][];
    readonly int[] _resultHeader = { -1, -1, -1 };
    readonly Dictionary<int, int> _medal = new();
    int _lightning = -1;
    int _teamDivide = -1;
    int _crossbar = -1;
    int _topbar = -1;
    int[] _arrowsBack = Array.Empty<int>();
    int[] _arrowsMore = Array.Empty<int>();
    int _selectWhenIn = -1;
    readonly int[] _rowBar = { -1, -1, -1, -1 };
    readonly int[] _rowText = { -1, -1, -1, -1 };
    /// <summary>
    /// Starts as an empty array of LAN host entries rather than null.
    /// </summary>
    MphRecomp.Multiplayer.Net.LanHostInfo[] _rows = Array.Empty<MphRecomp.Multiplayer.Net.LanHostInfo>();
    int _addressRow = -1;
    readonly Dictionary<int, char> _keyDigits = new();  // control id to the character it types
    int _deleteCall = -1;
    int _okCall = -1;
    int _okItem = -1;
    int _okHighlight = -1;
    int[] _signals = Array.Empty<int>();
    int _sYourName = -1;
    int _sHostName = -1;
    readonly int[] _sYours = { -1, -1, -1 };
    readonly int[] _sTyped = { -1, -1, -1 };
    int _nameText = -1;
    int _namePrompt = -1;
    int _lowerItem = -1;
    int _capsItem = -1;
    int _upperItem = -1;
    int _keyMask = -1;
    int _keyDrop = -1;
    int[] _nameHide = Array.Empty<int>();
    int _sName = -1;
    int _sNoticeHead = -1;
    int _sNoticeTail = -1;
    int _sInvalidName = -1;

    string _name = "";
    HunterLicense _license = new();

    string _textStart = "";
    int _enterNext = -1;
    /// <summary>
    /// Starts at TypePage rather than -1.
    /// </summary>
    int _nameReturn = TypePage;
    int[] _cardHide = Array.Empty<int>();
    int[] _cardTabs = Array.Empty<int>();
    int[] _cardShow = Array.Empty<int>();
    int[] _rankTitle = Array.Empty<int>();
    int[] _rankStar = Array.Empty<int>();
    int[] _medals = Array.Empty<int>();
    int[] _portraits = Array.Empty<int>();
    int[] _edit = Array.Empty<int>();
    int[] _import = Array.Empty<int>();
    int _headerGold = -1;
    int _frame = -1;
    int _frameGold = -1;
    int _swirl = -1;
    int _octolith = -1;
    int _nameBlack = -1;
    int _nameGold = -1;
    int _sCardName = -1;
    int _sPoints = -1;
    int _sNext = -1;
    readonly int[] _sTitle = { -1, -1, -1 };
    readonly int[] _sNum = { -1, -1, -1 };
    readonly Dictionary<int, (Hunter Hunter, int Ids, int Rank, int Badges)[]> _hunterLocks = new();
    readonly ConcurrentQueue<Action> _licensePosted = new();  // worker actions, drained on the frame thread
    ExtraRulesBound _extraBound = new();
    int _fitBox = -1;
    readonly HashSet<int> _fitContent = new();
    MatchMusicBound _musicBound = new();
    int[] _modeDescriptions = Array.Empty<int>();
    MultiplayerMenu.ModModesBound _modBound = new();
    ResultsCopies _results8 = new();
    Seats8Bound _seats8 = new();
    SideViewBound _sideBound = new();
}
