/*
 * Reads and writes the DS cart's 256 KB save image in both directions. TryParse checks the header,
 * then for each of three files picks the newest checksummed copy among thirteen story blocks;
 * ReadUnlocks does the same for the shared options and license sections, and CheckLicense replays
 * the license ring to find impossible histories. Export starts from a validated cart or NewCart,
 * wipes one slot, and writes a single story block with counter zero. Through WriteUnlocks and
 * WriteSection, it also adds fresh section copies after the newest valid one. Every block starts
 * with a four-byte checksum over the counter and content, followed by a four-byte counter.
 */
using System.Buffers.Binary;
using System.Text;

namespace MphRecomp.Campaign;

// The Nintendo DS original's save format: a 256 KB flash image. Three save files live in
// it, each as a ring of blocks - whichever copy of a block was written most recently (by
// its counter) is the one that counts. What is here is the game's own layout, read and
// written both ways.
public sealed class CartSave
{
    public const int Size = 262144;
    /// <summary>
    /// Stride of one story block: an 8-byte header plus 4276 story bytes gives the 4284 checksummed
    /// bytes, and the remaining 68 bytes are padding.
    /// </summary>
    private const int BlockSize = 4352;
    private const int StoryLength = 4276;
    /// <summary>
    /// Equals 8 + StoryLength, so the checksum stops exactly at the end of the story.
    /// </summary>
    private const int ChecksumEnd = 4284;
    private const int BlocksPerFile = 13;
    /// <summary>
    /// Three files of 13 blocks each fill 39 blocks, from offset 256 up to 256 + 39 * 4352 =
    /// 169984.
    /// </summary>
    private const int FirstBlock = 256;
    /// <summary>
    /// One u32 tag per section starting at byte 32: files 0 to 2, options at index 4, license at
    /// index 5.
    /// </summary>
    private const int TagOffset = 32;
    private const int TagCount = 7;
    private const uint TagUsed = 592076955u;
    private const uint TagEmpty = 1908675215u;
    /// <summary>
    /// Section strides round up to 256 bytes: 164 + 8 gives 256 bytes, and ten of them end exactly
    /// at LicenseStart (170496 + 2560 = 173056).
    /// </summary>
    private const int OptionsStart = 170496;
    private const int OptionsBlocks = 10;
    private const int OptionsLength = 164;
    /// <summary>
    /// License blocks are 488 + 8 rounded up to 512 bytes, and there are nine of them.
    /// </summary>
    private const int LicenseStart = 173056;
    private const int LicenseBlocks = 9;
    private const int LicenseLength = 488;
    /// <summary>
    /// Low 27 bits for arenas and low 7 bits for hunters; anything above them is dropped on read
    /// and on write.
    /// </summary>
    private const int ArenaMask = 134217727;
    private const int HunterMask = 127;

    public IReadOnlyList<CartSaveFile> Files { get; }
    public CartUnlocks Unlocks { get; }

    private CartSave(IReadOnlyList<CartSaveFile> files, CartUnlocks unlocks)
    {
        Files = files;
        Unlocks = unlocks;
    }

    // null if it isn't a cart save, and `error` says why.
    public static CartSave? TryParse(byte[] data, out string? error)
    {
        error = null;
        // Checked before the size test so that this container format gets its own message rather
        // than the generic one.
        if (data.Length >= 31 && Encoding.ASCII.GetString(data, 0, 31) == "NocashGbaBackupMediaSavDataFile")
        {
            error = "no$gba saves aren't supported yet.\nexport a raw .sav from the emulator.";
            return null;
        }

        // Input longer than Size is accepted, and only its first Size bytes are ever read.
        if (data.Length < Size || !data.AsSpan(0, _header.Length).SequenceEqual(_header))
        {
            error = "this isn't a metroid prime hunters\nds save.";
            return null;
        }

        var files = new List<CartSaveFile>();
        for (int f = 0; f < 3; f++)
        {
            // tags say which file has anything in it
            var tag = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(TagOffset + 4 * f));
            // Only the exact TagUsed value counts; any other tag value leaves the file empty
            // without searching its blocks.
            var blob = tag == TagUsed ? NewestBlock(data, f) : null;
            if (blob == null)
            {
                // Damaged marks a file whose tag claims data but none of whose thirteen copies
                // passes its checksum.
                files.Add(new CartSaveFile { Index = f, Damaged = tag == TagUsed });
                continue;
            }

            // An unstarted file is summarised from a default StorySave, so its percentage and
            // octolith count come out of an empty one.
            var story = IsStarted(blob) ? ReadStory(blob) : new MphRead.StorySave();
            files.Add(new CartSaveFile
            {
                Index = f, Used = true,
                Story = blob,
                CompletionPercent = Math.Clamp(story.GetCompletionPercentage(), 0, 100),
                Octoliths = story.CountFoundOctoliths(),
                PlaySeconds = ReadPlaySeconds(blob),
                Cleared = (blob[4228] & 2) != 0,
            });
        }

