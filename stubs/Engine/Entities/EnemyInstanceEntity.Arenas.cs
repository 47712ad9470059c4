// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. What the arena's own enemy instances (crates, breakables, turrets, pillars, the gate and the crane) build on
// beside the campaign's (EnemyInstanceEntity.Campaign.cs): their draw hook, how each beam hurts them, collision slots,
// their sounds and messages. The stand-in draws, hears and collides with nothing.
using MphRead.Formats.Collision;
using OpenTK.Mathematics;

namespace MphRead.Entities;

/// <summary>An entity the bots treat as a breakable in their way.</summary>
public interface IBotBreakable
{
}

/// <summary>Where an entity's sounds play from; the stand-in plays none.</summary>
public class SoundSource
{
    public void PlaySfx(int id, bool loop, bool noUpdate, float recency, bool sourceOnly, bool cancellable, float amountA,
        float amountB)
    {
    }
}

public partial class EnemyInstanceEntity
{
    protected readonly SoundSource _soundSource = new();

    public Effectiveness[] BeamEffectiveness { get; } = new Effectiveness[9];
    /// <summary>The collision slots the entity carries, and what each is placed by.</summary>
    public EntityCollision?[] EntityCollision { get; } = new EntityCollision?[2];

    protected virtual bool EnemyGetDrawInfo() => false;

    /// <summary>A message sent to the entity.</summary>
    public virtual void HandleMessage(MessageInfo info)
    {
    }

    /// <summary>Puts a collision shape in a slot; the farthest point of the shape is its reach.</summary>
    public void SetCollision(CollisionInstance collision, int slot = 0, EntityBase? entity = null)
    {
        float reach = collision.Info is MphCollisionInfo info && info.Points.Count > 0 ? info.Points.Max(p => p.Length) : 0;
        EntityCollision[slot] = new EntityCollision(collision, entity ?? this, reach);
    }

    /// <summary>Moves a slot's shape; the stand-in's shapes are hit by nothing, so where they are is not kept.</summary>
    public void UpdateCollisionTransform(int slot, Matrix4 transform)
    {
    }

    public void UpdateLinkedInverse(int slot)
    {
    }
}
