using System;
using System.IO;
using System.Linq;

namespace MphRecomp.Replay;

/// <summary>Moves a replay between the folder the game keeps them in and a sharing folder.
/// Importing goes through the library's own save, so a file that isn't a replay ends the same
/// way it would anywhere else.</summary>
public static class ReplayShare
{
    /// <summary>What an exported replay is served as.</summary>
    public const string MimeType = "application/octet-stream";

    /// <summary>The largest file an import accepts.</summary>
    const long MaxBytes = 64L * 1024 * 1024;

    /// <summary>Copies the replay into the share folder under a cleaned-up version of its own name.
    /// The folder is cleared first so a second share doesn't leave the first one waiting to be
    /// picked up by accident.</summary>
    public static string ShareCopy(string path, string shareDir)
    {
        Directory.CreateDirectory(shareDir);
        // Files that can't be deleted are left behind. The overwriting copy below still replaces
        // one with the same name.
        foreach (string old in Directory.GetFiles(shareDir))
        {
            try { File.Delete(old); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        string name = Clean(Path.GetFileNameWithoutExtension(path));
        string dest = Path.Combine(shareDir, name + ".mphreplay");
        File.Copy(path, dest, overwrite: true);
        return dest;
    }

    /// <summary>Takes a replay a share sent back in, and returns the finished file's path.</summary>
    /// <exception cref="InvalidDataException">Too big to be a replay.</exception>
    public static string Import(string dataDir, Stream stream)
    {
        var bytes = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            bytes.Write(buffer, 0, read);
            // The check runs after every write, so reading stops at most one 64 KiB buffer past
            // the 64 MiB cap.
            if (bytes.Length > MaxBytes)
                throw new InvalidDataException("too big to be a replay");
        }
        return ReplayLibrary.SaveShared(dataDir, bytes.ToArray(), "a file");
    }

    /// <summary>The name with every character other than letters, digits, spaces, dashes, underscores
    /// and parentheses replaced by an underscore.</summary>
    static string Clean(string name)
    {
        // Unicode letters and digits are kept. "duel: final?" becomes "duel_ final_".
        string keep = new(name.Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '(' or ')' ? c : '_').ToArray());
        // Trim removes only whitespace, so "???" stays "___". A name that is empty or all spaces
        // becomes "replay".
        return keep.Trim() is { Length: > 0 } s ? s : "replay";
    }
}
