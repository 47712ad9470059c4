/*
 * Imports guns from three kinds of recipe, chosen by which recipe type applies: MP4 recipes list
 * several game archives, while MP3 and base-game recipes each name one pak. For MP4, FromGame
 * reads and checks the character file, converts the look into a work directory and returns the
 * model, look and character, which Run passes to Gun4Builder. Run deletes the work directory and
 * disposes the archives whether the build succeeds or fails. The MP4 progress runs from 0.02 to
 * 0.52 while reading and from 0.52 to 1.0 while building.
 */
using MphRecomp.Import.Beyond;
using MphRecomp.Import.Hd;
using MphRecomp.Import.Retro3;

namespace MphRecomp.Import.Guns;

/// <summary>Reads what an MP4 gun is built from out of the game files.</summary>
public static class Gun4Sources
{
    /// <summary>The gun's own model, taken whole out of the game files, with its look
    /// converted into the work directory and its character file read.</summary>
    public static Gun4Sources.Inputs FromGame(IReadOnlyList<BeyondArchive> archives, Gun4Recipe r,
        string workDir, Action<float, string>? progress = null, CancellationToken ct = default)
    {
        // Guid.Parse throws FormatException on a malformed id, so a bad recipe fails before any
        // archive is read.
        Guid model = Guid.Parse(r.Model);
        Guid main = Guid.Parse(r.Chpr);
        byte[] main_bytes = BeyondPakModelSource.Holder(archives, main, "character file").ReadAsset(main);

        // The pinned game files decide the converter's answer, so fail before it spends its
        // time rather than write sources from a different build.
        string chpr = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(main_bytes)).ToLowerInvariant();
        // An empty recipe hash skips the check, but the computed hash is still returned in
        // Inputs.ChprSha1.
        if (r.ChprSha1.Length > 0 && chpr != r.ChprSha1)
            throw new InvalidDataException($"guns/{r.Name}: character file {r.Chpr} has SHA-1 {chpr}, the " +
                $"recipe was made from {r.ChprSha1}");

        // Without a separate skin character file, the main character file also supplies the skin.
        Guid skin = r.SkinChpr.Length > 0 ? Guid.Parse(r.SkinChpr) : main;
        BeyondPakModelSource bm = new(archives, model, skin,
            BeyondModelFile.Selection.TopLevel, $"SMDL {model}");
        BeyondTrophy.Source hd = BeyondTrophy.Source.FromGame(archives, model, skin);
        // The character name is used both as Char and StemName and as the name Gun4Look.Load reads
        // back from the same work directory.
        HdRecipe hr = new() { Name = r.Name, Game = "mp4", Char = r.Character,
            StemName = r.Character, Static = true };
        BeyondTrophy.Convert(hd, hr, BeyondTrophy.Look.From(r.Look), workDir, progress, ct);

        return new Gun4Sources.Inputs
        {
            Model = bm,
            Look = Gun4Look.Load(workDir, r.Character),
            Character = ChprCharacter.Load(main_bytes),
            ChprSha1 = chpr,
        };
    }

    /// <summary>
    /// Holds what FromGame gathers; the null! fields are all filled before it returns.
    /// </summary>
    public sealed class Inputs
    {
        public BeyondPakModelSource Model = null!;
        public Gun4Look Look = null!;
        public ChprCharacter Character = null!;
        public string ChprSha1 = "";
    }
}

/// <summary>Guns imported from MP4, MP3 or the base game's pak.</summary>
public sealed class GunImportKind : IImportKind
{
    public string Kind => "guns";

    /// <summary>
    /// MP4 recipes yield no single source file; the others yield their one pak with its SHA-1.
    /// </summary>
    public IEnumerable<(string Name, string Sha1)> Sources(ImportRecipe recipe)
    {
        // The MP4 test comes first, so a recipe that matches both MP4 and MP3 is treated as MP4,
        // the same order Run uses.
        if (Gun4Recipe.Applies(recipe))
            yield break;
        if (Gun3Recipe.Applies(recipe))
        {
            Gun3Recipe r = Gun3Recipe.From(recipe);
            yield return (r.Pak, r.PakSha1);
        }
        else
        {
            GunRecipe r = GunRecipe.From(recipe);
            yield return (r.Pak, r.PakSha1);
        }
    }

    public void Run(ImportContext ctx, ImportRecipe recipe, string outDir,
        Action<float, string> progress, CancellationToken ct)
    {
        if (Gun4Recipe.Applies(recipe))
        {
            Gun4Recipe r = Gun4Recipe.From(recipe);
            // The look is converted into a work directory beside the output and removed afterwards.
            List<BeyondArchive> opened = [];
            // For outDir "out/gun" the work directory is "<full path of out>/gun.look"; when
            // GetDirectoryName returns null, outDir itself is the parent.
            string work = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(outDir)) ?? outDir,
                Path.GetFileName(outDir) + ".look");
            try
            {
                foreach (string pak in r.Paks)
                {
                    // A missing pak throws here, and any archives already opened are still
                    // disposed in finally.
                    if (!ctx.Source.Contains(pak))
                        throw new FileNotFoundException($"{pak} is not in these files");
                    opened.Add(new BeyondArchive(ctx.Source.OpenRead(pak), pak, leaveOpen: false));
                }
                Directory.CreateDirectory(work);
                progress(0.02f, "reading the model, materials and textures");
                Gun4Sources.Inputs input = Gun4Sources.FromGame(opened, r, work,
                    (f, s) => progress(0.02f + f * 0.50f, s), ct);
                Gun4Builder.Build(input.Model, input.Look, input.Character, r, outDir,
                    (f, s) => progress(0.52f + f * 0.48f, s), ct);
            }
            finally
            {
                foreach (BeyondArchive p in opened)
                    p.Dispose();
                // An IOException while deleting is swallowed so cleanup neither fails a finished
                // import nor replaces the exception that is already propagating.
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch (IOException) { }
            }
            return;
        }
        if (Gun3Recipe.Applies(recipe))
        {
            Gun3Recipe r = Gun3Recipe.From(recipe);
            // The Pak3 comes from ctx.Shared under a key made from "pak3:" and the pak name, and
            // the factory opens the file only when it is called.
            Pak3 set = ctx.Shared("pak3:" + r.Pak, () => new Pak3(ctx.File(r.Pak), r.Pak));
            Gun3Importer.Export(new Pak3Set([set]), r, outDir, progress, ct);
        }
        else
        {
            GunRecipe r = GunRecipe.From(recipe);
            GunImporter.Export(ctx.Pak(r.Pak).Get, r, outDir, progress, ct);
        }
    }
}
