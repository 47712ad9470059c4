using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using MphRecomp.Import.Disc;

namespace MphRecomp.Import.Switch;

// One NCA file: the decrypted 0xC00-byte header, the section key (unwrapped from a title ticket
// or from the file's own key area), and the four sections described by the header's FsHeaders.
public sealed class Nca
{
    public const int HeaderSize = 0xC00;

    private readonly IDiscBlob _blob;
    private readonly SwitchKeys _keys;
    private readonly Func<byte[], byte[]?>? _ticketKey;
    private readonly byte[] _header;         // decrypted, v2 sections spliced in at 0x400
    private byte[]? _sectionKey;

    public string Name { get; }
    public int Version { get; }
    public bool IsGameCard => _header[0x204] == 1;
    public NcaContentType ContentType => (NcaContentType)_header[0x205];
    public int KeyAreaIndex => _header[0x207];
    public long ContentSize => (long)BinaryPrimitives.ReadUInt64LittleEndian(_header.AsSpan(0x208));
    public ulong ProgramId => BinaryPrimitives.ReadUInt64LittleEndian(_header.AsSpan(0x210));
    public int ContentIndex => (int)BinaryPrimitives.ReadUInt32LittleEndian(_header.AsSpan(0x218));
    // The header holds an old key generation byte (0x206) and a newer one (0x220); the higher applies.
    public int KeyGeneration => Math.Max(_header[0x206], _header[0x220]);
    public byte[] RightsId => _header.AsSpan(0x230, 0x10).ToArray();
    public bool HasRightsId => _header.AsSpan(0x230, 0x10).IndexOfAnyExcept((byte)0) >= 0;
    public IDiscBlob Blob => _blob;
    public NcaSection[] Sections { get; } = new NcaSection[4];

    public Nca(IDiscBlob blob, SwitchKeys keys, string name = "", Func<byte[], byte[]?>? ticketKey = null)
    {
        _blob = blob;
        _keys = keys;
        _ticketKey = ticketKey;
        Name = name;
        if (blob.Size < HeaderSize) throw new InvalidDataException(name + ": too small for an NCA");

        byte[] raw = new byte[HeaderSize];
        blob.Read(0, raw);
        // The raw bytes are kept so NCA2 FsHeaders can be taken from them again.
        _header = (byte[])raw.Clone();
        byte[] headerKey = keys.HeaderKey;
        SwitchCrypto.XtsDecrypt(headerKey, _header, 0, 0x200);
        string magic = Encoding.ASCII.GetString(_header, 0x200, 4);
        if (magic == "NCA2")
        {
            Version = 2;
            // NCA2 encrypts each FsHeader separately (as if it were at the start of the file).
            for (int i = 0; i < 4; i++)
            {
                // Each FsHeader is copied back from the raw header, then decrypted as sector 0 on
                // its own.
                raw.AsSpan(0x400 + i * 0x200, 0x200).CopyTo(_header.AsSpan(0x400 + i * 0x200));
                SwitchCrypto.XtsDecrypt(headerKey, _header.AsSpan(0x400 + i * 0x200, 0x200), 0, 0x200);
            }
        }
        else if (magic == "NCA3")
        {
            Version = 3;
        }
        else
        {
            throw new SwitchKeyRequiredException(name + ": the header doesn't decrypt to an NCA (wrong header_key, or not an NCA3/NCA2 file)");
        }

        // Section table: start and end of each section in 0x200-byte units.
        for (int i = 0; i < 4; i++)
        {
            // Units are 0x200 bytes: a start of 6 is 0xC00, just past the header.
            long start = BinaryPrimitives.ReadUInt32LittleEndian(_header.AsSpan(0x240 + i * 0x10)) * 0x200L;
            long end = BinaryPrimitives.ReadUInt32LittleEndian(_header.AsSpan(0x244 + i * 0x10)) * 0x200L;
            // An empty section leaves its slot in Sections null, and later code must skip it.
            if (end <= start) continue;
            byte[] fsh = _header.AsSpan(0x400 + i * 0x200, 0x200).ToArray();
            // The header keeps a SHA-256 of each FsHeader at 0x280 + i * 0x20.
            if (!SHA256.HashData(fsh).AsSpan().SequenceEqual(_header.AsSpan(0x280 + i * 0x20, 0x20)))
                throw new InvalidDataException($"{name}: FsHeader {i} fails its header hash (damaged file?)");
            Sections[i] = new NcaSection {
                Index = i, Offset = start, Size = end - start, FsHeader = fsh,
            };
        }
    }

