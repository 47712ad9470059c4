using System.Text.Json.Serialization;

namespace MphRecomp.Online;

#region Party
public sealed class PartyJoinReq : OnlineMsg { public string PartyId { get; set; } = ""; }

public sealed class PartyLeaveReq : OnlineMsg;
public sealed class PartyMsg : OnlineMsg { public PartyInfo Party { get; set; } = new(); }
public sealed class PartyInviteEvent : OnlineMsg { public PlayerCard From { get; set; } = new(); public string PartyId { get; set; } = ""; }
public sealed class PartyEvent : OnlineMsg { public PartyInfo? Party { get; set; } }
public sealed class PartyGameEvent : OnlineMsg { public string GameId { get; set; } = ""; }
#endregion

#region Matchmaking
public static class FindMode
{
    public static readonly string[] All = ["Battle", "Bounty", "Capture", "Defender", "Nodes", "PrimeHunter", "Survival"];

    /// <summary>
    /// Uses an exact, case-sensitive match against All, so a team variant such as "BattleTeams"
    /// fails unless it goes through Base first; null returns false.
    /// </summary>
    public static bool Valid(string mode) => Array.IndexOf(All, mode) >= 0;

    /// <summary>
    /// Strips a trailing "Teams" (five characters) using an ordinal, case-sensitive match:
    /// "BattleTeams" gives "Battle", "Battle" comes back unchanged, and null gives "".
    /// </summary>
    public static string Base(string mode) => mode?.EndsWith("Teams", StringComparison.Ordinal) == true ? mode[..^5] : mode ?? "";
}

public sealed class PingReq : OnlineMsg { public int Ms { get; set; } }

/// <summary>TURN relay tickets: a client asks, the server answers with relay credentials.</summary>
public sealed class TurnCredsReq : OnlineMsg
{
    /// <summary>First server release with relay support; older builds drop the request as unknown.</summary>
    public const string SinceServer = "0.4.0";
}

public sealed class TurnCredsMsg : OnlineMsg
{
    public bool UseRelay { get; set; }
    public string Reason { get; set; } = "";
    public List<string> Urls { get; set; } = new();
    public string Username { get; set; } = "";
    public string Credential { get; set; } = "";
    public int TtlSeconds { get; set; }
}

public sealed class TurnUsageReq : OnlineMsg { public long Bytes { get; set; } }

public sealed class FindStartReq : OnlineMsg
{
    public const string SinceServer = "0.3.0";
    public List<string> Modes { get; set; } = new();

    /// <summary>Prefer arenas the players already pinged. False skips that tier entirely.</summary>
    public bool Nearby { get; set; } = true;

    /// <summary>The searcher's ping.</summary>
    public int PingMs { get; set; }

    public string Version { get; set; } = "";
    public Dictionary<string, List<string>> Arenas { get; set; } = new(); // mode name to arena codes

    /// <summary>Extra weapon pickups off.</summary>
    public bool NoExtraPickups { get; set; }

    /// <summary>Extra hunter pickups off.</summary>
    public bool NoExtraCharacters { get; set; }
}

public sealed class FindCancelReq : OnlineMsg;

/// <summary>Map vote for a found set: the searcher's pick among the listed arenas.</summary>
public sealed class FindVoteReq : OnlineMsg { public string Arena { get; set; } = ""; }

public sealed class FindEvent : OnlineMsg
{
    public string State { get; set; } = "searching";
    public string FindId { get; set; } = "";
    public int Waited { get; set; }
    public string Mode { get; set; } = "";
    public List<PlayerCard> Players { get; set; } = new();
    public int Queued { get; set; }
    public int LimitMs { get; set; } // the filter's age limit, so the queue screen can count it down

    public bool Nearby { get; set; } // the nearby tier applies to this set; false means the arenas are the whole filter
    public int Seconds { get; set; }
    public List<string> Arenas { get; set; } = new();
    public string Arena { get; set; } = "";

    /// <summary>The chosen game.</summary>
    public string GameId { get; set; } = "";

    public string Reason { get; set; } = "";
    public int Votes { get; set; }
    public bool NoExtraPickups { get; set; }
    public bool NoExtraCharacters { get; set; }
    public PlayerCard? HostCard { get; set; }
}
#endregion

#region Chat

public sealed class ChatReq : OnlineMsg
{
    public const int MaxChat = 80;
    public const string SinceServer = "0.5.0";
    public string? Text { get; set; }
    /// <summary>
    /// Defaults to -1, so an unset preset is distinct from preset 0.
    /// </summary>
    public int Preset { get; set; } = -1;
}

