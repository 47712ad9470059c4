// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. What the arena's own enemy instances (crates, breakables, turrets, pillars, the gate and the crane) build on:
// their set-up and frame hooks, flags, hurt volume, collision slots, the damage the engine deals them and their
// messages. The stand-in draws, hears and collides with nothing.
using MphRead.Formats.Collision;
using MphRead.Formats.Culling;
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
    protected float _boundingRadius;
    protected CollisionVolume _hurtVolume;
    protected CollisionVolume _hurtVolumeInit;
    protected int _timeSinceDamage = 510;
    protected readonly SoundSource _soundSource = new();

    public EnemyFlags Flags { get; set; }
    public Matrix4 Transform { get; set; } = Matrix4.Identity;
    public Effectiveness[] BeamEffectiveness { get; } = new Effectiveness[9];
    /// <summary>The collision slots the entity carries, and what each is placed by.</summary>
    public EntityCollision?[] EntityCollision { get; } = new EntityCollision?[2];

    public override void Initialize(Scene scene)
    {
        base.Initialize(scene);
        EnemyInitialize();
    }

    protected virtual void EnemyInitialize()
    {
    }

    protected virtual bool EnemyGetDrawInfo() => false;

    /// <summary>One frame: the time since the last hit counts up to 510.</summary>
    public override bool Process()
    {
        if (_timeSinceDamage < 510)
            _timeSinceDamage++;
        return true;
    }

    /// <summary>A message sent to the entity.</summary>
    public virtual void HandleMessage(MessageInfo info)
    {
    }

    /// <summary>Damage dealt by the engine: health goes down (not below zero) unless the entity can't be hurt.</summary>
    public void TakeDamage(ushort damage, EntityBase? source)
    {
        if (Flags.HasFlag(EnemyFlags.Invincible))
            return;
        _health = (ushort)Math.Max(0, _health - damage);
        _timeSinceDamage = 0;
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
