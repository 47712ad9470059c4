namespace MphRecomp.Frontend;

/// <summary>
/// The state an item is in. An item's state decides whether it shows and which of its looks it shows; Any stands
/// for every state in a transition (<see cref="MenuStateCode.Transition"/>). An item's Field34 holds the state it
/// starts in.
/// </summary>
public enum MenuState
{
    Hidden = 1,
    Idle = 2,
    Selected = 3,
    Focused = 4,
    Any = 7,
}

/// <summary>
/// The codes that name an item's looks (<see cref="MenuItemState.Code"/>) and the events its links wait for
/// (<see cref="MenuLink.Event"/>): a steady state's code is the state's own number, and a change from one state
/// to another has its own code, 8 and up.
/// </summary>
public static class MenuStateCode
{
    public const int Hidden = (int)MenuState.Hidden;
    public const int Idle = (int)MenuState.Idle;
    public const int Selected = (int)MenuState.Selected;
    public const int Focused = (int)MenuState.Focused;

    public static int Transition(MenuState from, MenuState to) => 8 * (int)to + (int)from;

    public static bool IsTransition(int code) => code >= 8;
}

/// <summary>The looks a key of a keypad is drawn with.</summary>
public static class MenuCell
{
    public const int Active = MenuStateCode.Idle;
    public const int FocusDns = MenuStateCode.Focused;
    public const int FocusPressed = MenuStateCode.Selected;
}

/// <summary>The DS's keys, as bits (an action's Field4 holds the keys that fire it).</summary>
[Flags]
public enum MenuKeys
{
    None = 0,
    A = 1,
    B = 2,
    Select = 4,
    Start = 8,
    Right = 16,
    Left = 32,
    Up = 64,
    Down = 128,
    R = 256,
    L = 512,
    X = 1024,
    Y = 2048,
}

/// <summary>The key a link waits for while its item is focused; None: the link waits for its event.</summary>
public enum MenuCondition
{
    None,
    Right,
    Left,
    Up,
    Down,
}

/// <summary>An item's flags.</summary>
public static class MenuFlags
{
    /// <summary>The item is never drawn.</summary>
    public const uint Hidden = 1;
}
