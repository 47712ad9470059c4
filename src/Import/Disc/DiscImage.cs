using System.Security.Cryptography;

namespace MphRecomp.Import.Disc;

// A GameCube or Wii disc image (.iso, .wbfs, .wia, .rvz) as the files of its file system table. A Wii disc's files
// are those of its game partition, decrypted with the title key its ticket holds under the user's common key (WIA
// and RVZ store the partition decrypted: they need no key).
public static class DiscImage
{
    public static readonly string[] Extensions = [".iso", ".wbfs", ".rvz", ".wia"];

    private const uint GameCubeMagic = 0xC2339F3D;
    private const uint WiiMagic = 0x5D1C9EA3;

    public static IFileSource Open(Stream s, WiiCommonKeys? keys, bool leaveOpen)
    {
        var file = new StreamDiscBlob(s, leaveOpen);
        try
        {
            var magic = new byte[4];
            file.Read(0, magic);
            IDiscBlob disc = Be.U32(magic, 0) switch
            {
                0x57424653 => new WbfsBlob(file), // "WBFS"
                0x57494101 or 0x52565A01 => new WiaBlob(file), // "WIA\1", "RVZ\1"
                _ => file,
            };
            return Files(disc, keys, file);
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    private static IFileSource Files(IDiscBlob disc, WiiCommonKeys? keys, IDisposable owner)
    {
        var header = new byte[0x440];
        disc.Read(0, header);
        if (Be.U32(header, 0x1C) == GameCubeMagic)
        {
            return new DiscFiles(disc, header, 0, owner);
        }
        if (Be.U32(header, 0x18) != WiiMagic)
        {
            throw new InvalidDataException("it isn't a gamecube or wii disc image");
        }
        var partition = GamePartition(disc);
        var ticket = new byte[0x2C0];
        disc.Read(partition, ticket);
        var dataOffset = partition + ((long)Be.U32(ticket, 0x2B8) << 2);
        var data = disc is WiaBlob wia ? wia.Partition(dataOffset)
            : new WiiPartition(disc, dataOffset, (long)Be.U32(ticket, 0x2BC) << 2, TitleKey(ticket, keys));
        var inner = new byte[0x440];
        data.Read(0, inner);
        if (Be.U32(inner, 0x18) != WiiMagic)
        {
            throw new WiiKeyRequiredException("the wii key file doesn't decrypt this disc: is it your wii's common key?");
        }
        return new DiscFiles(data, inner, 2, owner);
    }

    // The first partition of type 0 (the game's) in the four partition tables at 0x40000.
    private static long GamePartition(IDiscBlob disc)
    {
        var tables = new byte[32];
        disc.Read(0x40000, tables);
        for (var t = 0; t < 4; t++)
        {
            var entries = new byte[Be.U32(tables, t * 8) * 8];
            disc.Read((long)Be.U32(tables, t * 8 + 4) << 2, entries);
            for (var e = 0; e < entries.Length; e += 8)
            {
                if (Be.U32(entries, e + 4) == 0)
                {
                    return (long)Be.U32(entries, e) << 2;
                }
            }
        }
        throw new InvalidDataException("the wii disc has no game partition");
    }

    // The ticket's title key (0x1BF), decrypted with the common key it names (0x1F1) and the title id (0x1DC) as IV.
    private static byte[] TitleKey(byte[] ticket, WiiCommonKeys? keys)
    {
        var common = keys?.Key(ticket[0x1F1]) ?? throw new WiiKeyRequiredException(keys == null
            ? "this wii disc is encrypted: it needs your wii's key file"
            : $"this wii disc needs common key {ticket[0x1F1]}, which your key file lacks");
        var iv = new byte[16];
        ticket.AsSpan(0x1DC, 8).CopyTo(iv);
        using var aes = Aes.Create();
        aes.Key = common;
        return aes.DecryptCbc(ticket.AsSpan(0x1BF, 16), iv, PaddingMode.None);
    }
}
