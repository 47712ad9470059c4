using System.Buffers.Binary;
using System.Text;
using MphRead;

namespace MphRecomp.FirstHunt;

// Save file: two 220-byte slots, each with a checksum + inverted-checksum footer. The newest
// checksum-valid slot is authoritative, the other is a one-generation-old fallback. A block
// holds the name (at 0), three 60-byte record tables (at 12/72/132), multiplayer totals
// (at 192), the option word (at 204) and the generation (at 208).
public sealed class FirstHuntSave
{
    public const int BlockSize = 220;
    public const int SlotStride = 224;
    /// <summary>
    /// Slot 1 spans bytes 224 to 443; any bytes from there up to 512 are padding, and Save leaves
    /// them as it found them.
    /// </summary>
    public const int FileSize = 512;  // two slots, padded
    public const int Rows = 5;

    // Option word: the low 3 bits are the control type. Bits 4-6 mark each mode as
    // placed on its record table; all three together unlock the movie.
    public const ushort RegulatorPlaced = 1 << 4;
    public const ushort SurvivorPlaced = 1 << 5;
    public const ushort MorphballPlaced = 1 << 6;
    public const ushort MovieUnlocked = RegulatorPlaced | SurvivorPlaced | MorphballPlaced;

    private readonly byte[] _block = new byte[BlockSize];
    private int _slot;              // which slot the current block came from
    private readonly string _path;  // null: never written to disk

    /// <summary>
    /// Only 10 characters are stored. The setter clears all 12 name bytes and cuts longer names to
    /// 10; non-ASCII characters become '?'.
    /// </summary>
    public string Name { get => Encoding.ASCII.GetString(_block, 0, 10).TrimEnd('\0');
        set { Array.Clear(_block, 0, 12);
              Encoding.ASCII.GetBytes(value.Length > 10 ? value[..10] : value).CopyTo(_block, 0); } }
    public ushort Flags {
        get => BinaryPrimitives.ReadUInt16LittleEndian(_block.AsSpan(204));
        set => BinaryPrimitives.WriteUInt16LittleEndian(_block.AsSpan(204), value);
    }
    /// <summary>
    /// Values outside 0-7 keep only their low 3 bits, so 9 becomes 1. The other option bits are
    /// left as they were.
    /// </summary>
    public int ControlType { get => Flags & 7; set => Flags = (ushort)((Flags & ~7) | (value & 7)); }
    public bool MovieAvailable => (Flags & MovieUnlocked) == MovieUnlocked;
    public ushort Generation => BinaryPrimitives.ReadUInt16LittleEndian(_block.AsSpan(208));

    /// <summary>
    /// Morphball starts at 12, Regulator at 72 and Survivor at 132. Each table is five 12-byte
    /// rows.
    /// </summary>
    private static int TableOffset(Table table) => 12 + (int)table * 5 * 12;

    public (uint Score, uint Second) Row(Table table, int rank)
    {
        // rank must be 0-4. The score is at row offset 0 and the second value at offset 4.
        int o = TableOffset(table) + rank * 12;
        return (BinaryPrimitives.ReadUInt32LittleEndian(_block.AsSpan(o)),
                BinaryPrimitives.ReadUInt32LittleEndian(_block.AsSpan(o + 4)));
    }

    private FirstHuntSave(string path) { _path = path; }

    public static FirstHuntSave Load(string path)
    {
        var save = new FirstHuntSave(path);
        if (path != null && File.Exists(path))
        {
            byte[] file = File.ReadAllBytes(path);
            int best = -1, bestGen = -1;
            bool fresh = false;
            for (int slot = 0; slot < 2; slot++)
            {
                if (!Valid(file, slot)) continue;
                if (Gen(file, slot) == 0xFFFF) fresh = true;  // the counter is about to wrap
            }
            for (int slot = 0; slot < 2; slot++)
            {
                if (!Valid(file, slot)) continue;
                // Example: slot 0 holds 0xFFFF and slot 1 holds 0x0002. 0x0002 is lifted to
                // 0x10002, so slot 1 wins.
                int gen = Gen(file, slot);
                // Once one slot sits at 0xFFFF the counter has wrapped, so a low
                // generation is the newer one.
                if (fresh && gen < 0x8000) gen += 0x10000;
                // The comparison is strict, so on equal generations slot 0 wins.
                if (gen > bestGen) { bestGen = gen; best = slot; }
            }
            // With no file, or no valid slot, the block is reset. _slot then stays 0, so the first
            // Save writes slot 1.
            if (best >= 0) { Array.Copy(file, best * SlotStride, save._block, 0, BlockSize);
                             save._slot = best; return save; }
        }
        save.Reset();
        return save;
    }

