using System.Runtime.Versioning;

namespace MphRecomp.Import.Beyond;

/// <summary>
/// Reads block-linear surfaces. A GOB is 64 bytes wide by 8 rows tall (512 bytes), and a block stacks
/// BlockHeightGroups GOBs on top of each other. Blocks are laid out left to right across the pitch, then downward.
/// </summary>
public static class TegraBlockLinear {
    public const int GroupBytes = 512;

    /// <summary>the block height, in GOBs of eight rows, for a level blocksHigh blocks tall</summary>
    public static int BlockHeightGroups(int blocksHigh) {
        // The height is one and a half times blocksHigh: 20 gives 30, so each block is 2 GOBs (16
        // rows) tall.
        int block_height = blocksHigh + blocksHigh / 2;
        if (block_height < 128) {
            if (block_height < 64) {
                if (block_height < 32) {
                    return block_height < 16 ? 1 : 2;
                }
                return 4;
            }
            return 8;
        }
        return 16;
    }

    /// <summary>a level's size in bytes: the pitch rounded up to whole 64-byte GOBs, the rows rounded up to a whole block</summary>
    public static long LevelSize(int blocksWide, int blocksHigh, int bytesPerBlock) {
        int hGroups = BlockHeightGroups(blocksHigh);
        // Example: 100 blocks of 4 bytes is a 400-byte pitch padded to 7 GOBs. With 20 rows in
        // 2-GOB blocks that is 2 blocks down, so 2 * 7 * 512 * 2 = 14336 bytes.
        long pitchGobs = (blocksWide * (long) bytesPerBlock + 63) / 64;
        long levelBlocks = (blocksHigh + 8L * hGroups - 1) / (8L * hGroups);
        return levelBlocks * pitchGobs * GroupBytes * hGroups;
    }

    /// <summary>where byte a of row b sits within its 512-byte GOB</summary>
    private static int InGroup(int a, int b) => (a >> 5) * 256 + (b >> 1) * 64 + ((a & 31) >> 4) * 32 + (b & 1) * 16 + (a & 15);

    /// <summary>
    /// Copies a level's surface, starting at start, into a linear buffer of blocksHigh rows of blocksWide * bytesPerBlock bytes.
    /// </summary>
    public static byte[] Linearize(ReadOnlySpan<byte> surface, int start, int blocksWide, int blocksHigh, int bytesPerBlock, string what) {
        int pitch = checked(blocksWide * bytesPerBlock);
        int hGroups = BlockHeightGroups(blocksHigh);
        int pitchGobs = (pitch + 63) / 64;
        int blockRows = 8 * hGroups;
        // Checked, so an oversized level throws OverflowException instead of wrapping.
        byte[] output = new byte[checked((long) pitch * blocksHigh)];
        for (int target = 0; target < blocksHigh; target++) {
            // Skip the whole blocks above this row, then the GOBs above it within its block. Each
            // block spans the full padded pitch.
            long gob = start + (long) (target / blockRows) * pitchGobs * GroupBytes * hGroups + (target % blockRows >> 3) * GroupBytes;
            int row = target & 7;
            // Sixteen bytes of one row stay contiguous inside a GOB, so each step copies one run.
            // A pitch that is not a multiple of 16 ends in a shorter run, and padding past the
            // pitch is never read.
            for (int x = 0; x < pitch; x += 16) {
                // Byte 40 of row 3, for example, sits at 256 + 64 + 16 + 8 = 344 within its GOB.
                long src = gob + (x >> 6) * (long) GroupBytes * hGroups + InGroup(x & 63, row);
                int length = Math.Min(16, pitch - x);
                // Tested before slicing so the cast to int stays in range and a short surface
                // reports where it ran out.
                if (src + length > surface.Length) {
                    throw new InvalidDataException($"{what}: block row {target} byte {x} maps to surface offset {src}, past its {surface.Length} bytes");
                }
                surface.Slice((int) src, length).CopyTo(output.AsSpan(target * pitch + x, length));
            }
        }
        return output;
    }
}