        return new CartSave(files, ReadUnlocks(data));
    }

    // Options: the other block all three files share.
    private static CartUnlocks ReadUnlocks(byte[] data)
    {
        // The options copy is looked for whatever its tag says, while the license is looked for
        // only when tag 5 isn't TagEmpty.
        var opts = NewestSectionBlock(data, OptionsStart, OptionsBlocks, OptionsLength);
        var license = TagIsUsed(data, 5) ? NewestSectionBlock(data, LicenseStart, LicenseBlocks, LicenseLength) : null;
        uint arenas = license == null ? 0 : U32(license, 24);
        return new CartUnlocks
        {
            Arenas = opts == null ? null : (int)U32(opts, 4) & ArenaMask,
            Hunters = opts == null ? null : (int)U32(opts, 8) & HunterMask,
            Ending = opts != null && (opts[16] & 32) != 0,
            Ending100 = opts != null && (opts[16] & 64) != 0,
            LicenseBeaten = (arenas & 1 << 28) != 0,
            LicenseCompleted = (arenas & 1 << 29) != 0,
            // the license record itself, and what's wrong with it
            License = license == null ? null : CartLicense.Read(license),
            LicenseProblem = license == null ? null : CheckLicense(data),
        };
    }

    // the nine-block log, read as a whole: no arguing with a counter that went down, a
    // count without a match behind it, a highest block the points don't add up to, or a
    // rank that disagrees with them. `null` means a license nobody has fiddled with.
    private static string? CheckLicense(byte[] data)
    {
        // Addition binds tighter than &, so this is (488 + 8 + 255) & ~255 = 512, the stride
        // rounded up to a multiple of 256.
        int blockSize = LicenseLength + 8 + 255 & ~255;
        var saves = new List<(uint Count, CartLicense License)>();
        for (int b = 0; b < LicenseBlocks; b++)
        {
            var block = data.AsSpan(LicenseStart + b * blockSize, blockSize);
            uint jc = BinaryPrimitives.ReadUInt32LittleEndian(block);
            if (jc == 0 || jc != SectionChecksum(block, LicenseLength))
            {
                continue;
            }

            uint count = BinaryPrimitives.ReadUInt32LittleEndian(block[4..]);
            // Save n must sit in block n % 9, matching the order in which WriteSection advances;
            // save 20 belongs in block 2.
            if (count % LicenseBlocks != b)
            {
                return $"save {count} in block {b}";
            }

            saves.Add((count, CartLicense.Read(block.Slice(8, LicenseLength).ToArray())));
        }

        saves.Sort((x, y) => x.Count.CompareTo(y.Count));
        uint highest = saves[^1].Count;
        // Allows one missing copy: with highest 20 at least 8 of the 9 blocks must check out, and
        // with highest 3 at least 3.
        if (saves.Count < Math.Min(9, highest + 1) - 1)
        {
            return $"{saves.Count} saves up to save {highest}";
        }

        for (int j = 0; j < saves.Count; j++)
        {
            // Each save is first checked on its own; then, from the second on, it is checked
            // against the one before, with the counter gap as the number of steps.
            string? fault = LicenseAddsUp(saves[j].License) ?? (j == 0
                ? null : LicenseStep(saves[j - 1].License, saves[j].License, saves[j].Count - saves[j - 1].Count));
            if (fault != null)
            {
                return $"save {saves[j].Count}: {fault}";
            }
        }

        var now = saves[^1].License;
        // At most one match per save; counters start at 0, so highest + 1 saves can hold that many
        // matches.
        if (now.OnlineMatches + now.LocalMatches > highest + 1)
        {
            return $"{now.OnlineMatches + now.LocalMatches} matches in {highest + 1} saves";
        }

        return null;
    }

    // the totals against the things they're made of - every subtraction the parser would
    // make, checked before it's made
    private static string? LicenseAddsUp(CartLicense l)
    {
        // Any single value above fifty million fails here, before the sums below are taken.
        if (new[] { l.RankPoints, l.WifiWins, l.OnlineMatches, l.WirelessWins, l.LocalMatches,
            l.BipedKills, l.AltFormKills, l.HeadshotKills, l.Disconnects, l.WirelessSeconds,
            l.WifiSeconds, l.TotalSeconds }.Concat(l.HunterMatches).Concat(l.WeaponKills)
            .Concat(l.ArenaWins).Concat(l.ArenaMatches).Concat(l.ModeMatches).Any(v => v > 50_000_000))
        {
            return "a count too big";
        }

        int matches = l.OnlineMatches + l.LocalMatches;
        int wins = l.WifiWins + l.WirelessWins;
        int kills = l.BipedKills + l.AltFormKills;
        if (l.HunterMatches.Sum() != matches)
        {
            return "matches by hunter";
        }

        if (l.ModeMatches.Sum() != matches)
        {
            return "matches by mode";
        }

        if (l.ArenaMatches.Sum() != matches)
        {
            return "matches by arena";
        }

        if (l.ArenaWins.Sum() != wins)
        {
            return "wins by arena";
        }

        if (l.ArenaWins.Where((w, i) => w > l.ArenaMatches[i]).Any())
        {
            return "an arena's wins";
        }

        if (l.WifiWins > l.OnlineMatches || l.WirelessWins > l.LocalMatches)
        {
            return "wins";
        }

        if (l.WeaponKills.Sum() > kills || l.HeadshotKills > kills)
        {
            return "kills";
        }

        // Widened to long so that two large second counts can't overflow an int before the
        // comparison.
        if ((long)l.WifiSeconds + l.WirelessSeconds > l.TotalSeconds)
        {
            return "times";
        }

        if (l.WifiBestWinStreak > l.WifiWins || l.WirelessBestWinStreak > l.WirelessWins
            || l.WifiWinStreak > l.WifiBestWinStreak || l.WirelessWinStreak > l.WirelessBestWinStreak)
        {
            return "win streaks";
        }

        if (l.WifiBestKillStreak > kills || l.WirelessBestKillStreak > kills
            || l.WifiKillStreak > l.WifiBestKillStreak || l.WirelessKillStreak > l.WirelessBestKillStreak)
        {
            return "kill streaks";
        }

        // the rank follows from the points
        var thresholds = Frontend.HunterLicense.RankThresholds;
        // RankLevel must equal the number of thresholds reached, and points must stay below the
        // fifth; points reaching exactly the first two thresholds need RankLevel 2.
        if (l.RankPoints >= thresholds[4] || l.RankLevel != thresholds.Count(t => l.RankPoints >= t))
        {
            return "rank";
        }

        return null;
    }

    // the same, between two consecutive saves - the odometer only turns one way
    private static string? LicenseStep(CartLicense a, CartLicense b, uint steps)
    {
        // Element by element, y must be no smaller than x; Zip stops at the shorter array.
        bool Up(int[] x, int[] y) => x.Zip(y).All(p => p.Second >= p.First);
        if (b.OnlineMatches < a.OnlineMatches || b.LocalMatches < a.LocalMatches
            || b.WifiWins < a.WifiWins || b.WirelessWins < a.WirelessWins
            || b.BipedKills < a.BipedKills || b.AltFormKills < a.AltFormKills
            || b.HeadshotKills < a.HeadshotKills || b.Disconnects < a.Disconnects
            || b.WirelessSeconds < a.WirelessSeconds || b.WifiSeconds < a.WifiSeconds
            || b.WifiBestWinStreak < a.WifiBestWinStreak || b.WifiBestKillStreak < a.WifiBestKillStreak
            || b.WirelessBestWinStreak < a.WirelessBestWinStreak
            || b.WirelessBestKillStreak < a.WirelessBestKillStreak
            || !Up(a.HunterMatches, b.HunterMatches) || !Up(a.WeaponKills, b.WeaponKills)
            || !Up(a.ArenaWins, b.ArenaWins) || !Up(a.ArenaMatches, b.ArenaMatches)
            || !Up(a.ModeMatches, b.ModeMatches))
        {
            return "a count went down";
        }

        // TotalSeconds must strictly increase between consecutive saves, not just stay the same.
        if (b.TotalSeconds <= a.TotalSeconds)
        {
            return "the clock didn't move";
        }

        // Can't be negative here, because the check above already rejected any match count that
        // went down.
        int newMatches = b.OnlineMatches + b.LocalMatches - a.OnlineMatches - a.LocalMatches;
        if (newMatches > steps)
        {
            return $"{newMatches} matches in {steps} save(s)";
        }

        if (b.WifiWins - a.WifiWins > b.OnlineMatches - a.OnlineMatches
            || b.WirelessWins - a.WirelessWins > b.LocalMatches - a.LocalMatches)
        {
            return "more wins than matches";
        }

        if (b.WifiSeconds - a.WifiSeconds + b.WirelessSeconds - a.WirelessSeconds
            > b.TotalSeconds - a.TotalSeconds)
        {
            return "match time past the clock";
        }

        // the difference a match ever makes to the score, capped both ways
        if (Math.Abs(b.RankPoints - a.RankPoints) > 45 * Math.Max(newMatches, 1))
        {
            return "points jumped";
        }

        // Kill totals may change only in a save that adds at least one match.
        if (newMatches == 0 && (b.BipedKills != a.BipedKills || b.AltFormKills != a.AltFormKills
            || !a.WeaponKills.SequenceEqual(b.WeaponKills)))
        {
            return "kills without a match";
        }

        return null;
    }

    // Highest-counted checksummed copy of a section, minus its eight-byte header; null if
    // none check out.
    private static byte[]? NewestSectionBlock(byte[] data, int start, int blocks, int length)
    {
        int blockSize = length + 8 + 255 & ~255;
        byte[]? result = null;
        uint best = 0;
        for (int b = 0; b < blocks; b++)
        {
            var block = data.AsSpan(start + b * blockSize, blockSize);
            uint jc = BinaryPrimitives.ReadUInt32LittleEndian(block);
            // A zero checksum marks a wiped block, and it is skipped even if the sum would happen
            // to be zero.
            if (jc == 0 || jc != SectionChecksum(block, length))
            {
                continue;
            }

            uint count = BinaryPrimitives.ReadUInt32LittleEndian(block[4..]);
            // The result == null test lets a counter of 0 win; on equal counters the lower block
            // is kept.
            if (result == null || count > best)
            {
                result = block.Slice(8, length).ToArray();
                best = count;
            }
        }

        return result;
    }

    // The checksum in a section's first four bytes is the sum of what follows it, from
    // the odometer on.
    private static uint SectionChecksum(ReadOnlySpan<byte> block, int length)
    {
        // For options, the sum starts at 165 and adds 84 halfwords from byte 4 up to byte 172,
        // covering the counter and the content.
        uint sum = (uint)(1 + length);
        for (int j = 4; j < 8 + length; j += 2)
        {
            sum += BinaryPrimitives.ReadUInt16LittleEndian(block[j..]);
        }

        return sum;
    }

    // Of a file's thirteen story blocks, the most recently written one that checks out.
    private static byte[]? NewestBlock(byte[] data, int file)
    {
        byte[]? result = null;
        uint best = 0;
        for (int b = 0; b < BlocksPerFile; b++)
        {
            // Blocks run file after file: file 1, block 2 sits at 256 + 15 * 4352 = 65536.
            var block = data.AsSpan(FirstBlock + (file * BlocksPerFile + b) * BlockSize, BlockSize);
            uint jc = BinaryPrimitives.ReadUInt32LittleEndian(block);
            if (jc == 0 || jc != Checksum(block))
            {
                continue;
            }

            uint count = BinaryPrimitives.ReadUInt32LittleEndian(block[4..]);
            if (result == null || count > best)
            {
                result = block.Slice(8, StoryLength).ToArray();
                best = count;
            }
        }

        return result;
    }

    // A block's first four bytes are the sum of the halfwords in the next 4280.
    private static uint Checksum(ReadOnlySpan<byte> block)
    {
        // Starts at 4277 and adds the 2140 halfwords from byte 4 to byte 4284.
        uint sum = StoryLength + 1;
        for (int j = 4; j < ChecksumEnd; j += 2)
        {
            sum += BinaryPrimitives.ReadUInt16LittleEndian(block[j..]);
        }

        return sum;
    }

    // A file with the game past the opening title: the scan total is set or the clock
    // has run.
    private static bool IsStarted(byte[] s)
        => U32(s, 4268) != 0 || ReadPlaySeconds(s) != 0;

    /// <summary>
    /// Both words are summed as long, so the total can't wrap; WriteStory puts the whole value at
    /// 4252 and leaves 4256 zero.
    /// </summary>
    private static long ReadPlaySeconds(byte[] s) => (long)U32(s, 4252) + U32(s, 4256);

    private static ushort U16(byte[] s, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(offset));
    private static uint U32(byte[] s, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(offset));

    // The story layout: 4276 bytes after the block's eight-byte header.
    private static MphRead.StorySave ReadStory(byte[] s)
    {
        // Checkpoint ids aren't stored in this layout, so they are set to -1.
        var story = new MphRead.StorySave
        {
            Weapons = U16(s, 0),
            Health = U16(s, 14), HealthMax = U16(s, 16),
            Areas = U16(s, 18), CheckpointRoomId = -1, CheckpointEntityId = -1,
            BossFlags = (MphRead.BossFlags)U32(s, 24),
            Artifacts = U32(s, 28), LostOctoliths = U32(s, 32),
            CurrentOctoliths = s[36], FoundOctoliths = s[38],
            DefeatedHunters = s[4231],
            ScanCount = (int)U32(s, 4260), EquipmentCount = (int)U32(s, 4264),
        };
        for (int j = 0; j < 3; j++)
        {
            story.WeaponSlots[j] = (sbyte)s[2 + j];
        }

        for (int j = 0; j < 2; j++)
        {
            story.Ammo[j] = U16(s, 6 + 2 * j);
            story.AmmoMax[j] = U16(s, 10 + 2 * j);
        }

        s.AsSpan(39, 9).CopyTo(story.VisitedRooms);
        for (int j = 0; j < 66; j++)
        {
            // 66 rooms of 60 bytes run from 84 to 4044, where the enemy encounters begin.
            s.AsSpan(84 + 60 * j, 60).CopyTo(story.RoomState[j]);
        }

        for (int j = 0; j < story.EnemyEncounters.Length; j++)
        {
            s.AsSpan(4044 + 8 * j, 8).CopyTo(story.EnemyEncounters[j]);
        }

        s.AsSpan(4116, 4).CopyTo(story.TriggerState);
        s.AsSpan(4124, 68).CopyTo(story.Logbook);
        s.AsSpan(4224, 4).CopyTo(story.AreaHunters);
        story.Stats.HunterKills = U32(s, 4232);
        story.Stats.EnemyHunterDeaths = U32(s, 4236);
        story.Stats.Deaths = U32(s, 4240);
        story.Stats.Gorea1Time = U32(s, 4244);
        story.Stats.Gorea2Time = U32(s, 4248);
        return story;
    }

    // A slot and its map connectors for the lobby's own format.
    public CampaignSaveFile ToCampaign(int fileIndex)
    {
        var file = Files[fileIndex];
        // An empty slot has no story to convert, so it throws instead of returning a blank file.
        var story = file.Story ?? throw new InvalidOperationException($"file {file.Letter} is empty");
        bool started = IsStarted(story);
        var read = started ? ReadStory(story) : new MphRead.StorySave();
        var connectors = new uint[8];
        for (int j = 0; j < connectors.Length; j++)
        {
            // Eight u32 connectors occupy bytes 48 to 80, between the visited rooms and the room
            // states.
            connectors[j] = U32(story, 48 + 4 * j);
        }

        return new CampaignSaveFile
        {
            Hunter = MphRead.Hunter.Samus,
            // byte 4229 is the room the ship last landed in
            Planet = ShipNavigation.ByLandingRoom(story[4229])?.Id ?? Planet.CelestialArchives,
            SavedAtUtc = DateTime.UtcNow,
            PlaySeconds = ReadPlaySeconds(story),
            Cleared = file.Cleared,
            Started = started,
            // a file that hasn't been started has no known areas
            KnownAreas = started ? U16(story, 20) : 0,
            MapConnectors = connectors,
            Story = read,
        };
    }

    // Write a lobby slot into a file of the cart, on top of `baseSave` or a fresh cart.
    // `unlocks`, if given, goes into the options and license blocks every file shares.
    public static byte[] Export(CampaignSaveFile file, byte[]? baseSave = null, int slot = 0,
        CartUnlocks? unlocks = null)
    {
        byte[] data;
        if (baseSave != null)
        {
            // A base that TryParse rejects throws, carrying TryParse's reason as the message.
            if (TryParse(baseSave, out string? problem) == null)
            {
                throw new ArgumentException(problem);
            }

            // Only the first Size bytes are copied, so the result is always exactly Size long.
            data = baseSave[..Size].ToArray();
        }
        else
        {
            data = NewCart();
        }

        // Slot is used as given to place the thirteen blocks; the same slot selects the tag
        // written below.
        int dest = FirstBlock + slot * BlocksPerFile * BlockSize;
        for (int b = 0; b < BlocksPerFile; b++)
        {
            var wipe = data.AsSpan(dest + b * BlockSize, BlockSize);
            wipe.Fill(0xFF);
            // Zeroing the checksum makes every old copy fail the jc == 0 test, so none of them can
            // outrank the new block.
            BinaryPrimitives.WriteUInt32LittleEndian(wipe, 0);
        }

        var block = data.AsSpan(dest, BlockSize);
        // The first block's padding is cleared, the counter is set to 0, and the checksum is
        // computed last because it covers the counter bytes.
        block.Clear();
        WriteStory(file).CopyTo(block[8..]);
        BinaryPrimitives.WriteUInt32LittleEndian(block[4..], 0);
        BinaryPrimitives.WriteUInt32LittleEndian(block, Checksum(block));
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(TagOffset + 4 * slot), TagUsed);
        if (unlocks != null)
        {
            WriteUnlocks(data, unlocks);
        }

        return data;
    }

    // The options block the game starts out with.
    private static byte[] BuildOptionsDefault()
    {
        var content = new byte[OptionsLength];
        // Values written at offsets 0, 4, 8, 16 and 20, with the rest zero; offsets 4 and 8 are
        // the arena and hunter words that ReadUnlocks masks.
        BinaryPrimitives.WriteUInt32LittleEndian(content.AsSpan(0), 2368512);
        BinaryPrimitives.WriteUInt32LittleEndian(content.AsSpan(4), 1446549);
        BinaryPrimitives.WriteUInt32LittleEndian(content.AsSpan(8), 35);
        BinaryPrimitives.WriteUInt32LittleEndian(content.AsSpan(16), 1664);
        BinaryPrimitives.WriteUInt32LittleEndian(content.AsSpan(20), 4915);
        return content;
    }

    private static void WriteUnlocks(byte[] data, CartUnlocks unlocks)
    {
        // the cart's own options if any copy checks out, else the game's defaults
        var opts = TagIsUsed(data, 4)
            ? NewestSectionBlock(data, OptionsStart, OptionsBlocks, OptionsLength)
            : null;
        // Cloned so that the OR operations below never change the shared default array.
        var content = opts ?? (byte[])_optionsDefault.Clone();
        // & binds tighter than |, so the mask applies only to the incoming bits; existing bits are
        // kept and unlock bits can be added but never removed.
        uint arenas = U32(content, 4) | (uint)(unlocks.Arenas ?? 0) & ArenaMask;
        uint hunters = U32(content, 8) | (uint)(unlocks.Hunters ?? 0) & HunterMask;
        BinaryPrimitives.WriteUInt32LittleEndian(content.AsSpan(4), arenas);
        BinaryPrimitives.WriteUInt32LittleEndian(content.AsSpan(8), hunters);
        // Either flag from the ending or the license sets the same bit, so the options and license
        // sections stay in step.
        if (unlocks.Ending || unlocks.LicenseBeaten)
        {
            content[16] |= 32;
        }

        if (unlocks.Ending100 || unlocks.LicenseCompleted)
        {
            content[16] |= 64;
        }

        WriteSection(data, 4, OptionsStart, OptionsBlocks, content);

        // the license carries the same two flags
        var license = TagIsUsed(data, 5) ? NewestSectionBlock(data, LicenseStart, LicenseBlocks, LicenseLength) : null;
        // With no valid license, a zeroed 488-byte record is written, holding only the flag bits
        // set below.
        license ??= new byte[LicenseLength];
        uint arenaBits = U32(license, 24);
        if (unlocks.LicenseBeaten || unlocks.Ending)
        {
            arenaBits |= 1 << 28;
        }

        if (unlocks.LicenseCompleted || unlocks.Ending100)
        {
            arenaBits |= 1 << 29;
        }

        BinaryPrimitives.WriteUInt32LittleEndian(license.AsSpan(24), arenaBits);
        WriteSection(data, 5, LicenseStart, LicenseBlocks, license);
    }

    // A license record, cut or padded to 488 bytes, written as the newest license block.
    public static void WriteLicense(byte[] data, byte[] license)
    {
        var content = new byte[LicenseLength];
        // Longer input is cut to 488 bytes, and shorter input leaves the rest of the record zero.
        license.AsSpan(0, Math.Min(license.Length, LicenseLength)).CopyTo(content);
        WriteSection(data, 5, LicenseStart, LicenseBlocks, content);
    }

    private static bool TagIsUsed(byte[] data, int section)
        => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(TagOffset + 4 * section)) != TagEmpty;

    // The odometer plus a checksummed copy written past the newest one.
    private static void WriteSection(byte[] data, int section, int start, int blocks, byte[] content)
    {
        int length = content.Length;
        int blockSize = length + 8 + 255 & ~255;
        int newest = -1;
        uint best = 0;
        for (int b = 0; b < blocks; b++)
        {
            var block = data.AsSpan(start + b * blockSize, blockSize);
            uint jc = BinaryPrimitives.ReadUInt32LittleEndian(block);
            if (jc == 0 || jc != SectionChecksum(block, length))
            {
                continue;
            }

            uint count = BinaryPrimitives.ReadUInt32LittleEndian(block[4..]);
            if (newest < 0 || count > best)
            {
                newest = b;
                best = count;
            }
        }

        // Newest copy in block 8 with count 17 gives destination (8 + 1) % 9 = 0 and counter 18,
        // and 18 % 9 = 0 matches CheckLicense's ring rule; with no valid copy, block 0 receives
        // counter 0.
        int dest = newest < 0 ? 0 : (newest + 1) % blocks;
        uint next = newest < 0 ? 0 : best + 1;
        var blk = data.AsSpan(start + dest * blockSize, blockSize);
        // Erased flash beyond the record, zeros through the header and content, then the counter,
        // the content, and finally the checksum over both.
        blk.Fill(0xFF);
        blk.Slice(0, 8 + length).Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(blk[4..], next);
        content.CopyTo(blk[8..]);
        BinaryPrimitives.WriteUInt32LittleEndian(blk, SectionChecksum(blk, length));
        // Marks the section as used, so the TagIsUsed test on the next read or write picks up this
        // copy.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(TagOffset + 4 * section), TagUsed);
    }

    // A freshly formatted cart: the header, every tag empty, every block marked empty,
    // and everything else erased flash.
    private static byte[] NewCart()
    {
        var data = new byte[Size];
        data.AsSpan().Fill(0xFF);
        // The first 256 bytes hold the header and the tag table; bytes 60 to 256 go back to erased
        // after the tags are written.
        data.AsSpan(0, FirstBlock).Fill(0);
        _header.CopyTo(data, 0);
        for (int f = 0; f < 7; f++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(TagOffset + 4 * f), TagEmpty);
        }

        data.AsSpan(60, 196).Fill(0xFF);
        // 39 = three files of 13 blocks each; a zero checksum marks each block empty.
        for (int b = 0; b < 39; b++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(FirstBlock + b * BlockSize), 0);
        }

        foreach (int offset in _otherEmptyBlocks)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(offset), 0);
        }

        return data;
    }

    // Every block besides the story blocks that a formatted cart starts with a zero in.
    private static int[] BuildOtherEmptyBlocks()
    {
        // 169984 is the first byte after the 39 story blocks.
        var result = new List<int> { 169984, 170240, OptionsStart, 172800 };
        for (int b = LicenseStart; b <= 177664; b += 512)
        {
            result.Add(b);
        }

        for (int b = 186112; b <= 253696; b += 8448)
        {
            result.Add(b);
        }

        return result.ToArray();
    }

    private static byte[] WriteStory(CampaignSaveFile file)
    {
        var story = file.Story!;
        var s = new byte[StoryLength];
        void W16(int offset, int value) => BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(offset), (ushort)value);
        void W32(int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(offset), value);

        W16(0, story.Weapons);
        for (int j = 0; j < 3; j++)
        {
            s[2 + j] = (byte)story.WeaponSlots[j];
        }

        for (int j = 0; j < 2; j++)
        {
            W16(6 + 2 * j, story.Ammo[j]);
            W16(10 + 2 * j, story.AmmoMax[j]);
        }

        W16(14, story.Health);
        W16(16, story.HealthMax);
        W16(18, story.Areas);
        // KnownAreas falls back to Areas when it isn't set, and an unstarted file stores 0, which
        // ToCampaign reads back as no known areas.
        W16(20, file.Started ? file.KnownAreas ?? story.Areas : 0);
        W16(22, 0xFFFF);
        W32(24, (uint)story.BossFlags);
        W32(28, story.Artifacts);
        W32(32, story.LostOctoliths);
        s[36] = (byte)story.CurrentOctoliths;
        // Byte 37 is written with the same value as byte 36, although ReadStory never reads it.
        s[37] = (byte)story.CurrentOctoliths;
        s[38] = (byte)story.FoundOctoliths;
        story.VisitedRooms.AsSpan(0, 9).CopyTo(s.AsSpan(39));

        var connectors = file.MapConnectors;
        if (connectors != null)
        {
            for (int j = 0; j < Math.Min(8, connectors.Length); j++)
            {
                W32(48 + 4 * j, connectors[j]);
            }
        }

        for (int j = 0; j < 66; j++)
        {
            story.RoomState[j].AsSpan(0, 60).CopyTo(s.AsSpan(84 + 60 * j));
        }

        // Capped at nine entries, so the encounters end at 4044 + 72 = 4116, where TriggerState
        // begins.
        for (int j = 0; j < Math.Min(9, story.EnemyEncounters.Length); j++)
        {
            story.EnemyEncounters[j].AsSpan(0, 8).CopyTo(s.AsSpan(4044 + 8 * j));
        }

        story.TriggerState.AsSpan(0, 4).CopyTo(s.AsSpan(4116));
        story.Logbook.AsSpan(0, 68).CopyTo(s.AsSpan(4124));
        story.AreaHunters.AsSpan(0, 4).CopyTo(s.AsSpan(4224));
        s[4228] = (byte)(file.Cleared ? 2 : 0);
        s[4229] = (byte)ShipNavigation.Get(file.Planet).LandingRoomId;
        s[4231] = story.DefeatedHunters;
        W32(4232, story.Stats.HunterKills);
        W32(4236, story.Stats.EnemyHunterDeaths);
        W32(4240, story.Stats.Deaths);
        // Negative times are stored as 0 rather than wrapping when cast to uint.
        W32(4244, (uint)Math.Max(0f, story.Stats.Gorea1Time));
        W32(4248, (uint)Math.Max(0f, story.Stats.Gorea2Time));
        // The clamp keeps a long play time within the single u32 field at 4252.
        W32(4252, (uint)Math.Clamp(file.PlaySeconds, 0, uint.MaxValue));
        W32(4260, (uint)story.ScanCount);
        W32(4264, (uint)story.EquipmentCount);
        if (file.Started)
        {
            // IsStarted tests this word, so a file exported as started reads back as started.
            W32(4268, (uint)story.GetMaxScanCount());
            W32(4272, 27);
        }

        return s;
    }

    /// <summary>
    /// Static fields initialise in textual order, and NewCart and WriteUnlocks read them only at
    /// run time, after all three are set.
    /// </summary>
    private static readonly byte[] _header = Encoding.ASCII.GetBytes("METROID_HUNTERS_SAVE_DATA");
    private static readonly int[] _otherEmptyBlocks = BuildOtherEmptyBlocks();
    private static readonly byte[] _optionsDefault = BuildOptionsDefault();
}
