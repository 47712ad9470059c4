namespace MphRecomp.Input;

/// <summary>
/// The axes a pad gives, each -1 to 1 (triggers 0 to 1); a keyboard gives its movement keys as the left stick.
/// RawInput sizes its table by the member count and indexes it by the value, so the members run densely from zero.
/// </summary>
public enum RawAxis
{
    LeftX,
    LeftY,
    RightX,
    RightY,
    LeftTrigger,
    RightTrigger,
}
