using System.IO.Compression;

namespace MphRecomp.Import.Retro;

// A Prime 1 or 2 resource archive (version 3.5):
//   u16 3, u16 5, u32 0; u32 named count, { fourcc type; u32 id; u32 length; char[length] name };
//   u32 resource count, { u32 compressed; fourcc type; u32 id; u32 size; u32 offset }.
// A compressed resource starts with its decompressed size, then a zlib stream (Prime 1) or
// LZO segments (Echoes, see Segmented).
public sealed class Pak
{
    private readonly byte[] _data;
    private readonly Dictionary<uint, (bool Compressed, string Type, int Size, int Offset)> _res = new();
    private readonly List<uint> _order = new();

    public Pak(byte[] data, string name = "")
    {
        _data = data;
        if (data.Length < 16 || Be.U32(data, 0) != 0x0003_0005)
            throw new InvalidDataException($"{name}: not a Prime resource archive (version {(data.Length >= 4 ? Be.U32(data, 0) : 0):x8})");
        int o = 8, named = Be.I32(data, o);
        for (o += 4; named-- > 0; ) o += 12 + Be.I32(data, o + 8);
        int count = Be.I32(data, o);
        if (count < 0 || o + 4 + 20L * count > data.Length)
            throw new InvalidDataException($"{name}: {count} resources run past the archive");
        for (o += 4; count-- > 0; o += 20)
        {
            uint id = Be.U32(data, o + 8);
            int size = Be.I32(data, o + 12), at = Be.I32(data, o + 16);
            if (at < 0 || size < 0 || (long)at + size > data.Length)
                throw new InvalidDataException($"{name}: resource {id:x8} runs past the archive");
            // A resource listed twice keeps its first entry.
            if (_res.TryAdd(id, (Be.U32(data, o) != 0, System.Text.Encoding.ASCII.GetString(data, o + 4, 4), size, at)))
                _order.Add(id);
        }
    }

    /// <summary>The resource ids in the archive's order.</summary>
    public IEnumerable<uint> Order => _order;

    public bool Contains(uint id) => _res.ContainsKey(id);

    /// <summary>The resource's four-character type, or null when the archive does not hold it.</summary>
    public string? TypeOf(uint id) => _res.TryGetValue(id, out var r) ? r.Type : null;

    /// <summary>The resource's bytes, decompressed.</summary>
    public byte[] Get(uint id)
    {
        if (!_res.TryGetValue(id, out var r)) throw new KeyNotFoundException($"{id:x8} is not in the archive");
        if (!r.Compressed) return Be.Slice(_data, r.Offset, r.Size);
        int length = Be.I32(_data, r.Offset);
        if (_data[r.Offset + 4] != 0x78) return Segmented(_data, r.Offset + 4, length);
        var output = new byte[length];
        using var z = new ZLibStream(new MemoryStream(_data, r.Offset + 4, r.Size - 4), CompressionMode.Decompress);
        z.ReadExactly(output);
        return output;
    }

    /// <summary>
    /// Segmented LZO data from src[at], decoded to length bytes: segments one after another, each
    /// a signed big-endian 16-bit size, then that many bytes of LZO1X data, or, for a negative
    /// size, that many bytes stored as they are.
    /// </summary>
    public static byte[] Segmented(byte[] src, int at, int length)
    {
        var output = new byte[length];
        int op = 0;
        while (op < length)
        {
            int size = Be.I16(src, at);
            at += 2;
            if (size < 0)
            {
                src.AsSpan(at, -size).CopyTo(output.AsSpan(op));
                op += -size;
                at += -size;
            }
            else
            {
                op = Lzo1x(src, at, output, op);
                at += size;
            }
        }
        return output;
    }

    /// <summary>One LZO1X block from src[ip] into dst at op, up to its end marker; returns where the output ends.</summary>
    private static int Lzo1x(byte[] src, int ip, byte[] dst, int op)
    {
        int Length(int t, int bits)
        {
            // A zero length field is extended: each zero byte adds 255, the next byte ends it.
            if (t != 0) return t;
            while (src[ip] == 0) { t += 255; ip++; }
            return t + bits + src[ip++];
        }
        void Literals(int n) { src.AsSpan(ip, n).CopyTo(dst.AsSpan(op)); ip += n; op += n; }
        void Copy(int from, int n) { for (int i = 0; i < n; i++) dst[op + i] = dst[from + i]; op += n; }

        // state 0: a literal run or a match comes next; 1: a literal run has just been copied;
        // 2: t holds a match code.
        int t = src[ip], state = 0;
        // A first byte above 17 is a literal run of t - 17.
        if (t > 17)
        {
            ip++;
            Literals(t - 17);
            if (t - 17 >= 4) state = 1;
            else { t = src[ip++]; state = 2; }
        }
        for (;;)
        {
            if (state == 0)
            {
                t = src[ip++];
                if (t >= 16) state = 2;
                else { Literals(Length(t, 15) + 3); state = 1; }
            }
            if (state == 1)
            {
                t = src[ip++];
                // After a literal run, a short code is a 3-byte match 2 KiB or more back.
                if (t < 16) Copy(op - 0x801 - (t >> 2) - (src[ip++] << 2), 3);
                else state = 2;
            }
            if (state == 2)
            {
                if (t >= 64)
                    Copy(op - 1 - (t >> 2 & 7) - (src[ip++] << 3), (t >> 5) + 1);
                else if (t >= 32)
                {
                    int n = Length(t & 31, 31);
                    Copy(op - 1 - (src[ip] >> 2) - (src[ip + 1] << 6), n + 2);
                    ip += 2;
                }
                else if (t >= 16)
                {
                    int n = Length(t & 7, 7);
                    int from = op - ((t & 8) << 11) - (src[ip] >> 2) - (src[ip + 1] << 6);
                    ip += 2;
                    if (from == op) return op;   // the end marker
                    Copy(from - 0x4000, n + 2);
                }
                else
                    Copy(op - 1 - (t >> 2) - (src[ip++] << 2), 2);
            }
            // The low two bits of the match's last offset byte count literals that follow it,
            // and a match code follows those.
            t = src[ip - 2] & 3;
            if (t == 0) { state = 0; continue; }
            Literals(t);
            t = src[ip++];
            state = 2;
        }
    }
}
