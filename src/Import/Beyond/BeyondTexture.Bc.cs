namespace MphRecomp.Import.Beyond;

public sealed partial class BeyondTexture
{
    /// <summary>
    /// Decodes row-major BC1–BC5 blocks of the given format code to <paramref name="width"/> ×
    /// <paramref name="height"/> RGBA texels, top-down; edge blocks are clipped.
    /// </summary>
    private static byte[] DecodeBcImage(byte[] blocks, int format, int width, int height)
    {
        int blockSize = FormatInfo(format).BlockSize;
        int blocksX = (width + 3) / 4, blocksY = (height + 3) / 4;
        if (blocks.Length < (long)blocksX * blocksY * blockSize)
            throw new InvalidDataException($"BC image {width}x{height}: {blocks.Length} bytes for {blocksX * blocksY} blocks");
        byte[] rgba = new byte[(long)width * height * 4];
        byte[] tile = new byte[64];
        for (int by = 0; by < blocksY; by++)
        {
            for (int bx = 0; bx < blocksX; bx++)
            {
                DecodeBcBlock(blocks.AsSpan((by * blocksX + bx) * blockSize, blockSize), format, tile);
                int w = Math.Min(4, width - bx * 4), h = Math.Min(4, height - by * 4);
                for (int row = 0; row < h; row++)
                    tile.AsSpan(row * 16, w * 4).CopyTo(rgba.AsSpan(((by * 4 + row) * width + bx * 4) * 4));
            }
        }
        return rgba;
    }
}
