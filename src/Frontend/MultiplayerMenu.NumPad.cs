using System.Collections.Generic;
using System.Linq;
using MphRead;

namespace MphRecomp.Frontend;

public sealed partial class MultiplayerMenu
{
    // Tapping a rule's number can open a keypad in a popup, built from the
    // address page's own number keys: the rule's name and value range as the
    // question, the keys, and the typed value in a framed field. '.' borrows the
    // '2' key moved down to the '0' row, and '<' is the page's back button.
    // Confirming takes the typed value, clamped to the rule's range.

    private List<PadKey> _padKeys = new();

    /// <summary>The pad's laid-out bounds, read off its own sprites.</summary>
    private (float MinX, float MinY, float MaxX, float MaxY) _padBounds;

    /// <summary>Reads the address page's number keys into the keypad. Leaves it empty
    /// when the page lacks them, so no keypad opens.</summary>
    private void BindValuePad(MenuFile file, MenuStrings strings)
    {
        _padKeys.Clear();
        _padBounds = default;
        // Without the address page the pad stays empty.
        if (file.Pages.Count <= AddressPage)
            return;
        var q = new PadBinder { strings = strings, file = file, rom = file.Pages[AddressPage] };
        var address = q.rom;
        int[] pad = Enumerable.Range(0, address.Items.Count).Where(q.IsNumberKey).ToArray();
        int[] label = Enumerable.Range(0, address.Items.Count).Where(q.IsDigitLabel).ToArray();
        int bar = FindItem(address, q.IsPadBackKey);
        // Unless the exact key count, label count and back button are all found, the pad stays
        // empty and no keypad opens.
        if (pad.Length != 10 || label.Length != 10 || bar < 0)
            return;
        // Rank the keys and their labels into rows and columns, so each key finds
        // the label drawn on it.
        q.keyRow = Ranks(pad.Select(q.KeyRowY), descending: true);
        q.keyCol = Ranks(pad.Select(q.KeyColX), descending: false);
        q.digitRow = Ranks(label.Select(q.LabelRowY), descending: true);
        q.digitCol = Ranks(label.Select(q.LabelColX), descending: false);
        var byDigit = new Dictionary<char, PadKey>();
        for (int k = 0; k < pad.Length; k++)
        {
            // Keys are matched to labels by equal row and column rank, not by exact position. A
            // key with no label aborts the bind. Since _padKeys is only filled at the end, it
            // stays empty.
            var row = Enumerable.Range(0, label.Length).FirstOrDefault(new PadKeyMatcher { k = k, padBinder = q }.IsLabelOnKey, -1);
            if (row < 0)
                return;
            var text = address.Items[label[row]];
            // A repeated digit overwrites the earlier one, and the count check below rejects the
            // result.
            byDigit[q.LabelText(text)[0]] = new PadKey { Label = q.LabelText(text)[0], Key = address.Items[pad[k]], Text = text };
        }
        if (byDigit.Count != 10)
            return;
        var zero = byDigit['0'];
        // The '.' key borrows the '2' key's sprite and label cell, moved down to
        // the '0' row; the '<' key is the address page's back button.
        var full = new List<PadKey>(byDigit.Values);
        var dot = byDigit['2'];
        // Dy moves the borrowed '2' sprite onto the '0' row, and TextDy moves its label the same
        // way.
        full.Add(new PadKey { Label = '.', Key = dot.Key, Dy = zero.Key.Y - dot.Key.Y, Text = dot.Text, TextDy = zero.Text.Y - dot.Text.Y });
        // '<' has no Text, so only its sprite draws.
        full.Add(new PadKey { Label = '<', Key = address.Items[bar] });
        _padKeys.AddRange(full);
    }

