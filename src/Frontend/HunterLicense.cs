/*
 * Keeps a player's multiplayer license: unlocked arenas and hunters as bit masks, match and kill
 * counts, streaks, rank points and favorites, saved as HMAC-signed JSON. Matches come in through
 * AfterMatch and story progress through FromStory and GoodEnding. Cart saves, online cards and
 * other installs' profiles come in through ImportCart, TakeOnlineCard and MergeProfile, each
 * folding values by add, max or replacement. Load reads the file under a shared lock, checks its
 * signature, falls back to signed backups or moves a failed file aside, then clamps arrays,
 * favorites and rank back into range. Imported remembers the last cart import so UndoImport can
 * subtract it, and Own trims that record when the same unlocks are later earned in play.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MphRead;
using MphRecomp.Campaign;
using MphRecomp.Config;
using MphRecomp.Multiplayer;

namespace MphRecomp.Frontend;

/// <summary>
/// Serialized with System.Text.Json's default rules, so every public instance property with a
/// setter becomes a field of the license file unless it is marked JsonIgnore; renaming or adding
/// one changes both the file format and the bytes the signature covers.
/// </summary>
public sealed class HunterLicense
{
    /// <summary>
    /// Also the base name for the .bak copy and for the names SetAside gives files it moves out of
    /// the way.
    /// </summary>
    public const string FileName = "hunter_license.json";
    /// <summary>
    /// The top-level property that holds the signature; Canonical leaves it out of the signed bytes
    /// so the signature never has to cover itself.
    /// </summary>
    private const string SignatureField = "Signature";
    /// <summary>
    /// Put in front of every signature string; Check compares the whole string, so a signature with
    /// any other prefix counts as Edited.
    /// </summary>
    private const string SignaturePrefix = "v1:";

    public string Name { get; set; } = "HUNTER";
    /// <summary>
    /// Static, so it is not written to the file; Clean cuts every name to this many characters.
    /// </summary>
    public static int MaxName { get; set; } = 10;
    public string LastAddress { get; set; } = "";
    public bool NoticeSeen { get; set; }

    /// <summary>
    /// Starting arena mask for a new license, one bit per arena room at position room minus
    /// FirstArenaRoom, the same layout ArenaBit and ArenaOpen use.
    /// </summary>
    public const int NewArenas = 1446549;
    /// <summary>
    /// Starting hunter mask, one bit per hunter number, as HunterOpen reads it.
    /// </summary>
    public const int NewHunters = 35;

    public int Arenas { get; set; } = NewArenas;
    public int Hunters { get; set; } = NewHunters;

    /// <summary>
    /// Rank levels of the opponents to charge if the current match is quit; ArmQuitPenalty fills
    /// it, ChargeQuitPenalty spends it, and Load keeps at most seven entries in 0-4.
    /// </summary>
    public int[] PendingLosses { get; set; } = [];

    /// <summary>
    /// Indexed by hunter number 0-6; a file may carry another length, so Load and MergeProfile pass
    /// it through Fit.
    /// </summary>
    public int[] HunterMatches { get; set; } = new int[7];
    /// <summary>
    /// Indexed by beam number 0-8, the same indexes MatchKills.Weapons counts.
    /// </summary>
    public int[] WeaponKills { get; set; } = new int[9];
    public int LocalMatches { get; set; }
    public int OnlineMatches { get; set; }
    public int WifiWins { get; set; }
    public int WirelessWins { get; set; }
    public int BipedKills { get; set; }
    public int AltFormKills { get; set; }
    public int HeadshotKills { get; set; }
    public int Disconnects { get; set; }
    public double WirelessSeconds { get; set; }
    public double WifiSeconds { get; set; }
    public double TotalSeconds { get; set; }
    /// <summary>
    /// Indexed by ModeIndex, so team and solo variants of a mode share one slot.
    /// </summary>
    public int[] ModeMatches { get; set; } = new int[7];
    /// <summary>
    /// Keyed by arena room number, while cart data and LicenseImport hold the same counts in arrays
    /// indexed by room minus FirstArenaRoom.
    /// </summary>
    public Dictionary<int, int> ArenaWins { get; set; } = [];
    public Dictionary<int, int> ArenaMatches { get; set; } = [];
    public int WifiBestWinStreak { get; set; }
    public int WifiBestKillStreak { get; set; }
    public int WirelessBestWinStreak { get; set; }
    public int WirelessBestKillStreak { get; set; }
    /// <summary>
    /// Running streaks carried from one match to the next; AfterMatch sets a win streak back to
    /// zero on any non-first place and a kill streak on each false entry in MatchKills.Streak.
    /// </summary>
    public int WifiWinStreak { get; set; }
    public int WifiKillStreak { get; set; }
    public int WirelessWinStreak { get; set; }
    public int WirelessKillStreak { get; set; }

    /// <summary>
    /// Every writer clamps this to 0 through RankThresholds[4] - 1, that is 0-850.
    /// </summary>
    public int RankPoints { get; set; }
    /// <summary>
    /// Always recomputed as the number of thresholds RankPoints has reached, never stored on its
    /// own.
    /// </summary>
    public int RankLevel { get; set; }

    /// <summary>
    /// The level is how many of these the points reach: 400 points reaches 40, 140 and 390, so
    /// level 3. Points stop at 850, so the last threshold is never reached and the level stays
    /// within 0-4, the valid row and column range of RankTable.
    /// </summary>
    public static readonly int[] RankThresholds = [40, 140, 390, 750, 851];

    /// rank a by rank b: points won if you win, points lost if you lose
    private static readonly (int, int)[,] RankTable =
    {
        { (2, 1), (4, 1), (7, 1), (10, 0), (15, 0) },
        { (1, 2), (3, 3), (6, 1), (10, 0), (15, 0) },
        { (1, 4), (2, 3), (4, 4), (8, 3), (12, 2) },
        { (1, 8), (1, 8), (4, 6), (5, 5), (8, 4) },
        { (1, 15), (1, 12), (2, 10), (4, 8), (6, 6) },
    };

    public int FavoriteHunter { get; set; }
    public string? ChoiceCharacter { get; set; }
    public int FavoriteWeapon { get; set; }
    public int FavoriteMode { get; set; }

    public bool BeatGame { get; set; }
    public bool Completed { get; set; }

    /// <summary>
    /// Derived from the two win counts, so it is left out of the file.
    /// </summary>
    [JsonIgnore]
    public int Wins => WifiWins + WirelessWins;

    [JsonIgnore]
    public int Matches => OnlineMatches + LocalMatches;

    /// <summary>
    /// Only the most recent cart import is tracked; ImportCart undoes any earlier one before
    /// recording a new one.
    /// </summary>
    public LicenseImport? Imported { get; set; }

    /// <summary>
    /// Folds story unlocks into the masks and returns true only when at least one bit was new. The
    /// importedArenas and importedHunters bits are taken off first, so those unlocks are neither
    /// added here nor claimed back from Imported.
    /// </summary>
    public bool FromStory(StorySave save, int importedArenas = 0, int importedHunters = 0)
    {
        (int arenas, int hunters) = StoryUnlocks(save);
        // Clearing these bits before the OR means a story bit that is also in the imported mask is
        // never set by this call.
        arenas &= ~importedArenas;
        hunters &= ~importedHunters;
        int arenas2 = Arenas | arenas, hunters2 = Hunters | hunters;
        bool changed = arenas2 != Arenas || hunters2 != Hunters;
        // Tells the pending cart import that these unlocks are now earned in the story, so
        // UndoImport will no longer clear them; this runs even for bits that were already set.
        Imported?.Own(arenas, hunters, false, false);
        Arenas = arenas2;
        Hunters = hunters2;
        return changed;
    }

    /// <summary>
    /// Works from the save alone: each gateway room the save has visited opens its arena, and the
    /// defeated-hunter bits become the hunter mask.
    /// </summary>
    public static (int, int) StoryUnlocks(StorySave save)
    {
        int arenas = 0;
        foreach ((int room, int arena) in GatewayArenas)
            if (save.CheckVisitedRoom(room))
                arenas |= ArenaBit(arena);
        // Keeps the low seven bits, one per hunter 0-6, the only hunters HunterOpen tracks by bit.
        return (arenas, save.DefeatedHunters & 127);
    }

    /// <summary>
    /// Returns true only when the Oubliette arena was still closed before this call. A null percent
    /// compares as false, so Completed is left as it was.
    /// </summary>
    public bool GoodEnding(int? percent)
    {
        bool opened = !ArenaOpen(OublietteArena);
        Arenas |= ArenaBit(OublietteArena);
        BeatGame = true;
        if (percent >= 100)
            Completed = true;
        // Marks these unlocks as earned, so undoing the cart import no longer takes away the arena
        // or the beat and completed flags.
        Imported?.Own(ArenaBit(OublietteArena), 0, true, percent >= 100);
        return opened;
    }

    /// story rooms visited -> the arena each one opens
    private static readonly (int, int)[] GatewayArenas =
    [
        (27, 114), (45, 115), (65, 116), (77, 117),
    ];

    /// arenas opened one at a time, every second match
    private static readonly int[] MatchArenaOrder = [104, 98, 103, 109, 107, 94, 101, 112, 96, 106, 108];

    /// <summary>
    /// Arena rooms run 93 through 119, so the masks use bits 0-26; the cart-import loops walk 29
    /// rooms, 93 through 121.
    /// </summary>
    public const int FirstArenaRoom = 93;
    public const int LastArenaRoom = 119;
    public const int OublietteArena = 118;
    private const int HeadShotArena = 99;
    private const int StasisBunkerArena = 119;

    /// <summary>
    /// Gives the ModeMatches slot for a mode; solo and team variants share a slot, and any mode not
    /// listed here falls into slot 0.
    /// </summary>
    public static int ModeIndex(GameMode mode) => mode switch
    {
        GameMode.Bounty or GameMode.BountyTeams => 1,
        GameMode.Capture => 2,
        GameMode.Defender or GameMode.DefenderTeams => 3,
        GameMode.Nodes or GameMode.NodesTeams => 4,
        GameMode.PrimeHunter => 5,
        GameMode.Survival or GameMode.SurvivalTeams => 6,
        _ => 0,
    };

    /// <summary>
    /// Room 93 is bit 0, so room 118 gives 1 &lt;&lt; 25; rooms outside 93-119 must be kept out, as
    /// ArenaOpen does.
    /// </summary>
    private static int ArenaBit(int room) => 1 << (room - FirstArenaRoom);

    /// <summary>
    /// Rooms outside the arena range have no bit, so they always count as open.
    /// </summary>
    public bool ArenaOpen(int room) => room < FirstArenaRoom || room > LastArenaRoom || (Arenas & ArenaBit(room)) != 0;

    /// <summary>
    /// Hunter numbers above 6 have no bit and always count as open.
    /// </summary>
    public bool HunterOpen(Hunter hunter) => (byte)hunter > 6 || (Hunters & 1 << (byte)hunter) != 0;

    /// wins per match, scaled by 4096
    private long RoomRate(int room) => ((long)ArenaWins.GetValueOrDefault(room) << 12) / (ArenaMatches.GetValueOrDefault(room) + 1);

    /// <summary>
    /// Saturating add, computed in long so it cannot wrap: Add(int.MaxValue - 1, 5) stays at
    /// int.MaxValue - 1.
    /// </summary>
    private static int Add(int v, int n = 1) => (int)Math.Min((long)v + n, int.MaxValue - 1);

    /// <summary>
    /// Pads with zeros or truncates to exactly n entries: [5, 6] with n = 3 becomes [5, 6, 0] and
    /// null becomes n zeros; an array already n long is returned as the same instance.
    /// </summary>
    private static int[] Fit(int[]? a, int n) =>
        a is null || a.Length != n ? (a ?? []).Concat(new int[n]).Take(n).ToArray() : a;

    /// <summary>
    /// The order here matches LicenseImport.BestsBefore and BestsAfter and the tuple assignment in
    /// UndoImport.
    /// </summary>
    private int[] Bests() => [WifiBestWinStreak, WifiBestKillStreak, WirelessBestWinStreak, WirelessBestKillStreak];

    /// takes back what the last cart import added; null if there was none
    public string? UndoImport()
    {
        // Floors every subtraction at zero, so a count lowered since the import never goes
        // negative.
        static int Sub(int v, int o) => Math.Max(0, v - o);
        LicenseImport? import = Imported;
        if (import is null)
            return null;
        WifiWins = Sub(WifiWins, import.WifiWins);
        OnlineMatches = Sub(OnlineMatches, import.OnlineMatches);
        WirelessWins = Sub(WirelessWins, import.WirelessWins);
        LocalMatches = Sub(LocalMatches, import.LocalMatches);
        BipedKills = Sub(BipedKills, import.BipedKills);
        AltFormKills = Sub(AltFormKills, import.AltFormKills);
        HeadshotKills = Sub(HeadshotKills, import.HeadshotKills);
        WirelessSeconds = Math.Max(0d, WirelessSeconds - import.WirelessSeconds);
        WifiSeconds = Math.Max(0d, WifiSeconds - import.WifiSeconds);
        TotalSeconds = Math.Max(0d, TotalSeconds - import.TotalSeconds);
        // ElementAtOrDefault gives 0 past the end of a shorter import array, so that slot is left
        // unchanged.
        for (int k = 0; k < 7; k++)
            HunterMatches[k] = Sub(HunterMatches[k], import.HunterMatches.ElementAtOrDefault(k));
        for (int k = 0; k < 9; k++)
            WeaponKills[k] = Sub(WeaponKills[k], import.WeaponKills.ElementAtOrDefault(k));
        for (int k = 0; k < 7; k++)
            ModeMatches[k] = Sub(ModeMatches[k], import.ModeMatches.ElementAtOrDefault(k));
        // Import arrays are indexed by room minus 93 across 29 rooms. Only rooms already present
        // are reduced, and any room that ends at zero is removed, so neither dictionary keeps zero
        // entries for these rooms.
        for (int k = 0; k < 29; k++)
        {
            int room = FirstArenaRoom + k;
            if (ArenaWins.TryGetValue(room, out int wins))
                ArenaWins[room] = Sub(wins, import.ArenaWins.ElementAtOrDefault(k));
            if (ArenaMatches.TryGetValue(room, out int matches))
                ArenaMatches[room] = Sub(matches, import.ArenaMatches.ElementAtOrDefault(k));
            if (ArenaWins.GetValueOrDefault(room) == 0)
                ArenaWins.Remove(room);
            if (ArenaMatches.GetValueOrDefault(room) == 0)
                ArenaMatches.Remove(room);
        }
        // Keeps the points earned since the import on top of the points from before it: 100
        // before, 300 right after the import and 320 now gives 100 + 20 = 120, clamped to 0-850.
        RankPoints = Math.Clamp(import.PointsBefore + (RankPoints - import.PointsAfter), 0, RankThresholds[4] - 1);
        RankLevel = RankThresholds.Count(t => RankPoints >= t);
        int[] now = Bests();
        // A record still at or below what the import left it at goes back to its pre-import value;
        // one raised since then by play is kept.
        int Best(int i) => now[i] <= import.BestsAfter.ElementAtOrDefault(i) ? import.BestsBefore.ElementAtOrDefault(i) : now[i];
        (WifiBestWinStreak, WifiBestKillStreak, WirelessBestWinStreak, WirelessBestKillStreak) = (Best(0), Best(1), Best(2), Best(3));
        if (import.AddedBeat)
            BeatGame = false;
        if (import.AddedCompleted)
            Completed = false;
        // Only the bits the import itself added are cleared; Own has already removed those earned
        // since.
        Arenas &= ~import.AddedArenas;
        Hunters &= ~import.AddedHunters;
        // The favorites are rebuilt from the reduced counts; IndexOf of the Max picks the lowest
        // index on ties.
        FavoriteHunter = TopOwnHunter();
        PickChoice(true);
        FavoriteMode = Array.IndexOf(ModeMatches, ModeMatches.Max());
        FavoriteWeapon = Array.IndexOf(WeaponKills, WeaponKills.Max());
        // Rooms are scanned in ascending order against a strict greater-than, so on equal rates
        // the lowest room wins, and with no wins at all the arena stays at room 93.
        LuckyArena = FirstArenaRoom;
        foreach (int room in ArenaMatches.Keys.Order())
            if (RoomRate(room) > RoomRate(LuckyArena))
                LuckyArena = room;
        // Clearing the record makes a second UndoImport return null instead of subtracting twice.
        Imported = null;
        return $"undid the import of {import.Save}: rank {RankLevel} ({RankPoints} pts), {Wins}/{Matches} wins/matches";
    }

    /// takes a cart save's license in, either added to this one or in its place
    public string ImportCart(CartUnlocks cart, bool name, bool merge, string save = "")
    {
        // Merging adds each slot with saturation, while replacing takes the cart's value; the cart
        // array is read at every index of ours.
        int[] Sum(int[] ours, int[] theirs) => ours.Select((v, i) => merge ? Add(v, theirs[i]) : theirs[i]).ToArray();
        int Count(int ours, int theirs) => merge ? Add(ours, theirs) : theirs;
        int Best(int ours, int theirs) => merge ? Math.Max(ours, theirs) : theirs;
        // Undoing first keeps only one import outstanding, so importing the same cart twice does
        // not double its counts.
        string? undone = UndoImport();
        // A cart with no license block imports as all zeros, though its unlock masks and ending
        // flags below still apply.
        CartLicense c = cart.License ?? new CartLicense();
        // On replace the pre-import state is taken as zero points and zero records, so a later
        // undo returns the rank to just what was earned after the import.
        int pointsBefore = merge ? RankPoints : 0;
        int[] bestsBefore = merge ? Bests() : new int[4];
        bool beatBefore = BeatGame, completedBefore = Completed;
        int arenasBefore = Arenas, huntersBefore = Hunters;
        // The default name is never copied over a name the player has set.
        if (name && Clean(c.Name) != "HUNTER")
            Name = Clean(c.Name);
        WifiWins = Count(WifiWins, c.WifiWins);
        OnlineMatches = Count(OnlineMatches, c.OnlineMatches);
        WirelessWins = Count(WirelessWins, c.WirelessWins);
        LocalMatches = Count(LocalMatches, c.LocalMatches);
        BipedKills = Count(BipedKills, c.BipedKills);
        AltFormKills = Count(AltFormKills, c.AltFormKills);
        HeadshotKills = Count(HeadshotKills, c.HeadshotKills);
        WirelessSeconds = (merge ? WirelessSeconds : 0d) + c.WirelessSeconds;
        WifiSeconds = (merge ? WifiSeconds : 0d) + c.WifiSeconds;
        TotalSeconds = (merge ? TotalSeconds : 0d) + c.TotalSeconds;
        WifiBestWinStreak = Best(WifiBestWinStreak, c.WifiBestWinStreak);
        WifiBestKillStreak = Best(WifiBestKillStreak, c.WifiBestKillStreak);
        WirelessBestWinStreak = Best(WirelessBestWinStreak, c.WirelessBestWinStreak);
        WirelessBestKillStreak = Best(WirelessBestKillStreak, c.WirelessBestKillStreak);
        // The running streaks are replaced only on replace; a merge keeps this install's running
        // streaks as they are.
        if (!merge)
            (WifiWinStreak, WifiKillStreak, WirelessWinStreak, WirelessKillStreak) =
                (c.WifiWinStreak, c.WifiKillStreak, c.WirelessWinStreak, c.WirelessKillStreak);
        HunterMatches = Sum(HunterMatches, c.HunterMatches);
        WeaponKills = Sum(WeaponKills, c.WeaponKills);
        ModeMatches = Sum(ModeMatches, c.ModeMatches);
        // Replace drops every arena count, and the loop then adds the cart's counts to empty
        // dictionaries.
        if (!merge)
        {
            ArenaWins = [];
            ArenaMatches = [];
        }
        for (int k = 0; k < 29; k++)
        {
            int room = FirstArenaRoom + k;
            // Only positive cart counts create entries, so rooms the cart never played stay
            // absent.
            if (c.ArenaWins[k] > 0)
                ArenaWins[room] = Add(ArenaWins.GetValueOrDefault(room), c.ArenaWins[k]);
            if (c.ArenaMatches[k] > 0)
                ArenaMatches[room] = Add(ArenaMatches.GetValueOrDefault(room), c.ArenaMatches[k]);
        }
        // Merge keeps the higher of the two point totals and replace takes the cart's; both are
        // clamped to 0-850.
        RankPoints = Math.Clamp(Best(RankPoints, c.RankPoints), 0, RankThresholds[4] - 1);
        RankLevel = RankThresholds.Count(t => RankPoints >= t);
        // When merging, a favorite moves only to a strictly larger count, so the current favorite
        // wins every tie.
        if (merge)
        {
            for (int k = 0; k < 7; k++)
                if (OwnMatches(k, null) > OwnMatches(FavoriteHunter, null))
                    FavoriteHunter = k;
            PickChoice(false);
            for (int k = 0; k < 7; k++)
                if (ModeMatches[k] > ModeMatches[FavoriteMode])
                    FavoriteMode = k;
            for (int k = 0; k < 9; k++)
                if (WeaponKills[k] > WeaponKills[FavoriteWeapon])
                    FavoriteWeapon = k;
            foreach (int room in ArenaMatches.Keys.Order())
                if (RoomRate(room) > RoomRate(LuckyArena))
                    LuckyArena = room;
        }
        else
        {
            // Cart favorites are clamped into this license's ranges, and character and skin
            // tracking is cleared because cart data has none.
            FavoriteHunter = Math.Clamp(c.FavoriteHunter, 0, 6);
            CharacterMatches.Clear();
            ChoiceHunter = -1;
            ChoiceCharacter = null;
            SkinMatches.Clear();
            SkinChoice.Clear();
            FavoriteWeapon = Math.Clamp(c.FavoriteWeapon, 0, 8);
            FavoriteMode = Math.Clamp(c.FavoriteMode, 0, 6);
            LuckyArena = FirstArenaRoom + Math.Clamp(c.LuckyArena, 0, 28);
        }
        // Unlock flags and masks are OR-ed in whether merging or replacing, so an import never
        // locks anything.
        BeatGame |= c.Beaten || cart.Ending;
        Completed |= c.Completed || cart.Ending100;
        Arenas |= cart.Arenas.GetValueOrDefault();
        Hunters |= cart.Hunters.GetValueOrDefault();
        // Records exactly what the cart contributed, with copies of its arrays and only the newly
        // set unlock bits, so UndoImport can reverse it later.
        Imported = new LicenseImport
        {
            Save = save,
            Merge = merge,
            WifiWins = c.WifiWins,
            OnlineMatches = c.OnlineMatches,
            WirelessWins = c.WirelessWins,
            LocalMatches = c.LocalMatches,
            BipedKills = c.BipedKills,
            AltFormKills = c.AltFormKills,
            HeadshotKills = c.HeadshotKills,
            WirelessSeconds = c.WirelessSeconds,
            WifiSeconds = c.WifiSeconds,
            TotalSeconds = c.TotalSeconds,
            HunterMatches = c.HunterMatches.ToArray(),
            WeaponKills = c.WeaponKills.ToArray(),
            ModeMatches = c.ModeMatches.ToArray(),
            ArenaWins = c.ArenaWins.ToArray(),
            ArenaMatches = c.ArenaMatches.ToArray(),
            PointsBefore = pointsBefore,
            PointsAfter = RankPoints,
            BestsBefore = bestsBefore,
            BestsAfter = Bests(),
            AddedBeat = BeatGame && !beatBefore,
            AddedCompleted = Completed && !completedBefore,
            AddedArenas = Arenas & ~arenasBefore,
            AddedHunters = Hunters & ~huntersBefore,
        };
        // One summary line, prefixed with the undo message when an earlier import was taken back
        // first.
        return (undone is not null ? undone + "; " : "")
            + $"{(merge ? "merged" : "replaced")}{(name ? ", name " + Name : "")}: rank {RankLevel} ({RankPoints} pts), "
            + $"{Wins}/{Matches} wins/matches, beaten {BeatGame}, 100% {Completed}, arenas 0x{Arenas:X}, hunters 0x{Hunters:X}";
    }

    /// <summary>
    /// Without a chosen character, the first character that has an original form and is based on
    /// the chosen hunter stands for that hunter; null comes back when no such character exists or
    /// its chosen skin is the original.
    /// </summary>
    public string? ChoiceSkin()
    {
        (int hunter, string? id) = HunterOfChoice();
        Character? played = id is not null
            ? Characters.All.FirstOrDefault(k => k.Id == id)
            : Characters.All.FirstOrDefault(k => k.HasOriginal && (byte)k.Base == hunter);
        if (played is null)
            return null;
        return SkinChoice.TryGetValue(played.Id, out string skin) && !Characters.IsOriginal(skin) ? skin : null;
    }

    /// what skin someone plays a character in; null for the original one
    public string? SkinOf(string characterId) =>
        SkinChoice.TryGetValue(characterId, out string skin) && !Characters.IsOriginal(skin)
            ? skin : null;

    /// matches in a character, or in a hunter less the ones in its own characters
    public int OwnMatches(int hunter, string? character)
    {
        // A character's count is returned as is. For a hunter, e.g. 30 matches less 12 played as a
        // character of its own without an original form gives 18, floored at zero.
        if (character is not null)
            return CharacterMatches.GetValueOrDefault(character);
        int mine = HunterMatches[hunter];
        foreach (Character k in Characters.All)
            if ((byte)k.Base == hunter && !k.HasOriginal)
                mine -= CharacterMatches.GetValueOrDefault(k.Id);
        return Math.Max(0, mine);
    }

    /// <summary>
    /// Strict greater-than keeps the lowest hunter number on ties, and hunter 0 when nothing has
    /// been played.
    /// </summary>
    private int TopOwnHunter()
    {
        int top = 0;
        for (int k = 1; k < 7; k++)
            if (OwnMatches(k, null) > OwnMatches(top, null))
                top = k;
        return top;
    }

    /// <summary>
    /// Drops zero-count characters and clears the choice when none are left. With reset the search
    /// starts from nothing; without it the current choice is kept unless a candidate has strictly
    /// more matches.
    /// </summary>
    private void PickChoice(bool reset)
    {
        CharacterMatches = CharacterMatches.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value);
        if (CharacterMatches.Count == 0)
        {
            ChoiceHunter = -1;
            ChoiceCharacter = null;
            return;
        }
        (int hunter, string? character) = reset ? (0, null) : HunterOfChoice();
        int most = reset ? -1 : OwnMatches(hunter, character);
        // Candidates are hunters 0-6 first, then characters without an original form that have
        // counts, so on ties a plain hunter beats a character.
        IEnumerable<(int, string?)> candidates = Enumerable.Range(0, 7).Select(n => (n, (string?)null))
            .Concat(Characters.All.Where(c => !c.HasOriginal && CharacterMatches.ContainsKey(c.Id))
                .Select(c => ((int)(byte)c.Base, (string?)c.Id)));
        foreach ((int h, string? k) in candidates)
        {
            int played = OwnMatches(h, k);
            if (played > most)
                (hunter, character, most) = (h, k, played);
        }
        (ChoiceHunter, ChoiceCharacter) = (hunter, character);
    }

    /// counts a finished match in; says what it opened
    public string AfterMatch(MatchRecord m, MatchKills? kills)
    {
        // The order matters: kills, wins, unlocks from opponents, match counts, lucky arena and
        // hunter choice all run before the arena unlock, which reads the already updated Matches,
        // and the rank update comes last.
        bool wifi = m.Wifi;
        if (kills is not null)
        {
            BipedKills = Add(BipedKills, kills.Biped);
            AltFormKills = Add(AltFormKills, kills.AltForm);
            HeadshotKills = Add(HeadshotKills, kills.Headshots);
            for (int k = 0; k < 9; k++)
                WeaponKills[k] = Add(WeaponKills[k], kills.Weapons[k]);
            // The running kill streak carries over from earlier matches: a streak of 2 followed by
            // [true, true, false, true] goes 3, 4, 0, 1, and the best becomes at least 4.
            int streak = wifi ? WifiKillStreak : WirelessKillStreak;
            int best = wifi ? WifiBestKillStreak : WirelessBestKillStreak;
            foreach (bool kill in kills.Streak)
            {
                streak = kill ? Add(streak) : 0;
                best = Math.Max(best, streak);
            }
            if (wifi)
                (WifiKillStreak, WifiBestKillStreak) = (streak, best);
            else
                (WirelessKillStreak, WirelessBestKillStreak) = (streak, best);
        }
        // Place 0 is first place and counts as a win; any other place breaks the win streak for
        // that connection type.
        if (m.Place == 0)
        {
            if (wifi)
            {
                WifiWins = Add(WifiWins);
                WifiWinStreak = Add(WifiWinStreak);
                WifiBestWinStreak = Math.Max(WifiBestWinStreak, WifiWinStreak);
            }
            else
            {
                WirelessWins = Add(WirelessWins);
                WirelessWinStreak = Add(WirelessWinStreak);
                WirelessBestWinStreak = Math.Max(WirelessBestWinStreak, WirelessWinStreak);
            }
            ArenaWins[m.ArenaRoom] = Add(ArenaWins.GetValueOrDefault(m.ArenaRoom));
        }
        else if (wifi)
            WifiWinStreak = 0;
        else
            WirelessWinStreak = 0;
        List<string> opened = [];
        // At most one hunter opens per match: the first locked hunter in Others that placed behind
        // the player, then the loop stops.
        foreach (Opponent o in m.Others)
        {
            if (o.Place > m.Place && !HunterOpen(o.Hunter))
            {
                Hunters |= 1 << (byte)o.Hunter;
                opened.Add(o.Hunter.ToString());
                break;
            }
        }
        if (wifi)
            OnlineMatches = Add(OnlineMatches);
        else
            LocalMatches = Add(LocalMatches);
        // ArenaWins was already updated above, so this room's rate reflects the match just played.
        ArenaMatches[m.ArenaRoom] = Add(ArenaMatches.GetValueOrDefault(m.ArenaRoom));
        if (wifi)
            WifiSeconds += m.Seconds;
        else
            WirelessSeconds += m.Seconds;
        TotalSeconds += m.Seconds;
        int mode = ModeIndex(m.Mode);
        ModeMatches[mode] = Add(ModeMatches[mode]);
        // With greater-or-equal, a mode that ties the current favorite becomes the new favorite.
        if (ModeMatches[mode] >= ModeMatches[FavoriteMode])
            FavoriteMode = mode;
        // The match's own arena is the starting pick, and it keeps the title unless another room
        // has a strictly higher rate.
        LuckyArena = m.ArenaRoom;
        long rate = RoomRate(m.ArenaRoom);
        // Rooms 93-121 are checked first, then any other recorded room in ascending order.
        foreach (int room in Enumerable.Range(FirstArenaRoom, 29)
            .Concat(ArenaMatches.Keys.Where(r => r < FirstArenaRoom || r > 121).Order()))
        {
            if (RoomRate(room) > rate)
            {
                LuckyArena = room;
                rate = RoomRate(room);
            }
        }
        int h = (byte)m.Hunter;
        if (h is >= 0 and < 7)
        {
            (int hunter, string? character) = HunterOfChoice();
            HunterMatches[h] = Add(HunterMatches[h]);
            // The character played is matched by its Name against m.Character, and only among
            // characters without an original form that are based on this hunter.
            string? played = Characters.All.FirstOrDefault(c => !c.HasOriginal && (byte)c.Base == h && c.Name == m.Character)?.Id;
            if (played is not null)
                CharacterMatches[played] = Add(CharacterMatches.GetValueOrDefault(played));
            // A plain hunter match can move the favorite, and a tie with the current favorite
            // moves it too.
            if (played is null && OwnMatches(h, null) >= OwnMatches(FavoriteHunter, null))
                FavoriteHunter = h;
            Character? worn = played is not null
                ? Characters.All.First(c => c.Id == played)
                : Characters.Of(m.Hunter, m.Skin);
            if (worn is not null && (byte)worn.Base == h)
            {
                // A skin the worn character does not claim is recorded as the original.
                string skin = Characters.IsOriginal(m.Skin) || !worn.Claims(m.Skin) ? "original" : m.Skin!;
                // The original skin is tracked only for characters that have one.
                if (skin != "original" || worn.HasOriginal)
                {
                    string key = worn.Id + "/" + skin;
                    SkinMatches[key] = Add(SkinMatches.GetValueOrDefault(key));
                    // The skin with the most matches becomes the character's choice, and a tie
                    // moves the choice to the skin just played.
                    if (!SkinChoice.TryGetValue(worn.Id, out string? chosen)
                        || SkinMatches[key] >= SkinMatches.GetValueOrDefault(worn.Id + "/" + chosen))
                        SkinChoice[worn.Id] = skin;
                }
            }
            // The hunter of choice is tracked only once some character has matches; before that,
            // HunterOfChoice falls back to FavoriteHunter.
            if (CharacterMatches.Count > 0)
            {
                if (ChoiceHunter < 0)
                    (hunter, character) = (FavoriteHunter, null);
                if (OwnMatches(h, played) >= OwnMatches(hunter, character))
                    (hunter, character) = (h, played);
                (ChoiceHunter, ChoiceCharacter) = (hunter, character);
            }
        }
        // Matches already includes this match, so an arena opens after every second match: the
        // 2nd, 4th, and so on.
        if (Matches % 2 == 0)
        {
            // Array.Find returns 0 when every listed arena is already open, and room 0 is not in
            // the list.
            int next = Array.Find(MatchArenaOrder, room => !ArenaOpen(room));
            if (next != 0)
                Open(next);
        }
        // Others plus the player: four or more players in one match open this arena.
        if (m.Others.Count + 1 >= 4)
            Open(HeadShotArena);
        // Any online match, or the 40th local match, opens this arena.
        if (wifi || LocalMatches >= 40)
            Open(StasisBunkerArena);
        // The row is the player's own level and the column the opponent's. At level 1, beating a
        // level-3 player gives RankTable[1,3] = (10, 0), so +10; at level 4, losing to a level-0
        // player costs 15. Points stay within 0-850.
        int level = Math.Clamp(RankLevel, 0, 4);
        int points = RankPoints;
        foreach (Opponent o in m.Others)
        {
            // Bots, opponents with a rank outside 0-4 and, in team modes, teammates move no
            // points.
            if (o.Bot || o.RankLevel is < 0 or > 4)
                continue;
            if (m.Teams && o.Team == m.Team)
                continue;
            (int won, int lost) = RankTable[level, o.RankLevel];
            // Finishing ahead wins points, finishing behind loses them, and an equal place changes
            // nothing.
            if (m.Place < o.Place)
                points = Math.Min(points + won, RankThresholds[4] - 1);
            else if (m.Place > o.Place)
                points = Math.Max(points - lost, 0);
        }
        RankPoints = points;
        RankLevel = RankThresholds.Count(t => points >= t);
        for (int k = 0; k < 9; k++)
            if (WeaponKills[k] > WeaponKills[FavoriteWeapon])
                FavoriteWeapon = k;
        return string.Join(", ", opened);

        void Open(int room)
        {
            if (ArenaOpen(room))
                return;
            Arenas |= ArenaBit(room);
            opened.Add("arena " + room);
        }
    }

    /// <summary>
    /// Levels outside 0-4 are dropped here, so each pending entry is a valid RankTable column.
    /// </summary>
    public void ArmQuitPenalty(IEnumerable<int> levels) => PendingLosses = levels.Where(l => l is >= 0 and <= 4).ToArray();
    public void ClearQuitPenalty() => PendingLosses = [];
    /// charges the promised losses, as though the match had ended in a place that lost them, and says how
    /// many points it cut off
    public int ChargeQuitPenalty()
    {
        // Each pending level is charged as a loss: at level 2 with pending levels [0, 4],
        // RankTable[2,0] costs 4 and RankTable[2,4] costs 2, so 6 points come off, floored at
        // zero.
        if (PendingLosses.Length == 0)
            return 0;
        int res = Math.Clamp(RankLevel, 0, 4);
        int points = RankPoints;
        foreach (int level in PendingLosses)
            points = Math.Max(points - RankTable[res, Math.Clamp(level, 0, 4)].Item2, 0);
        int charged = RankPoints - points;
        RankPoints = points;
        RankLevel = RankThresholds.Count(t => points >= t);
        // Clearing the pending list means a second call charges nothing.
        ClearQuitPenalty();
        return charged;
    }

    /// takes whatever a card shared online has more of; says whether it had more of anything
    public bool TakeOnlineCard(HunterLicense card, bool apply = true)
    {
        // Worked out before anything changes, so the favorites are taken from the card only when
        // this license had no matches at all.
        bool fresh = LocalMatches == 0 && OnlineMatches == 0;
        bool ahead = false;
        // These local functions set ahead whenever the card's value wins, so the return value
        // tells whether anything at all was higher.
        int Higher(int mine, int theirs)
        {
            if (theirs <= mine)
                return mine;
            ahead = true;
            return theirs;
        }
        double HigherReal(double mine, double theirs)
        {
            if (!double.IsFinite(theirs) || theirs <= mine)
                return mine;
            ahead = true;
            return theirs;
        }
        bool Either(bool mine, bool theirs)
        {
            if (!theirs || mine)
                return mine;
            ahead = true;
            return true;
        }
        // Each field is taken as the higher of the two values on its own; match lists, arena
        // counts and character data are not taken from the card.
        int points = Math.Clamp(Higher(RankPoints, card.RankPoints), 0, RankThresholds[4] - 1);
        int wifiWins = Higher(WifiWins, card.WifiWins);
        int wirelessWins = Higher(WirelessWins, card.WirelessWins);
        int onlineMatches = Higher(OnlineMatches, card.OnlineMatches);
        int localMatches = Higher(LocalMatches, card.LocalMatches);
        int bipedKills = Higher(BipedKills, card.BipedKills);
        int altFormKills = Higher(AltFormKills, card.AltFormKills);
        int headshotKills = Higher(HeadshotKills, card.HeadshotKills);
        int disconnects = Higher(Disconnects, card.Disconnects);
        double wirelessSeconds = HigherReal(WirelessSeconds, card.WirelessSeconds);
        double wifiSeconds = HigherReal(WifiSeconds, card.WifiSeconds);
        double totalSeconds = HigherReal(TotalSeconds, card.TotalSeconds);
        int wifiBestWin = Higher(WifiBestWinStreak, card.WifiBestWinStreak);
        int wifiBestKill = Higher(WifiBestKillStreak, card.WifiBestKillStreak);
        int wirelessBestWin = Higher(WirelessBestWinStreak, card.WirelessBestWinStreak);
        int wirelessBestKill = Higher(WirelessBestKillStreak, card.WirelessBestKillStreak);
        bool beatGame = Either(BeatGame, card.BeatGame);
        bool completed = Either(Completed, card.Completed);
        // With apply false this is a dry run: it reports whether the card is ahead and changes
        // nothing.
        if (!ahead || !apply)
            return ahead;
        RankPoints = points;
        RankLevel = RankThresholds.Count(t => points >= t);
        (WifiWins, WirelessWins, OnlineMatches, LocalMatches) = (wifiWins, wirelessWins, onlineMatches, localMatches);
        (BipedKills, AltFormKills, HeadshotKills, Disconnects) = (bipedKills, altFormKills, headshotKills, disconnects);
        (WirelessSeconds, WifiSeconds, TotalSeconds) = (wirelessSeconds, wifiSeconds, totalSeconds);
        (WifiBestWinStreak, WifiBestKillStreak, WirelessBestWinStreak, WirelessBestKillStreak) =
            (wifiBestWin, wifiBestKill, wirelessBestWin, wirelessBestKill);
        (BeatGame, Completed) = (beatGame, completed);
        // Favorites are copied only onto a license with no matches, clamped into range, with the
        // lucky arena limited to 93-119.
        if (fresh)
        {
            FavoriteHunter = Math.Clamp(card.FavoriteHunter, 0, 6);
            FavoriteWeapon = Math.Clamp(card.FavoriteWeapon, 0, 8);
            FavoriteMode = Math.Clamp(card.FavoriteMode, 0, 6);
            LuckyArena = Math.Clamp(card.LuckyArena, FirstArenaRoom, LastArenaRoom);
        }
        return true;
    }

    /// <summary>
    /// Keyed by character id; AfterMatch counts only characters without an original form here, and
    /// those matches are also in HunterMatches.
    /// </summary>
    public Dictionary<string, int> CharacterMatches { get; set; } = [];

    /// <summary>
    /// -1 means no choice has been made, and HunterOfChoice then falls back to FavoriteHunter.
    /// </summary>
    public int ChoiceHunter { get; set; } = -1;
    /// <summary>
    /// The saved choice is used only if it names a hunter 0-6; otherwise the clamped favorite
    /// hunter is used with no character.
    /// </summary>
    public (int Hunter, string? Character) HunterOfChoice() =>
        ChoiceHunter is >= 0 and < 7 ? (ChoiceHunter, ChoiceCharacter) : (Math.Clamp(FavoriteHunter, 0, 6), null);
    /// matches played per whole skin (CharacterId/Skin)
    public Dictionary<string, int> SkinMatches { get; set; } = [];
    /// per character, the skin you play in it
    public Dictionary<string, string> SkinChoice { get; set; } = [];
    /// <summary>
    /// Defaults to room 93 until some arena has a positive win rate.
    /// </summary>
    public int LuckyArena { get; set; } = FirstArenaRoom;

    /// this install's tag for its player progress, given once
    public string ProfileDevice { get; set; } = "";

    /// device tag -> that device's own share of the player progress
    public Dictionary<string, Dictionary<string, double>> ProfileShares { get; set; } = [];

    /// <summary>
    /// Serializes file reads and writes within this process.
    /// </summary>
    private static readonly object FileLock = new();

    /// <summary>
    /// A null dir gives a new license that is never read or written. Whatever was loaded is clamped
    /// and repaired below, and it is written back only when LoadFile asked for that.
    /// </summary>
    public static HunterLicense Load(string? dir)
    {
        HunterLicense license = new();
        bool save = false;
        if (dir is not null)
        {
            lock (FileLock)
            {
                try
                {
                    license = LoadFile(dir, out save);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("hunter license: " + Path.Combine(dir, FileName) + ": " + e.Message);
                    // A load that throws gives a license marked never to save, so the file that
                    // failed stays untouched.
                    license = new HunterLicense { _keepOff = true };
                }
            }
        }
        license.Name = Clean(license.Name);
        license.LastAddress ??= "";
        license.HunterMatches = Fit(license.HunterMatches, 7);
        license.WeaponKills = Fit(license.WeaponKills, 9);
        license.ModeMatches = Fit(license.ModeMatches, 7);
        license.ArenaWins ??= [];
        license.ArenaMatches ??= [];
        // At most seven pending levels, each in 0-4, are kept.
        license.PendingLosses = (license.PendingLosses ?? []).Where(l => l is >= 0 and <= 4).Take(7).ToArray();
        license.FavoriteHunter = Math.Clamp(license.FavoriteHunter, 0, 6);
        license.CharacterMatches ??= [];
        // A favorite hunter with fewer matches of its own than the top hunter is replaced.
        if (license.OwnMatches(license.FavoriteHunter, null) < license.OwnMatches(license.TopOwnHunter(), null))
            license.FavoriteHunter = license.TopOwnHunter();
        license.SkinMatches ??= [];
        // Runs after CharacterMatches is non-null, since ClampChoice reads its Count.
        license.ClampChoice();
        license.FavoriteWeapon = Math.Clamp(license.FavoriteWeapon, 0, 8);
        license.FavoriteMode = Math.Clamp(license.FavoriteMode, 0, 6);
        license.RankPoints = Math.Clamp(license.RankPoints, 0, RankThresholds[4] - 1);
        license.RankLevel = RankThresholds.Count(t => license.RankPoints >= t);
        // Writes the repaired, re-signed license once it came from a backup or was an unsigned
        // file signed as it was.
        if (save)
            license.Save(dir);
        return license;
    }

    /// <summary>
    /// Drops skin choices that are invalid and clears a hunter choice that does not fit. With
    /// counted true the choice is also cleared when no character has matches, because the choice is
    /// then only a copy of FavoriteHunter.
    /// </summary>
    public void ClampChoice(bool counted = true)
    {
        CharacterMatches ??= [];
        // A skin name must be 1-63 ASCII letters, digits or underscores, for a known character
        // that claims it; the original skin is kept only for characters that have one. At most 16
        // entries are kept.
        SkinChoice = (SkinChoice ?? []).Where(kv =>
        {
            if (kv.Value is not { Length: > 0 and < 64 } || !kv.Value.All(k => char.IsAsciiLetterOrDigit(k) || k == '_'))
                return false;
            Character? character = Characters.All.FirstOrDefault(c => c.Id == kv.Key);
            if (character is null)
                return false;
            return Characters.IsOriginal(kv.Value) ? character.HasOriginal : character.Claims(kv.Value);
        }).Take(16).ToDictionary(kv => kv.Key, kv => kv.Value);
        // A character choice must be a character without an original form that is based on the
        // chosen hunter; a plain hunter choice must be 0-6.
        bool valid = ChoiceCharacter is not null
            ? Characters.All.Any(c => !c.HasOriginal && c.Id == ChoiceCharacter && (byte)c.Base == ChoiceHunter)
            : ChoiceHunter is >= 0 and < 7;
        // The && binds first: the choice is cleared when it is invalid, or when counting applies
        // and no character matches exist.
        if (!valid || counted && CharacterMatches.Count == 0)
        {
            ChoiceHunter = -1;
            ChoiceCharacter = null;
        }
    }

    /// <summary>
    /// A null dir saves nothing. Write errors are logged, not thrown.
    /// </summary>
    public void Save(string? dir)
    {
        if (dir is null)
            return;
        string file = Path.Combine(dir, FileName);
        try
        {
            // SavedAt changes only when the signed JSON differs from the file on disk, so saving
            // unchanged data keeps the old time that MergeProfile compares; a failed read counts
            // as changed.
            if (!File.Exists(file) || File.ReadAllText(file) != SignedJson())
                SavedAt = DateTime.UtcNow;
        }
        catch (Exception)
        {
            SavedAt = DateTime.UtcNow;
        }
        try
        {
            // The same lock Load takes, so a write never interleaves with a read in this process.
            lock (FileLock)
                WriteSigned(dir);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("hunter license: not saved: " + e.Message);
        }
    }

    /// <summary>
    /// Keeps printable ASCII only, trims, cuts to MaxName and trims again: "  night  owl rider "
    /// becomes "night  owl". An empty result becomes HUNTER.
    /// </summary>
    public static string Clean(string? name)
    {
        string clean = new string((name ?? "").Where(c => c is >= ' ' and <= '~').ToArray()).Trim();
        if (clean.Length > MaxName)
            clean = clean[..MaxName].TrimEnd();
        return clean.Length != 0 ? clean : "HUNTER";
    }

    /// <summary>
    /// Assigned once, as the first 16 hex digits of a new GUID; later calls return the same tag.
    /// </summary>
    public string EnsureProfileDevice()
    {
        if (string.IsNullOrEmpty(ProfileDevice))
            ProfileDevice = Guid.NewGuid().ToString("N")[..16];
        return ProfileDevice;
    }

    /// the license as it's sent to another install: last address and import credit stay with this one
    public string PackJson()
    {
        // Runs first so the packed copy carries this install's device tag.
        EnsureProfileDevice();
        // A JSON round trip gives a separate copy, so clearing fields below leaves this license
        // unchanged.
        var profile = JsonSerializer.Deserialize<HunterLicense>(JsonSerializer.Serialize(this, Options))!;
        profile.LastAddress = "";
        profile.Imported = null;
        return profile.SignedJson();
    }

    /// <summary>
    /// Flattens every count into one string-keyed map ("ArenaWins.104", "SkinMatches.id/skin"), the
    /// shape device shares are stored and added in.
    /// </summary>
    public Dictionary<string, double> Counters()
    {
        Dictionary<string, double> counters = new()
        {
            ["LocalMatches"] = LocalMatches,
            ["OnlineMatches"] = OnlineMatches,
            ["WifiWins"] = WifiWins,
            ["WirelessWins"] = WirelessWins,
            ["BipedKills"] = BipedKills,
            ["AltFormKills"] = AltFormKills,
            ["HeadshotKills"] = HeadshotKills,
            ["Disconnects"] = Disconnects,
            ["WirelessSeconds"] = WirelessSeconds,
            ["WifiSeconds"] = WifiSeconds,
            ["TotalSeconds"] = TotalSeconds,
        };
        for (int k = 0; k < HunterMatches.Length; k++)
            counters[$"HunterMatches.{k}"] = HunterMatches[k];
        for (int k = 0; k < WeaponKills.Length; k++)
            counters[$"WeaponKills.{k}"] = WeaponKills[k];
        for (int k = 0; k < ModeMatches.Length; k++)
            counters[$"ModeMatches.{k}"] = ModeMatches[k];
        foreach ((int room, int value) in ArenaWins)
            counters[$"ArenaWins.{room}"] = value;
        foreach ((int room, int value) in ArenaMatches)
            counters[$"ArenaMatches.{room}"] = value;
        foreach ((string character, int value) in CharacterMatches)
            counters["CharacterMatches." + character] = value;
        foreach ((string skin, int value) in SkinMatches)
            counters["SkinMatches." + skin] = value;
        /// records fold by max, totals by add: zeros settle nothing either way
        foreach (string key in counters.Where(kv => kv.Value == 0).Select(kv => kv.Key).ToList())
            counters.Remove(key);
        return counters;
    }

    /// <summary>
    /// The inverse of Counters: any key missing from the map sets that value to zero, and the arena
    /// and character dictionaries are rebuilt from only their prefixed keys.
    /// </summary>
    private void SetCounters(Dictionary<string, double> c)
    {
        // Rounds and caps at int.MaxValue, so adding shares can never wrap.
        int Num(string key) => (int)Math.Min(int.MaxValue, Math.Round(c.GetValueOrDefault(key)));
        IEnumerable<KeyValuePair<string, int>> Prefixed(string prefix) =>
            c.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal) && kv.Value > 0)
                .Select(kv => new KeyValuePair<string, int>(kv.Key[prefix.Length..], Num(kv.Key)));
        LocalMatches = Num("LocalMatches");
        OnlineMatches = Num("OnlineMatches");
        WifiWins = Num("WifiWins");
        WirelessWins = Num("WirelessWins");
        BipedKills = Num("BipedKills");
        AltFormKills = Num("AltFormKills");
        HeadshotKills = Num("HeadshotKills");
        Disconnects = Num("Disconnects");
        WirelessSeconds = c.GetValueOrDefault("WirelessSeconds");
        WifiSeconds = c.GetValueOrDefault("WifiSeconds");
        TotalSeconds = c.GetValueOrDefault("TotalSeconds");
        for (int k = 0; k < HunterMatches.Length; k++)
            HunterMatches[k] = Num($"HunterMatches.{k}");
        for (int k = 0; k < WeaponKills.Length; k++)
            WeaponKills[k] = Num($"WeaponKills.{k}");
        for (int k = 0; k < ModeMatches.Length; k++)
            ModeMatches[k] = Num($"ModeMatches.{k}");
        // Arena keys whose suffix is not a number are skipped.
        ArenaWins = Prefixed("ArenaWins.").Where(kv => int.TryParse(kv.Key, out _))
            .ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);
        ArenaMatches = Prefixed("ArenaMatches.").Where(kv => int.TryParse(kv.Key, out _))
            .ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);
        CharacterMatches = Prefixed("CharacterMatches.").ToDictionary(kv => kv.Key, kv => kv.Value);
        SkinMatches = Prefixed("SkinMatches.").ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// what this install has added to the account's player progress, past the other devices' shares
    private Dictionary<string, double> OwnShare()
    {
        // Counters minus every other device's stored share; a key that ends at zero or below is
        // removed, so the result is only what this install added.
        Dictionary<string, double> share = Counters();
        foreach (Dictionary<string, double> theirs in ProfileShares.Where(s => s.Key != ProfileDevice).Select(s => s.Value))
            foreach ((string key, double value) in theirs)
                share[key] = share.GetValueOrDefault(key) - value;
        foreach (string key in share.Keys.ToList())
            if (share[key] <= 0)
                share.Remove(key);
        return share;
    }

    /// <summary>
    /// An unsigned card gives only its name and unlocks. A signed one has its counts rebuilt as the
    /// sum of per-device shares, so each device's matches are counted once however often profiles
    /// travel back and forth; records, rank and unlocks are folded by max or OR.
    /// </summary>
    public string MergeProfile(HunterLicense other, bool signed)
    {
        string device = EnsureProfileDevice();
        other.Name = Clean(other.Name);
        // The name is taken only from a newer card and never as the default.
        if (!signed)
        {
            /// an unsigned or edited card: only its name and unlocks come along
            Arenas |= other.Arenas;
            Hunters |= other.Hunters;
            if (other.SavedAt > SavedAt && other.Name != "HUNTER")
                Name = other.Name;
            return $"profile: merged an unsigned or edited license: name and unlocks only (name {Name})";
        }
        // Kept for the summary line returned at the end.
        int rankBefore = RankPoints, matchesBefore = Matches;
        Dictionary<string, Dictionary<string, double>> shares = [];
        // Folds one share under its device tag by max per key, so the same device seen twice is
        // not counted twice. If this install's share has LocalMatches 5 and device B is seen with
        // 3 and again with 4, B folds to 4 and the total is 9.
        void FoldShare(string? from, Dictionary<string, double> share)
        {
            if (string.IsNullOrEmpty(from))
                from = "unknown";
            if (!shares.TryGetValue(from, out Dictionary<string, double>? mine))
                shares[from] = mine = [];
            foreach ((string key, double value) in share)
                if (value > mine.GetValueOrDefault(key))
                    mine[key] = value;
        }
        // This install's share goes in before the stored shares of other devices.
        FoldShare(device, OwnShare());
        foreach ((string device2, Dictionary<string, double> share) in ProfileShares)
            FoldShare(device2, share);
        other.ProfileShares ??= [];
        other.HunterMatches = Fit(other.HunterMatches, 7);
        other.WeaponKills = Fit(other.WeaponKills, 9);
        other.ModeMatches = Fit(other.ModeMatches, 7);
        other.ArenaWins ??= [];
        other.ArenaMatches ??= [];
        other.CharacterMatches ??= [];
        other.SkinMatches ??= [];
        // The card's own share is filed under its device tag, or under unknown when it has none.
        FoldShare(other.ProfileDevice, other.OwnShare());
        foreach ((string device2, Dictionary<string, double> share) in other.ProfileShares)
            FoldShare(device2, share);
        // Every device's folded share is summed key by key into the new counters.
        Dictionary<string, double> totals = new();
        foreach ((string key, double value) in shares.Values.SelectMany(s => s))
            totals[key] = totals.GetValueOrDefault(key) + value;
        SetCounters(totals);
        // This install's share is left out of the stored shares, since OwnShare recomputes it from
        // the totals each time.
        shares.Remove(device);
        ProfileShares = shares;
        // Rank points and best streaks take the higher side; the running streaks are left as they
        // were.
        RankPoints = Math.Clamp(Math.Max(RankPoints, other.RankPoints), 0, RankThresholds[4] - 1);
        RankLevel = RankThresholds.Count(t => RankPoints >= t);
        WifiBestWinStreak = Math.Max(WifiBestWinStreak, other.WifiBestWinStreak);
        WifiBestKillStreak = Math.Max(WifiBestKillStreak, other.WifiBestKillStreak);
        WirelessBestWinStreak = Math.Max(WirelessBestWinStreak, other.WirelessBestWinStreak);
        WirelessBestKillStreak = Math.Max(WirelessBestKillStreak, other.WirelessBestKillStreak);
        Arenas |= other.Arenas;
        Hunters |= other.Hunters;
        BeatGame |= other.BeatGame;
        Completed |= other.Completed;
        NoticeSeen |= other.NoticeSeen;
        // The newer side, by save time, wins the name and every skin choice it holds; an older
        // card only fills in characters that have no choice here yet.
        bool newer = other.SavedAt > SavedAt;
        if (newer && other.Name != "HUNTER")
            Name = other.Name;
        foreach ((string character, string skin) in other.SkinChoice ?? [])
            if (newer || !SkinChoice.ContainsKey(character))
                SkinChoice[character] = skin;
        // Favorites are recomputed only when there is data, so an empty profile keeps the current
        // ones; ties go to the lowest index.
        if (HunterMatches.Any(n => n > 0))
            FavoriteHunter = TopOwnHunter();
        if (ModeMatches.Any(n => n > 0))
            FavoriteMode = Array.IndexOf(ModeMatches, ModeMatches.Max());
        if (WeaponKills.Any(n => n > 0))
            FavoriteWeapon = Array.IndexOf(WeaponKills, WeaponKills.Max());
        // Only rooms 93-119 can become the lucky arena here, picked by strictly higher rate in
        // ascending room order.
        if (ArenaMatches.Count > 0)
        {
            LuckyArena = FirstArenaRoom;
            foreach (int room in ArenaMatches.Keys.Order())
                if (room >= FirstArenaRoom && room <= LastArenaRoom && RoomRate(room) > RoomRate(LuckyArena))
                    LuckyArena = room;
        }
        // Keeps the current choice unless beaten, then drops a choice that is no longer valid.
        PickChoice(false);
        ClampChoice();
        return $"profile: merged a license from device {other.ProfileDevice}: rank {RankLevel} ({rankBefore} -> {RankPoints} pts), "
            + $"matches {matchesBefore} -> {Matches}, name {Name}";
    }

    /// <summary>
    /// Computed once when the type is first used and shared by signing and checking.
    /// </summary>
    private static readonly byte[] Key = DeriveKey();

    /// <summary>
    /// Fully deterministic: the same fixed seed and label give the same key on every run, so any
    /// install running this code signs and verifies alike.
    /// </summary>
    private static byte[] DeriveKey()
    {
        byte[] material = new byte[48];
        uint state = 0x5EC0D4A7;
        for (int k = 0; k < material.Length; k++)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            material[k] = (byte)((state >> 8) ^ (k * 59));
        }
        return HMACSHA256.HashData(material, "SECOND HUNT|hunter license|hunter_license.json|1"u8.ToArray());
    }

    /// <summary>
    /// Writes the JSON in a fixed form: object keys in ordinal order, no whitespace, and the
    /// signature left out only at the top level. Reformatting or reordering a file therefore does
    /// not change its signature, while any changed value does.
    /// </summary>
    private static byte[] Canonical(JsonElement root)
    {
        using MemoryStream stream = new();
        using Utf8JsonWriter w = new(stream);
        static void Write(Utf8JsonWriter w, JsonElement e, bool top)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    w.WriteStartObject();
                    // top is true only for the root object, so a nested property that happens to
                    // be named Signature is still signed.
                    foreach (var p in e.EnumerateObject().Where(p => !top || p.Name != SignatureField).OrderBy(p => p.Name, StringComparer.Ordinal))
                    {
                        w.WritePropertyName(p.Name);
                        Write(w, p.Value, false);
                    }
                    w.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    w.WriteStartArray();
                    foreach (JsonElement sub in e.EnumerateArray())
                        Write(w, sub, false);
                    w.WriteEndArray();
                    break;
                case JsonValueKind.String:
                    // Strings go back through the writer, so the same text written with different
                    // escapes signs the same.
                    w.WriteStringValue(e.GetString());
                    break;
                case JsonValueKind.Number:
                    // Numbers are copied as their raw text, so 1 and 1.0 sign differently even
                    // though they are the same value.
                    w.WriteRawValue(e.GetRawText(), skipInputValidation: true);
                    break;
                case JsonValueKind.True or JsonValueKind.False:
                    w.WriteBooleanValue(e.GetBoolean());
                    break;
                default:
                    w.WriteNullValue();
                    break;
            }
        }
        Write(w, root, true);
        w.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// The signature is the prefix plus uppercase hex of HMAC-SHA256 over the canonical bytes.
    /// </summary>
    private static string Sign(JsonElement root) => SignaturePrefix + Convert.ToHexString(HMACSHA256.HashData(Key, Canonical(root)));

    /// <summary>
    /// Signed and Unsigned files can be loaded; Edited and Unreadable ones trigger the backup path
    /// in LoadFile.
    /// </summary>
    public enum FileCheck
    {
        Signed,
        Unsigned,
        /// the file exists and parses as records, but its signature doesn't match it
        Edited,
        Unreadable,
    }

    /// what's wrong with the file, if anything
    public static FileCheck Check(string json)
    {
        // Checked in order: valid JSON, an object root, that it deserializes, that a signature is
        // present, that it is a string, and only then that it matches. Any exception along the way
        // means Unreadable.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind is not JsonValueKind.Object)
                return FileCheck.Unreadable;
            // Uses default options, so the file must bind to this type on its own.
            if (JsonSerializer.Deserialize<HunterLicense>(json) is null)
                return FileCheck.Unreadable;
            if (!doc.RootElement.TryGetProperty(SignatureField, out JsonElement sig))
                return FileCheck.Unsigned;
            if (sig.ValueKind != JsonValueKind.String)
                return FileCheck.Edited;
            byte[] given = Encoding.ASCII.GetBytes(sig.GetString() ?? "");
            byte[] wanted = Encoding.ASCII.GetBytes(Sign(doc.RootElement));
            // FixedTimeEquals also returns false when the lengths differ, so a truncated signature
            // reads as Edited.
            return CryptographicOperations.FixedTimeEquals(wanted, given) ? FileCheck.Signed : FileCheck.Edited;
        }
        catch (Exception)
        {
            return FileCheck.Unreadable;
        }
    }

    /// <summary>
    /// Set by Save whenever the contents change; MergeProfile compares it to decide which side's
    /// name and skins are newer.
    /// </summary>
    public DateTime SavedAt { get; set; }

    /// <summary>
    /// Serializes, signs that exact form, then adds the Signature property; the result has no
    /// Signature inside the signed part, as Canonical requires.
    /// </summary>
    public string SignedJson()
    {
        // This license has no property named Signature, so the serialized object holds none until
        // it is added below.
        JsonObject obj = JsonNode.Parse(JsonSerializer.Serialize(this, Options))!.AsObject();
        using (JsonDocument before = JsonDocument.Parse(obj.ToJsonString()))
            obj[SignatureField] = Sign(before.RootElement);
        // The indented output differs in whitespace from what was signed; Canonical ignores the
        // difference.
        return obj.ToJsonString(Options);
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Each message goes both to standard error and to the settings change log, tagged with the
    /// license path.
    /// </summary>
    private static void Log(string path, string what)
    {
        Console.Error.WriteLine($"hunter license: {what}");
        RecompSettings.ChangeLog(path, $"hunter license: {what}", false);
    }

    /// <summary>
    /// Returns false, with empty text, for a missing file or any read error, so callers never see
    /// an exception from this step.
    /// </summary>
    private static bool TryReadText(string file, out string json)
    {
        json = "";
        try
        {
            if (!File.Exists(file))
                return false;
            json = File.ReadAllText(file);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Decides what to load and sets save when the result should be written back; a returned
    /// license with _keepOff set must never overwrite the file that failed.
    /// </summary>
    private static HunterLicense LoadFile(string dir, out bool save)
    {
        save = false;
        string file = Path.Combine(dir, FileName);
        // A missing file falls back to a signed backup, which is then saved as the main file; with
        // none, a new license is created and not written yet.
        if (!File.Exists(file))
        {
            HunterLicense? backup = LoadBackup(dir, "the license file is missing");
            save = backup is not null;
            return backup ?? new HunterLicense();
        }
        // A file that exists but cannot be read is left alone: the fresh license is marked never
        // to save.
        if (!TryReadText(file, out string json))
        {
            /// not thrown away, not written over
            Log(file, "the license file couldn't be read: not saving over it");
            return new HunterLicense { _keepOff = true };
        }
        FileCheck check = Check(json);
        // A signed file loads as it is and is not rewritten.
        if (check == FileCheck.Signed)
            return JsonSerializer.Deserialize<HunterLicense>(json)!;
        /// a public build takes what's on the drive, signed or not
        if (RecompSettings.PublicBuild && check is FileCheck.Unsigned or FileCheck.Edited)
            return JsonSerializer.Deserialize<HunterLicense>(json)!;
        // An unsigned file is signed as it is, unless a signed .bak exists beside it, in which
        // case it goes through the edited path below.
        if (check == FileCheck.Unsigned)
        {
            if (!TryReadText(file + ".bak", out string backupJson) || Check(backupJson) != FileCheck.Signed)
            {
                Log(file, "the license file had no signature (from before signing, or an older build): signed it as it is");
                save = true;
                return JsonSerializer.Deserialize<HunterLicense>(json)!;
            }
            check = FileCheck.Edited; /// a signature stripped from a file that a good copy says had one: treat as edited
        }
        // Edited and unreadable files are moved aside first, then the signed backups are tried.
        bool edited = check == FileCheck.Edited;
        bool setAside = SetAside(file, edited);
        HunterLicense? saved = LoadBackup(dir, edited
            ? "the license file was edited" : "the license file was unreadable");
        // With no good backup, an edited file still gives its name, unlocks and choices; an
        // unreadable one gives a new license.
        if (saved is null && edited)
        {
            saved = ProfileOnly(JsonSerializer.Deserialize<HunterLicense>(json)!);
            Log(file, "no good copy to go back to: kept the name, unlocks and hunter of choice; the rank, records and stats start again");
        }
        else if (saved is null)
        {
            saved = new HunterLicense();
            Log(file, "no good copy to go back to: a new license");
        }
        saved._keepOff = !setAside; /// couldn't move the edited or unreadable file out: never save over it
        // Saving happens only when the failed file is out of the way, so the write never replaces
        // it.
        save = setAside;
        return saved;
    }

    /// moves an edited, or a failed-to-load, license file aside, under a name a license search won't pick
    /// up, and says so; false if it can't be moved
    private static bool SetAside(string file, bool edited)
    {
        // The timestamp uses local time to the second; when that name is taken, ~2, ~3 and so on
        // are appended.
        string what = edited
            ? "edited (its signature doesn't match)" : "unreadable (not a license file)";
        string path = file + (edited ? ".edited-" : ".unreadable-") + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // Splitting on ~ drops the previous counter, so the next try is name~3 and not name~2~3.
        for (int n = 2; File.Exists(path); n++)
            path = path.Split('~')[0] + "~" + n;
        try
        {
            File.Move(file, path);
            Log(file, $"the license file was {what}: kept as {Path.GetFileName(path)}");
            return true;
        }
        catch (Exception e)
        {
            Log(file, $"the license file was {what} and couldn't be moved aside ({e.Message}): not saving over it");
            return false;
        }
    }

    /// <summary>
    /// Tries the .bak copy first, then the pre-import copy; the first one that checks as Signed is
    /// returned. Existing copies that fail the check are named in the log.
    /// </summary>
    private static HunterLicense? LoadBackup(string dir, string why)
    {
        string file = Path.Combine(dir, FileName);
        string[] backups = [file + ".bak", Path.Combine(dir, "hunter_license.before_import.json")];
        foreach (string backup in backups)
        {
            if (TryReadText(backup, out string json) && Check(json) == FileCheck.Signed)
            {
                Log(file, $"{why}: loaded the license from {Path.GetFileName(backup)}");
                return JsonSerializer.Deserialize<HunterLicense>(json)!;
            }
        }
        string[] found = backups.Where(File.Exists).Select(p => Path.GetFileName(p)).ToArray();
        if (found.Length > 0)
            Log(file, $"{why}: no good signed copy ({string.Join(", ", found)} failed the check)");
        return null;
    }

    /// from an edited file, only the player's name and unlocks and hunter/skin of choice are kept:
    /// all the rest of the values start again
    private static HunterLicense ProfileOnly(HunterLicense edited) => new()
    {
        Name = edited.Name,
        NoticeSeen = edited.NoticeSeen,
        LastAddress = edited.LastAddress,
        Arenas = edited.Arenas,
        Hunters = edited.Hunters,
        ChoiceHunter = edited.ChoiceHunter,
        ChoiceCharacter = edited.ChoiceCharacter,
        SkinChoice = edited.SkinChoice,
    };

    /// a license file that couldn't be read or moved aside stays as it is: never saved over
    private bool _keepOff;

    /// <summary>
    /// Writes the main file first and then the .bak copy with the same signed text, each through
    /// its own temp file. A failure on the main file throws to Save; a failure on the .bak is
    /// ignored.
    /// </summary>
    private void WriteSigned(string dir)
    {
        static void Replace(string path, string text)
        {
            // The process id and a new GUID keep concurrent writers from sharing a temp name.
            string temp = $"{path}.{Environment.ProcessId}-{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temp, text);
                // The temp file is moved over the target with overwrite, so the target holds
                // either the old text or the complete new text; finally removes the temp file if
                // the move did not happen.
                File.Move(temp, path, true);
            }
            finally
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }
        string file = Path.Combine(dir, FileName);
        // Set by Load when a failed file could not be read or moved aside; every save is then
        // skipped.
        if (_keepOff)
        {
            Log(file, "not saved: the license file that failed its check is still there");
            return;
        }
        Directory.CreateDirectory(dir);
        string json = SignedJson();
        Replace(file, json);
        try
        {
            Replace(file + ".bak", json);
        }
        catch (Exception) {}
    }

    /// what a cart import added, so it can be taken back
    public sealed class LicenseImport
    {
        public string Save { get; set; } = "";
        public bool Merge { get; set; }
        public int WifiWins { get; set; }
        public int OnlineMatches { get; set; }
        public int WirelessWins { get; set; }
        public int LocalMatches { get; set; }
        public int BipedKills { get; set; }
        public int AltFormKills { get; set; }
        public int HeadshotKills { get; set; }
        public double WirelessSeconds { get; set; }
        public double WifiSeconds { get; set; }
        public double TotalSeconds { get; set; }
        public int[] HunterMatches { get; set; } = new int[7];
        public int[] WeaponKills { get; set; } = new int[9];
        public int[] ModeMatches { get; set; } = new int[7];
        public int[] ArenaWins { get; set; } = new int[29];
        public int[] ArenaMatches { get; set; } = new int[29];
        public int PointsBefore { get; set; }
        public int PointsAfter { get; set; }
        public int[] BestsBefore { get; set; } = new int[4];
        public int[] BestsAfter { get; set; } = new int[4];
        public bool AddedBeat { get; set; }
        public bool AddedCompleted { get; set; }
        public int AddedArenas { get; set; }
        public int AddedHunters { get; set; }

        /// unlocks earned on their own since the import: no longer the import's to take back
        public void Own(int arenas, int hunters, bool beat, bool completed)
        {
            // Clears only the given bits, so unlocks the import added and that were not earned
            // elsewhere stay undoable.
            AddedArenas &= ~arenas;
            AddedHunters &= ~hunters;
            if (beat)
                AddedBeat = false;
            if (completed)
                AddedCompleted = false;
        }
    }

    /// <summary>
    /// Collects one player's kills during a match for AfterMatch. Streak holds true for each kill
    /// and false for each StreakEnd, in order.
    /// </summary>
    public sealed class MatchKills
    {
        public int Biped;
        public int AltForm;
        public int Headshots;
        public double Seconds;
        public readonly int[] Weapons = new int[9];
        public readonly List<bool> Streak = [];

        /// <summary>
        /// Every kill counts as either alt form or biped; a headshot is counted on top of that, and
        /// a beam outside 0-8 still counts as a kill but adds to no weapon.
        /// </summary>
        public void Kill(bool altForm, bool headshot, int beam)
        {
            if (altForm)
                AltForm++;
            else
                Biped++;
            if (headshot)
                Headshots++;
            if (beam is >= 0 and < 9)
                Weapons[beam]++;
            Streak.Add(true);
        }

        /// <summary>
        /// Adding false here is what sets the running kill streak back to zero in AfterMatch.
        /// </summary>
        public void StreakEnd() => Streak.Add(false);
    }

    /// <summary>
    /// Place 0 is first; a lower place finished ahead. RankLevel is used only when it is 0-4 and
    /// Bot is false.
    /// </summary>
    public sealed record Opponent(Hunter Hunter, int Place, bool Bot, int Team, int RankLevel);

    /// <summary>
    /// Others excludes the player, so the number of players is Others.Count + 1; Character is
    /// compared against character names, and Skin against skins the worn character claims.
    /// </summary>
    public sealed record MatchRecord(bool Wifi, GameMode Mode, int ArenaRoom, double Seconds, Hunter Hunter, int Place,
        bool Teams, int Team, IReadOnlyList<Opponent> Others, string? Character = null, string? Skin = null);
}
