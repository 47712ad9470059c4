using System.Buffers.Binary;
using MphRecomp.Import.Disc;

namespace MphRecomp.Import.Switch;

// One entry in a PFS0/HFS0 container: a name and a byte range, the offset absolute within the blob.
public readonly record struct PartitionFile(string Name, long Offset, long Size);

// PFS0 / HFS0 container: a header, a file entry table and a string table, then the files' data.
public static class PartitionFs
{
    public const uint Pfs0Magic = 0x30534650;   // "PFS0"
    public const uint Hfs0Magic = 0x30534648;   // "HFS0"

    public static bool IsPartitionFs(IDiscBlob blob, long offset)
    {
        // Requires room for the full 16-byte header, not just the magic.
        if (offset + 16 > blob.Size) return false;
        Span<byte> m = stackalloc byte[4];
        blob.Read(offset, m);
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(m);
        return magic is Pfs0Magic or Hfs0Magic;
    }

    public static List<PartitionFile> Read(IDiscBlob blob, long offset, bool rootTable = false)
    {
        byte[] header = new byte[0x10];
        blob.Read(offset, header);
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // A PFS0 entry is 0x18 bytes; an HFS0 entry is 0x40, as it also carries a hash.
        int entrySize = magic switch { Pfs0Magic => 0x18, Hfs0Magic => 0x40, _ => throw new InvalidDataException("not a PFS0/HFS0 partition") };
        int fileCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
        int stringSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
        // The caps keep the table buffer at no more than 0x10000 * 0x40 + 1 MiB = 5 MiB, so its
        // size fits an int.
        if (fileCount < 0 || fileCount > 0x10000 || stringSize < 0 || stringSize > 0x100000)
            throw new InvalidDataException("PFS0/HFS0: implausible header");

        byte[] tables = new byte[fileCount * entrySize + stringSize];
        blob.Read(offset + 0x10, tables);
        // File offsets are relative to the end of the tables. Two PFS0 entries plus a 0x20-byte
        // string table put the data at offset + 0x60.
        long dataStart = offset + 0x10 + tables.Length;

        var files = new List<PartitionFile>(fileCount);
        for (int i = 0; i < fileCount; i++)
        {
            ReadOnlySpan<byte> entry = tables.AsSpan(i * entrySize, entrySize);
            long fileOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry);
            long size = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry[8..]);
            int nameOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[0x10..]);
            int strStart = fileCount * entrySize + nameOffset;
            if (nameOffset < 0 || strStart >= tables.Length)
                throw new InvalidDataException("PFS0/HFS0: name outside the string table");
            // A name without a terminating zero runs to the end of the string table.
            int strEnd = Array.IndexOf(tables, (byte)0, strStart);
            string name = System.Text.Encoding.UTF8.GetString(tables, strStart, (strEnd < 0 ? tables.Length : strEnd) - strStart);
            // For a root table, a file that starts inside the blob but runs past its end is
            // clamped to the blob instead of rejected.
            if (rootTable && fileOffset >= 0 && size >= 0 && dataStart + fileOffset <= blob.Size && dataStart + fileOffset + size > blob.Size)
                size = blob.Size - (dataStart + fileOffset);
            if (fileOffset < 0 || size < 0 || dataStart + fileOffset + size > blob.Size)
                throw new InvalidDataException($"PFS0/HFS0: {name} lies outside the file (truncated dump?)");
            // Offsets handed out are absolute within the blob, so callers can wrap them in a
            // SubBlob directly.
            files.Add(new PartitionFile(name, dataStart + fileOffset, size));
        }
        return files;
    }
}
