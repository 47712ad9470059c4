namespace MphRecomp.Frontend;

/// <summary>What the menu engine asks of the program that runs it.</summary>
public interface IMenuHost
{
    /// <summary>A page has been entered; its items are in their first states.</summary>
    void OnPageEntered(MenuEngine menu, int page);

    /// <summary>An action of item (-1: of the page) makes a call; true when the call was taken.</summary>
    bool OnCall(MenuEngine menu, MenuAction action, int call, int item);

    /// <summary>The menu plays a sound.</summary>
    void OnSound(MenuEngine menu, int id, string why);
}

/// <summary>
/// Runs the pages of the game's menu data: a frame at a time, its items start (after their delay), change state
/// (playing the look of the change, and passing it on through their links), take keys (through the focused item's
/// links and actions, then the page's) and touches (through the actions' rectangles), and are drawn as triangles.
/// Positions are the window's pixels, x to the right and y down, the touch screen below the top one.
/// </summary>
public sealed class MenuEngine
{
    private sealed class Run
    {
        public MenuState State;
        public int Code;
        public int Since;
        public int Length;
        public bool Started;
    }

    private readonly List<Run> _runs = new();
    private readonly Dictionary<int, (float Scale, float FromX, float FromY, float Dx, float Dy)> _transforms = new();
    private readonly List<(int Frame, MenuAction Action, int Call, int Item)> _later = new();
    private readonly List<WidgetTri> _look = new();
    private bool _settled;

    public MenuEngine(MenuFile file, MenuStrings strings, UiTextureCache textures)
    {
        File = file;
        Strings = strings;
        Font = new MenuFont(textures);
        Widgets = new MenuWidgets(file, textures);
    }

    public MenuFile File { get; }
    public MenuStrings Strings { get; }
    public MenuFont Font { get; }
    public MenuWidgets Widgets { get; }
    public MenuSounds Sounds => File.Sounds;
    public IMenuHost? Host { get; set; }

    /// <summary>The page shown, null before the first is entered.</summary>
    public MenuPage? Page { get; private set; }
    /// <summary>The page the next frame goes to, -1 for none.</summary>
    public int PendingPage { get; private set; } = -1;
    /// <summary>Frames since the page was entered.</summary>
    public int PageFrame { get; private set; }

    /// <summary>Goes to the page on the next frame.</summary>
    public void GoTo(int page) => PendingPage = page;

    /// <summary>Goes to the page now.</summary>
    public void Enter(int page)
    {
        Page = File.Pages[page];
        PendingPage = -1;
        PageFrame = 0;
        _settled = false;
        _runs.Clear();
        _transforms.Clear();
        _later.Clear();
        StartItems();
        Host?.OnPageEntered(this, page);
    }

    /// <summary>Ends the page's opening: every item starts now and every change of look is over.</summary>
    public void Settle()
    {
        _settled = true;
        StartItems();
        foreach (Run run in _runs)
            run.Code = (int)run.State;
    }

    /// <summary>A page's widgets are in the menu data read at the start, so there is nothing to load ahead.</summary>
    public void Preload(int page)
    {
    }

    /// <summary>Runs one frame: the page change asked for, else the items' starts, looks, late calls and timers.</summary>
    public void Tick()
    {
        if (PendingPage >= 0)
        {
            Enter(PendingPage);
            return;
        }
        if (Page == null)
            return;
        PageFrame++;
        StartItems();
        foreach (Run run in _runs)
        {
            if (MenuStateCode.IsTransition(run.Code) && PageFrame - run.Since >= run.Length)
                run.Code = (int)run.State;
        }
        foreach (var late in _later.Where(l => l.Frame <= PageFrame).ToList())
        {
            _later.Remove(late);
            Host?.OnCall(this, late.Action, late.Call, late.Item);
        }
        foreach ((int frame, int page) in Page.Timers)
        {
            if (frame == PageFrame)
                GoTo(page);
        }
    }

    public MenuState ItemState(int item) => RunOf(item).State;

    /// <summary>The code of the look the item shows: its change of state while that plays, else its state.</summary>
    public int ItemCode(int item) => RunOf(item).Code;

    /// <summary>Whether the item's delay is over.</summary>
    public bool ItemStarted(int item) => RunOf(item).Started;

