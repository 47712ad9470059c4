// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. An entity's collision as a query reports it; the stand-in's queries hit nothing, so it makes none.
using MphRead.Formats.Collision;

namespace MphRead.Entities;

public class EntityCollision
{
    public EntityCollision(CollisionInstance collision, EntityBase? entity, float maxDistance)
        => (Collision, Entity, MaxDistance) = (collision, entity, maxDistance);

    public CollisionInstance Collision { get; }
    public EntityBase? Entity { get; }
    public float MaxDistance { get; }
}
