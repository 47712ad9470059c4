namespace MphRecomp.Frontend;

/// <summary>
/// One page of the game's menus: its items in drawing order, its own actions (keys and touches that belong to no
/// item) and its timers (after Frame frames the page goes to Page).
/// </summary>
public sealed class MenuPage
{
    private List<MenuItem> _items = new();

    public int Index { get; init; }
    public uint Field0 { get; init; }
    public ushort Field14 { get; init; }
    public ushort Field16 { get; init; }
    public uint Field18 { get; init; }
    public byte Flags { get; init; }
    public byte Field1D { get; init; }
    public byte Field1E { get; init; }

    public IReadOnlyList<MenuItem> Items { get => _items; init => _items = value.ToList(); }
    public IReadOnlyList<MenuAction> Actions { get; init; } = Array.Empty<MenuAction>();
    public IReadOnlyList<(int Frame, int Page)> Timers { get; init; } = Array.Empty<(int, int)>();

    /// <summary>Appends the item make builds for the index it takes.</summary>
    public void AddItem(Func<int, MenuItem> make) => _items.Add(make(_items.Count));

    /// <summary>Puts the item make builds for that index in the place of item index.</summary>
    public void ReplaceItem(int index, Func<int, MenuItem> make) => _items[index] = make(index);
}

/// <summary>
/// An item of a page: where it is, how deep, its looks (one per state code), its links to other items and its
/// actions. Index is the item's number in the game's own page, which its sounds are kept under. Field34 is the
/// state it starts in, Field35 the screen it is on, Field30 its scale in percent, Field39 its kind and Field3A the
/// sound its row plays when focus jumps to it.
/// </summary>
public sealed record MenuItem
{
    public const byte BoxKind = 1, ConditionKind = 2;

    public int Index { get; set; }
    /// <summary>Frames after the page is entered before the item starts.</summary>
    public int Delay { get; set; }
    public uint Field18 { get; set; }
    public uint Field1C { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    /// <summary>How far the right half of the item's widget reaches further right, and its lower half further down.</summary>
    public float StretchX { get; set; }
    public float StretchDown { get; set; }
    public float Depth { get; set; }
    public uint Field2C { get; set; }
    public uint Field30 { get; set; }
    public byte Field34 { get; set; }
    public byte Field35 { get; set; }
    public uint Flags { get; set; }
    public byte Field39 { get; set; }
    public ushort Field3A { get; set; }
    public IReadOnlyList<MenuItemState> States { get; set; } = Array.Empty<MenuItemState>();
    public IReadOnlyList<MenuLink> Links { get; set; } = Array.Empty<MenuLink>();
    public IReadOnlyList<MenuAction> Actions { get; set; } = Array.Empty<MenuAction>();

    public bool IsText => States.Count > 0 && States[0].Text != null;
    /// <summary>A frame other items sit in.</summary>
    public bool IsBox => Field39 == BoxKind;
    /// <summary>A piece shown only while a condition holds, such as a row's arrows.</summary>
    public bool IsCondition => Field39 == ConditionKind;
    public int JumpSoundId => Field3A;
    public float Scale => Field30;
    public int Screen => Field35;

    /// <summary>The look with that code, or null.</summary>
    public MenuItemState? GetState(int code) => States.FirstOrDefault(s => s.Code == code);
}

/// <summary>One look of an item, for the state or change of state its Code names: a widget, or a text.</summary>
public sealed record MenuItemState
{
    public int Code { get; init; }
    public byte Kind { get; init; }
    public ushort Field2 { get; init; }
    /// <summary>The widget drawn, -1 for none.</summary>
    public int WidgetIndex { get; init; } = -1;
    public ushort WidgetFlags { get; init; }
    public MenuTextStyle? Text { get; init; }
}

/// <summary>
/// A text look: the string, its colour going from StartColor to EndColor over Duration frames (colours hold
/// 5-bit channels, alpha in the top byte, then red, green and blue), its wrap width (0: none), glyph size (0: 8)
/// and alignment (0 left, 1 right, 2 centred).
/// </summary>
public sealed record MenuTextStyle
{
    public int StringId { get; init; }
    public ushort StringField { get; init; }
    public uint StartColor { get; init; }
    public uint EndColor { get; init; }
    public int WrapWidth { get; init; }
    public int Duration { get; init; }
    public ushort Size { get; init; }
    public byte Format1 { get; init; }
    public byte Format2 { get; init; }
    public int Align { get; init; }
    public byte Flags { get; init; }
    public byte Field15 { get; init; }
    public ushort Field16 { get; init; }

    public static (int R, int G, int B, int A) Channels(uint colour) =>
        ((int)(colour >> 16) & 0xFF, (int)(colour >> 8) & 0xFF, (int)colour & 0xFF, (int)(colour >> 24) & 0xFF);
}

/// <summary>
/// What a key or a touch does: a touch action (Kind bit 0) fires inside its rectangle (RectX..RectW by RectY..RectH,
/// from the item's place), a key action (Kind bit 3) on the keys in Field4 while its item is focused. Firing puts
/// item Item in state Field2 (0: no change), makes its calls (after Delay frames) and goes to TargetPage
/// (<see cref="NoPage"/>: none).
/// </summary>
public sealed class MenuAction
{
    public const int TouchKind = 1, KeyKind = 8;
    public const ushort NoItem = 65535;
    public const byte NoPage = 255;

    public int Kind { get; init; }
    public byte Field2 { get; init; }
    public byte Flags { get; init; }
    public ushort Field4 { get; init; }
    public short RectX { get; init; }
    public short RectY { get; init; }
    public short RectW { get; init; }
    public short RectH { get; init; }
    public IReadOnlyList<(int Delay, int Call)> Calls { get; init; } = Array.Empty<(int, int)>();
    public ushort Item { get; init; } = NoItem;
    public byte TargetPage { get; init; } = NoPage;
    public byte Field17 { get; init; }
}

/// <summary>
/// When its item's state changes as Event names (or, with a Condition, when that key is pressed while the item is
/// focused), item Target is put in State.
/// </summary>
public struct MenuLink
{
    public int Event;
    public MenuCondition Condition;
    public MenuState State;
    public int Target;

    public MenuLink(int @event, MenuState state, int target) => (Event, State, Target) = (@event, state, target);
}
