namespace MphRecomp.Frontend;

/// <summary>
/// The menus' pop-up on the touch screen: a question (YES / NO), a notice (OK), a wait that ends by itself or one
/// its owner ends (STOP asks it to), with
/// an optional body of the asker's own between the text and the buttons. A (or YES) answers yes, B (or NO) no,
/// left and right step the body; while it is open it takes every key and touch.
/// </summary>
public sealed class MenuPopup
{
    /// <summary>The asker's part of a pop-up: its size, and how it draws, takes touches (from its own corner) and steps.</summary>
    public sealed class Body
    {
        public int Width { get; init; }
        public int Height { get; init; }
        /// <summary>Draws at (x, y) into the triangles; the last argument is its rectangle (left, bottom, right, top).</summary>
        public Action<List<WidgetTri>, MenuFont, int, int, (int, int, int, int)>? Draw { get; init; }
        public Action<float, float>? Touch { get; init; }
        public Action<int>? Step { get; init; }
    }

    private const int Left = 24, Top = 216, Right = 232, Bottom = 360, TextTop = 224, ButtonTop = 336, ButtonBottom = 352;
    private const float Depth = 100f;

    private Body? _body;
    private Action<bool>? _answer;
    private Action? _done;
    private Action? _cancel;
    private int _busy;

    /// <summary>The pop-up's text, null while it is closed.</summary>
    public string? Text { get; private set; }
    public bool IsOpen => Text != null;
    /// <summary>The buttons shown: "YES NO", "OK", "STOP", or "" while waiting.</summary>
    public string Buttons => _cancel != null ? "STOP" : _busy > 0 ? "" : _answer != null ? "YES NO" : "OK";
    /// <summary>Plays a sound for a body.</summary>
    public Action<int, string>? Sound { get; set; }
    /// <summary>The text's colour (5-bit channels, alpha in the top byte, then red, green and blue).</summary>
    public uint TextColour { get; set; } = 0x1F1F1F1F;

    public void Ask(string question, Action<bool> answer) => Ask(question, null, answer);

    public void Ask(string question, Body? body, Action<bool> answer)
    {
        Open(question, body);
        _answer = answer;
    }

    public void Inform(string text, Action? done = null)
    {
        Open(text, null);
        _done = done;
    }

    /// <summary>Shows the text for that many frames, then closes and calls done.</summary>
    public void Busy(string text, int frames, Action done)
    {
        Open(text, null);
        _busy = frames;
        _done = done;
    }

    /// <summary>Shows the text until the owner closes it or opens another; STOP calls cancel.</summary>
    public void BusyCancel(string text, Action cancel)
    {
        Open(text, null);
        _cancel = cancel;
    }

    /// <summary>Changes the open pop-up's text.</summary>
    public void SetText(string text)
    {
        if (IsOpen)
            Text = text;
    }

    /// <summary>Closes without an answer.</summary>
    public void Close()
    {
        Text = null;
        _body = null;
        _answer = null;
        _done = null;
        _cancel = null;
        _busy = 0;
    }

    public bool Holds(Body body) => IsOpen && ReferenceEquals(_body, body);

    public void Tick()
    {
        if (_busy > 0 && --_busy == 0)
            Finish(true);
    }

    public bool Press(MenuKeys keys)
    {
        if (!IsOpen)
            return false;
        if (_busy > 0)
            return true;
        if (_cancel != null)
        {
            if ((keys & (MenuKeys.A | MenuKeys.B)) != 0)
                _cancel();
            return true;
        }
        if ((keys & MenuKeys.A) != 0)
            Finish(true);
        else if ((keys & MenuKeys.B) != 0)
            Finish(false);
        else if ((keys & (MenuKeys.Left | MenuKeys.Right)) != 0)
            _body?.Step?.Invoke((keys & MenuKeys.Left) != 0 ? -1 : 1);
        return true;
    }

    public bool Touch(float x, float y)
    {
        if (!IsOpen)
            return false;
        if (_busy > 0)
            return true;
        (int bx, int by) = BodyAt();
        if (_body != null && x >= bx && x < bx + _body.Width && y >= by && y < by + _body.Height)
            _body.Touch?.Invoke(x - bx, y - by);
        else if (y >= ButtonTop && y < ButtonBottom)
        {
            if (_cancel != null && x >= 88 && x < 168)
                _cancel();
            else if (_answer == null && x >= 88 && x < 168)
                Finish(true);
            else if (_answer != null && x >= 40 && x < 120)
                Finish(true);
            else if (_answer != null && x >= 136 && x < 216)
                Finish(false);
        }
        return true;
    }

    /// <summary>Adds the pop-up's triangles: its box, text, body and buttons.</summary>
    public void Draw(List<WidgetTri> tris, MenuFont font)
    {
        if (!IsOpen)
            return;
        var (r, g, b, a) = MenuTextStyle.Channels(TextColour);
        Box(tris, Left, Top, Right, Bottom, 0f, 0.75f);
        font.Emit(Text!, 128, TextTop, 2, Right - Left - 16, 8, r / 31f, g / 31f, b / 31f, a / 31f, Depth + 1, tris);
        if (_body != null)
        {
            (int bx, int by) = BodyAt();
            _body.Draw?.Invoke(tris, font, bx, by, (bx, by + _body.Height, bx + _body.Width, by));
        }
        foreach ((string label, int x0) in Buttons.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Zip(_answer == null ? new[] { 88 } : new[] { 40, 136 }))
        {
            Box(tris, x0, ButtonTop, x0 + 80, ButtonBottom, 0.3f, 1f);
            font.Emit(label, x0 + 40, ButtonTop + 4, 2, 0, 8, r / 31f, g / 31f, b / 31f, a / 31f, Depth + 1, tris);
        }
    }

    private void Open(string text, Body? body)
    {
        Close();
        Text = text;
        _body = body;
    }

    /// <summary>The body's corner: centred, under the text.</summary>
    private (int X, int Y) BodyAt() => (128 - (_body?.Width ?? 0) / 2, TextTop + Text!.Split('\n').Length * 10 + 4);

    private void Finish(bool yes)
    {
        Action<bool>? answer = _answer;
        Action? done = _done;
        Close();
        if (answer != null)
            answer(yes);
        else
            done?.Invoke();
    }

    private static void Box(List<WidgetTri> tris, float x0, float y0, float x1, float y1, float grey, float alpha)
    {
        var p0 = new UiVertex(x0, y0, 0, 0, grey, grey, grey, alpha);
        var p1 = new UiVertex(x1, y0, 1, 0, grey, grey, grey, alpha);
        var p2 = new UiVertex(x1, y1, 1, 1, grey, grey, grey, alpha);
        var p3 = new UiVertex(x0, y1, 0, 1, grey, grey, grey, alpha);
        tris.Add(new WidgetTri { A = p0, B = p1, C = p2, Z = Depth, TextureId = -1, Item = -1 });
        tris.Add(new WidgetTri { A = p0, B = p2, C = p3, Z = Depth, TextureId = -1, Item = -1 });
    }
}
