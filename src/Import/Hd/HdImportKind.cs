/*
 * Imports an HD trophy model described by a recipe, picking a reader by the recipe's game. For
 * "mp4" it opens the recipe's paks as BeyondArchive objects, checks the assets' SHA-1 against the
 * recipe, converts, and then BeyondFlourish writes from the archives. For "mp1" to "mp3"
 * RetroTrophy converts from the paks, and any other game throws NotSupportedException. In each
 * branch, unless the recipe is Static, HdRigBuild then runs on outDir/<Stem>.dae.
 */
using System.IO;
using MphRecomp.Import.Beyond;
using MphRecomp.Import.Retro;
using MphRecomp.Import.Retro3;

namespace MphRecomp.Import.Hd;

public sealed class HdImportKind : IImportKind
{
    public string Kind => "hd";

    public IEnumerable<(string, string)> Sources(ImportRecipe recipe)
    {
        HdRecipe h = HdRecipe.From(recipe);
        if (h.Game == "mp4")
        {
            // For "mp4" no name and SHA-1 pairs are yielded; that revision is checked in Run
            // instead, through AssetsSha1.
            yield break;
        }
        foreach (HdRecipe.PakRef p in h.Paks)
        {
            yield return (p.Name, p.Sha1);
        }
    }

    public void Run(ImportContext ctx, ImportRecipe recipe, string outDir,
                    Action<float, string> progress, CancellationToken ct)
    {
        HdRecipe h = HdRecipe.From(recipe);
        if (h.Game == "mp4")
        {
            List<BeyondArchive> archives = new();
            // The finally disposes every archive opened so far, even when a later pak is missing
            // or conversion throws or is cancelled.
            try
            {
                foreach (HdRecipe.PakRef p in h.Paks)
                {
                    if (!ctx.Source.Contains(p.Name))
                    {
                        throw new FileNotFoundException($"{p.Name} is not in these files");
                    }
                    archives.Add(new BeyondArchive(ctx.Source.OpenRead(p.Name), p.Name));
                }
                progress(0.02f, "reading the model, materials and textures");
                BeyondTrophy.Source src = BeyondTrophy.Source.FromGame(archives,
                    Guid.Parse(h.Smdl), Guid.Parse(h.Chpr));
                // This runs before BeyondTrophy.Convert, so a different revision stops the import
                // before conversion starts.
                if (src.AssetsSha1 != h.AssetsSha1)
                {
                    throw new InvalidDataException(
                        $"{recipe.Name}'s files are a different revision (SHA-1 {src.AssetsSha1}, the recipe was made from {h.AssetsSha1})");
                }
                RetroTrophy.Result conv = BeyondTrophy.Convert(src, h,
                    BeyondTrophy.Look.From(h.Look), outDir, progress, ct);
                if (!h.Static)
                {
                    HdRigBuild.Run(Path.Combine(outDir, h.Stem + ".dae"), conv, h, progress, ct);
                }
                BeyondFlourish.Write(archives, h, conv, outDir, progress);
            }
            finally
            {
                foreach (BeyondArchive a in archives)
                {
                    a.Dispose();
                }
            }
            return;
        }
        if (h.Game is not ("mp1" or "mp2" or "mp3"))
        {
            throw new NotSupportedException(
                $"{recipe.Id}: HD models from game '{h.Game}' are not importable yet");
        }
        if (h.Game == "mp3")
        {
            Pak3Set set = new(
                h.Paks.Select(p => ctx.Shared($"pak3:{p.Name}", () => new Pak3(ctx.File(p.Name), p.Name))));
            RetroTrophy.Result conv3 = RetroTrophy.Convert3(set, h, outDir, progress, ct);
            if (!h.Static)
            {
                HdRigBuild.Run(Path.Combine(outDir, h.Stem + ".dae"), conv3, h, progress, ct);
            }
            return;
        }
        Pak[] paks = [.. h.Paks.Select(p => ctx.Pak(p.Name))];
        // The resolver searches paks in recipe order and returns the first that holds the id, so
        // on a duplicate the earlier pak wins; an id in none throws, written as 8 hex digits, so
        // 0x1A2B shows as 00001a2b.
        RetroTrophy.Result conv12 = RetroTrophy.Convert(delegate(uint id)
        {
            foreach (Pak p in paks)
            {
                if (p.Contains(id))
                {
                    return p.Get(id);
                }
            }
            throw new KeyNotFoundException(
                $"{id:x8} is in none of {string.Join(", ", h.Paks.Select(p => p.Name))}");
        }, h, outDir, progress, ct);
        if (!h.Static)
        {
            HdRigBuild.Run(Path.Combine(outDir, h.Stem + ".dae"), conv12, h, progress, ct);
        }
    }
}