    /// <summary>Emits one keypad key: its idle or lit sprite, or its label text,
    /// at the key's own page position.</summary>
    private static void PadKeyTris(MenuEngine menu, PadKey k, bool lit, float alpha, List<WidgetTri> output, bool text)
    {
        if (!text)
        {
            // A lit key prefers the pressed state, then the focused one. Any key falls back to its
            // active state.
            var drawn = (lit ? k.Key.GetState(MenuCell.FocusPressed) ?? k.Key.GetState(MenuCell.FocusDns) : null)
                ?? k.Key.GetState(MenuCell.Active);
            if (drawn == null || drawn.WidgetIndex < 0)
                return;
            // The key's own widgets, stretched as the page stretches them.
            var layer = new List<WidgetTri>();
            // Each key is evaluated into its own list, so the stretch and shift below touch only
            // that key.
            menu.Widgets.Evaluate(drawn.WidgetIndex, frame: 0, enabled: true, alpha, layer);
            if (k.Key.StretchX != 0f || k.Key.StretchDown != 0f)
                MenuEngine.Stretch(layer, 0, k.Key.StretchX, k.Key.StretchDown);
            // Placed at the key's own page position.
            Shift(layer, k.Key.X, k.Key.Y + k.Dy);
            output.AddRange(layer);
        }
        else
        {
            var cell = k.Text?.GetState(MenuCell.Active)?.Text;
            if (cell == null)
                return;
            // The digit's own text, in its cell's style; backspace has none.
            var (r, g, b, a) = MenuTextStyle.Channels(cell.StartColor);
            int before = output.Count;
            // A text size of 0 falls back to 8.
            menu.Font.Emit(k.Label.ToString(), k.Text.X, k.Text.Y + k.TextDy, cell.Align, cell.WrapWidth,
                cell.Size != 0 ? cell.Size : 8, r / 31f, g / 31f, b / 31f, a / 31f * alpha,
                MenuEngine.TextDepthZ(k.Text.Depth), output);
            // Glyphs are taken off item layers, as Shift does for the sprites.
            for (int q = before; q < output.Count; q++)
            {
                var t = output[q];
                t.Item = -1;
                output[q] = t;
            }
        }
    }

    /// <summary>Moves every triangle from <paramref name="from"/> on and takes it off any item layer.</summary>
    private static void Shift(List<WidgetTri> tris, float dx, float dy, int from = 0)
    {
        // Starting at "from" lets a caller move only what it just appended.
        for (int i = from; i < tris.Count; i++)
        {
            var t = tris[i];
            t.A.X += dx; t.B.X += dx; t.C.X += dx;
            t.A.Y += dy; t.B.Y += dy; t.C.Y += dy;
            t.Item = -1;
            tris[i] = t;
        }
    }

    private static (float MinX, float MinY, float MaxX, float MaxY) Bounds(List<WidgetTri> tris, int from = 0)
    {
        // An empty range returns an inverted box (Min above Max). Callers test MaxX > MinX to
        // catch it.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = from; i < tris.Count; i++)
            foreach (var v in new[] { tris[i].A, tris[i].B, tris[i].C })
            {
                minX = System.MathF.Min(minX, v.X);
                maxX = System.MathF.Max(maxX, v.X);
                minY = System.MathF.Min(minY, v.Y);
                maxY = System.MathF.Max(maxY, v.Y);
            }
        return (minX, minY, maxX, maxY);
    }

    /// <summary>Measures each key's idle sprite, for touch, and the whole pad's bounds.
    /// False when any key draws nothing, so no keypad opens.</summary>
    private bool PadLayout(MenuEngine menu)
    {
        if (_padKeys.Count != 12)
            return false;
        // Measured once and kept. BindValuePad resets the bounds, so a rebind measures again.
        if (_padBounds.MaxX > _padBounds.MinX)
            return true;
        var tris = new List<WidgetTri>();
        foreach (var k in _padKeys)
        {
            int mark = tris.Count;
            PadKeyTris(menu, k, lit: false, 1f, tris, text: false);
            // A key that draws nothing means no keypad at all.
            if (tris.Count == mark)
                return false;
            // Rect is in the pad's own page coordinates. PadTouch maps taps back into them.
            k.Rect = Bounds(tris, mark);
        }
        // The label text counts toward the pad's bounds too.
        foreach (var k in _padKeys)
            PadKeyTris(menu, k, lit: false, 1f, tris, text: true);
        _padBounds = Bounds(tris);
        return _padBounds.MaxX > _padBounds.MinX;
    }

