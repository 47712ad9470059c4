// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A weapon's values, and the equipment a shooter fires it with (a player's, zoomed or not).
using MphRead.Entities;

namespace MphRead;

public class WeaponInfo
{
    public BeamType Beam { get; init; }
    public WeaponFlags Flags { get; init; }
    public int Damage { get; init; }
    public float Speed { get; init; }
    public float Range { get; init; }
    public float SplashRadius { get; init; }
    public int SplashDamage { get; init; }
}

public class EquipInfo
{
    public EquipInfo()
    {
    }

    public EquipInfo(WeaponInfo weapon, IReadOnlyList<BeamProjectileEntity?> beams) => (Weapon, Beams) = (weapon, beams);

    public WeaponInfo? Weapon { get; set; }
    public bool Zoomed { get; set; }
    public IReadOnlyList<BeamProjectileEntity?>? Beams { get; set; }
    public Func<int> GetAmmo { get; set; } = () => 0;
    public Action<int> SetAmmo { get; set; } = _ => { };
}

/// <summary>The game's weapon tables; the stand-in has none of their values.</summary>
public static class Weapons
{
    public static readonly IReadOnlyList<WeaponInfo> Weapons1P = [];
    public static readonly IReadOnlyList<WeaponInfo> WeaponsMP = [];
    public static readonly IReadOnlyList<WeaponInfo> EnemyWeapons = [];
    public static readonly IReadOnlyList<WeaponInfo> BossWeapons = [];
    public static readonly IReadOnlyList<WeaponInfo> GoreaWeapons = [];
    public static readonly IReadOnlyList<WeaponInfo> PlatformWeapons = [];
    public static readonly IReadOnlyList<WeaponInfo> Ricochets = [];
}

/// <summary>The weapons of enemies that fire their own shots.</summary>
public static class PirateBlaster
{
    public static readonly IReadOnlyList<WeaponInfo> All = [];
}

public static class Paralyzer
{
    public static readonly IReadOnlyList<WeaponInfo> All = [];
}

public static class HyperBeam
{
    public static readonly IReadOnlyList<WeaponInfo> All = [];
}
