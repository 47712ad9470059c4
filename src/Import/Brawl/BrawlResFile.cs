using System;
using System.Collections.Generic;
using System.IO;

namespace MphRecomp.Import.Brawl;

public readonly record struct BrawlResItem(string Name, int Position);

public sealed record BrawlResFolder(string Name, IReadOnlyList<BrawlResItem> Items);

// A BRES resource file.
//
// Big-endian only.
public sealed class BrawlResFile
{
    public const string Textures = "Textures(NW4R)";
    public const string Models = "3DModels(NW4R)";
    // The folder of CHR0 mesh animations.
    public const string MeshAnimations = "AnmChr(NW4R)";

    public ReadOnlyMemory<byte> Data { get; }
    public int BlockCount { get; }
    public IReadOnlyList<BrawlResFolder> Folders { get; }

    private BrawlResFile(
        ReadOnlyMemory<byte> data, int blockCount, IReadOnlyList<BrawlResFolder> folders)
    {
        Data = data;
        BlockCount = blockCount;
        Folders = folders;
    }

    // The entries of one folder by folder name, or nothing when the file has no such folder.
    public IReadOnlyList<BrawlResItem> Folder(string name)
    {
        foreach (BrawlResFolder folder in Folders)
        {
            if (folder.Name == name)
            {
                return folder.Items;
            }
        }
        // An empty list is returned when there is no match. If two folders share a name, the first
        // wins.
        return Array.Empty<BrawlResItem>();
    }

    public static BrawlResFile Read(byte[] data) => Read(new ReadOnlyMemory<byte>(data));

    public static BrawlResFile Read(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> d = data.Span;
        BrawlBytes.Magic(d, 0, "bres", "resource file header");
        int byteOrder = BrawlBytes.U16(d, 4, "resource file header");
        if (byteOrder != 0xFEFF)
        {
            throw new InvalidDataException(
                $"resource file header: byte-order mark 0x{byteOrder:X4}, only big-endian (0xFEFF) is read");
        }
        uint fileSize = BrawlBytes.U32(d, 8, "resource file header");
        // Checking the size first means the slice below cannot run past the buffer.
        BrawlBytes.Need(d, 0, fileSize, "resource file header");
        if (fileSize != d.Length)
        {
            // Read only what the header declares, so the walk below can never stray past it.
            data = data.Slice(0, (int)fileSize);
            d = data.Span;
        }
        int headerSize = BrawlBytes.U16(d, 12, "resource file header");
        int blockCount = BrawlBytes.U16(d, 14, "resource file header");

        // The root block follows directly after the header.
        int root = headerSize;
        BrawlBytes.Magic(d, root, "root", "resource file root block");
        // The root folder's records: one per top-level folder, whose data is that folder.
        var folders = new List<BrawlResFolder>();
        // The root folder starts 8 bytes into the root block.
        foreach ((string folderName, long folderAt) in Records(d, root + 8, "resource file top folder"))
        {
            var items = new List<BrawlResItem>();
            foreach ((string name, long at) in Records(d, folderAt, "resource folder " + folderName))
            {
                // Records guarantees at lies inside the file, so the int cast holds.
                items.Add(new BrawlResItem(name, (int)at));
            }
            folders.Add(new BrawlResFolder(folderName, items));
        }
        return new BrawlResFile(data, blockCount, folders);
    }

    // A name with its length in the four bytes before it.
    internal static string Name(ReadOnlySpan<byte> d, long at, string part)
    {
        // The length is read from the four bytes just before at.
        uint length = BrawlBytes.U32(d, at - 4, part + " name length");
        return BrawlBytes.Ascii(d, at, length, part + " name");
    }

    // A folder's sixteen-byte records, from index 1: the name offset at 8 and the data
    // offset at 12, both relative to the folder.
    private static List<(string Name, long Data)> Records(ReadOnlySpan<byte> d, long at, string part)
    {
        uint count = BrawlBytes.U32(d, at + 4, part);
        // Record 0 is skipped but still occupies space, so the check covers count + 1 sixteen-byte
        // records. For example, count 3 needs 64 bytes from at + 8. The long arithmetic cannot
        // wrap.
        BrawlBytes.Need(d, at + 8, 16L * (count + 1L), part + " records");
        // A count too large for int has already failed the Need check above.
        var records = new List<(string, long)>((int)count);
        for (long i = 1; i <= count; i++)
        {
            long record = at + 8 + 16 * i;
            string recordPart = $"{part} record {i}";
            int nameOffset = BrawlBytes.I32(d, record + 8, recordPart);
            int dataOffset = BrawlBytes.I32(d, record + 12, recordPart);
            // Name and data offsets are relative to the folder start, not to the record.
            string name = Name(d, at + nameOffset, recordPart);
            long data = at + dataOffset;
            if (data < 0 || data >= d.Length)
            {
                throw new InvalidDataException(
                    $"{recordPart}: data position 0x{data:X} outside the file (0x{d.Length:X} bytes)");
            }
            records.Add((name, data));
        }
        return records;
    }
}
