using System.Runtime.InteropServices;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;

namespace MphRecomp.Import.Beyond;

/// <summary>BC7 images to RGBA, through the BCnEncoder.Net package's decoder.</summary>
public static class Bc7BlockDecoder
{
    /// <summary>
    /// Decodes row-major BC7 blocks (16 bytes per 4x4 texels) to <paramref name="width"/> ×
    /// <paramref name="height"/> RGBA texels, four bytes each, top-down; edge blocks are clipped.
    /// </summary>
    public static byte[] DecodeImage(byte[] blocks, int width, int height)
    {
        long need = (long)((width + 3) / 4) * ((height + 3) / 4) * 16;
        if (blocks.Length < need)
            throw new InvalidDataException($"BC7 image {width}x{height}: {blocks.Length} bytes for {need / 16} blocks");
        ColorRgba32[] texels = new BcDecoder().DecodeRaw(blocks, width, height, CompressionFormat.Bc7);
        return MemoryMarshal.AsBytes(texels.AsSpan()).ToArray();
    }
}
