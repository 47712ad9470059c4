namespace MphRecomp.PrimeMusic;

using System.IO;
using System.Text.Json;
using MphRecomp.Import;

/// <summary>The loose-track import: a named track's files out of the content's own archives, checked as
/// the container their format says they are.</summary>
public sealed class TrackImportKind : IImportKind
{
    public string Kind => TrackCatalog.Kind;

    public IEnumerable<(string Name, string Sha1)> Sources(ImportRecipe recipe)
    {
        foreach (var f in recipe.Root.GetProperty("files").EnumerateArray())
            yield return (f.GetProperty("name").GetString() ?? "", f.GetProperty("sha1").GetString() ?? "");
    }

    public void Run(ImportContext ctx, ImportRecipe recipe, string outDir,
        Action<float, string> progress, CancellationToken ct)
    {
        var track = TrackCatalog.FromRecipe(recipe);
        // The format is checked before any file is read, so an unknown format fails at once.
        if (!MusicFormats.All.Contains(track.Format)) throw new NotSupportedException($"{recipe.Id}: music format '{track.Format}'");
        var files = new byte[track.Files.Length][];
        for (int i = 0; i < track.Files.Length; ++i)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is reported before each file, so three files report 0, 0.33 and 0.67.
            progress(i / (float)track.Files.Length, track.Title);
            files[i] = ctx.File(track.Files[i]);
            if (!MusicFormats.Looks(track.Format, files[i]))
                throw new InvalidDataException($"{track.Files[i]} is not a {track.Format} file");
        }
        var stream = MusicFormats.Open(track.Format, files, track.Loop);
        stream.OpenReader().Read(new short[256 * stream.Channels], 256); // a first read, so a file that won't decode fails here
        // Nothing is written until every file has passed its check and the first read. A failure
        // leaves outDir without this track's files.
        for (int i = 0; i < files.Length; ++i) // every file the track names
            File.WriteAllBytes(Path.Combine(outDir, Path.GetFileName(track.Files[i])), files[i]);
    }
}
