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

    /// <summary>Told of each guest input as it is applied (a recording hooks it).</summary>
    public Action<int, NetInput>? RemoteInputTap;

    /// <summary>Per seat, the host frame the guest was seeing when it sent its last applied input.</summary>
    public uint[] RemoteView { get; } = new uint[PlayerEntity.MaxPlayers];

    /// <summary>A guest's input for its seat, applied to the seat's player for the next step.</summary>
    public void SetRemoteInput(int seat, in NetInput input)
    {
        RemoteInputTap?.Invoke(seat, input);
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

    /// <summary>Plants a body on the point the host believes, with a speed when one is given.</summary>
    public void PinNow(int seat, Vector3 at, Vector3? speed) => TakeClientPosition(seat, at, speed != null, speed, plant: true);

    /// <summary>Whether the host pushed this body itself within the last half second.</summary>
    public bool PushRecent(int seat) => Frame - _pushFrame[seat] <= PushFrames;

    public ItemInstanceEntity? NetHostItem(ushort tag) => _items.LocalItem(tag);

    public int NetHostTakenBy(ushort tag) => _items.TakenBy(tag);

    public ItemInstanceEntity? NetLocalItem(ushort tag) => _items.LocalItem(tag);

    public ushort NetLocalItemId(ItemInstanceEntity item) => _items.IdOf(item);
}
