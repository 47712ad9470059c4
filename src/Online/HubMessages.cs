namespace MphRecomp.Online;

#region Sign-in
/// <summary>S→C first thing on a connection: the hub's protocol and version, and the nonce the hello signs.</summary>
public sealed class ChallengeMsg : OnlineMsg
{
    public int Proto { get; set; }
    public string Server { get; set; } = "";
    public string Nonce { get; set; } = "";
}

/// <summary>C→S: the public key, its signature over the challenge, and who is signing in.</summary>
public sealed class HelloMsg : OnlineMsg
{
    public string Key { get; set; } = "";
    public string Sig { get; set; } = "";
    public string App { get; set; } = "";
    public int Proto { get; set; }
    public string Name { get; set; } = "";
    public string Device { get; set; } = "";
    public bool Notices { get; set; }
    public bool CloudOnly { get; set; }
}

/// <summary>S→C: signed in.</summary>
public sealed class WelcomeMsg : OnlineMsg
{
    public PlayerCard Me { get; set; } = new();
    public bool Findable { get; set; }
    public int ChatLeft { get; set; }
    public long ChatMutedUntil { get; set; }
    /// <summary>The game this player still holds a seat in, if any.</summary>
    public GameCard? Held { get; set; }
    /// <summary>Seconds to a planned restart, 0 none.</summary>
    public int Restart { get; set; }
}

/// <summary>S→C: a refusal, of the hello or of the request with this Id.</summary>
public sealed class ErrorMsg : OnlineMsg
{
    public string Code { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class OkMsg : OnlineMsg;

/// <summary>S→C: the connection is about to end, and why.</summary>
public sealed class KickedEvent : OnlineMsg { public string Reason { get; set; } = ""; }

public sealed class PlayerMsg : OnlineMsg { public PlayerCard Player { get; set; } = new(); }

/// <summary>A player as others see them.</summary>
public sealed class PlayerCard
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int Tag { get; set; }
    /// <summary>Seat in the game the card is listed under.</summary>
    public int Slot { get; set; }
    public bool Friend { get; set; }
    public bool Rival { get; set; }
}
#endregion

#region Games
/// <summary>What a posted game is: its rules, who may see it and the version it runs.</summary>
public sealed class GameInfo
{
    public int MaxPlayers { get; set; }
    public bool Public { get; set; }
    public bool Friends { get; set; }
    public bool Rivals { get; set; }
    public string Version { get; set; } = "";
    public List<string> Mods { get; set; } = new();
    /// <summary>The hub runs the lobby; the creator joins it like anyone else.</summary>
    public bool Served { get; set; }
    public string Mode { get; set; } = "";
    public string Arena { get; set; } = "";
    public string? Rules { get; set; }
    public bool? ExtraPickups { get; set; }
    public bool? ExtraCharacters { get; set; }
    public bool ExtraArena { get; set; }
}

public sealed class GameCard
{
    public string Id { get; set; } = "";
    public GameInfo Info { get; set; } = new();
    public PlayerCard Host { get; set; } = new();
    public List<PlayerCard> Members { get; set; } = new();
    public int Players { get; set; }
}

/// <summary>A ticket on the UDP relay: where it is (no host means the hub's own) and the token and slot to send under.</summary>
public sealed class RelayInfo
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Token { get; set; } = "";
    public int Slot { get; set; }
}

public sealed class PartyInfo;

public sealed class HostGameReq : OnlineMsg { public GameInfo Info { get; set; } = new(); }
public sealed class UpdateGameReq : OnlineMsg { public GameInfo Info { get; set; } = new(); }

/// <summary>An empty GameId goes back into the game this player is already in.</summary>
public sealed class JoinGameReq : OnlineMsg
{
    public string GameId { get; set; } = "";
    public string Version { get; set; } = "";
    public bool Served { get; set; }
}

public sealed class ListGamesReq : OnlineMsg;
public sealed class LeaveGameReq : OnlineMsg;
public sealed class StartGameReq : OnlineMsg { public bool Started { get; set; } }

/// <summary>S→C: the game this player is in, and their relay ticket for it.</summary>
public sealed class GameMsg : OnlineMsg
{
    public GameCard Game { get; set; } = new();
    public RelayInfo Relay { get; set; } = new();
}

public sealed class GamesMsg : OnlineMsg { public List<GameCard> Games { get; set; } = new(); }

/// <summary>S→C: a seat in the game changed: joined or left, the lobby's owner or the match's host moved, or it grew.</summary>
public sealed class MemberEvent : OnlineMsg
{
    public string GameId { get; set; } = "";
    public int Slot { get; set; }
    public bool Joined { get; set; }
    public string? Owner { get; set; }
    public int? HostSlot { get; set; }
    public int? MaxPlayers { get; set; }
}

public sealed class GameClosedEvent : OnlineMsg { public string GameId { get; set; } = ""; }
#endregion
