using MphRead.Entities;
using MphRecomp.Input;
using MphRecomp.Multiplayer.Net;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

// the host's side of a network match: the guests' seats take their input from the network, and the host's checks of
// its guests (hit and pickup claims, shot checks, position reports) read and write the match through these
public sealed partial class CampaignHost
{
    // frames a host push of a body counts as recent
    private const int PushFrames = 30;

    private readonly ItemSync _items = new();
    private readonly long[] _pushFrame = Enumerable.Repeat(long.MinValue / 2, PlayerEntity.MaxPlayers).ToArray();
    private readonly int[] _hostMoves = new int[PlayerEntity.MaxPlayers];

    /// <summary>Each seat's recent positions, for judging a guest's shots and claims where it saw its targets;
    /// null outside a network match.</summary>
    public LagCompensation? Lag { get; private set; }

    /// <summary>Per seat, the sequence of the last input applied.</summary>
    public ushort[] RemoteSeq { get; } = new ushort[PlayerEntity.MaxPlayers];

    /// <summary>Per seat, the host frame the guest was seeing when it sent its last applied input.</summary>
    public uint[] RemoteView { get; } = new uint[PlayerEntity.MaxPlayers];

    /// <summary>A hit a guest claimed and the host accepted: the shooter's seat and shot number, the victim's seat, where
    /// it landed, whether on the head; rescued when no shot the claim named was found, upgraded when the host had the
    /// hit as a body hit.</summary>
    public readonly record struct ClaimedHit(int Shooter, int Shot, int Victim, Vector3 Point, bool Head,
        bool Rescued = false, bool Upgraded = false);

    /// <summary>A guest's input for its seat, applied to the seat's player for the next step.</summary>
    public void SetRemoteInput(int seat, in NetInput input)
    {
        PlayerEntity player = PlayerEntity.Players[seat];
        player.HostRemote = true;
        RemoteSeq[seat] = input.Seq;
        RemoteView[seat] = input.ReportBasis;
        player.HostLagRewind = (byte)LagCompensation.RewindFor(Frame, input.ReportBasis);
        player.Yaw = input.Yaw;
        player.Pitch = input.Pitch;
        StickCurve.ToPlayer(player, input.MovePush, input.MoveDir);
    }

    /// <summary>The network side of a host frame, after its step: the seats' positions into the lag history, the
    /// items tagged, the host's own pushes noted.</summary>
    public void NetHostFrame()
    {
        Lag ??= new LagCompensation();
        Lag.Record(Frame);
        _items.HostFrame(Scene);
        for (int seat = 0; seat < PlayerEntity.MaxPlayers; seat++)
        {
            PlayerEntity player = PlayerEntity.Players[seat];
            if (player.NetHostMoves != _hostMoves[seat] && player.NetHostMoveKind == 0)
                _pushFrame[seat] = Frame;
            _hostMoves[seat] = player.NetHostMoves;
        }
    }

    public void ClaimHit(in ClaimedHit hit) => PlayerEntity.Players[hit.Shooter]
        .NetClaimHit(hit.Shot, PlayerEntity.Players[hit.Victim], hit.Point, hit.Head);

    /// <summary>A guest's report of where its body stands, believed: the body goes there, with the speed when one is
    /// given; planted when the report pins the body.</summary>
    public void TakeClientPosition(int seat, Vector3 at, bool hasSpeed, Vector3? speed, bool plant)
    {
        PlayerEntity player = PlayerEntity.Players[seat];
        player.Position = at;
        if (speed is { } v)
            player.Speed = v;
        player.NetClientPushes = hasSpeed;
    }

    /// <summary>Plants a body on the point the host believes, with a speed when one is given.</summary>
    public void PinNow(int seat, Vector3 at, Vector3? speed) => TakeClientPosition(seat, at, speed != null, speed, plant: true);

    /// <summary>Whether the host pushed this body itself within the last half second.</summary>
    public bool PushRecent(int seat) => Frame - _pushFrame[seat] <= PushFrames;

    /// <summary>Hands an item to the seat whose claim the host accepted; false when it already went.</summary>
    public bool ClaimPickup(int seat, ItemInstanceEntity item)
    {
        ushort tag = _items.IdOf(item);
        if (tag == 0 || item.DespawnTimer == 0 || _items.TakenBy(tag) >= 0)
            return false;
        _items.Took(tag, seat);
        PlayerEntity.HostClaimedPickups.Add((seat, item));
        return true;
    }

    public ItemInstanceEntity? NetHostItem(ushort tag) => _items.LocalItem(tag);

    public int NetHostTakenBy(ushort tag) => _items.TakenBy(tag);

    public ItemInstanceEntity? NetLocalItem(ushort tag) => _items.LocalItem(tag);

    public ushort NetLocalItemId(ItemInstanceEntity item) => _items.IdOf(item);
}
