namespace MphRecomp.Input;

/// <summary>How a turn of the device turns the aim: the settings' "yaw", "player", "roll" and "yaw+roll".</summary>
public enum GyroTurnAxis
{
    Yaw,
    Player,
    Roll,
    YawRoll,
}
