using System.Text;

namespace MphRecomp.Import.Beyond;

// A Beyond archive (.pak) is a form of type PACK (see BeyondForm), read from its stream as assets
// are asked for. Two of its chunks are read, and they come ahead of the assets' data:
//   ADIR: u32 count, { fourcc type; GUID id; u64 offset; u64 size } - each asset, itself a form,
//         at its offset in the file;
//   META, after ADIR: u32 count, { GUID id; u64 offset; u64 size } - the side data of the assets
//         that have it.
// Other chunks are passed over. The program reads nothing else of an archive, so this is the
// plainest layout its lookups (id, type, asset bytes, side bytes) need.

/// <summary>A Beyond archive: its asset directory, and each asset's bytes and side data on demand.</summary>
public sealed class BeyondArchive : IDisposable
{
    private readonly Stream _s;
    private readonly bool _leaveOpen;
    public readonly string Name;
    /// <summary>The asset ids in the directory's order.</summary>
    public readonly List<Guid> Order = new();
    public readonly Dictionary<Guid, Entry> Entries = new();
    /// <summary>Where the directory chunks end: the assets' data lies past it.</summary>
    public readonly long DataOffset;

    /// <summary>One asset: its type, its bytes' place, and its side data's place (a negative offset when it has none).</summary>
    public sealed record Entry(Guid Id, string Type, long Offset, long Size)
    {
        public long SideOffset { get; init; } = -1;
        public long SideSize { get; init; }
        public bool HasSideData => SideOffset >= 0;
    }

    public BeyondArchive(Stream s, string name, bool leaveOpen = false)
    {
        (_s, Name, _leaveOpen) = (s, name, leaveOpen);
        byte[] head = Read(0, BeyondForm.HeaderSize);
        BeyondForm.Expect(head, "PACK", name);
        long end = BeyondForm.HeaderSize + (long)BitConverter.ToUInt64(head, 4), at = BeyondForm.HeaderSize;
        bool dir = false;
        while (at < end)
        {
            byte[] ch = Read(at, BeyondForm.ChunkHeaderSize);
            string tag = Encoding.ASCII.GetString(ch, 0, 4);
            long size = (long)BitConverter.ToUInt64(ch, 4), data = at + BeyondForm.ChunkHeaderSize;
            if (tag is "ADIR" or "META")
            {
                byte[] body = Read(data, size);
                var c = new BeyondCursor(body, 0, body.Length, $"{name} {tag}");
                if (tag == "ADIR")
                {
                    for (int i = 0, n = c.Count(36, "asset"); i < n; i++)
                    {
                        string type = c.Tag();
                        Guid id = c.Guid();
                        // An id listed twice keeps its first entry.
                        if (Entries.TryAdd(id, new Entry(id, type, (long)c.U64(), (long)c.U64())))
                            Order.Add(id);
                    }
                    dir = true;
                }
                else
                {
                    for (int i = 0, n = c.Count(32, "side data entry"); i < n; i++)
                    {
                        Guid id = c.Guid();
                        long offset = (long)c.U64(), length = (long)c.U64();
                        // Side data of an asset the directory does not name is dropped.
                        if (Entries.TryGetValue(id, out var e))
                            Entries[id] = e with { SideOffset = offset, SideSize = length };
                    }
                }
                DataOffset = data + size;
            }
            at = data + size;
        }
        if (!dir)
            throw new InvalidDataException($"{name}: the archive has no asset directory (ADIR)");
    }

    private byte[] Read(long at, long length)
    {
        lock (_s)
        {
            if (at < 0 || length < 0 || at + length > _s.Length)
                throw new InvalidDataException($"{Name}: {length} bytes at {at} run past the archive");
            var b = new byte[length];
            _s.Position = at;
            _s.ReadExactly(b);
            return b;
        }
    }

    public bool Contains(Guid id) => Entries.ContainsKey(id);

    public Entry GetEntry(Guid id) =>
        Entries.TryGetValue(id, out var e) ? e : throw new KeyNotFoundException($"{id} is not in {Name}");

    public byte[] ReadAsset(Guid id) => ReadAsset(GetEntry(id));

    public byte[] ReadAsset(Entry e) => Read(e.Offset, e.Size);

    /// <summary>The asset's side data; empty for an asset that has none.</summary>
    public byte[] ReadSideData(Guid id) => ReadSideData(GetEntry(id));

    public byte[] ReadSideData(Entry e) => e.HasSideData ? Read(e.SideOffset, e.SideSize) : Array.Empty<byte>();

    public void Dispose()
    {
        if (!_leaveOpen) _s.Dispose();
    }
}
