// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. What a replay's seek clears of the engine's entities between matches.
namespace MphRead.Entities;

public partial class BeamProjectileEntity
{
    /// <summary>The equipment every ricochet is fired with; a replay's seek clears what it last held.</summary>
    private static readonly EquipInfo _ricochetEquip = new();
}
