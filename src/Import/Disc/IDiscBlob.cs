namespace MphRecomp.Import.Disc;

// Random-access bytes of a game file or of a range within one (a section, a partition).
public interface IDiscBlob
{
    long Size { get; }

    // Fills dst with the bytes from offset on.
    void Read(long offset, Span<byte> dst);
}