    public int FocusedItem()
    {
        for (int i = 0; i < Page!.Items.Count; i++)
        {
            if (RunOf(i).State == MenuState.Focused)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Puts the item in the state: it plays its look for the change (if it has one) and its links pass the
    /// change on. Focus moves: the item focused before goes back to Idle.
    /// </summary>
    public void SetState(int item, MenuState state)
    {
        Run run = RunOf(item);
        MenuState from = run.State;
        if (from == state)
            return;
        run.State = state;
        MenuItem it = Page!.Items[item];
        int change = new[] { MenuStateCode.Transition(from, state), MenuStateCode.Transition(MenuState.Any, state),
            MenuStateCode.Transition(from, MenuState.Any) }.FirstOrDefault(c => it.GetState(c) is { WidgetIndex: >= 0 }, -1);
        run.Code = change >= 0 ? change : (int)state;
        run.Since = PageFrame;
        run.Length = change >= 0 ? Widgets.FrameCount(it.GetState(change)!.WidgetIndex) : 0;
        if (state == MenuState.Focused)
        {
            int before = Enumerable.Range(0, Page.Items.Count).FirstOrDefault(i => i != item && RunOf(i).State == MenuState.Focused, -1);
            if (before >= 0)
                SetState(before, MenuState.Idle);
            Sound(Sounds.Item(Page.Index, it.Index).Focus, "focus");
        }
        Pass(item, from, state);
    }

    /// <summary>Fires the item's first touch action, as a touch on it would; false when it takes no touch.</summary>
    public bool TouchItem(int item)
    {
        MenuItem it = Page!.Items[item];
        MenuAction? action = it.Actions.FirstOrDefault(a => (a.Kind & MenuAction.TouchKind) != 0);
        if (!Shown(item) || action == null)
            return false;
        Fire(action, item);
        return true;
    }

    /// <summary>A key: the focused item's links and actions for it, else the page's actions.</summary>
    public bool Press(MenuKeys keys)
    {
        if (Page == null)
            return false;
        int focused = FocusedItem();
        if (focused >= 0)
        {
            MenuCondition way = keys switch
            {
                MenuKeys.Right => MenuCondition.Right,
                MenuKeys.Left => MenuCondition.Left,
                MenuKeys.Up => MenuCondition.Up,
                MenuKeys.Down => MenuCondition.Down,
                _ => MenuCondition.None,
            };
            List<MenuLink> links = Page.Items[focused].Links.Where(l => way != MenuCondition.None && l.Condition == way).ToList();
            foreach (MenuLink link in links)
                SetState(link.Target, link.State);
            MenuAction? action = Page.Items[focused].Actions.FirstOrDefault(a => Keyed(a, keys));
            if (action != null)
                Fire(action, focused);
            if (links.Count > 0 || action != null)
                return true;
        }
        MenuAction? own = Page.Actions.FirstOrDefault(a => Keyed(a, keys));
        if (own != null)
            Fire(own, -1);
        return own != null;
    }

    /// <summary>A touch at a window point: the topmost shown item's action there, else the page's.</summary>
    public bool Touch(float x, float y)
    {
        if (Page == null)
            return false;
        for (int i = Page.Items.Count - 1; i >= 0; i--)
        {
            if (!Shown(i))
                continue;
            MenuAction? action = Page.Items[i].Actions.FirstOrDefault(a => Inside(a, Page.Items[i], x, y));
            if (action != null)
            {
                Fire(action, i);
                return true;
            }
        }
        MenuAction? own = Page.Actions.FirstOrDefault(a => Inside(a, null, x, y));
        if (own != null)
            Fire(own, -1);
        return own != null;
    }

    /// <summary>Adds the page's triangles: each started, shown item's look, placed, tagged with the item and transformed.</summary>
    public void Draw(List<WidgetTri> output)
    {
        if (Page == null)
            return;
        for (int i = 0; i < Page.Items.Count; i++)
        {
            MenuItem it = Page.Items[i];
            Run run = RunOf(i);
            bool change = MenuStateCode.IsTransition(run.Code);
            if (!run.Started || (it.Flags & MenuFlags.Hidden) != 0 || run.State == MenuState.Hidden && !change)
                continue;
            MenuItemState? look = it.GetState(run.Code) ?? (change ? null : it.GetState(MenuStateCode.Idle));
            int frame = PageFrame - run.Since;
            int start = output.Count;
            if (look?.Text is { } t)
            {
                float k = t.Duration > 0 ? Math.Min(1f, frame / (float)t.Duration) : 0f;
                var (r0, g0, b0, a0) = MenuTextStyle.Channels(t.StartColor);
                var (r1, g1, b1, a1) = MenuTextStyle.Channels(t.EndColor);
                float C(int c0, int c1) => (c0 + (c1 - c0) * k) / 31f;
                Font.Emit(Strings[t.StringId], it.X, it.Y, t.Align, t.WrapWidth, t.Size != 0 ? t.Size : 8,
                    C(r0, r1), C(g0, g1), C(b0, b1), C(a0, a1), TextDepthZ(it.Depth), output);
            }
            else if (look is { WidgetIndex: >= 0 })
            {
                _look.Clear();
                Widgets.Evaluate(look.WidgetIndex, frame, !change, 1f, _look);
                if (it.StretchX != 0 || it.StretchDown != 0)
                    Stretch(_look, 0, it.StretchX, it.StretchDown);
                float scale = it.Field30 == 0 ? 1f : it.Field30 / 100f;
                foreach (WidgetTri tri in _look)
                {
                    WidgetTri placed = tri;
                    placed.A.X = it.X + tri.A.X * scale; placed.B.X = it.X + tri.B.X * scale; placed.C.X = it.X + tri.C.X * scale;
                    placed.A.Y = it.Y + tri.A.Y * scale; placed.B.Y = it.Y + tri.B.Y * scale; placed.C.Y = it.Y + tri.C.Y * scale;
                    placed.Z += it.Depth;
                    output.Add(placed);
                }
            }
            for (int k = start; k < output.Count; k++)
            {
                WidgetTri tri = output[k];
                tri.Item = i;
                output[k] = tri;
            }
            TransformTris(i, output, start);
        }
    }

    /// <summary>Draws the item scaled about (fromX, fromY) and moved by (dx, dy) until cleared.</summary>
    public void SetItemTransform(int item, float scale, float fromX, float fromY, float dx, float dy)
        => _transforms[item] = (scale, fromX, fromY, dx, dy);

    public void ClearItemTransform(int item) => _transforms.Remove(item);

    /// <summary>Applies the item's transform, if it has one, to the triangles from start on.</summary>
    public void TransformTris(int item, List<WidgetTri> tris, int start)
    {
        if (!_transforms.TryGetValue(item, out var m))
            return;
        UiVertex Move(UiVertex v)
        {
            v.X = m.FromX + (v.X - m.FromX) * m.Scale + m.Dx;
            v.Y = m.FromY + (v.Y - m.FromY) * m.Scale + m.Dy;
            return v;
        }
        for (int i = start; i < tris.Count; i++)
        {
            WidgetTri tri = tris[i];
            tri.A = Move(tri.A);
            tri.B = Move(tri.B);
            tri.C = Move(tri.C);
            tris[i] = tri;
        }
    }

    /// <summary>The depth an item's text is drawn at: just in front of the item's widgets.</summary>
    public static float TextDepthZ(float depth) => depth + 0.5f;

    /// <summary>Stretches the triangles from start on: corners right of their middle move stretchX right, corners
    /// below it stretchDown down.</summary>
    public static void Stretch(List<WidgetTri> tris, int start, float stretchX, float stretchDown)
    {
        if (start >= tris.Count)
            return;
        IEnumerable<UiVertex> corners = tris.Skip(start).SelectMany(t => new[] { t.A, t.B, t.C });
        float midX = (corners.Min(v => v.X) + corners.Max(v => v.X)) / 2f;
        float midY = (corners.Min(v => v.Y) + corners.Max(v => v.Y)) / 2f;
        UiVertex Move(UiVertex v)
        {
            if (v.X > midX)
                v.X += stretchX;
            if (v.Y > midY)
                v.Y += stretchDown;
            return v;
        }
        for (int i = start; i < tris.Count; i++)
        {
            WidgetTri tri = tris[i];
            tri.A = Move(tri.A);
            tri.B = Move(tri.B);
            tri.C = Move(tri.C);
            tris[i] = tri;
        }
    }

    /// <summary>A touch action's rectangle in the window: its edges from the item's place (from the window's
    /// corner for the page's own actions). False for an action that takes no touch.</summary>
    public static bool TryRect(MenuAction action, MenuItem? item, out float left, out float top, out float right, out float bottom)
    {
        float x = item?.X ?? 0f, y = item?.Y ?? 0f;
        left = x + action.RectX;
        top = y + action.RectY;
        right = x + action.RectW;
        bottom = y + action.RectH;
        return (action.Kind & MenuAction.TouchKind) != 0 && right > left && bottom > top;
    }

    private static bool Keyed(MenuAction action, MenuKeys keys) =>
        (action.Kind & MenuAction.KeyKind) != 0 && (action.Field4 & (int)keys) != 0;

    private static bool Inside(MenuAction action, MenuItem? item, float x, float y) =>
        TryRect(action, item, out float left, out float top, out float right, out float bottom)
        && x >= left && x < right && y >= top && y < bottom;

    private bool Shown(int item) =>
        RunOf(item) is { Started: true, State: not MenuState.Hidden } && (Page!.Items[item].Flags & MenuFlags.Hidden) == 0;

    /// <summary>Fires an action of the item (-1: of the page): its item's state, its calls, its page.</summary>
    private void Fire(MenuAction action, int item)
    {
        if (item >= 0)
            Sound(Sounds.Item(Page!.Index, Page.Items[item].Index).Press, "press");
        if (action.Item != MenuAction.NoItem && action.Field2 != 0 && action.Item < Page!.Items.Count)
            SetState(action.Item, (MenuState)action.Field2);
        foreach ((int delay, int call) in action.Calls)
        {
            if (delay > 0)
                _later.Add((PageFrame + delay, action, call, item));
            else
                Host?.OnCall(this, action, call, item);
        }
        if (action.TargetPage != MenuAction.NoPage && PendingPage < 0)
            GoTo(action.TargetPage);
    }

    /// <summary>Passes an item's change of state on through its links.</summary>
    private void Pass(int item, MenuState from, MenuState to)
    {
        int[] events = [MenuStateCode.Transition(from, to), MenuStateCode.Transition(MenuState.Any, to),
            MenuStateCode.Transition(from, MenuState.Any), (int)to];
        foreach (MenuLink link in Page!.Items[item].Links.Where(l => l.Condition == MenuCondition.None && events.Contains(l.Event)).ToList())
        {
            if (link.Target >= 0 && link.Target < Page.Items.Count)
                SetState(link.Target, link.State);
        }
    }

    /// <summary>Starts the items whose delay is over, passing their first state on.</summary>
    private void StartItems()
    {
        for (int i = 0; i < Page!.Items.Count; i++)
        {
            Run run = RunOf(i);
            if (run.Started || !_settled && PageFrame < Page.Items[i].Delay)
                continue;
            run.Started = true;
            Pass(i, MenuState.Any, run.State);
        }
    }

    private void Sound(int id, string why)
    {
        if (id > 0)
            Host?.OnSound(this, id, why);
    }

    /// <summary>The item's running state; items the page has gained since it was entered begin in their Field34 state.</summary>
    private Run RunOf(int item)
    {
        while (_runs.Count <= item)
        {
            MenuState first = (MenuState)Page!.Items[_runs.Count].Field34;
            _runs.Add(new Run { State = first, Code = (int)first });
        }
        return _runs[item];
    }
}

/// <summary>
/// The widgets of the menu data, drawn as triangles in the item's own place. A widget's model and animation are the
/// renderer's: here every frame of a widget is its box.
/// </summary>
public sealed class MenuWidgets
{
    private readonly MenuFile _file;

    public MenuWidgets(MenuFile file, UiTextureCache textures) => (_file, Textures) = (file, textures);

    /// <summary>The textures the menus draw with.</summary>
    public UiTextureCache Textures { get; }

    public int FrameCount(int widget) => _file.Widgets[widget].Frames;

    /// <summary>Adds the widget's triangles at a frame of its animation (looping when enabled, else holding its last
    /// frame), at that alpha; here every frame is the widget's box.</summary>
    public void Evaluate(int widget, int frame, bool enabled, float alpha, List<WidgetTri> output)
    {
        MenuWidget w = _file.Widgets[widget];
        if (w.X1 <= w.X0 || w.Y1 <= w.Y0)
            return;
        var p0 = new UiVertex(w.X0, w.Y0, 0, 0, 1, 1, 1, alpha);
        var p1 = new UiVertex(w.X1, w.Y0, 1, 0, 1, 1, 1, alpha);
        var p2 = new UiVertex(w.X1, w.Y1, 1, 1, 1, 1, 1, alpha);
        var p3 = new UiVertex(w.X0, w.Y1, 0, 1, 1, 1, 1, alpha);
        output.Add(new WidgetTri { A = p0, B = p1, C = p2, TextureId = -1, Item = -1 });
        output.Add(new WidgetTri { A = p0, B = p2, C = p3, TextureId = -1, Item = -1 });
    }
}
