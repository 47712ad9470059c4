using MphRecomp.Multiplayer.Net;

namespace MphRecomp.Online.Voice;

/// <summary>
/// A room for <see cref="VoiceChat"/> that an online match can stand in as.
///
/// <para>Its <c>Closed</c> is <see cref="OnlineMatch.Disposed"/>. The member list is read as
/// a copy; if the match's list changes under the read, the last copy is answered instead.</para>
/// </summary>
public sealed class OnlineMatchRoom(OnlineMatch match) : IVoiceRoom
{
    private PlayerCard[] _last = [];

    public IDatagramTransport Transport => match.Link;

    public string MyCode => match.Client.Me.Code;

    public bool Closed => match.Disposed;

    public IReadOnlyList<PlayerCard> Members()
    {
        try
        {
            // A copy is handed out so callers can walk it while the match's list changes. _last is
            // updated only when the copy succeeds.
            return _last = match.Members.ToArray();
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException
            or IndexOutOfRangeException)
        {
            // The previous copy is answered, which is empty until a first read has succeeded.
            return _last;
        }
    }
}
