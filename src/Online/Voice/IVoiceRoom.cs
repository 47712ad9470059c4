using MphRecomp.Multiplayer.Net;

namespace MphRecomp.Online.Voice;

/// <summary>Where a <see cref="VoiceChat"/> talks: the match's datagrams, this player's code and who is in it.</summary>
public interface IVoiceRoom
{
    IDatagramTransport Transport { get; }

    string MyCode { get; }

    /// <summary>Once true, the chat lets the microphone go and stops.</summary>
    bool Closed { get; }

    IReadOnlyList<PlayerCard> Members();
}
