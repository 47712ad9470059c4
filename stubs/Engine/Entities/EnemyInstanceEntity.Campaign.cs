// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. What the campaign's enemies (and the arena's own enemy instances) build on: set-up and frame hooks, flags,
// hurt volume, health and the damage the engine deals them, their movement for the frame and the damage they deal by
// touch. Each frame an enemy runs its own step, then moves by its speed; one that was given health and has lost it all
// leaves the scene (one given none, as the arena's widgets, stays). Nothing collides or is drawn: no wall blocks it
// and no player touches it.
using MphRead.Formats.Culling;
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial class EnemyInstanceEntity
{
    /// <summary>The health an enemy the engine spawns starts with: the stand-in has no enemy tables.</summary>
    public const ushort SpawnHealth = 40;

    protected float _boundingRadius;
    protected CollisionVolume _hurtVolume;
    protected CollisionVolume _hurtVolumeInit;
    protected int _timeSinceDamage = 510;
    /// <summary>How far the enemy moves this frame.</summary>
    protected Vector3 _speed;

    public EnemyFlags Flags { get; set; }
    public Matrix4 Transform { get; set; } = Matrix4.Identity;
    /// <summary>Per player slot, whether the enemy touches that player: the stand-in's enemies touch no one.</summary>
    public IReadOnlyList<bool> HitPlayers { get; } = new bool[PlayerEntity.MaxPlayers];

    public override void Initialize(Scene scene)
    {
        base.Initialize(scene);
        EnemyInitialize();
    }

    protected virtual void EnemyInitialize()
    {
    }

    protected virtual void EnemyProcess()
    {
    }

    /// <summary>One frame: the time since the last hit counts up to 510, the enemy's own step, then its move; false
    /// once the health it was given is gone.</summary>
    public override bool Process()
    {
        if (_timeSinceDamage < 510)
            _timeSinceDamage++;
        EnemyProcess();
        Position += _speed;
        return _health > 0 || _healthMax == 0;
    }

    public void SetHealth(ushort health) => _health = health;

    /// <summary>An enemy's own damage handling; true when it has dealt with the hit.</summary>
    protected virtual bool FirstHuntTakeDamage(uint damage, EntityBase source) => false;

    /// <summary>Damage dealt by the engine: the enemy's own handling, else its health goes down (not below zero)
    /// unless it can't be hurt.</summary>
    public void TakeDamage(ushort damage, EntityBase? source)
    {
        if (FirstHuntTakeDamage(damage, source!) || Flags.HasFlag(EnemyFlags.Invincible))
            return;
        _health = (ushort)Math.Max(0, _health - damage);
        _timeSinceDamage = 0;
    }

    /// <summary>Faces the enemy along facing, up along up, at position.</summary>
    public void SetTransform(Vector3 facing, Vector3 up, Vector3 position)
    {
        Vector3 right = Vector3.Cross(up, facing).Normalized();
        Transform = new Matrix4(new Vector4(right, 0), new Vector4(up, 0), new Vector4(facing, 0), new Vector4(position, 1));
        Position = position;
    }

    /// <summary>Stops the move at what blocks it: nothing does here.</summary>
    public void HandleBlockingCollision(Vector3 position, CollisionVolume volume, bool updateSpeed, ref bool a, ref bool b)
    {
    }

    /// <summary>Deals touch damage to each player the enemy touches, as the enemy-damage hook has it; true when one
    /// was hurt.</summary>
    public bool ContactDamagePlayer(uint damage, bool grounded)
    {
        bool hurt = false;
        for (int i = 0; i < PlayerEntity.PlayerCount; i++)
        {
            if (!HitPlayers[i])
                continue;
            uint dealt = PlayerEntity.HostEnemyDamage?.Invoke(damage, this) ?? damage;
            PlayerEntity.Players[i].Health = Math.Max(0, PlayerEntity.Players[i].Health - (int)dealt);
            hurt = true;
        }
        return hurt;
    }
}
