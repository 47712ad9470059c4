using MphRecomp.Campaign;

namespace MphRecomp.Replay;

// one fixed step of a recording: the input it was played with, and the checksum of the match's state as the
// step was recorded (ReplayState.Capture)
public struct ReplayStep
{
    public CampaignInput Input;
    public uint Checksum;
}

// what a network event of a recording is: a remote seat's input, its dropping out and coming back, and the
// records of what its machine told the host (a claimed hit, its own position, a claimed pickup, its shots, its
// true aim)
public enum ReplayNetKind : byte
{
    Input, Drop, Rejoin, Hit, Position, Pickup, Shot, AimCam,
}

// how the host's check of a guest's shot came out: the shot matched one the host fired or was lost; a hit claim
// named no shot the host knows, or agrees or disagrees with what the host saw
public enum ReplayShotKind : byte
{
    ShotMatched, ShotLost, ClaimUnknown, ClaimAgrees, ClaimDisagrees,
}
