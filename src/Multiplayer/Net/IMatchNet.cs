namespace MphRecomp.Multiplayer.Net;

/// <summary>A match's network session as the side channels see it: which end this is, and messages to and from a
/// seat beside the match's own traffic.</summary>
public interface IMatchNet
{
    bool IsHost { get; }

    /// <summary>A side message arrived: the seat it came from, and its bytes.</summary>
    event Action<int, byte[]>? SideReceived;

    /// <summary>Sends a side message to a seat; a guest's goes to the host whatever the seat.</summary>
    void SendSide(int seat, ReadOnlySpan<byte> payload);
}
