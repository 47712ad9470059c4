namespace MphRecomp.Import;

/// <summary>What an import kind reads from: the game's files, and readers shared by every item of one import run.</summary>
public sealed partial class ImportContext(IFileSource source, Dictionary<string, object> shared)
{
    public IFileSource Source { get; } = source;

    public byte[] File(string path) => Source.ReadFile(path);

    /// <summary>The reader stored under key for this run, made on first use (a pak several items read, e.g.
    /// "pak3:…"); the run disposes it at its end.</summary>
    public T Shared<T>(string key, Func<T> make) where T : notnull
    {
        lock (shared)
        {
            if (!shared.TryGetValue(key, out var value))
            {
                shared[key] = value = make();
            }
            return (T)value;
        }
    }
}
