// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A weapon's data, and what a player has equipped.
using MphRead.Entities;

namespace MphRead;

public class WeaponInfo
{
    public BeamType Beam { get; init; }
    public WeaponFlags Flags { get; init; }
}

public class EquipInfo
{
    public WeaponInfo? Weapon { get; set; }
    public bool Zoomed { get; set; }
}
