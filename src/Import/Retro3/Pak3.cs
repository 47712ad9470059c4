using System.Text;
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Retro3;

// A Corruption resource archive, read from its stream as resources are asked for:
//   u32 version 2; u32 header size 0x40; u8[16] hash; pad to 0x40; u32 section count, { fourcc
//   name; u32 size }; pad to 0x80; the sections back to back: STRG (u32 count, { char[] name;
//   fourcc type; u64 id }), RSHD (u32 count, { u32 compressed; fourcc type; u64 id; u32 size;
//   u32 offset from DATA }), DATA.
// A compressed resource: "CMPD"; u32 block count, { u32 packed size (low 24 bits); u32 size };
//   then the blocks, each stored as it is when both sizes agree, else in the segmented format.
public sealed class Pak3 : IDisposable
{
    private readonly Stream _s;
    private readonly bool _leaveOpen;
    private readonly string _name;
    /// <summary>The resource ids in the table's order.</summary>
    public readonly List<ulong> Order = new();
    public readonly Dictionary<ulong, Entry> Resources = new();
    /// <summary>Where DATA starts in the file; entry offsets count from here.</summary>
    public readonly long DataOffset;

    public sealed record Entry(string Type, bool Compressed, long Offset, long Size);

    public Pak3(byte[] data, string name) : this(new MemoryStream(data, false), name, false) { }

    public Pak3(Stream s, string name, bool leaveOpen = true)
    {
        (_s, _name, _leaveOpen) = (s, name, leaveOpen);
        byte[] head = Read(0, 0x80);
        if (Be.U32(head, 0) != 2 || Be.U32(head, 4) != 0x40)
            throw new InvalidDataException($"{name}: not a Corruption resource archive");
        long at = 0x80;
        for (int i = 0, n = Be.I32(head, 0x40); i < n; i++)
        {
            string section = Encoding.ASCII.GetString(head, 0x44 + 8 * i, 4);
            int size = Be.I32(head, 0x48 + 8 * i);
            if (section == "RSHD")
            {
                byte[] t = Read(at, size);
                for (int r = 0, o = 4; r < Be.I32(t, 0); r++, o += 24)
                {
                    ulong id = Part.U64(t, o + 8);
                    if (Resources.TryAdd(id, new Entry(Encoding.ASCII.GetString(t, o + 4, 4), Be.U32(t, o) != 0, Be.U32(t, o + 20), Be.U32(t, o + 16))))
                        Order.Add(id);
                }
            }
            if (section == "DATA") DataOffset = at;
            at += size;
        }
    }

    private byte[] Read(long at, long length)
    {
        if (at + length > _s.Length) throw new InvalidDataException($"{_name}: {length} bytes at {at} run past the archive");
        var b = new byte[length];
        _s.Position = at;
        _s.ReadExactly(b);
        return b;
    }

    /// <summary>The resource's bytes, decompressed.</summary>
    public byte[] Get(ulong id)
    {
        if (!Resources.TryGetValue(id, out var e)) throw new KeyNotFoundException($"{id:x16} is not in {_name}");
        byte[] b = Read(DataOffset + e.Offset, e.Size);
        if (!e.Compressed) return b;
        if (Encoding.ASCII.GetString(b, 0, 4) != "CMPD") throw new InvalidDataException($"{_name}: {id:x16} is not CMPD-compressed");
        int blocks = Be.I32(b, 4), o = 8 + 8 * blocks;
        var output = new List<byte>();
        for (int i = 0; i < blocks; i++)
        {
            int packed = (int)(Be.U32(b, 8 + 8 * i) & 0xFFFFFF), size = Be.I32(b, 12 + 8 * i);
            output.AddRange(packed == size ? Be.Slice(b, o, size) : Pak.Segmented(b, o, size));
            o += packed;
        }
        return [.. output];
    }

    public void Dispose()
    {
        if (!_leaveOpen) _s.Dispose();
    }
}
