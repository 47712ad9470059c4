// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A dropped pickup's time left.
namespace MphRead.Entities;

public partial class ItemInstanceEntity
{
    /// <summary>Frames until a dropped pickup goes away; zero for one that stays.</summary>
    public int DespawnTimer { get; set; }

    public override bool Process() => DespawnTimer <= 0 || --DespawnTimer > 0;
}