public sealed class ChatEvent : OnlineMsg
{
    public string GameId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int Preset { get; set; } = -1;
    public string Text { get; set; } = "";
}

#endregion

#region Hub

/// <summary>Front-page numbers; the leader-board points at the top of the wire enum.</summary>
public static class HubCategory
{
    public const string Points = "points", Games = "games", WinRate = "win_rate", WinStreak = "win_streak";
    public const string KillStreak = "kill_streak", AltKills = "alt_kills", BipedKills = "biped_kills", Headshots = "headshots";
    public const string Wins = "wins", Kills = "kills", Deaths = "deaths", Seconds = "seconds", Shots = "shots", RankPoints = "rank_points";
    public const int WinRateMinGames = 10;

    /// <summary>
    /// Holds only the eight leader-board categories; Wins through RankPoints are left out of All.
    /// </summary>
    public static readonly string[] All = [Points, Games, WinRate, WinStreak, KillStreak, AltKills, BipedKills, Headshots];

    /// <summary>
    /// Unknown keys fall back to upper case, so "rank_points" shows as "RANK_POINTS". A null cat
    /// throws.
    /// </summary>
    public static string Display(string cat) => cat switch
    {
        Points => "OVERALL POINTS",
        Games => "GAMES PLAYED",
        WinRate => "WIN RATE",
        WinStreak => "CONSECUTIVE WINS",
        KillStreak => "CONSECUTIVE KILLS",
        AltKills => "ALT KILLS",
        BipedKills => "BIPED KILLS",
        Headshots => "HEADSHOTS",
        _ => cat.ToUpperInvariant(),
    };
}

public sealed class LeaderRow
{
    public int Place { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int Tag { get; set; }
    public long Value { get; set; }
    public int Rank { get; set; }
}

public sealed class ShareRow
{
    public string Key { get; set; } = "";
    public int Share { get; set; }
}

public sealed class HubReq : OnlineMsg { public const string SinceServer = "0.10.0"; }

public sealed class HubMsg : OnlineMsg
{
    public int Players { get; set; }
    public long Matches { get; set; }
    public Dictionary<string, LeaderRow> Leaders { get; set; } = new();
    public List<ShareRow> Hunters { get; set; } = new();
    public List<ShareRow> Weapons { get; set; } = new();
    public List<ShareRow> Modes { get; set; } = new();
    public List<ShareRow> Arenas { get; set; } = new();
    public List<LeaderRow> Recent { get; set; } = new();
}

/// <summary>Scope is all, friends or rivals.</summary>
public sealed class LeadersReq : OnlineMsg
{
    public const string SinceServer = "0.10.0";
    public const string All = "all", Friends = "friends", Rivals = "rivals";
    public const int Top = 10;
    public string Category { get; set; } = HubCategory.Points;
    /// <summary>
    /// The same string as the All constant.
    /// </summary>
    public string Scope { get; set; } = "all";
}

public sealed class LeadersMsg : OnlineMsg
{
    public string Category { get; set; } = "";
    public string Scope { get; set; } = "";
    public List<LeaderRow> Rows { get; set; } = new();
    public LeaderRow? Mine { get; set; }
}

public sealed class ServerNoticeEvent : OnlineMsg
{
    public string Kind { get; set; } = "restart";
    public int Seconds { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>Per-player stats page.</summary>
public sealed class StatsReq : OnlineMsg
{
    public const string SinceServer = "0.10.0";
    public string Code { get; set; } = "";
}

public sealed class StatsMsg : OnlineMsg
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int Tag { get; set; }
    public Dictionary<string, long> Totals { get; set; } = new();
    public Dictionary<string, int> Hunters { get; set; } = new();
    public Dictionary<string, int> Weapons { get; set; } = new();
    public Dictionary<string, int> Modes { get; set; } = new();
    public Dictionary<string, int> Arenas { get; set; } = new();
    public Dictionary<string, int> Places { get; set; } = new();
}
#endregion

#region Match results
/// <summary>Host to server after each finished fight: one row per player with their own visible stats.</summary>
public sealed class MatchResultReq : OnlineMsg
{
    public const string SinceServer = "0.7.0";
    public const int MaxRows = 8;
    public string GameId { get; set; } = "";
    public string MatchKey { get; set; } = "";
    public bool Lan { get; set; }
    public bool Teams { get; set; }
    public string? Mode { get; set; }
    public string? Arena { get; set; }
    public int Seconds { get; set; }
    public List<ResultRow> Rows { get; set; } = new();
}

public sealed class ResultRow
{
    public string Code { get; set; } = "";
    public int Place { get; set; }
    /// <summary>Flag colour in this fight: 0 red, 1 blue, -1 when the match ran without sides.</summary>
    public int Team { get; set; } = -1;
    /// <summary>
    /// Starts null, so a row must have Stats set before it is sent or read.
    /// </summary>
    public ResultStats Stats { get; set; } = null!;
}

public sealed class ResultStats
{
    public string Hunter { get; set; } = "";
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int Headshots { get; set; }
    public int AltKills { get; set; }
    public int BestStreak { get; set; }
    /// <summary>
    /// Weapon id to the hits that weapon got.
    /// </summary>
    public Dictionary<string, int> Weapons { get; set; } = new();

