// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The spawners that own enemies, in the game's rooms and in First Hunt's.
namespace MphRead.Entities;

public partial class EnemySpawnEntity : EntityBase
{
    protected EnemySpawnEntity() : base(EntityType.EnemySpawn)
    {
    }
}

public partial class FhEnemySpawnEntity : EntityBase
{
    protected FhEnemySpawnEntity() : base(EntityType.FhEnemySpawn)
    {
    }
}
