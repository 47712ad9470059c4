/*
 * Reads Wii texture data from two containers: TEX0 resources inside a brres "Textures(NW4R)"
 * folder, and the REFT particle-texture set with its own name directory. Each texture is decoded
 * to RGBA through BrawlPixels.Decode. Colour-table formats are not decoded; they are reported as
 * BrawlSkippedTexture entries instead. For TEX0, so is any texture with bit 0 set in the word at
 * 0x18. The out-parameter readers collect these skips, and ReadResource without one throws on
 * them.
 */
using System.Collections.Generic;
using System.IO;

namespace MphRecomp.Import.Brawl;

// a REFT texture-array file: u16 byte-order mark at 4, u32 size at 8, u16 block offset at 0x0C.
// Block: u32 size at 8, u16 set-name length at 20, set name at 24; the directory follows the block,
// with a u16 count at 4 and entries from 8: u16 name length, name, u32 texture offset relative to
// the directory, u32 byte size. Texture: width@4, height@6, format@12, image data @0x20.
public sealed record BrawlParticleTextureFile(
    string SetName,
    IReadOnlyList<BrawlTexture> Textures)
{
    /// <summary>
    /// Empty when the record is built through the two-argument positional constructor; the
    /// three-argument constructor below fills it.
    /// </summary>
    public IReadOnlyList<BrawlSkippedTexture> Skipped { get; init; } = System.Array.Empty<BrawlSkippedTexture>();

    public BrawlParticleTextureFile(string setName, IReadOnlyList<BrawlTexture> textures,
        IReadOnlyList<BrawlSkippedTexture> skipped) : this(setName, textures)
    {
        Skipped = skipped;
    }
}

public static class BrawlTextures
{
    /// <summary>
    /// Format values 8, 9 and 10 count as colour-table formats; every other value goes on to
    /// BrawlPixels.Decode.
    /// </summary>
    public static bool UsesColourTable(int format) => format is 8 or 9 or 10;

    // one NW4R "Textures(NW4R)" resource: 64-byte header, data pointer @0x10, name offset @0x14,
    // flags @0x18, width/height @0x1C, format @0x20.
    public static BrawlTexture ReadResource(BrawlResFile file, int position)
    {
        // Reuses the non-throwing form and turns any skip into an InvalidDataException, so a null
        // texture always comes with a non-null skipped.
        BrawlTexture? texture = ReadResource(file, position, out BrawlSkippedTexture? skipped);
        if (texture != null) return texture;
        throw new InvalidDataException(
            $"texture resource {skipped!.Name}: {BrawlPixels.FormatName(skipped.Format)} uses a colour table, not supported");
    }

    // the non-throwing form, for an importer that would rather name what it couldn't lift
    public static BrawlTexture? ReadResource(BrawlResFile file, int position,
        out BrawlSkippedTexture? skipped)
    {
        skipped = null;
        System.ReadOnlySpan<byte> data = file.Data.Span;
        string where = $"texture resource at 0x{position:X}";
        BrawlBytes.Magic(data, position, "TEX0", where);
        BrawlBytes.Need(data, position, 64, where + " header");
        uint size = BrawlBytes.U32(data, position + 4, where);
        // The whole declared size must fit in the file before the slice below, so every later read
        // in t is bounded by the resource rather than the file.
        BrawlBytes.Need(data, position, size, where);

        System.ReadOnlySpan<byte> t = data.Slice(position, (int)size);
        uint pointer = BrawlBytes.U32(t, 0x10, where);
        uint nameOffset = BrawlBytes.U32(t, 0x14, where);
        uint mipmaps = BrawlBytes.U32(t, 0x18, where);
        int width = BrawlBytes.U16(t, 0x1C, where);
        int height = BrawlBytes.U16(t, 0x1E, where);
        uint format = BrawlBytes.U32(t, 0x20, where);

        // The name offset is relative to the resource start but is read from the full data, so the
        // name may lie past the resource's declared size.
        string name = BrawlResFile.Name(data, position + nameOffset, where);
        where = "texture resource " + name;
        // Rejected before the int casts below, which would otherwise turn a large value negative.
        if (format > int.MaxValue)
            throw new InvalidDataException($"{where}: unknown pixel format {format}");
        // The skip decision comes before the pixel-pointer check, so a skipped texture is never
        // decoded or bounds-checked for pixels.
        if ((mipmaps & 1) != 0 || UsesColourTable((int)format))
        {
            skipped = new BrawlSkippedTexture(name, (int)format);
            return null;
        }
        BrawlBytes.Need(t, pointer, 0, where + " pixels");
        // The decoder receives everything from the pointer to the end of the resource, not an
        // exact pixel length.
        byte[] rgba = BrawlPixels.Decode(t.Slice((int)pointer), (int)format, width, height, where);
        return new BrawlTexture(name, width, height, (int)format, rgba);
    }

