/*
 * Holds replaceable delegates through which the frontend asks a platform picker for import files
 * and opens the picked token as a stream.
 */
using MphRecomp.Import;

namespace MphRecomp.Frontend;

public sealed record ImportPickRequest(ImportPickKind Kind, string GameId, string Title, string[] Extensions);

public sealed record ImportPicked(string Token, string Name, bool Folder = false);

// the seam between the frontend and a per-platform picker
public static class ImportHost
{
    public static Action<ImportPickRequest, Action<ImportPicked>>? Pick { get; set; }
    public static Func<string, string, IFileSource>? OpenFolder { get; set; }
    public static Func<string, Stream?> Open { get; set; } = OpenPath;

    public static Stream? OpenPath(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        // A missing path gives null instead of throwing, and the stream is read-only, lets other
        // readers share the file, and hints random access.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
    }
}