    // The unwrapped 16-byte section key (cached).
    //   - with a rights id, the title key comes from a ticket (via the callback) or from
    //     title.keys, and is unwrapped with the title kek for the key generation;
    //   - without one, it is taken from the NCA's own key area, unwrapped with the key area key
    //     for its key generation.
    public byte[] SectionKey()
    {
        // The first key worked out is cached and returned from then on.
        if (_sectionKey != null) return _sectionKey;
        int rev = SwitchKeys.Revision(KeyGeneration);
        if (HasRightsId)
        {
            byte[] rid = RightsId;
            byte[]? direct = _ticketKey?.Invoke(rid);
            if (direct != null)
            {
                _sectionKey = SwitchCrypto.EcbDecrypt(_keys.TitleKek(rev), direct);
            }
            else
            {
                byte[] wrapped = _keys.TitleKeyFor(rid)
                    ?? throw new SwitchKeyRequiredException(Name + ": no ticket for this title in the file and no title key for it in title.keys");
                byte[] unwrapped = SwitchCrypto.EcbDecrypt(_keys.TitleKek(rev), wrapped);
                // If the unwrapped key fails to decrypt a section, the key is used as stored.
                _sectionKey = KeyWorks(unwrapped) == false ? wrapped : unwrapped;
            }
        }
        else
        {
            byte[] kak = _keys.KeyAreaKey(KeyAreaIndex, rev);
            // The key area is 0x40 bytes at 0x300, decrypted in ECB; the CTR key is the slot at
            // 0x20.
            byte[] area = SwitchCrypto.EcbDecrypt(kak, _header.AsSpan(0x300, 0x40));
            _sectionKey = area.AsSpan(0x20, 0x10).ToArray();    // AES-CTR section key
        }
        return _sectionKey;
    }

    // Whether `key` decrypts the start of a section's data (where its hash info says the data
    // layer begins) to a RomFS or PFS0 header; null if no section could be tested.
    public bool? KeyWorks(byte[] key)
    {
        foreach (NcaSection s in Sections)
        {
            // Only plain CTR sections are probed, since CTR-EX ones need per-subsection counters.
            if (s is not { Encryption: NcaEncryption.AesCtr or NcaEncryption.AesCtrSkipLayerHash }) continue;
            long probe;
            if (s.HashType == NcaHashType.HierarchicalSha256)
                probe = (long)BinaryPrimitives.ReadUInt64LittleEndian(s.HashData[56..]);             // data layer offset
            else if (s.HashType == NcaHashType.HierarchicalIntegrity && s.IsRomFs)
                probe = (long)BinaryPrimitives.ReadUInt64LittleEndian(s.HashData[(0x10 + 0x18 * ((int)BinaryPrimitives.ReadUInt32LittleEndian(s.HashData[0xC..]) - 2))..]);  // last IVFC level (the data)
            else
                continue;
            // Only the first section with a usable probe decides the result; later sections are
            // not tried.
            if (probe < 0 || probe + 8 > s.Size) continue;
            // The counter base is the section's offset within the NCA file, matching OpenSection.
            var blob = new CtrBlob(new SubBlob(_blob, s.Offset, s.Size), key, s.UpperIv, s.Offset);
            try {
                byte[] at = new byte[8];
                blob.Read(probe, at);
                return s.IsRomFs ? BinaryPrimitives.ReadUInt64LittleEndian(at) == 0x50 // RomFS header size
                                 : BinaryPrimitives.ReadUInt32LittleEndian(at) == 0x30534650; // "PFS0"
            } finally { blob.Dispose(); }
        }
        return null;
    }