    // every texture a "Textures(NW4R)" folder holds, bar the colour-table ones
    public static List<BrawlTexture> ReadResources(BrawlResFile file)
        => ReadResources(file, out _);

    public static List<BrawlTexture> ReadResources(BrawlResFile file,
        out List<BrawlSkippedTexture> skipped)
    {
        List<BrawlTexture> textures = new();
        skipped = new List<BrawlSkippedTexture>();
        foreach (BrawlResItem item in file.Folder("Textures(NW4R)"))
        {
            // By ReadResource's contract, s is non-null exactly when one is null.
            BrawlTexture? one = ReadResource(file, item.Position, out BrawlSkippedTexture? s);
            if (one != null) textures.Add(one);
            else skipped.Add(s!);
        }
        return textures;
    }

    public static BrawlParticleTextureFile ReadParticleTextures(System.ReadOnlyMemory<byte> data)
    {
        System.ReadOnlySpan<byte> bytes = data.Span;
        string where = "particle texture file header";
        BrawlBytes.Magic(bytes, 0, "REFT", where);
        int byteOrder = BrawlBytes.U16(bytes, 4, where);
        if (byteOrder != 0xFEFF)
            throw new InvalidDataException($"{where}: byte-order mark 0x{byteOrder:X4}, only big-endian (0xFEFF) is read");
        uint fileSize = BrawlBytes.U32(bytes, 8, where);
        BrawlBytes.Need(bytes, 0, fileSize, where);
        // Later reads are bounded by the declared file size rather than the buffer, so trailing
        // bytes are ignored.
        System.ReadOnlySpan<byte> f = bytes.Slice(0, (int)fileSize);
        int block = BrawlBytes.U16(f, 0x0C, where);

        BrawlBytes.Magic(f, block, "REFT", "particle texture block");
        uint blockSize = BrawlBytes.U32(f, block + 8, "particle texture block");
        int setNameLength = BrawlBytes.U16(f, block + 20, "particle texture block");
        string setName = BrawlBytes.Ascii(f, block + 24, setNameLength, "particle texture block set name");

        // The directory starts after the block's size field plus blockSize. With block 0x10 and
        // blockSize 0x100, dir is 0x118. Using long keeps the sum from overflowing before the
        // bounds checks.
        long dir = block + 8L + blockSize;
        int count = BrawlBytes.U16(f, dir + 4, "particle texture directory");
        List<BrawlTexture> textures = new(count);
        List<BrawlSkippedTexture> skipped = new();
        long entry = dir + 8;
        for (int i = 0; i < count; i++)
        {
            string item = $"particle texture directory item {i}";
            int nameLength = BrawlBytes.U16(f, entry, item);
            string name = BrawlBytes.Ascii(f, entry + 2, nameLength, item + " name");
            // Entries are packed with no padding. With a 5-byte name at entry E, the offset is
            // read at E+7 and the next entry starts at E+15.
            entry += 2 + nameLength;
            uint at = BrawlBytes.U32(f, entry, item);
            uint size = BrawlBytes.U32(f, entry + 4, item);
            entry += 8;

            // Texture offsets count from the directory start, not from the block or the file.
            BrawlTexture? texture = ParticleTexture(f, dir + at, size, name, out BrawlSkippedTexture? s);
            if (texture != null) textures.Add(texture);
            else skipped.Add(s!);
        }
        return new BrawlParticleTextureFile(setName, textures, skipped);
    }

    public static BrawlParticleTextureFile ReadParticleTextures(byte[] data)
        => ReadParticleTextures(new System.ReadOnlyMemory<byte>(data));

    private static BrawlTexture? ParticleTexture(System.ReadOnlySpan<byte> f, long at, uint size,
        string name, out BrawlSkippedTexture? skipped)
    {
        skipped = null;
        string where = "particle texture " + name;
        // Checks the 32-byte texture header plus the declared image size together, so the slice
        // below cannot run past f.
        BrawlBytes.Need(f, at, 32L + size, where);
        int width = BrawlBytes.U16(f, at + 4, where);
        int height = BrawlBytes.U16(f, at + 6, where);
        // Here the format is one byte, unlike the u32 format in a TEX0 header.
        int format = BrawlBytes.U8(f, at + 12, where);
        if (UsesColourTable(format))
        {
            skipped = new BrawlSkippedTexture(name, format);
            return null;
        }
        // Unlike TEX0, the decoder receives exactly size bytes starting right after the 32-byte
        // header.
        byte[] rgba = BrawlPixels.Decode(f.Slice((int)(at + 32), (int)size), format, width, height, where);
        return new BrawlTexture(name, width, height, format, rgba);
    }
}
