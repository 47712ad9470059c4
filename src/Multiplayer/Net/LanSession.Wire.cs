using System.Reflection;
using MphRead;

namespace MphRecomp.Multiplayer.Net;

// what the LAN lobby and the match protocol write of a match and of a player's look
public sealed partial class LanSession
{
    // a join is message type 2 in the lobby and in the match protocol
    private const byte MsgJoin = 2;

    // every on/off rule switch, in one order on both ends (name order)
    private static readonly PropertyInfo[] Switches = typeof(MatchSettings).GetProperties()
        .Where(p => p.PropertyType == typeof(bool?)).OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();

    /// <summary>The key lobbies are matched on for the loaded ROM: a joiner with another one is refused.</summary>
    public static string RomKeyFor(string? romKey) => (romKey ?? "").Trim().ToUpperInvariant();

    /// <summary>The whole match: mode, arena, seats, goals and every rule switch (a null switch stays null).</summary>
    public static void WriteSettings(BinaryWriter w, MatchSettings s)
    {
        w.Write((byte)s.Mode);
        w.Write(s.Arena);
        w.Write((byte)s.LocalSeat);
        w.Write(s.ServedHost);
        w.Write(s.ModMode ?? "");
        w.Write(s.SideView);
        WriteOptional(w, s.PointGoal, w.Write);
        WriteOptional(w, s.TimeLimitSeconds, w.Write);
        WriteOptional(w, s.TimeGoalSeconds, w.Write);
        WriteOptional(w, s.DamageLevel, w.Write);
        foreach (PropertyInfo p in Switches)
            w.Write((byte)((bool?)p.GetValue(s) switch { null => 0, false => 1, true => 2 }));
        w.Write((byte)s.Players.Count);
        foreach (MatchPlayer p in s.Players)
        {
            w.Write((byte)p.Hunter);
            w.Write((byte)p.Recolor);
            w.Write((sbyte)p.Team);
            w.Write((byte)((p.Bot ? 1 : 0) | (p.Remote ? 2 : 0)));
            w.Write((byte)p.BotLevel);
            w.Write((sbyte)p.RankLevel);
            w.Write(p.Nickname ?? "");
            WriteLook(w, p.Character, p.Skin, p.ColourPick);
        }
    }

    public static MatchSettings ReadSettings(BinaryReader r)
    {
        var s = new MatchSettings
        {
            Mode = (GameMode)r.ReadByte(),
            Arena = r.ReadString(),
            LocalSeat = r.ReadByte(),
            ServedHost = r.ReadBoolean(),
        };
        string mod = r.ReadString();
        s.ModMode = mod.Length > 0 ? mod : null;
        s.SideView = r.ReadBoolean();
        s.PointGoal = r.ReadBoolean() ? r.ReadInt32() : null;
        s.TimeLimitSeconds = r.ReadBoolean() ? r.ReadSingle() : null;
        s.TimeGoalSeconds = r.ReadBoolean() ? r.ReadSingle() : null;
        s.DamageLevel = r.ReadBoolean() ? r.ReadInt32() : null;
        foreach (PropertyInfo p in Switches)
            p.SetValue(s, r.ReadByte() switch { 0 => null, 1 => false, _ => (bool?)true });
        int players = r.ReadByte();
        for (int i = 0; i < players; i++)
        {
            var p = new MatchPlayer
            {
                Hunter = (Hunter)r.ReadByte(),
                Recolor = r.ReadByte(),
                Team = r.ReadSByte(),
            };
            byte flags = r.ReadByte();
            p.Bot = (flags & 1) != 0;
            p.Remote = (flags & 2) != 0;
            p.BotLevel = r.ReadByte();
            p.RankLevel = r.ReadSByte();
            string nickname = r.ReadString();
            p.Nickname = nickname.Length > 0 ? nickname : null;
            (p.Character, p.Skin, p.ColourPick) = ReadLook(r);
            s.Players.Add(p);
        }
        return s;
    }

    /// <summary>A player's look: character and skin (null for the hunter's own) and colour pick (-1 for none).</summary>
    public static void WriteLook(BinaryWriter w, string? character, string? skin, int colourPick)
    {
        w.Write(character ?? "");
        w.Write(skin ?? "");
        w.Write((sbyte)Math.Clamp(colourPick, -1, sbyte.MaxValue));
    }

    public static (string? Character, string? Skin, int ColourPick) ReadLook(BinaryReader r)
    {
        string character = r.ReadString();
        string skin = r.ReadString();
        return (character.Length > 0 ? character : null, skin.Length > 0 ? skin : null, r.ReadSByte());
    }

    /// <summary>The protocol of a join from an older game than this one ([type 2][magic][protocol]…), so the refusal
    /// can be written in words it reads; null for anything else.</summary>
    public static byte? OlderJoin(ReadOnlySpan<byte> data, byte[] magic, byte protocol)
    {
        return data.Length > magic.Length + 1 && data[0] == MsgJoin && data.Slice(1, magic.Length).SequenceEqual(magic)
            && data[magic.Length + 1] < protocol ? data[magic.Length + 1] : null;
    }

    private static void WriteOptional<T>(BinaryWriter w, T? value, Action<T> write) where T : struct
    {
        w.Write(value.HasValue);
        if (value is T v)
            write(v);
    }
}
