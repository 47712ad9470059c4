// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The scene's doors and spawners, and the movie it last played (the stand-in plays none).
using MphRead.Entities;

namespace MphRead;

public partial class Scene
{
    /// <summary>Counts the movies played; the movie last played.</summary>
    public int HostMovieSerial { get; private set; }
    public Movie? HostMovie { get; private set; }

    public IEnumerable<DoorEntity> GetDoorEntities() => _entities.OfType<DoorEntity>();

    public IEnumerable<EnemySpawnEntity> GetEnemySpawnEntities() => _entities.OfType<EnemySpawnEntity>();

    public IEnumerable<FhEnemySpawnEntity> GetFhEnemySpawnEntities() => _entities.OfType<FhEnemySpawnEntity>();
}
