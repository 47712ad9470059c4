// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. What the campaign's bodies, input and enemy placement read and set on the players: the body's models and
// what they play, its facing, health, weapons, zoom and view, the drone's and the wall cling's state, and the bot a
// hunter spawner gets. The stand-in's players don't move or animate by themselves: these change only where the program
// (or a test) changes them.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial class PlayerEntity
{
    /// <summary>Asked for the damage an enemy deals a player, with its source (the enemy, or a beam it fired): the
    /// damage to deal.</summary>
    public static Func<uint, EntityBase, uint>? HostEnemyDamage;

    private static int? _playersCreated;
    private ModelInstance? _biped1, _biped2;

    /// <summary>How many slots from 0 hold a created player; the seated ones unless set.</summary>
    public static int PlayersCreated
    {
        get => _playersCreated ?? PlayerCount;
        set => _playersCreated = value;
    }

    /// <summary>Creates the next player, in slot PlayersCreated, as a hunter in a colour.</summary>
    public static void Create(Hunter hunter, int recolor)
    {
        PlayerEntity player = Players[PlayersCreated];
        (player.Hunter, player.Recolor) = (hunter, recolor);
        player.LoadFlags |= LoadFlags.Exists | LoadFlags.Loaded | LoadFlags.Active | LoadFlags.HasSlot;
    }

    /// <summary>The First Hunt player body.</summary>
    public static ModelInstance FirstHuntBody() => Read.GetModelInstance("FirstHuntSamus", firstHunt: true);

    /// <summary>A hunter's tuning values.</summary>
    public sealed class HunterValues
    {
        /// <summary>How far the body's pivot lies under its sphere's floor (fixed point).</summary>
        public int MinPickupHeight { get; init; } = Fixed.One / 2;
        /// <summary>The unzoomed field of view, halved (fixed point, degrees).</summary>
        public Fixed NormalFov { get; init; } = new(Fixed.One * 39);
        public int WalkSpeedCap { get; init; } = Fixed.One / 2;
        public Fixed MaxPickupHeight { get; init; } = new(Fixed.One);
        public Fixed AimYOffset { get; } = new(Fixed.One / 2);
        public int AltFormStrafe { get; } = Fixed.One / 4;
        public int MpAmmoCap { get; } = 100;
    }

    /// <summary>The body's sphere.</summary>
    public readonly record struct BodyVolume(Vector3 SpherePosition, float SphereRadius);

    /// <summary>A bot's brain, and the node it heads for.</summary>
    public sealed class BotAi
    {
        public bool Loaded { get; private set; }
        public Vector3? HostNodePos { get; set; }

        public void InitializeAtLoad() => Loaded = true;
    }

    /// <summary>The turret an alt form leaves behind.</summary>
    public sealed class HalfturretInfo
    {
        public int Health { get; set; }

        public void Die() => Health = 0;
    }

    public int Health { get; set; } = 100;
    public bool ParalyzerStunned { get; set; }
    public bool IsMorphing { get; set; }
    public Vector3 Speed { get; set; }
    public Vector3 FacingVector { get; set; } = Vector3.UnitZ;
    /// <summary>The level facing's x and z.</summary>
    public float Field70 => FacingVector.X;
    public float Field74 => FacingVector.Z;
    public Vector3 CrawlFacing { get; set; } = Vector3.UnitZ;
    /// <summary>The body's sphere: at the position, half a unit up.</summary>
    public BodyVolume Volume => new(Position + new Vector3(0, 0.5f, 0), 0.5f);
    public HunterValues Values => Metadata.PlayerValues[(int)Hunter];
    public EquipInfo EquipInfo { get; } = new();
    public BeamType CurrentWeapon { get; set; }
    /// <summary>The weapons held, by BeamType.</summary>
    public bool[] AvailableWeapons { get; } = [true, false, true, false, false, false, false, false, false];
    public bool HostRingOmegaShown { get; set; }
    public GunAnimation GunAnimation { get; set; }
    public int GunAnimFrame { get; set; }

    /// <summary>The legs' and the upper body's models (the player's own copies of its hunter's), with what each
    /// plays.</summary>
    public ModelInstance HostBipedModel1 => _biped1 ??= Read.GetModelInstance(Metadata.HunterModels[Hunter][0], copy: true);
    public ModelInstance BipedModel2 => _biped2 ??= Read.GetModelInstance(Metadata.HunterModels[Hunter][0], copy: true);

    public bool WallClinging { get; set; }
    public Vector3 WallClingNormal { get; set; }
    /// <summary>The grapple arm's pose (0 none) and its tip.</summary>
    public int HostGrapplePose { get; set; }
    public Vector3 HostGrapplePoseTip { get; set; }

    // Noxus's (the drone's) drawn body and its firing
    public Vector3 DroneDrawCenter { get; set; }
    public Vector3 DroneDrawFacing { get; set; } = Vector3.UnitZ;
    public ushort DroneTimeSinceDamage { get; set; } = ushort.MaxValue;
    /// <summary>The laser's frame, -1 while it is off.</summary>
    public int DroneLaserFrame { get; set; } = -1;
    public int DroneFireState { get; set; }

    /// <summary>The hunter spawner whose bot this player is.</summary>
    public EnemySpawnEntity? EnemySpawner { get; set; }
    public int BotLevel { get; set; }
    public BotAi AiData { get; } = new();
    public HalfturretInfo? Halfturret { get; set; }

    /// <summary>How much zooming slows the aim: the view's narrowing is taken this much.</summary>
    public float ZoomAimFactor() => 1f;
}
