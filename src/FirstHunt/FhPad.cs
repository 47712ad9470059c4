namespace MphRecomp.FirstHunt;

/// <summary>The pad presses the menus take, several at once.</summary>
[Flags]
public enum FhPad
{
    Back = 1,
    Confirm = 1 << 1,
    Up = 1 << 2,
    Down = 1 << 3,
    Left = 1 << 4,
    Right = 1 << 5,
}