    /// <summary>Draws the keypad into the popup body at (bx, by), and the typed value
    /// in a framed field on the popup's strip.</summary>
    private void DrawPad(MenuEngine menu, List<WidgetTri> output, int bx, int by, (int MinX, int MaxY, int MaxX, int MinY) strip)
    {
        var en = _valEdit;
        if (en == null)
            return;
        en.Tick++;
        // LitTicks counts down once per draw. Set to 6, a tapped key stays lit for six draws and
        // then unlights.
        if (en.LitTicks > 0 && --en.LitTicks == 0)
            en.Lit = -1;
        // Every key's sprite first, then every label, so no sprite covers a label.
        float ox = bx - _padBounds.MinX, oy = -by - _padBounds.MaxY;
        // Pass 0 draws the sprites and pass 1 the labels.
        for (int pass = 0; pass < 2; pass++)
            for (int k = 0; k < _padKeys.Count; k++)
            {
                int mark = output.Count;
                PadKeyTris(menu, _padKeys[k], lit: k == en.Lit,
                    alpha: PadKeyUsable(en, _padKeys[k]) ? 1f : 0.35f, output, text: pass == 1);
                // This moves the pad's top-left bound to (bx, -by) in the popup body.
                Shift(output, ox, oy, mark);
            }
        // The typed value in its framed field.
        float fx = (strip.MinX + strip.MaxX) / 2f, fy = -(strip.MaxY + 7f + 1f);
        float minX = strip.MinX + 6, maxX = strip.MaxX - 6;
        Fill(output, -1, minX, fy + 7f, maxX, fy - 7f, 255, 220, 90);
        Fill(output, -1, minX + 0.7f, fy + 7f - 0.7f, maxX - 0.7f, fy - 7f + 0.7f, 6, 4, 2);
        DrawField(menu, output, -1, en, fx, fy, 4.5f, 0.9f, maxX - minX - 4f);
    }

    /// <summary>The decimal point is only for the time goal, which is typed in minutes.</summary>
    private static bool PadKeyUsable(MultiplayerMenu.ValueEdit e, PadKey k)
        => k.Label != '.' || e.Rule == Rule.TimeGoal;

    private void PadTouch(MenuEngine menu, float x, float y)
    {
        var en = _valEdit;
        if (en == null)
            return;
        // This undoes DrawPad's offset, taking a body-relative tap into the coordinates each key's
        // Rect uses.
        float bx = x + _padBounds.MinX, py = _padBounds.MaxY - y;
        for (int k = 0; k < _padKeys.Count; k++)
        {
            var key = _padKeys[k];
            if (bx < key.Rect.MinX || bx > key.Rect.MaxX || py < key.Rect.MinY || py > key.Rect.MaxY
                || !PadKeyUsable(en, key))
                continue;
            if (key.Label == '<')
                EditBackspace();
            else
                EditType(key.Label);
            en.Lit = k;
            en.LitTicks = 6;
            // The address page's own press sound for that key is used, or 4 when it has none.
            int press = menu.Sounds.Item(AddressPage, key.Key.Index).Item1;
            Sound(menu, press != 0 ? press : 4, "rule value pad key");
            return;
        }
    }

    // Typing a rule's value: the time limit, the time goal, or the mode's goal.

    /// <summary>The first six rules hold numbers.</summary>
    private static bool IsNumeric(Rule rule) => rule >= 0 && (int)rule <= 5;

    /// <summary>The lowest and highest value a rule takes, from its own table.</summary>
    private static (int Min, int Max) ValueRange(Rule rule)
    {
        // The range is the first and last entry of each table, so the tables must run in ascending
        // order.
        if (rule == Rule.TimeLimit)
            return (TimeLimitMinutes[0], TimeLimitMinutes[^1]);
        if (rule == Rule.TimeGoal)
            return (TimeGoalSeconds[0], TimeGoalSeconds[^1]);
        int[] table = GoalTable(rule);
        return (table[0], table[^1]);
    }

