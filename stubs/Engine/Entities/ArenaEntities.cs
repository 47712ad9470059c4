// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The room entities the arena add-ons place and look at: item spawners and the pickups they drop, player
// spawns, jump pads, mode objectives, grapple points, bombs and beam shots. Each stands where its record puts it;
// none of them moves, hits or is picked up by itself.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial class ItemSpawnEntity : EntityBase
{
    public ItemSpawnEntity(ItemSpawnEntityData data, string? nodeName, Scene scene) : base(EntityType.ItemSpawn, scene)
    {
        Data = data;
        Id = data.Header.EntityId;
        Position = data.Header.Position.ToFloatVector();
    }

    public ItemSpawnEntityData Data { get; }
    /// <summary>The pickup the spawner has out, if any.</summary>
    public ItemInstanceEntity? Item { get; set; }

    /// <summary>An enabled spawner puts its pickup out as it is set up, after its own set-up (its node).</summary>
    public override void Initialize(Scene scene)
    {
        base.Initialize(scene);
        Initialize();
        if (Data.Enabled != 0)
            Item = SpawnItem(Data.ItemType, Position, NodeRef, 0, scene);
    }

    public virtual void Initialize()
    {
    }

    /// <summary>Puts a pickup in the room; a despawn time above zero takes it away after that many frames.</summary>
    public static ItemInstanceEntity SpawnItem(ItemType type, Vector3 position, NodeRef nodeRef, int despawnFrames, Scene scene)
    {
        var item = new ItemInstanceEntity(type) { Position = position, NodeRef = nodeRef, DespawnTimer = despawnFrames };
        scene.AddEntity(item);
        return item;
    }
}

public class PlayerSpawnEntity : EntityBase
{
    public PlayerSpawnEntity(PlayerSpawnEntityData data, string? nodeName, Scene scene) : base(EntityType.PlayerSpawn, scene)
    {
        Data = data;
        Id = data.Header.EntityId;
        Position = data.Header.Position.ToFloatVector();
        FacingVector = data.Header.FacingVector.ToFloatVector();
    }

    public PlayerSpawnEntityData Data { get; }
    public Vector3 FacingVector { get; }
}

public class JumpPadEntity : EntityBase
{
    /// <summary>The bit of a pad's Unused28 word that keeps pushing while the player is in its volume.</summary>
    public static uint HostKeepPushBit;

    public JumpPadEntity(JumpPadEntityData data, string? nodeName, Scene scene) : base(EntityType.JumpPad, scene)
    {
        Data = data;
        Id = data.Header.EntityId;
        Position = data.Header.Position.ToFloatVector();
    }

    public JumpPadEntityData Data { get; }
    /// <summary>Whether a launched player keeps what they carry.</summary>
    public bool HostHeavyCarry { get; set; }
}

public partial class OctolithFlagEntity : EntityBase
{
    public OctolithFlagEntity(OctolithFlagEntityData data, Scene scene) : base(EntityType.OctolithFlag, scene)
    {
        Id = data.Header.EntityId;
        Position = data.Header.Position.ToFloatVector();
    }
}

public class FlagBaseEntity : EntityBase
{
    public FlagBaseEntity(FlagBaseEntityData data, Scene scene) : base(EntityType.FlagBase, scene)
    {
        Id = data.Header.EntityId;
        Position = data.Header.Position.ToFloatVector();
    }
}

public partial class NodeDefenseEntity : EntityBase
{
    public NodeDefenseEntity(NodeDefenseEntityData data, Scene scene) : base(EntityType.NodeDefense, scene)
    {
        Id = data.Header.EntityId;
        Position = data.Header.Position.ToFloatVector();
    }
}

public class GrapplePointEntity : EntityBase
{
    public GrapplePointEntity(int id, Vector3 position, string nodeName, Scene scene) : base(EntityType.Effect, scene)
    {
        Id = id;
        Position = position;
    }
}

/// <summary>A morph ball bomb.</summary>
public class BombEntity : EntityBase
{
    public BombEntity(PlayerEntity owner, Scene scene) : base(EntityType.Bomb, scene) => Owner = owner;

    public PlayerEntity Owner { get; }
    public BombFlags Flags { get; set; }
    public float Radius { get; set; }
}

/// <summary>A beam shot: what fired it, with what, how hard and which way. The stand-in's shots fly nowhere and hit
/// nothing, so a shot leaves the scene on its first frame.</summary>
public partial class BeamProjectileEntity
{
    public EquipInfo? Equip { get; private set; }
    public float Damage { get; private set; }
    public BeamFlags Flags { get; private set; }
    public Vector3 Direction { get; private set; }

    public override bool Process() => false;

    /// <summary>Fires a shot of the equipment's weapon from the position along the direction; it takes a free slot of
    /// the equipment's shot pool.</summary>
    public static void Spawn(EntityBase owner, EquipInfo equip, Vector3 position, Vector3 direction, int charge, NodeRef nodeRef,
        Scene scene)
    {
        var shot = new BeamProjectileEntity(scene)
        {
            Owner = owner, Equip = equip, Beam = equip.Weapon?.Beam ?? BeamType.Power, Damage = equip.Weapon?.Damage ?? 0,
            Position = position, Direction = direction, NodeRef = nodeRef,
        };
        if (equip.Beams is BeamProjectileEntity?[] pool)
        {
            int free = Array.FindIndex(pool, b => b == null || !scene.Entities.Contains(b));
            if (free >= 0)
                pool[free] = shot;
        }
        scene.AddEntity(shot);
    }
}
