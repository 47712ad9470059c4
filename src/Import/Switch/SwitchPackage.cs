using System.Buffers.Binary;
using System.Text;
using MphRecomp.Import.Disc;

namespace MphRecomp.Import.Switch;

// A Switch-format game file (.xci or .nsp): its NCAs and the title keys from its tickets.
public sealed class SwitchPackage : IDisposable
{
    public SwitchFileFormat Format { get; }

    // The package's files, already descended into when inside another partition FS.
    public IReadOnlyList<PartitionFile> Files { get; }

    public List<Nca> Ncas { get; } = new();

    public int PersonalizedTickets { get; private set; }

    public int TicketCount => _tickets.Count;

    // Unknown is a file that simply isn't either of the forms these recognise.
    public static SwitchFileFormat Detect(Stream s)
    {
        if (!s.CanSeek || s.Length < 512)
        {
            return SwitchFileFormat.Unknown;
        }
        var at = s.Position;
        try
        {
            var magic = new byte[4];
            s.Seek(0, SeekOrigin.Begin);
            s.ReadExactly(magic);
            if (BinaryPrimitives.ReadUInt32LittleEndian(magic) == 0x30534650) return SwitchFileFormat.Nsp; // PFS0 root partition
            foreach (var at2 in new long[] { 0x100, 0x1000 + 0x100 })
            {
                if (s.Length >= at2 + 4)
                {
                    s.Seek(at2, SeekOrigin.Begin);
                    s.ReadExactly(magic);
                    if (Encoding.ASCII.GetString(magic) == "HEAD") return SwitchFileFormat.Xci;
                }
            }
            return SwitchFileFormat.Unknown;
        }
        finally
        {
            s.Position = at;
        }
    }
    
    private readonly Dictionary<string, byte[]> _tickets = new(StringComparer.OrdinalIgnoreCase);
    
    public SwitchPackage(Stream s, SwitchKeys keys, bool leaveOpen = true)
    {
        Format = Detect(s);
        _file = new StreamDiscBlob(s, leaveOpen);
        try
        {
            Files = Format switch
            {
                SwitchFileFormat.Nsp => PartitionFs.Read(_file, 0),
                SwitchFileFormat.Xci => SecurePartition(),
                _ => throw new InvalidDataException("not a Switch game file (.nsp or .xci)"),
            };

            if (Files.Any(f => f.Name.EndsWith(".ncz", StringComparison.OrdinalIgnoreCase)))
            {
                throw new NotSupportedException(
                    "compressed .nsz / .xcz game files are not supported yet: decompress it back to .nsp / .xci first");
            }

            foreach (var f in Files)
            {
                if (f.Name.EndsWith(".tik", StringComparison.OrdinalIgnoreCase) && f.Size is >= 0x2C0 and <= 64 * 1024)
                {
                    var t = new byte[f.Size];
                    _file.Read(f.Offset, t);
                    AddTicket(t);
                }
            }

            foreach (var f in Files)
            {
                if (f.Name.EndsWith(".nca", StringComparison.OrdinalIgnoreCase))
                {
                    Ncas.Add(new Nca(new SubBlob(_file, f.Offset, f.Size), keys, f.Name, TicketKey));
                }
            }

        }
        catch
        {
            _file.Dispose();
            throw;
        }
    }

    // Goes one HFS0 level deeper into an XCI: its secure partition holds the NCAs that matter.
    private List<PartitionFile> SecurePartition()
    {
        var pos = 0L;
        // Header at 0, or at 0x1000 when the file starts with a 0x1000-byte prefix.
        var head = new byte[512];
        _file.Read(0x100, head.AsSpan(0, 4));
        if (Encoding.ASCII.GetString(head, 0, 4) != "HEAD")
        {
            pos = 0x1000;
        }
        _file.Read(pos, head);
        var rootAt = pos + (long)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(304));
        if (!PartitionFs.IsPartitionFs(_file, rootAt))
        {
            throw new InvalidDataException("XCI: no root HFS0 at the card header's address (damaged dump?)");
        }
        var root = PartitionFs.Read(_file, rootAt, rootTable: true);
        var secure = root.FirstOrDefault(p => p.Name == "secure");
        if (secure.Name == null)
        {
            throw new InvalidDataException("XCI: no secure partition");
        }
        return PartitionFs.Read(_file, secure.Offset);
    }

    private void AddTicket(byte[] t)
    {
        var rightsOffset = BinaryPrimitives.ReadInt32LittleEndian(t) switch
        {
            0x010000 or 0x010003 => 0x23C, // RSA-4096, sig and padding
            0x010001 or 0x010004 => 0x13C, // RSA-2048
            0x010002 or 0x010005 => 0x7C,  // ECDSA
            0x010006 => 0x3C,              // HMAC-SHA-1
            _ => -1,
        };
        var rights = 4 + rightsOffset;
        if (rightsOffset < 0 || rights + 368 > t.Length)
        {
            return;
        }
        if (t[rights + 321] != 0) // Personalised ticket: it won't decrypt for anyone else's console no matter the keys.
        {
            PersonalizedTickets++;
            return;
        }
        _tickets[Convert.ToHexString(t, rights + 0x160, 16)] = t.AsSpan(rights + 0x40, 16).ToArray();
    }

    public byte[]? TicketKey(byte[] rightsId)
    {
        return _tickets.TryGetValue(Convert.ToHexString(rightsId), out var k) ? k : null;
    }

    private readonly StreamDiscBlob _file;

    public void Dispose() => _file.Dispose();
}