    // Re-read the file from disk.
    public void Reload()
    {
        // If the file is missing or both slots are invalid, the block is replaced with defaults,
        // not kept from memory.
        var fresh = Load(_path);
        Array.Copy(fresh._block, _block, BlockSize);
        _slot = fresh._slot;
    }

    private static int Gen(byte[] file, int slot)
        => BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(slot * SlotStride + 208));

    private static bool Valid(byte[] file, int slot)
    {
        int o = slot * SlotStride;
        // A truncated file fails here instead of throwing on the reads below.
        if (file.Length < o + BlockSize) return false;
        if (BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(o + 210)) != BlockSize) return false;
        uint crc = Checksum(file.AsSpan(o, BlockSize));
        return BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(o + 212)) == crc
            && BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(o + 216)) == ~crc;
    }

    // The block's own checksum: each byte is XORed with the low byte of its offset and
    // added in at its little-endian position within a 32-bit word. The footer bytes
    // (212 onward) count as zero.
    public static uint Checksum(ReadOnlySpan<byte> block)
    {
        uint crc = 0;
        for (int i = 0; i < BlockSize; i++)
        {
            // Footer bytes still add their offset, since 0 ^ i is i. Example: value 0x12 at offset
            // 5 adds (0x12 ^ 5) << 8 = 0x1700.
            uint b = i is >= 212 and < BlockSize ? 0u : block[i];
            crc += ((b ^ (uint)i) & 0xFF) << (8 * (i & 3));
        }
        return crc;
    }

    // A fresh save: the default name and the game's stock record tables.
    public void Reset()
    {
        // Everything is cleared except the generation, which keeps counting so the next
        // save still reads as the newest.
        ushort carried = Generation;
        Array.Clear(_block);
        BinaryPrimitives.WriteUInt16LittleEndian(_block.AsSpan(208), carried);
        Name = "Samus Aran";
        // Each table takes 15 words (five rows of three) from consecutive addresses. A value that
        // cannot be read becomes 0.
        foreach (var (table, defaults) in new[] {
            (Table.Morphball, 0x020752C0),
            (Table.Regulator, 0x02075284),
            (Table.Survivor, 0x02075248)})
        {
            for (int i = 0; i < 15; i++)
            {
                int value = FirstHuntRules.ReadArm9Int(defaults + i * 4) ?? 0;
                BinaryPrimitives.WriteInt32LittleEndian(_block.AsSpan(TableOffset(table) + i * 4), value);
            }
        }
    }

    // Record: insert into a score-ordered table, shifting the rows below. Except on the
    // Regulator table, rows with equal scores are then ordered by the smaller second value.
    public int Insert(Table table, uint score, uint second, bool queryOnly)
    {
        int rank = 0;
        while (rank < Rows && score < Row(table, rank).Score) rank++;
        // A query writes nothing. It returns the rank the score would take, or -1 when it is below
        // all five rows.
        if (rank >= Rows || queryOnly) return rank < Rows ? rank : -1;
        int o = TableOffset(table);
        // Copying from the bottom up drops the old fifth row and moves each row before it is
        // overwritten.
        for (int i = Rows - 1; i > rank; i--) Array.Copy(_block, o + (i - 1) * 12, _block, o + i * 12, 12);
        BinaryPrimitives.WriteUInt32LittleEndian(_block.AsSpan(o + rank * 12), score);
        BinaryPrimitives.WriteUInt32LittleEndian(_block.AsSpan(o + rank * 12 + 4), second);
        // The new row moves down past equal scores with smaller seconds. Example: rows 500 and
        // 300/40; inserting 300/50 lands at 1, swaps, and returns 2. On Regulator the newest equal
        // score stays first.
        if (table != Table.Regulator)
            for (int i = rank + 1; i < Rows; i++)
            {
                var (s, s2) = Row(table, i - 1);
                var (s1, t1) = Row(table, i);
                if (s != s1 || s2 <= t1) continue;
                var a = _block.AsSpan(o + (i - 1) * 12, 12);
                var b = _block.AsSpan(o + i * 12, 12);
                Span<byte> tmp = stackalloc byte[12];
                a.CopyTo(tmp); b.CopyTo(a); tmp.CopyTo(b);
                rank = i;
            }
        return rank;
    }

    // Records a single-player finish. A failed run only looks up its rank. A run that
    // places marks its mode; once all three modes are marked the movie unlocks. Returns
    // the rank (-1 when unplaced), whether the movie was just unlocked, and whether the
    // record or the mode mark advanced.
    public (int OldRank, bool GotMovie, bool DeciderAdvanced) RecordTraining(
        FhMode mode, bool failed, int score, int dsFrames, int kills)
    {
        var (table, flag, alt) = mode switch
        {
            FhMode.Morphball => (Table.Morphball, MorphballPlaced, (uint)dsFrames),
            FhMode.Regulator => (Table.Regulator, RegulatorPlaced, (uint)dsFrames),
            _ => (Table.Survivor, SurvivorPlaced, (uint)kills)
        };
        // A negative score counts as 0. Survivor breaks ties by kills, the other modes by frames.
        int old = Insert(table, (uint)Math.Max(score, 0), alt, queryOnly: failed);
        bool advanced = old >= 0 && !failed;
        bool unlocked = false;
        // A failed run that would place still marks its mode, even though its row is not written.
        if (old >= 0 && (Flags & flag) == 0)
        {
            bool wasAvailable = MovieAvailable;
            Flags |= flag;
            // This is true only on the call that sets the last of the three marks.
            unlocked = !wasAvailable && MovieAvailable;
            advanced = true;
        }
        return (old, unlocked, advanced);
    }

    // Multiplayer totals: deaths, kills and games won.
    public uint TotalDeaths => BinaryPrimitives.ReadUInt32LittleEndian(_block.AsSpan(192));
    public uint TotalKills => BinaryPrimitives.ReadUInt32LittleEndian(_block.AsSpan(196));
    public ushort GamesWon => BinaryPrimitives.ReadUInt16LittleEndian(_block.AsSpan(200));

    public void RecordMultiplayer(int rank, int kills, int deaths)
    {
        // Rank 0 counts as a win, and the win count stops at 65535. Negative kills or deaths add
        // nothing.
        if (rank == 0) BinaryPrimitives.WriteUInt16LittleEndian(_block.AsSpan(200),
            (ushort)Math.Min(GamesWon + 1, 65535));
        BinaryPrimitives.WriteUInt32LittleEndian(_block.AsSpan(196), TotalKills + (uint)Math.Max(kills, 0));
        BinaryPrimitives.WriteUInt32LittleEndian(_block.AsSpan(192), TotalDeaths + (uint)Math.Max(deaths, 0));
    }

    public void Save()
    {
        if (_path == null) return;
        // The file is read first so the slot not being written keeps its contents.
        byte[] file = File.Exists(_path) ? File.ReadAllBytes(_path) : [];
        if (file.Length < FileSize) Array.Resize(ref file, FileSize);
        // Alternate slots, so the previous generation stays on disk as a fallback.
        BinaryPrimitives.WriteUInt16LittleEndian(_block.AsSpan(208), (ushort)(Generation + 1));
        // The generation written above wraps from 0xFFFF to 0, which Load ranks as newest. Length
        // and generation must be in the block before the checksum is taken.
        BinaryPrimitives.WriteUInt16LittleEndian(_block.AsSpan(210), BlockSize);
        uint crc = Checksum(_block);
        BinaryPrimitives.WriteUInt32LittleEndian(_block.AsSpan(212), crc);
        BinaryPrimitives.WriteUInt32LittleEndian(_block.AsSpan(216), ~crc);
        // This writes the slot the block was not loaded from, so the loaded slot stays as the
        // fallback.
        _slot ^= 1;
        Array.Copy(_block, 0, file, _slot * SlotStride, BlockSize);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Writing to a temporary file first means a failed write leaves the existing file intact.
        string tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, file);
        File.Move(tmp, _path, overwrite: true);  // replace in one step: a whole file is always on disk
    }

    // Table order in the block: Morphball, Regulator, Survivor.
    public enum Table { Morphball, Regulator, Survivor }
}
