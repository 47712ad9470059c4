using System.Text.Json;

namespace MphRecomp.Import;

/// <summary>The import recipes: what each item is made from and how.</summary>
public sealed class RecipeStore(IEnumerable<ImportRecipe> recipes)
{
    private const string Prefix = "MphRecomp.Import.Recipes.";

    public IReadOnlyList<ImportRecipe> All { get; } = recipes.ToList();

    public IEnumerable<ImportRecipe> ForGame(string game) => All.Where(r => r.Game == game);

    /// <summary>The recipes the program carries: every src/Import/Recipes/*.json, an array of recipe objects each,
    /// in file name order.</summary>
    public static RecipeStore Embedded()
    {
        var assembly = typeof(RecipeStore).Assembly;
        var recipes = new List<ImportRecipe>();
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal)).Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var doc = JsonDocument.Parse(stream);
            recipes.AddRange(doc.RootElement.EnumerateArray().Select(e => new ImportRecipe(e.Clone())));
        }
        return new RecipeStore(recipes);
    }
}