    private string ValueText(Rule rule, int v)
        => rule == Rule.TimeGoal ? Minutes(v) : v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Parses typed text into a rule value, clamped to its range; the time
    /// goal is typed in minutes to a tenth and kept in seconds.</summary>
    private static bool TryValue(Rule rule, string text, out int value)
    {
        value = 0;
        var (min, max) = ValueRange(rule);
        if (rule == Rule.TimeGoal)
        {
            // Only digits and a point are accepted. Signs, spaces and group separators fail to
            // parse.
            if (!double.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out double minutes))
                return false;
            // Minutes are rounded to tenths, and each tenth is 6 seconds. For example, 2.5 gives
            // 25 * 6 = 150 s. Math.Round rounds halves to even, so 2.25 gives 22 tenths, which is
            // 132 s.
            value = System.Math.Clamp((int)System.Math.Round(minutes * 10d) * 6, min, max);
            return true;
        }
        // Only digits are accepted. Empty text, a sign, or a value past int's range fails.
        if (!int.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int typed))
            return false;
        value = System.Math.Clamp(typed, min, max);
        return true;
    }

    /// <summary>True while a value edit is open on its page (and its popup, if any).</summary>
    private bool EditLive(MenuEngine menu)
    {
        if (_valEdit == null) return false;
        // Leaving the page, a pending page change, or the advanced view ends the edit and closes
        // its popup.
        if (menu.Page?.Index != _valEdit.Page || menu.PendingPage != -1 || AdvancedOpen(menu))
        {
            if (_valEdit.InPopup && Popup?.IsOpen == true)
                Popup.Close();
            _valEdit = null;
            return false;
        }
        // The popup closing by any other path ends the edit too.
        if (_valEdit.InPopup && Popup?.IsOpen != true)
        {
            _valEdit = null;   // the popup closed under it
            return false;
        }
        return true;
    }

    public bool Editing(MenuEngine menu) => EditLive(menu);

    /// <summary>Starts typing a rule's value, from its current value or from a first
    /// key; with the keypad available, it opens in a popup.</summary>
    private void StartEdit(MenuEngine menu, Rule rule, float rowY, char first = '\0')
    {
        if (menu.Page == null || !_artLayers.TryGetValue(menu.Page.Index, out int layer))
            return;
        _valEdit = new ValueEdit
        {
            Rule = rule,
            Page = menu.Page.Index,
            Layer = layer,
            RowY = rowY,
            Text = first == '\0' ? RuleValue(rule) : first.ToString(),
            Fresh = first == '\0',
        };
        // Without a popup or a usable keypad, the edit stays inline and _valEdit is still set.
        if (NumpadPopup && Popup != null && PadLayout(menu))
        {
            var mode = Modes.FirstOrDefault(m => m.Page == menu.Page.Index);
            // With no mode on this page the name is empty. Label line breaks are flattened so the
            // name fits one line.
            string name = mode == null ? "" : RuleLabels(mode)[System.Array.IndexOf(mode.Rules, rule)].Replace('\n', ' ');
            var (min, max) = ValueRange(rule);
            var edit = _valEdit;
            edit.InPopup = true;
            Popup.Ask($"{name}\n{ValueText(rule, min)} - {ValueText(rule, max)}", new MenuPopup.Body
            {
                Width = (int)System.MathF.Ceiling(_padBounds.MaxX - _padBounds.MinX),
                Height = (int)System.MathF.Ceiling(_padBounds.MaxY - _padBounds.MinY),
                Draw = (tris, _, bx, by, strip) => DrawPad(menu, tris, bx, by, strip),
                Touch = (x, y) => PadTouch(menu, x, y),
            }, yes =>
            {
                // An answer for an edit that has since been replaced is ignored.
                if (!ReferenceEquals(_valEdit, edit))
                    return;
                if (yes)
                    CommitEdit(menu, sound: false);
                else
                    _valEdit = null;
            });
        }
        Sound(menu, 4, "rule value edit");
    }

    /// <summary>Takes the typed value into the setup when it parses and differs.</summary>
    private void CommitEdit(MenuEngine menu, bool sound = true)
    {
        var edit = _valEdit!;
        // The edit ends before parsing, so text that fails to parse is simply discarded.
        _valEdit = null;
        // The comparison uses the displayed text. A clamped value that shows the same as now
        // leaves the setup untouched and logs nothing.
        if (TryValue(edit.Rule, edit.Text, out int value) && ValueText(edit.Rule, value) != RuleValue(edit.Rule))
        {
            if (edit.Rule == Rule.TimeLimit)
                _setup.TimeLimit = value;
            else if (edit.Rule == Rule.TimeGoal)
                _setup.TimeGoal = value;
            else
                _setup.Goal = value;
            Log?.Invoke($"multiplayer: typed {edit.Rule} = {value}");
            FillStrings();
        }
        if (sound)
            Sound(menu, 4, "rule value set");
    }

    private void CancelEdit(MenuEngine menu)
    {
        _valEdit = null;
        Sound(menu, 16412, "rule value cancelled");
    }
}
