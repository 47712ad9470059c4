namespace MphRecomp.Input;

/// <summary>
/// The buttons a pad and a keyboard give, by their place on a pad. RawInput sizes its table by the member count and
/// indexes it by the value, so the members run densely from zero.
/// </summary>
public enum RawButton
{
    A,
    B,
    X,
    Y,
    L,
    R,
    ZL,
    ZR,
    Start,
    Select,
    Up,
    Down,
    Left,
    Right,
    LeftStick,
    RightStick,
}