    /// <summary>Weapon shots: hits plus misses.</summary>
    public int Shots { get; set; }
}

#endregion

#region Rivalries

public sealed class HeadToHeadInfo
{
    public const string Victory = "victory", Defeat = "defeat", Tie = "tie";
    public string Last { get; set; } = "";
    public int Rounds { get; set; }
    public int Victories { get; set; }
}

#endregion

#region Key derivation
/// <summary>The P-256 group end to end; System.Numerics only, no external crypto dependency.</summary>
internal static class P256
{
    static readonly System.Numerics.BigInteger P = Hex("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
    public static readonly System.Numerics.BigInteger N = Hex("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");
    static readonly System.Numerics.BigInteger Gx = Hex("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296");
    static readonly System.Numerics.BigInteger Gy = Hex("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5");

    /// <summary>
    /// The leading "0" keeps Parse from reading a top hex digit of 8 or more as a sign bit; without
    /// it these constants would come out negative.
    /// </summary>
    static System.Numerics.BigInteger Hex(string hex) => System.Numerics.BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber);

    static System.Numerics.BigInteger Mod(System.Numerics.BigInteger x)
    {
        x %= P;
        // The C# remainder keeps the dividend's sign, so a negative difference needs P added to
        // land in 0..P-1.
        return x.Sign < 0 ? x + P : x;
    }

    /// <summary>
    /// P is prime, so x to the power P-2 is the inverse of x mod P; zero yields zero.
    /// </summary>
    static System.Numerics.BigInteger Inverse(System.Numerics.BigInteger x) => System.Numerics.BigInteger.ModPow(Mod(x), P - 2, P);

    /// <summary>Scalar from the restore code: SHA-256 over a fixed context, the seed and a counter, first value under the group order.</summary>
    public static System.Numerics.BigInteger ScalarFromSeed(ReadOnlySpan<byte> seed)
    {
        byte[] context = System.Text.Encoding.ASCII.GetBytes("secondhunt-key-v1");
        // The layout is the context, then the seed, then one counter byte. Changing the context
        // text or this order changes every key derived from an existing restore code.
        byte[] material = new byte[context.Length + seed.Length + 1];
        context.CopyTo(material, 0);
        seed.CopyTo(material.AsSpan(context.Length));
        // Up to 256 tries; it throws only if every hash is zero or at least N.
        for (int counter = 0; counter < 256; counter++)
        {
            material[^1] = (byte)counter;
            var scalar = new System.Numerics.BigInteger(System.Security.Cryptography.SHA256.HashData(material), isUnsigned: true, isBigEndian: true);
            if (scalar.Sign > 0 && scalar < N)
            {
                return scalar;
            }
        }
        throw new System.Security.Cryptography.CryptographicException("no scalar for this seed");
    }

    /// <summary>Double-and-add over the affine formulas; only ever handed 256-bit scalars, so constant time is not claimed.</summary>
    public static (byte[] X, byte[] Y) MultiplyBase(System.Numerics.BigInteger k)
    {
        if (k.Sign <= 0 || k >= N)
        {
            throw new ArgumentOutOfRangeException(nameof(k));
        }

        // The sum starts as the identity, which Add cannot take, so the first set bit copies the
        // current power instead of adding it.
        bool away = true; // point at infinity is the additive identity
        System.Numerics.BigInteger x1 = 0, y1 = 0;
        System.Numerics.BigInteger x2 = Gx, y2 = Gy;
        // At bit i, x2 and y2 hold G times 2 to the i. For k = 5 (binary 101): bit 0 sets the sum
        // to G, bit 1 is clear, bit 2 adds 4G to give 5G.
        while (k.Sign > 0)
        {
            if (!k.IsEven)
            {
                if (away)
                {
                    (x1, y1) = (x2, y2);
                    away = false;
                }
                else
                {
                    (x1, y1, away) = Add(x1, y1, x2, y2);
                }
            }
            (x2, y2) = Double(x2, y2);
            k >>= 1;
        }
        // k is at least 1, so some bit was set and the sum was assigned at least once.
        return (Bytes(x1), Bytes(y1));
    }

