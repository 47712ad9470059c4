using System;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;

namespace MphRecomp.Multiplayer.Net;

// one pending request, announced to the host. Id is how the host names the seat if it holds it; the address is how it replies
public sealed record LanJoinerInfo(int Id, MatchPlayer Player, IPEndPoint Address, bool Left);

public sealed class LanHostInfo
{
    /// <summary>
    /// Starts as None, port 0, so it is never null.
    /// </summary>
    public IPEndPoint Address = new(IPAddress.None, 0);
    public MphRead.GameMode Mode;
    public int Seats;
    public string Name = "";
    public string RomKey = "";
    public string Arena = "";
    public int MaxSeats = 4;
    public bool Running;                                       // already past the countdown
    public bool ExtraPickups = true;                           // what the host is set up with
    public bool ExtraCharacters = true;
    public string[] Held = Array.Empty<string>();              // who the host is holding a seat for, empty otherwise
    public long LastSeen;

    /// <summary>
    /// Nicknames match ignoring case; with an empty Held list nothing matches, so no seat counts as
    /// held.
    /// </summary>
    public bool HeldFor(string nickname) => Held.Any(n => string.Equals(n, nickname, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Falls back to the raw Arena key when MatchArenas.Find returns no entry for it.
    /// </summary>
    public string Label => $"{Name}: {Mode} in {MatchArenas.Find(Arena)?.InGameName ?? Arena} ({Address.Address}, ROM {RomKey})";
}
