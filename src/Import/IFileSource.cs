namespace MphRecomp.Import;

/// <summary>A game's files by path, wherever they are read from (a disc image, a Switch RomFS, a folder).</summary>
public interface IFileSource : IDisposable
{
    string GameId { get; }

    string Title { get; }

    IEnumerable<string> Paths { get; }

    bool Contains(string path);

    long Length(string path);

    byte[] ReadFile(string path);

    Stream OpenRead(string path);
}
