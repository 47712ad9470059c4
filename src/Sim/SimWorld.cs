namespace MphRecomp.Sim;

/// <summary>The entities mods spawn, each with its own id (from 1 up).</summary>
public sealed class SimWorld
{
    private readonly List<KinematicEntity> _entities = new();

    public KinematicEntity Spawn(KinematicEntity entity)
    {
        entity.Id = _entities.Count + 1;
        _entities.Add(entity);
        return entity;
    }
}
