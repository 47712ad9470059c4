namespace MphRecomp.Import.Disc;

// A WBFS file's first disc: the disc in WBFS sectors, each found through the disc's sector table (0: not stored,
// read as zeros). The disc's info (a copy of its header, then the table) is the file's second hard-disc sector.
internal sealed class WbfsBlob : IDiscBlob
{
    // a dual-layer Wii disc's 0x8000-byte sectors
    private const long WiiSectors = 143432 * 2;

    private readonly IDiscBlob _file;
    private readonly int _shift;
    private readonly byte[] _table;

    public WbfsBlob(IDiscBlob file)
    {
        _file = file;
        var head = new byte[12];
        file.Read(0, head);
        _shift = head[9];
        var sectors = WiiSectors * 0x8000 >> _shift;
        _table = new byte[sectors * 2];
        file.Read((1L << head[8]) + 0x100, _table);
        Size = sectors << _shift;
    }

    public long Size { get; }

    public void Read(long offset, Span<byte> dst)
    {
        while (dst.Length > 0)
        {
            var size = 1L << _shift;
            var within = offset & (size - 1);
            var n = (int)Math.Min(dst.Length, size - within);
            var sector = Be.U16(_table, (int)(offset >> _shift) * 2);
            if (sector == 0)
            {
                dst[..n].Clear();
            }
            else
            {
                _file.Read(((long)sector << _shift) + within, dst[..n]);
            }
            dst = dst[n..];
            offset += n;
        }
    }
}
