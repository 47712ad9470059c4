namespace MphRecomp.Import;

/// <summary>One kind of importable item ("hd", "tracks", …): the game files a recipe of it reads, and the import
/// that writes the item's files into its output folder.</summary>
public interface IImportKind
{
    string Kind { get; }

    /// <summary>The files the recipe reads, each with the SHA-1 it was made from ("" or null: not checked).</summary>
    IEnumerable<(string Name, string Sha1)> Sources(ImportRecipe recipe);

    void Run(ImportContext ctx, ImportRecipe recipe, string outDir, Action<float, string> progress, CancellationToken ct);
}
