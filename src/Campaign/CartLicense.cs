/*
 * Holds one license record of per-player statistics and decodes it from a raw little-endian byte
 * buffer. Read pulls a 24-byte name, a packed Marks word and a run of 32-bit counters from fixed
 * offsets. The computed properties unpack small bit fields from Marks each time they are accessed.
 * Every member is init-only, so an instance does not change after construction.
 */
namespace MphRecomp.Campaign;

public sealed class CartLicense
{
    public string Name { get; init; } = "";
    public uint Marks { get; init; }
    public int RankPoints { get; init; }
    public int WifiWins { get; init; }
    public int OnlineMatches { get; init; }
    public int WirelessWins { get; init; }
    public int LocalMatches { get; init; }
    public int BipedKills { get; init; }
    public int AltFormKills { get; init; }
    public int HeadshotKills { get; init; }
    public int Disconnects { get; init; }
    public int WirelessSeconds { get; init; }
    public int WifiSeconds { get; init; }
    public int TotalSeconds { get; init; }
    public int WifiBestWinStreak { get; init; }
    public int WifiBestKillStreak { get; init; }
    public int WirelessBestWinStreak { get; init; }
    public int WirelessBestKillStreak { get; init; }
    /// <summary>
    /// These default lengths match the counts Read passes to Block, so a default-constructed
    /// license has arrays of the same shape as a parsed one.
    /// </summary>
    public int[] HunterMatches { get; init; } = new int[7];
    public int[] WeaponKills { get; init; } = new int[9];
    public int[] ArenaWins { get; init; } = new int[29];
    public int[] ArenaMatches { get; init; } = new int[29];
    public int[] ModeMatches { get; init; } = new int[7];
    public int WifiWinStreak { get; init; }
    public int WifiKillStreak { get; init; }
    public int WirelessWinStreak { get; init; }
    public int WirelessKillStreak { get; init; }

    // bits 3-6
    public int FavoriteHunter => ((int)Marks >> 3) & 0xF;

    // bits 7-11
    public int FavoriteWeapon => ((int)Marks >> 7) & 0x1F;

    // bits 12-14
    public int FavoriteMode => ((int)Marks >> 12) & 0x7;

    // bits 15-19
    public int LuckyArena => ((int)Marks >> 15) & 0x1F;

    // bits 24-26
    public int RankLevel => ((int)Marks >> 24) & 0x7;

    // bit 28
    public bool Beaten => (Marks & (1u << 28)) != 0;

    // bit 29
    public bool Completed => (Marks & (1u << 29)) != 0;

    /// <summary>
    /// The buffer needs at least 484 bytes, because the last counter sits at offset 480; a shorter
    /// buffer makes the span read throw.
    /// </summary>
    internal static CartLicense Read(byte[] b)
    {
        // Clamps each unsigned counter to int.MaxValue - 1, so a stored 0xFFFFFFFF becomes
        // 2147483646 instead of wrapping to -1.
        int Int(int o) => (int)Math.Min(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o)), int.MaxValue - 1);
        // Reads n consecutive 4-byte counters starting at o; for example, Block(116, 7) reads
        // offsets 116 through 140.
        int[] Block(int o, int n) => Enumerable.Range(0, n).Select(i => Int(o + (i * 4))).ToArray();
        // Searches only the first 24 bytes for a zero terminator; if none is found, all 24 bytes
        // form the name.
        var nameEnd = Array.IndexOf(b, (byte)0, 0, 24);
        return new CartLicense
        {
            Name = System.Text.Encoding.ASCII.GetString(b, 0, nameEnd < 0 ? 24 : nameEnd),
            Marks = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(24)),
            RankPoints = Int(28),
            WifiWins = Int(32),
            OnlineMatches = Int(36),
            WirelessWins = Int(40),
            LocalMatches = Int(44),
            BipedKills = Int(48),
            AltFormKills = Int(52),
            HeadshotKills = Int(56),
            Disconnects = Int(60),
            WirelessSeconds = Int(64),
            WifiSeconds = Int(68),
            TotalSeconds = Int(72),
            WifiBestWinStreak = Int(76),
            WifiBestKillStreak = Int(80),
            WirelessBestWinStreak = Int(84),
            WirelessBestKillStreak = Int(88),
            HunterMatches = Block(116, 7),
            WeaponKills = Block(172, 9),
            ArenaWins = Block(208, 29),
            ArenaMatches = Block(324, 29),
            ModeMatches = Block(440, 7),
            WifiWinStreak = Int(468),
            WifiKillStreak = Int(472),
            WirelessWinStreak = Int(476),
            WirelessKillStreak = Int(480),
        };
    }
}
