using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MphRecomp.Arenas;
using MphRead;
using MphRecomp.Replay;

namespace MphRecomp.Multiplayer;

public static class ExtraArenas
{
    // the rooms a copy of the game brings besides what the base build ships
    public static Boolean IsExtra(String arena)
    {
        // && binds tighter than ||, so the Id > 119 test applies only to a room MatchArenas finds.
        // A null name is never extra.
        return arena is not null && (IsShared(arena) || EchoesArena.IsEchoesRoom(arena)
            || FirstHuntArena.IsFirstHuntRoom(arena)
            || MatchArenas.Find(arena) is { } room && room.Id > 119);
    }

    static Boolean IsShared(String arena)
    {
        return false;
    }

    // memoized: the lobby asks for this several times a second
    static HashSet<String>? s_owned;
    static Int64 s_ownedAt;

    // the extra rooms whose collision is on disk: which ones we have
    public static HashSet<String> Owned()
    {
        // memoized for a second: a room added mid-second is not seen until
        // the memo expires
        Int64 now = Environment.TickCount64;
        // The field is read once, so the check and the return use the same set even if another
        // thread replaces it meanwhile.
        HashSet<String>? set = s_owned;
        if (set is not null && now - s_ownedAt < 1000)
        {
            return set;
        }

        try
        {
            set = [.. MatchArenas.All.Where(r => r.Id > 119 && !FirstHuntArena.IsDevRoom(r.Name))
                .Select(r => r.Name)];
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            // a directory we cannot read: there are no copies of the game to
            // have an arena from
            set = [];
        }

        // An empty set from a failed read is memoized too, and is retried after a second.
        s_owned = set;
        s_ownedAt = now;

        return set;
    }

    // copies of the game were found but none of them holds an extra arena: an
    // import from before the extra arenas existed, or one that failed
    public static Boolean AnyOwned => Owned().Count > 0;

    // this copy holds the arena the peer is in
    public static Boolean Have(String arena)
    {
        return !IsExtra(arena) || Owned().Contains(arena);
    }

    public static Boolean CanJoin(String arena)
    {
        return IsShared(arena) || Have(arena);
    }

    // what the name displays as: lowercased, as every name game text prints
    public static String Label(String arena)
    {
        // the room's names only: there is more to an echoes room, but none of
        // it belongs in the lobby's lines
        String label = MatchArenas.Find(arena)?.InGameName
            ?? EchoesArena.Find(arena)?.InGameName
            ?? FirstHuntArena.Find(arena)?.InGameName ?? arena;
        // Invariant casing, so the label does not depend on the player's culture.
        return label.ToLowerInvariant();
    }

    public static void Write(BinaryWriter w)
    {
        // Ordinal order makes two copies holding the same rooms write the same bytes, whatever
        // order the set iterates in.
        var owned = Owned().OrderBy(a => a, StringComparer.Ordinal).ToList();
        // what the lobby asks about is what this copy holds, so the count and
        // the names written have to agree
        List<String> all = [.. LateNames.Concat(owned).Take(Byte.MaxValue)];
        w.Write((Byte)all.Count);
        foreach (var name in all)
        {
            w.Write(name);
        }
    }

    // null: a buffer from before the answer was sent
    public static HashSet<String>? Read(BinaryReader r)
    {
        // Nothing left to read yields null. An answer listing no names yields an empty set, and
        // Has treats the two the same.
        if (r.BaseStream.Position >= r.BaseStream.Length)
        {
            return null;
        }
        Int32 count = r.ReadByte();
        var set = new HashSet<String>();
        for (Int32 i = 0; i < count; i++)
        {
            // A name repeated in the buffer counts once.
            set.Add(r.ReadString());
        }
        return set;
    }