    /// <summary>ECDSA P-256 over SHA-256 with a fresh random nonce: r and s big-endian, 64 bytes.</summary>
    public static byte[] Sign(System.Numerics.BigInteger d, ReadOnlySpan<byte> data)
    {
        // The 32-byte digest is read as an unsigned big-endian number and is not reduced first;
        // the final mod N on s brings the result into range.
        var hash = new System.Numerics.BigInteger(System.Security.Cryptography.SHA256.HashData(data), isUnsigned: true, isBigEndian: true);
        Span<byte> random = stackalloc byte[32];
        System.Numerics.BigInteger k, r = 0, s = 0;
        do
        {
            System.Security.Cryptography.RandomNumberGenerator.Fill(random);
            k = new System.Numerics.BigInteger(random, isUnsigned: true, isBigEndian: true);
            // r and s start at 0, so continue falls through to the loop condition and draws a new
            // k instead of leaving with an empty signature.
            if (k.Sign == 0 || k >= N)
            {
                continue;
            }
            r = new System.Numerics.BigInteger(MultiplyBase(k).X, isUnsigned: true, isBigEndian: true) % N;
            // N is prime, so k to the power N-2 is the inverse of k mod N; s is that inverse times
            // (hash plus r times d), reduced mod N.
            s = System.Numerics.BigInteger.ModPow(k, N - 2, N) * (hash + r * d) % N;
        }
        while (r.Sign == 0 || s.Sign == 0);
        // Fixed layout: r in bytes 0 to 31, s in bytes 32 to 63, each left-padded with zeros.
        var signature = new byte[64];
        Bytes(r).CopyTo(signature, 0);
        Bytes(s).CopyTo(signature, 32);
        return signature;
    }

    static (System.Numerics.BigInteger x, System.Numerics.BigInteger y, bool infinity) Add(
        System.Numerics.BigInteger x1, System.Numerics.BigInteger y1, System.Numerics.BigInteger x2, System.Numerics.BigInteger y2)
    {
        // An equal x means the same point, which is doubled, or its negative, which sums to
        // infinity. A point whose y is 0 is its own negative.
        if (x1 == x2)
        {
            if (y1 == y2 && y1.Sign != 0)
            {
                var (x, y) = Double(x1, y1);
                return (x, y, false);
            }
            return (0, 0, true);
        }
        var slope = Mod((y2 - y1) * Inverse(x2 - x1));
        var nx = Mod(slope * slope - x1 - x2);
        return (nx, Mod(slope * (x1 - nx) - y1), false);
    }

    static (System.Numerics.BigInteger x, System.Numerics.BigInteger y) Double(System.Numerics.BigInteger x, System.Numerics.BigInteger y)
    {
        // 3x squared minus 3 is the tangent slope's numerator; the -3 is the curve's a
        // coefficient.
        var slope = Mod((3 * x * x - 3) * Inverse(2 * y));
        var nx = Mod(slope * slope - 2 * x);
        return (nx, Mod(slope * (x - nx) - y));
    }

    public static byte[] Bytes(System.Numerics.BigInteger v)
    {
        // A value of 2 to the 256 or more makes the offset negative and the copy throws; negative
        // values throw in ToByteArray.
        var raw = v.ToByteArray(isUnsigned: true, isBigEndian: true);
        var fixedWidth = new byte[32];
        raw.CopyTo(fixedWidth, 32 - raw.Length);
        return fixedWidth;
    }
}
#endregion

#region Mutes

/// <summary>
/// Chat and voice mutes for specific codes. Keyed by code, kept per profile, each direction independently.
/// </summary>
public sealed class PlayerMutes
{
    public const string FileName = "online_mutes.json";
    readonly object _lock = new();
    readonly Dictionary<string, Entry> _entries = new();

    readonly string? _dir;

    public PlayerMutes(string? profileDir) { _dir = profileDir; }

    public sealed class Entry
    {
        public bool Chat { get; set; }
        public bool Voice { get; set; }
    }

