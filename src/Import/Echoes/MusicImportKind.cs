/*
 * Checks that the recipe declares the rs03 format, then reads each listed file through the import
 * context, confirms it is a Retro stream and writes it unchanged into the output folder.
 */
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Echoes;

// Copies a recipe's RS03 music streams verbatim into the output folder, after checking that each one is.
public sealed class MusicImportKind : IImportKind
{
    public string Kind => "music";
    /// <summary>
    /// Every entry of "files" must have "name" and "sha1"; a JSON null for either becomes an empty
    /// string.
    /// </summary>
    private static IEnumerable<(string Name, string Sha1)> Files(ImportRecipe r) =>
        r.Root.GetProperty("files").EnumerateArray().Select(e => (e.GetProperty("name").GetString() ?? "", e.GetProperty("sha1").GetString() ?? ""));
    public IEnumerable<(string Name, string Sha1)> Sources(ImportRecipe recipe) => Files(recipe);
    public void Run(ImportContext ctx, ImportRecipe recipe, string outDir, Action<float, string> progress, CancellationToken ct)
    {
        if (recipe.Str("format") != "rs03")
        {
            throw new NotSupportedException($"{recipe.Id}: music format '{recipe.Str("format")}' is not importable");
        }
        var files = Files(recipe).ToList();
        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Only the last path segment is kept, so every stream lands directly in outDir
            // whatever folder the recipe names.
            string name = Path.GetFileName(files[i].Name);
            // Progress is reported before each file: with 4 files the values are 0, 0.25, 0.5 and
            // 0.75.
            progress((float)i / files.Count, name);
            byte[] bytes = ctx.File(files[i].Name);
            if (!RetroStream.IsRetroStream(bytes))
            {
                throw new InvalidDataException($"{files[i].Name} is not an RS03 stream");
            }
            File.WriteAllBytes(Path.Combine(outDir, name), bytes);
        }
    }
}
