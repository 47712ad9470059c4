/*
 * Imports character bodies for the "bodies" kind, reading the game and the pak list through
 * HdRecipe. Sources reports each recipe pak with its hash, except for mp4, which reports none. Run
 * branches on the game: mp4 opens Beyond archives itself, mp1 and mp2 resolve ids across context
 * paks, mp3 uses pak3 sets shared with other imports, and any other game is rejected.
 */
using MphRecomp.Import.Hd;

namespace MphRecomp.Import.Bodies;

public sealed class BodyImportKind : IImportKind
{
    public string Kind => "bodies";

    public IEnumerable<(string Name, string? Sha1)> Sources(ImportRecipe recipe)
    {
        var h = HdRecipe.From(recipe);
        if (h.Game == "mp4")
        {
            yield break;
        }
        foreach (var p in h.Paks)
        {
            yield return (p.Name, p.Sha1);
        }
    }

    public void Run(ImportContext ctx, ImportRecipe recipe, string outDir, Action<float, string>? progress, CancellationToken ct)
    {
        var h = HdRecipe.From(recipe);
        if (h.Game == "mp4")
        {
            // Archives opened so far are disposed in the finally block, even when a later pak is
            // missing or the export throws.
            var paks = new List<Beyond.BeyondArchive>();
            try
            {
                foreach (var p in h.Paks)
                {
                    if (!ctx.Source.Contains(p.Name)) throw new FileNotFoundException($"{p.Name} is not in these files");
                    paks.Add(new Beyond.BeyondArchive(ctx.Source.OpenRead(p.Name), p.Name));
                }
                // The recipe's "part" option picks what is exported, defaulting to "body".
                BeyondBody.Export(paks, h, outDir, progress, ct, recipe.OptStr("part") ?? "body");
            }
            finally { foreach (var pk in paks) pk.Dispose(); }
            return;
        }
        switch (h.Game)
        {
            case "mp1":
            case "mp2":
                var paks = h.Paks.Select(p => ctx.Pak(p.Name)).ToArray();
                // Paks are searched in recipe order and the first one holding the id wins, so an
                // id present in two paks comes from the earlier one.
                Func<uint, byte[]> lookup = id =>
                {
                    foreach (var pk in paks)
                        if (pk.Contains(id)) return pk.Get(id);
                    throw new KeyNotFoundException($"{id:x8} is in none of {string.Join(", ", h.Paks.Select(p => p.Name))}");
                };
                BodyImporter.Export(lookup, h, outDir, progress, ct);
                // Effects reuse the same lookup, so an id found in no pak fails here the same way.
                Effects.BodyFx.Export(lookup, recipe, h.Ancs, outDir);
                break;
            case "mp3":
                // Rigs, mesh geometry and textures are all in pak3s — the same
                // archives the pack import reads, shared rather than re-opened.
                var p3 = new Retro3.Pak3Set(h.Paks.Select(p => ctx.Shared("pak3:" + p.Name, () =>
                    new Retro3.Pak3(ctx.Source.OpenRead(p.Name), p.Name))));
                BodyImporter.Export3(p3, h, outDir, progress, ct);
                Effects.HyperFx.Export(p3, recipe, outDir);
                return;
            default:
                throw new NotSupportedException($"{recipe.Id}: bodies from game '{h.Game}' are not importable yet");
        }
    }
}