    public static PlayerMutes Current { get; private set; } = new(null);

    /// <summary>
    /// Loads the mutes of a profile directory into the current instance unless it already holds that directory,
    /// and returns it.
    /// </summary>
    public static PlayerMutes Use(string? profileDir)
    {
        // A null directory always gets a fresh, empty instance that never saves. Replacing Current
        // leaves handlers subscribed to Changed on the old instance behind.
        if (Current._dir != profileDir || profileDir is null)
        {
            Current = Load(profileDir);
        }
        return Current;
    }

    public static PlayerMutes Load(string? profileDir)
    {
        var set = new PlayerMutes(profileDir);
        string? path = profileDir is null ? null : System.IO.Path.Combine(profileDir, FileName);
        try
        {
            if (path is not null && System.IO.File.Exists(path))
            {
                var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Entry>>(System.IO.File.ReadAllText(path));
                if (loaded is not null)
                {
                    foreach (var (code, entry) in loaded)
                    {
                        // Entries with both flags off are dropped, the same rule Set keeps, so
                        // cleared codes never pile up in the file.
                        if (entry.Chat || entry.Voice)
                        {
                            set._entries[code] = entry;
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException)
        {
            // Nothing from the file is kept on failure, because entries are copied only after the
            // whole file has deserialized; the profile starts with no mutes.
            System.Console.Error.WriteLine("online: " + path + ": " + ex.Message);
        }
        return set;
    }

    public bool Chat(string code)
    {
        lock (_lock) { return _entries.TryGetValue(code, out var e) && e.Chat; }
    }
    public bool Voice(string code)
    {
        lock (_lock) { return _entries.TryGetValue(code, out var e) && e.Voice; }
    }
    /// <summary>
    /// The two reads take the lock separately, so a change can land between them.
    /// </summary>
    public bool Any(string code) => this.Chat(code) || this.Voice(code);

    /// <summary>Fires after every change, once it is saved.</summary>
    public event Action? Changed;

    /// <summary>For listing "everyone here" in a mute screen: names arrive later with roster events.</summary>
    public IReadOnlyList<string> Codes()
    {
        // Returns a copy, so callers can iterate while mutes change.
        lock (_lock) { return _entries.Keys.ToList(); }
    }

    /// <summary>Replaces both directions. Clearing both frees the entry.</summary>
    public void Set(string code, bool chat, bool voice)
    {
        lock (_lock)
        {
            if (chat || voice)
            {
                _entries[code] = new Entry { Chat = chat, Voice = voice };
            }
            else
            {
                _entries.Remove(code);
            }
            // Saving under the lock keeps serialization from racing a concurrent change and keeps
            // writes in order. A failed write is only logged; the change stays in memory and
            // Changed still fires.
            Save();
        }
        // Raised after the lock is released, so handlers do not run while holding it.
        Changed?.Invoke();
    }

    public void SetChat(string code, bool muted) => Set(code, muted, this.Voice(code));
    public void SetVoice(string code, bool muted) => Set(code, this.Chat(code), muted);
    /// <summary>
    /// If either direction is on, both are cleared; only a code with no mutes gets both set. A
    /// chat-only mute becomes no mute at all, not a voice-only one.
    /// </summary>
    public void Toggle(string code) => Set(code, !this.Any(code), !this.Any(code));

    void Save()
    {
        if (_dir is null)
        {
            return;
        }
        try
        {
            // The profile directory may not exist yet at the first save.
            System.IO.Directory.CreateDirectory(_dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(_dir, FileName), System.Text.Json.JsonSerializer.Serialize(_entries));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            System.Console.Error.WriteLine("online: mutes not saved: " + ex.Message);
        }
    }
}
#endregion

#region Reconnect

/// <summary>Delays between reconnect attempts.</summary>
public static class ReconnectBackoff
{
    public const int FirstMs = 1000, MaxMs = 30000;
    public const int AfterRestartAttempt = 2;

    /// <summary>Exponential with jitter over the upper half, so a restarting server doesn't see everyone return in step.</summary>
    public static int DelayMs(int attempt, Random rng) =>
        (int)(Math.Min(MaxMs, FirstMs * Math.Pow(2, Math.Clamp(attempt, 0, 16))) * (0.5 + 0.5 * rng.NextDouble()));
}
#endregion

#region Relay framing

/// <summary>TURN relay framing for the game sockets.</summary>
public static class RelayWire
{
    public const byte Magic = 0x52;
    /// <summary>
    /// Reserved target values, above the slot numbers (MaxSlots is 9).
    /// </summary>
    public const byte ToAll = 255, KeepAlive = 254;
    public const int MaxSlots = 9, MaxPlayers = 8;

    /// <summary>10 bytes in front of an outbound payload: magic, LE token, target machine.</summary>
    public const int SendHeader = 10;
    /// <summary>2 bytes per inbound payload; the machine byte is rewritten with the true sender.</summary>
    public const int ReceiveHeader = 2;
    public const int MaxPayload = 1400;

    public static void WriteHeader(Span<byte> dest, ulong token, byte to)
    {
        // dest needs at least SendHeader (10) bytes: byte 0 is the magic, bytes 1 to 8 the token
        // in little-endian order, byte 9 the target machine or ToAll or KeepAlive.
        dest[0] = Magic;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(dest[1..], token);
        dest[9] = to;
    }

    /// <summary>The ticket's base64 token as its wire value; anything but 8 bytes decodes to the unknown-player token (0).</summary>
    public static ulong ParseToken(string base64) =>
        System.Convert.FromBase64String(base64).Length == 8 ? System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(System.Convert.FromBase64String(base64)) : 0;

    /// <summary>The wire's LE bytes as the ticket's base64 token.</summary>
    public static string TokenText(ulong token)
    {
        // The token is always 8 bytes, so the text is 12 base64 characters and ParseToken maps it
        // back to the same value.
        var raw = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(raw, token);
        return System.Convert.ToBase64String(raw);
    }
}
#endregion

#region Replays

/// <summary>
/// The mail's size and storage rules, shared by the server's refusals and the game's pre-checks.
/// </summary>
public static class ReplayMailRules
{
    /// <summary>
    /// A replay file's first eight bytes, ASCII plus a NUL.
    /// </summary>
    public static readonly byte[] Magic = "MPHRPLY\0"u8.ToArray();
    /// <summary>
    /// 16 MiB, which is 16,777,216 bytes.
    /// </summary>
    public const long MaxBytes = 16 * 1024 * 1024;
    public const int MaxRecipients = 8, MaxWaiting = 20, KeepDays = 7, TitleMax = 40;
}

/// <summary>One mail in a player's box.</summary>
public sealed class ReplayOffer
{
    public string Id { get; set; } = "";
    public PlayerCard From { get; set; } = new();
    public string Title { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Arena { get; set; } = "";
    /// <summary>Match length in seconds, 0 unknown.</summary>
    public int Seconds { get; set; }
    public long Bytes { get; set; }
    /// <summary>Unix seconds when recorded.</summary>
    public long Recorded { get; set; }
    public long Sent { get; set; }
    /// <summary>The player's own mail.</summary>
    public bool Own { get; set; }
}

/// <summary>Why a recipient was left out.</summary>
public sealed class ReplayRefusal
{
    public string Code { get; set; } = "";
    public string Reason { get; set; } = "";
}

public sealed class ReplaySendReq : OnlineMsg
{
    public const string SinceServer = "0.9.0";
    public List<string> To { get; set; } = new();
    public string Title { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Arena { get; set; } = "";
    /// <summary>Match length in seconds.</summary>
    public int Seconds { get; set; }
    public long Bytes { get; set; }
    /// <summary>Unix seconds when recorded.</summary>
    public long Recorded { get; set; }
}

public sealed class ReplaySendMsg : OnlineMsg
{
    public string ReplayId { get; set; } = "";
    /// <summary>Upload ticket.</summary>
    public string Ticket { get; set; } = "";
    public List<string> Sent { get; set; } = new();
    public List<ReplayRefusal> Refused { get; set; } = new();
}

public sealed class ReplaysReq : OnlineMsg;
public sealed class ReplaysMsg : OnlineMsg
{
    public List<ReplayOffer> Offers { get; set; } = new();
    public bool Block { get; set; }
}

public sealed class ReplayFetchReq : OnlineMsg { public string ReplayId { get; set; } = ""; }
public sealed class ReplayTicketMsg : OnlineMsg
{
    public string ReplayId { get; set; } = "";
    /// <summary>Download ticket, empty when never uploaded.</summary>
    public string Ticket { get; set; } = "";
}

public sealed class ReplayDropReq : OnlineMsg { public string ReplayId { get; set; } = ""; }

public sealed class ReplayBlockReq : OnlineMsg { public bool Block { get; set; } }
public sealed class ReplayOfferEvent : OnlineMsg { public ReplayOffer Offer { get; set; } = new(); }
#endregion
