// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The entities a network match shares state of: item spawners, octolith flags, defense nodes, and the beam
// that judges a claimed head shot.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial class ItemSpawnEntity
{
    public bool Active { get; set; } = true;
    public (ushort Cooldown, ushort Count) HostSpawnState { get; set; }
}

public partial class OctolithFlagEntity
{
    private NetState _net;

    public NetState NetCapture() => _net with { Id = (ushort)Id };
    public void NetApply(ref NetState state) => _net = state;

    public enum NetEventKind : byte
    {
        None,
    }

    public struct NetState
    {
        public ushort Id;
        public sbyte Carrier;
        public sbyte LastCarrier;
        public bool AtBase;
        public bool Grounded;
        public Vector3 Position;
        public float ResetTimer;
        public float Gravity;
        public ushort EventSeq;
        public NetEventKind[] EventKinds;
        public sbyte[] EventSlots;
    }
}

public partial class NodeDefenseEntity
{
    private NetState _net;

    public NetState NetCapture() => _net with { Id = (ushort)Id };
    public void NetApply(ref NetState state) => _net = state;

    public struct NetState
    {
        public ushort Id;
        public byte Presence;
        public sbyte CurrentTeam;
        public sbyte OccupyingTeam;
        public byte OccupiedBy;
        public bool Contested;
        public bool InProgress;
        public float Progress;
        public float ScoreTimer;
        public sbyte CapturedPlayer;
    }
}

public partial class BeamProjectileEntity
{
    /// <summary>Whether a beam from origin to point struck the victim's head; the stand-in has no bodies to tell.</summary>
    public static bool HostClaimHeadshot(BeamType beam, Vector3 origin, Vector3 point, Vector3 victimPosition,
        float pickupHeight, bool altForm) => false;
}