    // Whether the section key decrypts this NCA (null if no section could be tested).
    public bool? CheckKey() => KeyWorks(SectionKey());

    // A readable stream over one section, decrypted if the section is encrypted.
    public IDiscBlob OpenSection(NcaSection s)
    {
        // Sparse and compressed sections are refused up front, before a stream is built.
        if (s.SparseTableSize != 0) throw new NotSupportedException(Name + ": sparse NCA sections are not supported yet");
        if (s.CompressionTableSize != 0) throw new NotSupportedException(Name + ": compressed NCA sections are not supported yet");
        if (s.Offset + s.Size > _blob.Size)
            throw new InvalidDataException($"{Name}: section {s.Index} lies outside the file (truncated dump?)");
        var sub = new SubBlob(_blob, s.Offset, s.Size);
        return s.Encryption switch
        {
            NcaEncryption.None => sub,
            NcaEncryption.AesCtr or NcaEncryption.AesCtrSkipLayerHash or NcaEncryption.AesCtrEx or NcaEncryption.AesCtrExSkipLayerHash
                => new CtrBlob(sub, SectionKey(), s.UpperIv, s.Offset),
            _ => throw new NotSupportedException($"{Name}: section {s.Index} uses {s.Encryption} encryption (not supported)"),
        };
    }

    public override string ToString() =>
        $"{Name}: NCA{Version} {ContentType}, program {ProgramId:X16}, key generation {KeyGeneration}, "
        + (HasRightsId ? "rights id (ticket)" : "key area") + (IsGameCard ? ", game card" : "");
}

public sealed class NcaSection
{
    public int Index { get; init; }
    public long Offset { get; init; }      // absolute, within the NCA file
    public long Size { get; init; }
    public byte[] FsHeader { get; init; } = [];

    public bool IsRomFs => FsHeader[2] == 0;        // 0 RomFS, 1 PartitionFS
    public NcaHashType HashType => (NcaHashType)FsHeader[3];
    public NcaEncryption Encryption => (NcaEncryption)FsHeader[4];
    public ulong UpperIv => BinaryPrimitives.ReadUInt64LittleEndian(FsHeader.AsSpan(0x140));   // all the info a counter needs, besides key and offset
    public uint SecureValue => BinaryPrimitives.ReadUInt32LittleEndian(FsHeader.AsSpan(0x144));
    public ReadOnlySpan<byte> HashData => FsHeader.AsSpan(0x8, 0xF8);
    public ReadOnlySpan<byte> PatchInfo => FsHeader.AsSpan(0x100, 0x40);
    /// <summary>
    /// The magic at 0x110 is the relocation tree header inside PatchInfo.
    /// </summary>
    public bool IsPatch => BinaryPrimitives.ReadUInt32LittleEndian(FsHeader.AsSpan(0x110)) == 0x52544B42 // "BKTR"
                           && Encryption is NcaEncryption.AesCtrEx or NcaEncryption.AesCtrExSkipLayerHash;
    public long SparseTableSize => (long)BinaryPrimitives.ReadUInt64LittleEndian(FsHeader.AsSpan(0x150));
    public long CompressionTableSize => (long)BinaryPrimitives.ReadUInt64LittleEndian(FsHeader.AsSpan(0x180));

    public override string ToString() =>
        $"section {Index}: {(IsRomFs ? "RomFS" : "PartitionFS")}, {Encryption}, {HashType}, "
        + $"{Size / 1048576.0:0.0} MiB at 0x{Offset:X}" + (IsPatch ? ", patch (BKTR)" : "");
}
