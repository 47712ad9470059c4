namespace MphRecomp.Multiplayer.Net;

/// <summary>The host's match as one of its guests plays it.</summary>
public static class MatchClient
{
    /// <summary>A copy of the host's settings with <paramref name="seat"/> as the local one: every other human seat is
    /// played elsewhere, and the bots by the host.</summary>
    public static MatchSettings ForSeat(MatchSettings host, int seat)
    {
        using var ms = new MemoryStream();
        LanSession.WriteSettings(new BinaryWriter(ms), host);
        ms.Position = 0;
        MatchSettings s = LanSession.ReadSettings(new BinaryReader(ms));
        s.FruitySync = host.FruitySync;
        s.LocalSeat = seat;
        s.IsClient = true;
        for (int i = 0; i < s.Players.Count; i++)
            s.Players[i].Remote = i != seat && !s.Players[i].Bot;
        return s;
    }
}