    // what a lobby must say when its peer is in an arena this copy does not hold
    public static String? Refusal(IReadOnlyCollection<String> owned, String arena)
    {
        if (!Has(owned, arena) && !IsShared(arena))
        {
            // it says WHICH game, because a copy can have one and not the other
            if (IsLate(arena))
            {
                return $"this game is in {Label(arena)}, which your version of the "
                    + "game can't play. update the game to play it";
            }
            // Any extra arena that is not a First Hunt room is told to import Echoes.
            return $"this game is in {Label(arena)}, an arena you don't have. import "
                + (FirstHuntArena.IsFirstHuntRoom(arena)
                    ? "metroid prime hunters: first hunt" : "metroid prime 2: echoes")
                + " on import games to play it";
        }
        return null;
    }

    // 0 for a room of the base build, whose placements are the bundled file
    public static UInt32? Print(String arena)
    {
        // Null only for a name MatchArenas does not list. A base room still gets a print, hashed
        // from its bundled placements alone.
        return MatchArenas.All.FirstOrDefault(r => r.Name == arena) is { } m ? Print(m) : null;
    }

    // only an extra arena has files of its own to differ from
    static UInt32 Print(RoomMetadata meta)
    {
        Boolean isExtra = IsExtra(meta.Name);
        String full = MphRead.Paths.Combine(meta.FirstHunt || meta.Hybrid
            ? MphRead.Paths.FhFileSystem : MphRead.Paths.FileSystem, meta.CollisionPath);
        String? json = isExtra ? Path.GetDirectoryName(full) is { } dir
            ? Path.Combine(dir, "arena.json") : null : null;
        // The entity file is looked up in FhFileSystem only for a FirstHunt room, while the
        // collision path above also does so for a Hybrid one.
        String? entFull = isExtra && meta.EntityPath is not null
            ? MphRead.Paths.Combine(meta.FirstHunt
                ? MphRead.Paths.FhFileSystem : MphRead.Paths.FileSystem, meta.EntityPath) : null;
        // The memo key changes when either file's path or write time changes. A missing file
        // stamps 0, and a base room's key is empty, so its print is computed once per run.
        String key = isExtra ? $"{entFull}|{Stamp(entFull)}|{json}|{Stamp(json)}" : "";
        // memoized against the files: the crc reads the whole entity file,
        // which is the same answer every second a lobby asks
        lock (s_prints)
        {
            // The lock covers only the lookup and the store. Two threads may compute the same
            // print at once, and both store the same value.
            if (s_prints.TryGetValue(meta.Id, out var memo) && memo.key == key)
            {
                return memo.print;
            }
        }

        var sb = new StringBuilder();
        sb.Append("placed=").Append(Placed().TryGetValue(meta.Id, out var placed)
            ? placed.ToString("x8") : "none");
        if (isExtra)
        {
            sb.Append(";entities=").Append(entFull is not null && File.Exists(entFull)
                ? ReplayFile.Crc32(File.ReadAllBytes(entFull)).ToString("x8") : "none");
            sb.Append(";arena=").Append(json is not null && File.Exists(json)
                ? ArenaPlay(json) : "none");
        }
        UInt32 mine = ReplayFile.Crc32(Encoding.UTF8.GetBytes(sb.ToString()));
        lock (s_prints)
        {
            s_prints[meta.Id] = (key, mine);
        }
        return mine;
    }

    // arenas a newer build adds: a copy without them cannot play them
    private static readonly String[] LateNames = ["E3 FIRST HUNT"];

    public static Boolean Has(IReadOnlyCollection<String>? owned, String arena)
    {
        // A room that is neither extra nor late is held by every copy. A null list holds nothing
        // else.
        return !(IsExtra(arena) || IsLate(arena)) || (owned?.Contains(arena) ?? false);
    }
    public static Boolean IsLate(String arena) => Array.IndexOf(LateNames, arena) >= 0;

    // memoized against the files themselves: the answer is the same every time
    // somebody asks, and the lobby asks several times a second
    static readonly Dictionary<Int32, (String key, UInt32 print)> s_prints = [];

