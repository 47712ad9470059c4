// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The stand-in deals no damage, so it never calls these hooks.
namespace MphRead.Entities;

public partial class PlayerEntity
{
    /// <summary>Called as the main player kills another, with the kill's damage flags and the beam it was dealt by.</summary>
    public static Action<DamageFlags, BeamType>? HostLicenseKill;
    /// <summary>Called as the main player's kill streak ends (they die).</summary>
    public static Action? HostLicenseStreakEnd;
}
