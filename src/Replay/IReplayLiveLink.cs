namespace MphRecomp.Replay;

/// <summary>
/// What a live replay goes out over: the seats that want one, and the blobs still on their way to each.
/// </summary>
public interface IReplayLiveLink
{
    /// <summary>The seats wanting a live replay, each with a count that changes when the seat asks anew.</summary>
    IReadOnlyList<(int Seat, int Unfinished)> SeatsWantingLive { get; }

    /// <summary>Live blobs going out to one seat and not finished arriving.</summary>
    int LiveInFlight(int seat);

    void SendLive(int seat, byte[] blob);
}
