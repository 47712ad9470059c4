// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. What the arena add-ons read and set on the players: health, form, the body's volume, the seat a turret
// gives, the morph ball slot, and the arena's movement hooks. The stand-in's players don't move by themselves: their
// position and speed change only where the program changes them.
using MphRead.Formats.Culling;
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial class PlayerEntity
{
    // the arena movement hooks, set as a room is set up
    public static bool HostEchoesMoves;
    public static bool HostEchoesLedgeJump;
    public static bool HostEchoesPadNoFall;
    public static bool HostSpiderBall;
    public static bool HostCeilingPushCap;
    public static bool HostBotUnstick;
    public static bool HostBotMoves;
    public static bool HostBotLedgeLand;
    public static bool HostFhBallRules;
    public static bool HostSwimWater;
    public static bool HostTurretBotNav;
    public static bool HostTurretKillApplying;
    public static bool HostSeatBotBrain;
    public static bool HostIdleBots;
    public static string? HostIntroBanner;
    public static float HostOctolithSpawnClear;
    public static IReadOnlyDictionary<(int, int), int>? HostNavLinks;
    public static (Vector3 Min, Vector3 Max)[]? HostWater;
    public static (Vector3 Min, Vector3 Max)[]? HostAltHopZones;
    public static List<(Vector3 Min, Vector3 Max)>? HostGrateBoxes;
    public static List<EnemyInstanceEntity>? HostWallList;
    public static EnemyInstanceEntity[]? HostCrateList;
    public static List<GrapplePointEntity>? HostGrapplePoints;
    public static Func<PlayerEntity, bool>? HostBotNoJumpAt;

    /// <summary>Where a bot heads, set by the program's errands.</summary>
    public struct BotErrand
    {
        public Vector3 To;
        public bool Face;
        public bool Slot;
        public int Jump;

        public BotErrand(Vector3 to, bool face, bool slot, int jump) => (To, Face, Slot, Jump) = (to, face, slot, jump);
    }

    /// <summary>The body's sphere.</summary>
    public readonly record struct BodyVolume(Vector3 SpherePosition, float SphereRadius);

    /// <summary>The view.</summary>
    public sealed class ViewInfo
    {
        public Vector3 Position { get; set; }
        public Vector3 Target { get; set; } = -Vector3.UnitZ;
        public Vector3 Facing => (Target - Position).Normalized();
        public float Shake { get; private set; }

        public void SetShake(float amount) => Shake = MathF.Max(Shake, amount);
    }

    /// <summary>A hunter's tuning values the program reads.</summary>
    public sealed class HunterValues
    {
        public Fixed AimYOffset { get; } = new(Fixed.One / 2);
        public Fixed MaxPickupHeight { get; } = new(Fixed.One);
        public int AltFormStrafe { get; } = Fixed.One / 4;
        public int MpAmmoCap { get; } = 100;
    }

    /// <summary>A bot's brain: the node it heads for.</summary>
    public sealed class BotAi
    {
        public Vector3? HostNodePos { get; set; }
    }

    private int _health = 100;
    private readonly int[] _ammo = [100, 100];

    public int Health => _health;
    public int HealthMax { get; } = 100;
    public int BotLevel { get; set; }
    public PlayerFlags1 Flags1 => _health > 0 ? PlayerFlags1.Alive : 0;
    public bool IsAltForm { get; set; }
    public bool IsMorphing { get; set; }
    public Vector3 Speed { get; set; }
    public ViewInfo CameraInfo { get; } = new();
    public HunterValues Values { get; } = new();
    public BotAi AiData { get; } = new();
    /// <summary>The body's sphere: at the position, half a unit up.</summary>
    public BodyVolume Volume => new(Position + new Vector3(0, 0.5f, 0), 0.5f);

    public int HostAmmo(int index) => _ammo[index];

    /// <summary>Takes damage; what reaches zero health dies.</summary>
    public void TakeDamage(int damage, DamageFlags flags, EntityBase? source = null, PlayerEntity? attacker = null)
        => _health = Math.Max(0, _health - damage);

    public void Teleport(Vector3 position, Vector3 facing, NodeRef nodeRef) => Position = position;

    // a turret's seat: while seated the player follows the seat and aims within its limits
    public bool HostSeated { get; private set; }
    public EntityBase? HostSeatShell { get; set; }
    public Vector3 HostSeatPosition { get; set; }
    public float HostSeatCamAhead { get; set; }
    public bool HostSeatControl { get; set; }
    public bool HostSeatFire { get; set; }
    public bool HostSeatExit { get; set; }
    public Vector2? HostSeatBotTarget { get; set; }
    public float SeatYaw { get; set; }
    public float SeatPitch { get; set; }

    public void HostSeatOn(Vector3 at, float heading, float yawLeft, float yawRight, float pitchUp, float pitchDown,
        float yawRate, float pitchRate)
    {
        HostSeated = true;
        HostSeatControl = HostSeatFire = HostSeatExit = false;
        HostSeatPosition = Position = at;
        SeatYaw = SeatPitch = 0;
    }

    public void HostSeatOff(Vector3 at, Vector3 speed)
    {
        HostSeated = false;
        HostSeatShell = null;
        HostSeatControl = false;
        Position = at;
        Speed = speed;
    }

    // the morph ball slot: a held ball sits at the slot
    public Vector3? HostSlotHold { get; set; }
    public bool HostSlotHeld => HostSlotHold != null;
    public (Vector3 From, Vector3 To, float Pace, float Lag)? HostSlotCamera { get; set; }
}
