// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The doors the campaign's gates lock, the shots its enemies tell apart, and the parts of Gorea's fight.
using MphRead.Entities.Enemies;

namespace MphRead.Entities;

/// <summary>A door: locked or open to the player; the stand-in plays no sound.</summary>
public class DoorEntity : EntityBase
{
    public DoorEntity(DoorEntityData data, Scene scene) : base(EntityType.Door, scene)
    {
        Id = data.Header.EntityId;
        Position = data.Header.Position.ToFloatVector();
        Flags = data.Locked != 0 ? DoorFlags.Locked : 0;
    }

    public DoorFlags Flags { get; private set; }

    public void Lock(bool playSound) => Flags |= DoorFlags.Locked;

    public void Unlock(bool keepOpen, bool playSound) => Flags &= ~DoorFlags.Locked;
}

/// <summary>A shot in flight: who fired it and of which weapon.</summary>
public partial class BeamProjectileEntity : EntityBase
{
    public BeamProjectileEntity(Scene scene) : base(EntityType.BeamProjectile, scene)
    {
    }

    public EntityBase? Owner { get; set; }
    public BeamType Beam { get; set; }
    /// <summary>The weapon the shot's effects are those of.</summary>
    public BeamType BeamKind { get; set; }

    /// <summary>The spark of a hit, by how well it hurt; the stand-in shows no effects.</summary>
    public void SpawnDamageEffect(Effectiveness effectiveness)
    {
    }
}

// Gorea's fight: the body (24, 31), its arms (26), Gorea itself (28) and the two seal spheres (29, 32); each counts the
// damage it has taken.
public class GoreaPart : EnemyInstanceEntity
{
    public GoreaPart(EnemyType type, Scene scene) : base(new EnemyInstanceEntityData(type, null), NodeRef.None, scene)
    {
    }

    public int Damage { get; private set; }

    protected override bool FirstHuntTakeDamage(uint damage, EntityBase source)
    {
        Damage += (int)damage;
        return false;
    }
}

public class Enemy24Entity(Scene scene) : GoreaPart((EnemyType)24, scene);

public class Enemy26Entity(Scene scene) : GoreaPart((EnemyType)26, scene)
{
    public GoreaArmFlags ArmFlags { get; set; }
}

public class Enemy28Entity(Scene scene) : GoreaPart((EnemyType)28, scene)
{
    public int PhasesLeft { get; set; } = 3;
}

public class Enemy29Entity(Scene scene) : GoreaPart((EnemyType)29, scene);

public class Enemy31Entity(Scene scene) : GoreaPart((EnemyType)31, scene);

public class Enemy32Entity(Scene scene) : GoreaPart((EnemyType)32, scene);