    // in whole hundredths: two copies of the same file print the same, and the
    // last bits of a float would make every copy of one look different
    internal static String Hundredths(Single v)
    {
        // 1.234 prints "123"; 0.125 gives 12.5, which MathF.Round takes to the even 12.
        return MathF.Round(v * 100).ToString(CultureInfo.InvariantCulture);
    }
    internal static String HundredthsList(Single[]? v)
    {
        // "-" keeps a missing array apart from an empty one, which joins to "".
        return v is null ? "-" : String.Join(",", v.Select(Hundredths));
    }

    static Int64 Stamp(String? path)
    {
        return path is not null && File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0;
    }

    // what an arena's file says, in the terms the game reads it by: a file
    // rewritten with the same values does not change it
    static String ArenaPlay(String json)
    {
        Byte[] bytes = File.ReadAllBytes(json);
        EchoesArena.Info?   info;
        try
        {
            info = System.Text.Json.JsonSerializer.Deserialize<EchoesArena.Info>(bytes);
        }
        catch (System.Text.Json.JsonException)
        {
            info = null;
        }
        // A file that does not parse, or that holds JSON null, prints as the crc of its raw bytes,
        // so any byte change counts.
        if (info is null)
        {
            return ReplayFile.Crc32(bytes).ToString("x8");
        }

        var sb = new StringBuilder();
        // The print is this exact text, with its fields joined by '|' in this order. Reordering or
        // rewording any part changes every arena's print, and copies built on either side of such
        // a change disagree.
        sb.Append(Hundredths(info.Scale)).Append('|').Append(Hundredths(info.KillHeight))
            .Append('|').Append(HundredthsList(info.Min)).Append('|').Append(HundredthsList(info.Max));
        sb.Append("|spawns ").Append(info.Spawns).Append(" items ").Append(info.Items);
        foreach (var crate in info.Crates)
        {
            sb.Append("|crate ").Append(HundredthsList(crate.Pos)).Append('/').Append(HundredthsList(crate.Floor));
        }
        sb.Append("|weapons ").Append(String.Join(",", info.CrateWeapons));
        // A missing list and an empty one print the same.
        foreach (var b in info.Breakables ?? [])
        {
            sb.Append("|break ").Append(b.Kind).Append(' ').Append(b.Name).Append(' ')
                .Append(HundredthsList(b.Min)).Append('/').Append(HundredthsList(b.Max)).Append(' ')
                .Append(HundredthsList(b.Size)).Append(' ').Append(b.Yaw is { } y ? Hundredths(y) : "-")
                .Append(' ').Append(b.Health).Append(' ').Append(b.RespawnFrames);
        }
        foreach (var f in info.Fluids ?? [])
        {
            sb.Append("|fluid ").Append(f.Kind).Append(' ').Append(HundredthsList(f.Min))
                .Append('/').Append(HundredthsList(f.Max)).Append(' ').Append(Hundredths(f.Surface));
        }
        // a file with a turret spawns one, and nothing else in this answer
        // would show it
        sb.Append("|turret ").Append(info.Turret is not null);
        return ReplayFile.Crc32(Encoding.UTF8.GetBytes(sb.ToString())).ToString("x8");
    }

    // decoded once: a lobby asks for this a few times every second
    static Dictionary<Int32, UInt32>? s_placed;

