// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A player's side of a network match: the state a snapshot captures and applies, the seams the host and its
// guests write through, and the logs the engine fills as shots, hits and pickups happen. The stand-in simulates no
// shots, hits or pickups, so its logs stay empty and it holds no shot to claim.
using MphRead.Formats.Culling;
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial class PlayerEntity
{
    /// <summary>Each seat's round trip to the host, in ms; -1 unknown.</summary>
    public static readonly int[] HostSeatPingMs = Enumerable.Repeat(-1, MaxPlayers).ToArray();

    /// <summary>The host judges its guests' hit claims.</summary>
    public static bool HostHitClaims = true;

    public static bool NetShotLogOn;
    public static readonly List<NetShotOut> NetShotLog = new();
    public static readonly List<NetHitSeen> NetHitLog = new();
    public static readonly List<NetHitClaim> NetHitClaimLog = new();
    public static readonly List<NetPickupTouch> NetPickupTouches = new();
    public static readonly List<NetShotEvent> NetShotEventsNew = new();
    /// <summary>Pickups the host granted through a guest's claim, for the engine to hand over.</summary>
    public static readonly List<(int Seat, ItemInstanceEntity Item)> HostClaimedPickups = new();

    public static readonly int[] NetShotsFired = new int[MaxPlayers];
    public static readonly int[] NetBeamHits = new int[MaxPlayers];
    /// <summary>Shots refused per seat: on cooldown, with no gun, with nothing to fire.</summary>
    public static readonly int[,] NetShotsRefused = new int[MaxPlayers, 3];
    public static readonly int[] NetShotEventsFired = new int[MaxPlayers];
    public static readonly int[] NetShotEventsDropped = new int[MaxPlayers];

    public static void ResetSeatPings() => Array.Fill(HostSeatPingMs, -1);

    public static void ResetNetShots()
    {
        foreach (Array counts in new Array[] { NetShotsFired, NetBeamHits, NetShotsRefused, NetShotEventsFired, NetShotEventsDropped })
            Array.Clear(counts);
        NetShotLog.Clear();
        NetHitLog.Clear();
    }

    public static void ResetNetShotEvents() => NetShotEventsNew.Clear();

    public Vector3 Facing { get; set; } = Vector3.UnitZ;
    public Vector3 Up { get; set; } = Vector3.UnitY;
    public float Yaw { get; set; }
    public float Pitch { get; set; }
    public bool IsAltForm { get; set; }
    public bool IsUnmorphing { get; set; }
    public PlayerFlags2 Flags2 { get; set; }

    /// <summary>The seat is played on another machine: its input comes over the network.</summary>
    public bool HostRemote { get; set; }
    public bool HostSeated { get; set; }
    /// <summary>Frames a remote seat's shots are judged in the past.</summary>
    public byte HostLagRewind { get; set; }
    public bool HostWallCling { get; set; }
    public bool HostScoutDrone { get; set; }
    public bool HostHyperBall { get; set; }
    public BeamType HostAffinityBeam { get; set; }
    public int HostParalyzedTimer { get; set; }

    /// <summary>Counts the player's lives (respawns, teleports): a report from an older one is stale.</summary>
    public int NetAimEpoch { get; set; }
    public bool NetFrozen { get; set; }
    /// <summary>Counts the host's own moves of this body, and the last one's kind.</summary>
    public int NetHostMoves { get; set; }
    public NetHostMove NetHostMoveKind { get; set; }
    public bool NetClientPushes { get; set; }
    public byte NetPushCount { get; set; }
    public Vector3 NetPushSum { get; set; }
    public bool NetShotEventsDriven { get; set; }
    public PlayerNetCling NetCling { get; private set; }
    public PlayerNetDrone NetDrone { get; private set; }
    public byte NetHyperBall { get; private set; }
    public byte NetHyperTargets { get; private set; }
    public byte NetSquadMark { get; private set; }
    private PlayerNetExtras _netExtras;

    public PlayerNetState NetCapture() => new()
    {
        Flags = (byte)((IsAltForm ? 1 : 0) | (Health > 0 && LoadFlags.HasFlag(LoadFlags.Active) ? 2 : 0)),
        Position = Position, Speed = Speed, Facing = Facing, Up = Up, Yaw = Yaw, Pitch = Pitch,
        AimEpoch = (byte)NetAimEpoch, Health = (ushort)Math.Clamp(Health, 0, ushort.MaxValue),
    };

    /// <summary>A seat's state from the host, all but its pose (NetSetPose).</summary>
    public void NetApply(in PlayerNetState state)
    {
        Health = state.Health;
        IsAltForm = (state.Flags & 1) != 0;
        NetAimEpoch = state.AimEpoch;
    }

    public void NetSetPose(Vector3 position, Vector3 speed, Vector3 facing, Vector3 up, float yaw, float pitch)
    {
        Position = position;
        Speed = speed;
        Facing = facing;
        Up = up;
        Yaw = yaw;
        Pitch = pitch;
    }

    /// <summary>Moves the body by the host's correction of the guest's own run.</summary>
    public void NetCorrect(Vector3 position, Vector3 speed)
    {
        Position += position;
        Speed += speed;
    }

    /// <summary>Gives back the damage this guest predicted for a hit the host declined.</summary>
    public void NetRollbackPredicted(int predicted) => Health += predicted;

    public PlayerNetExtras NetCaptureExtras() => _netExtras;
    public void NetApplyExtras(in PlayerNetExtras extras) => _netExtras = extras;
    public void NetApplyCling(ref PlayerNetCling cling, bool remote) => NetCling = cling;
    public void NetApplyDrone(ref PlayerNetDrone drone, bool remote) => NetDrone = drone;
    public void NetApplyHyperBall(byte hyper, byte targets, bool remote) => (NetHyperBall, NetHyperTargets) = (hyper, targets);
    public void NetApplyParalyzed(byte timer, bool remote) => HostParalyzedTimer = timer;
    public void NetApplySquadMark(byte mark) => NetSquadMark = mark;

    /// <summary>A shot this player fired, by its number, as the host ran it; false when the engine holds no such shot.</summary>
    public bool TryClaimShot(int number, ref ClaimShotInfo info) => false;

    /// <summary>Deals a hit the host accepted from the shooter's claim.</summary>
    public void NetClaimHit(int shot, PlayerEntity victim, Vector3 point, bool head)
    {
    }

    public struct ClaimShotInfo
    {
        public BeamType Beam;
        public int BeamsInFlight;
        public bool Claimable;
        public Vector3 Origin;
        public Vector3 Direction;
        public int FlightFrames;
        public int HitMask;
        public int HeadMask;
        public float Radius;
        public float Reach;
    }

    public struct NetShotOut
    {
        public int Seat;
        public int Number;
        public ushort Event;
        public Vector3 Origin;
        public Vector3 Direction;
        public sbyte Weapon;
    }

    public struct NetHitSeen
    {
        public byte Victim;
        public Vector3 VictimPosition;
    }

    /// <summary>A hit this machine's shot made on another player, for a claim to the host.</summary>
    public readonly record struct NetHitClaim(int Shot, int Victim, bool Head, Vector3 VictimPosition, Vector3 Point, int Predicted);

    /// <summary>A pickup this machine's player touched.</summary>
    public readonly record struct NetPickupTouch(ItemInstanceEntity Item, Vector3 Position);
}
