// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
namespace MphRead.Entities;

public class PlayerEntity
{
    public const int MaxPlayers = 8;

    public static bool HostZoomReadyIcon;

    public float HostMovePush = 1f;
    public bool HostMoveAnalog;
    public float HostMoveRight;
    public float HostMoveForward;
}
