// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. What the arena add-ons read and set on the players: full health, whether alive, ammo, damage and teleports,
// the seat a turret gives, the morph ball slot, and the arena's movement hooks. The stand-in's players don't move by
// themselves: their position and speed change only where the program changes them.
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

    private readonly int[] _ammo = [100, 100];

    public int HealthMax { get; } = 100;
    public PlayerFlags1 Flags1 => Health > 0 ? PlayerFlags1.Alive : 0;

    public int HostAmmo(int index) => _ammo[index];

    /// <summary>Takes damage; what reaches zero health dies.</summary>
    public void TakeDamage(int damage, DamageFlags flags, EntityBase? source = null, PlayerEntity? attacker = null)
        => Health = Math.Max(0, Health - damage);

    public void Teleport(Vector3 position, Vector3 facing, NodeRef nodeRef) => Position = position;

    // a turret's seat: while seated the player follows the seat and aims within its limits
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
