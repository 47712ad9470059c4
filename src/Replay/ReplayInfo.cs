using MphRead;
using MphRecomp.Multiplayer;

namespace MphRecomp.Replay;

/// <summary>
/// One named replay as the in-game list sees it.
/// </summary>
public sealed record ReplayInfo(string Path, bool Pinned, DateTime? Recorded, string Title,
    ReplayFile? Header, int Steps, string? Refused)
{
    /// <summary>False when the replay was refused and can't be played here.</summary>
    public bool PlaysHere => Refused == null;

    /// <summary>Set when someone else's seat is in it and they've agreed.</summary>
    public bool Shared { get; init; }
    public bool Complete => Header?.Complete ?? false;
    /// <summary>
    /// Counts 60 steps to a second and drops the remainder, so 185 steps reads as 3 seconds.
    /// </summary>
    public int Seconds => Steps / 60;
    public GameMode? Mode => Header?.Settings.Mode;

    /// <summary>
    /// Empty with no header; an arena the list doesn't know shows its setting name as it stands.
    /// </summary>
    public string Arena => Header == null ? ""
        : MatchArenas.Find(Header.Settings.Arena)?.InGameName ?? Header.Settings.Arena;

    public IReadOnlyList<MatchPlayer> Players => (IReadOnlyList<MatchPlayer>?)Header?.Settings.Players ?? Array.Empty<MatchPlayer>();

    /// <summary>The seat of the hunter whose eyes it watched from.</summary>
    public int LocalSeat => Header?.ViewerSeat ?? 0;

    /// <summary>
    /// With no header this falls back to LocalSeat, which is then 0, so only seat 0 counts as own.
    /// </summary>
    public bool IsOwnSeat(int seat) => Header?.IsOwnSeat(seat) ?? seat == LocalSeat;

    public string Net => Header?.Net ?? "";

    public ReplaySeatIdentity? Identity(int seat)
        => Header?.Identities.Where(i => i.Seat == seat).Select(i => (ReplaySeatIdentity?)i).FirstOrDefault();

    /// <summary>Where the hunter whose eyes it watched from came, if anyone recorded it.</summary>
    public int? LocalPlace => Header?.Places.Where(p => p.Seat == LocalSeat).Select(p => (int?)p.Place).FirstOrDefault();
}
