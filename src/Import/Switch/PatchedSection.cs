using System.Buffers.Binary;
using MphRecomp.Import.Disc;

namespace MphRecomp.Import.Switch;

// A section of an update NCA: its Patch (BKTR) info says, range by range, whether the final
// content's bytes come from the base game's section or from the update's own section. The
// update's own bytes are AES-CTR-EX: the upper half of the counter is
// (secure_value << 32) | generation of the subsection they lie in.
public sealed class PatchedSection : IDiscBlob
{
    private readonly IDiscBlob _base;
    private readonly CtrBlob _patch;
    private readonly BucketTree _indirect;
    private readonly BucketTree _ctrEx;
    /// <summary>
    /// SecureValue in the upper 32 bits; each subsection's generation is ORed into the lower 32.
    /// </summary>
    private readonly ulong _secureHigh;

    public long Size => _indirect.EndOffset;
    public int RelocationCount => _indirect.Count;
    public int SubsectionCount => _ctrEx.Count;

    // How much of the section is stored in the update rather than reused from the base.
    public long PatchBytes
    {
        get
        {
            long total = 0;
            // A relocation entry is 0x14 bytes: virtual offset at 0, source offset at 8, source at
            // 16 (0 base, 1 update).
            for (int i = 0; i < _indirect.Count; i++)
                if (BinaryPrimitives.ReadInt32LittleEndian(_indirect.Entries[i].AsSpan(16)) == 1)
                    total += _indirect.End(i) - _indirect.Offsets[i];
            return total;
        }
    }

    public PatchedSection(IDiscBlob baseSection, CtrBlob patch, NcaSection patchSection)
    {
        _base = baseSection;
        _patch = patch;
        _secureHigh = (ulong)patchSection.SecureValue << 32;

        ReadOnlySpan<byte> info = patchSection.PatchInfo;
        // PatchInfo holds two 32-byte blocks: relocation (table at 0, tree header at 16), then
        // subsection (at 32 and 48).
        _indirect = new BucketTree(ReadTable(info), info[16..32], 0x14);
        _ctrEx = new BucketTree(ReadTable(info[32..]), info[48..64], 0x10);
    }

    private byte[] ReadTable(ReadOnlySpan<byte> info)
    {
        // The first u64 is where the table starts in the update's section, the second its length.
        long size = (long)BinaryPrimitives.ReadUInt64LittleEndian(info);
        long end = (long)BinaryPrimitives.ReadUInt64LittleEndian(info[8..]);
        // Tables are capped at 512 MiB and must lie inside the update's section.
        if (end <= 0 || end > 0x20000000 || size + end > _patch.Size)
            throw new InvalidDataException("BKTR: table outside the update's section");
        byte[] table = new byte[end];
        _patch.Read(size, table);
        return table;
    }

    public void Read(long offset, Span<byte> dst)
    {
        while (dst.Length > 0)
        {
            // Bytes past the end of the section read as zeros.
            if (offset >= Size) { dst.Clear(); break; }
            int i = _indirect.Find(offset);
            byte[] entry = _indirect.Entries[i];
            long source = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry.AsSpan(8)) + (offset - _indirect.Offsets[i]);
            int which = BinaryPrimitives.ReadInt32LittleEndian(entry.AsSpan(16));
            // A read is split at each relocation boundary, so each piece comes from a single
            // source.
            int n = (int)Math.Min(dst.Length, _indirect.End(i) - offset);
            if (which == 0)
                _base.Read(source, dst[..n]);
            else if (which == 1)
                ReadPatch(source, dst[..n]);
            else
                throw new InvalidDataException($"BKTR: relocation entry {i} has source {which}");
            dst = dst[n..];
            offset += n;
        }
    }

    private void ReadPatch(long offset, Span<byte> dst)
    {
        while (dst.Length > 0)
        {
            int i = _ctrEx.Find(offset);
            // A subsection entry is 0x10 bytes; its generation is at 12. Reads are split at
            // subsection boundaries as well, since each has its own counter.
            uint generation = BinaryPrimitives.ReadUInt32LittleEndian(_ctrEx.Entries[i].AsSpan(12));
            int n = (int)Math.Min(dst.Length, _ctrEx.End(i) - offset);
            _patch.Read(offset, dst[..n], _secureHigh | generation);
            dst = dst[n..];
            offset += n;
        }
    }
}