    /// <summary>
    /// No lock here: two threads may each build the map, and both build the same one from the same
    /// resources.
    /// </summary>
    static Dictionary<Int32, UInt32> Placed()
    {
        if (s_placed is not null)
        {
            return s_placed;
        }
        var map   = new Dictionary<Int32, UInt32>();
        var asm   = typeof(PlacedPickups).Assembly;
        // manifest order is the assembler's, which a rebuilt asset can change:
        // the answer is a fact of the build and has to come out the same
        foreach (var name in asm.GetManifestResourceNames()
            .OrderBy(n => n, StringComparer.Ordinal))
        {
            String path = name.Replace('\\', '/');
            if (!path.StartsWith("placements/", StringComparison.Ordinal)
                || !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The resource is copied out once, so the same bytes are both parsed and hashed.
            using var stream = asm.GetManifestResourceStream(name)!;
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            // a resource that does not parse has no answer rather than
            // poisoning the set
            try
            {
                PickupPlacement.FileData? file = System.Text.Json.JsonSerializer
                    .Deserialize<PickupPlacement.FileData>(copy.ToArray());
                if (file is not null)
                {
                    // With the names sorted, a later resource for the same RoomId always
                    // overwrites an earlier one, so which one wins is fixed for a build.
                    map[file.RoomId] = ReplayFile.Crc32(copy.ToArray());
                }
            }
            catch (System.Text.Json.JsonException)
            {
                continue;
            }
        }
        return s_placed = map;
    }

    // the prints of every arena this copy knows, up to 255 of them
    public static void WritePrints(BinaryWriter w)
    {
        List<RoomMetadata> all;
        try
        {
            // Every non-dev room is included, base ones too, capped at 255 so the count fits its
            // byte.
            all = MatchArenas.All.Where(r => !FirstHuntArena.IsDevRoom(r.Name)).Take(255).ToList();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            all = [];
        }
        // a room whose files fail to read has no print, rather than throwing
        // inside the lobby loop
        List<(Int32 Id, UInt32 print)> prints = [];
        foreach (RoomMetadata meta in all)
        {
            try
            {
                // A skipped room is left out of the count as well, so the count always matches the
                // entries that follow.
                prints.Add((meta.Id, Print(meta)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        w.Write((Byte)prints.Count);
        foreach (var (id, print) in prints)
        {
            // The id goes out in two bytes, so it reads back the same only for ids within Int16
            // range.
            w.Write((Int16)id);
            w.Write(print);
        }
    }

    // null: a buffer from before the answer was sent
    public static Dictionary<Int32, UInt32>? ReadPrints(BinaryReader r)
    {
        if (r.BaseStream.Position >= r.BaseStream.Length)
        {
            return null;
        }
        Int32 count = r.ReadByte();
        var map = new Dictionary<Int32, UInt32>();
        for (Int32 i = 0; i < count; i++)
        {
            // A repeated id keeps the last print read.
            map[r.ReadInt16()] = r.ReadUInt32();
        }
        return map;
    }

    // only against a peer that reported a print for the arena at all: an
    // answer without one says nothing about it, and has to read as agreement
    // rather than as every copy in the lobby disagreeing
    public static Boolean PrintDiffers(IReadOnlyDictionary<Int32, UInt32>? prints, String arena)
    {
        if (prints is null)
        {
            return false;
        }
        // Also false for a name MatchArenas does not list.
        return MatchArenas.All.FirstOrDefault(r => r.Name == arena) is { } meta
            && prints.TryGetValue(meta.Id, out UInt32 theirs) && theirs != Print(meta);
    }
    public static String PrintNote(IReadOnlyDictionary<Int32, UInt32>? prints, String arena)
    {
        RoomMetadata? meta = MatchArenas.All.FirstOrDefault(r => r.Name == arena);
        UInt32 theirs = 0;
        Boolean have = meta is not null && prints is not null
            && prints.TryGetValue(meta.Id, out theirs);
        return $"{arena}: this host's copy {(meta is not null ? Print(meta).ToString("x8") : "none")}, the joiner's {(have ? theirs.ToString("x8") : "none")}";
    }
    public static String? PrintRefusal(IReadOnlyDictionary<Int32, UInt32>? prints, String arena)
    {
        return PrintDiffers(prints, arena)
            ? $"this game's {Label(arena)} is another copy than yours (another app version or import): " +
                "update the game, or import it again on import games"
            : null;
    }
}
