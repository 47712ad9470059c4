using System.Buffers.Binary;
using System.Text;

namespace MphRecomp.Import.Beyond;

// A Beyond file is a form, little-endian throughout:
//   "RFRM"; u64 size of what follows the header; u64 reserved; fourcc type (at 20); u32 version;
//   u32 other version; then the chunks back to back, each { fourcc tag; u64 data size; 12
//   reserved bytes; the data }.
// Nothing in the program reads the versions or the reserved words; the layout past the type's
// place at 20 (which SourceFamily sniffs) is the plainest one the readers' chunk lookups need.

/// <summary>The form every Beyond asset and archive is wrapped in, and its chunks.</summary>
public static class BeyondForm
{
    public const int HeaderSize = 32;
    public const int ChunkHeaderSize = 24;

    /// <summary>Throws unless <paramref name="asset"/> is a form of the given type.</summary>
    public static void Expect(byte[] asset, string type, string what)
    {
        if (asset.Length < HeaderSize)
            throw new InvalidDataException($"{what}: {asset.Length} bytes are too short for a form header");
        string magic = Encoding.ASCII.GetString(asset, 0, 4), kind = Encoding.ASCII.GetString(asset, 20, 4);
        if (magic != "RFRM" || kind != type)
            throw new InvalidDataException($"{what}: not an RFRM {type} form ({magic} {kind})");
    }

    /// <summary>The form's chunks in file order.</summary>
    public static List<BeyondChunk> Chunks(byte[] asset, string what)
    {
        var head = new BeyondCursor(asset, 4, HeaderSize, what + " header");
        ulong size = head.U64();
        if (size > (ulong)(asset.Length - HeaderSize))
            throw new InvalidDataException($"{what}: the form's {size} bytes run past the file's {asset.Length}");
        var c = new BeyondCursor(asset, HeaderSize, HeaderSize + (int)size, what);
        var chunks = new List<BeyondChunk>();
        while (c.Left > 0)
        {
            int start = c.Position;
            string tag = c.Tag();
            ulong length = c.U64();
            c.Skip(12);
            if (length > (ulong)c.Left)
                throw new InvalidDataException($"{what}: chunk {tag} at 0x{start:x} ({length} bytes) runs past the form");
            chunks.Add(new BeyondChunk(tag, start, c.Position, c.Position + (int)length));
            c.Skip((int)length);
        }
        return chunks;
    }

    /// <summary>The first chunk with the tag; a form without one is refused.</summary>
    public static BeyondChunk Find(IReadOnlyList<BeyondChunk> chunks, string tag, string what) =>
        chunks.FirstOrDefault(ch => ch.Tag == tag) ?? throw new InvalidDataException($"{what}: no {tag} chunk");
}

/// <summary>One chunk: its tag, where its header starts, and its data's range.</summary>
public sealed record BeyondChunk(string Tag, int Start, int DataStart, int End);

/// <summary>A little-endian reader over one range of a byte array that refuses to read past its end.</summary>
public sealed class BeyondCursor(byte[] data, int start, int end, string what)
{
    public int Position = start;

    public int Left => end - Position;

    private ReadOnlySpan<byte> Take(int n)
    {
        if (n < 0 || n > Left)
            throw new InvalidDataException($"{what}: {n} bytes at 0x{Position:x} run past the end (0x{end:x})");
        var s = data.AsSpan(Position, n);
        Position += n;
        return s;
    }

    public void Skip(int n) => Take(n);
    public byte U8() => Take(1)[0];
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public ulong U64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public float F32() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
    public Guid Guid() => new(Take(16));
    public string Tag() => Encoding.ASCII.GetString(Take(4));
    public byte[] Bytes(int n) => Take(n).ToArray();

    /// <summary>A string: u32 byte length, then UTF-8.</summary>
    public string Str() => Encoding.UTF8.GetString(Take(Count(1, "string byte")));

    /// <summary>A u32 count of items of <paramref name="size"/> bytes each, refused when they cannot fit in what is left.</summary>
    public int Count(int size, string name)
    {
        uint n = U32();
        if (n > int.MaxValue || size > 0 && n * size > Left)
            throw new InvalidDataException($"{what}: {n} {name}s do not fit in the {Left} bytes left");
        return (int)n;
    }
}
