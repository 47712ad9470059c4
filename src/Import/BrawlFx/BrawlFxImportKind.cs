using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MphRecomp.Assets;
using MphRecomp.Import.Brawl;
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.BrawlFx;

// a recipe: "files": the sources with their sha1; either "soundArchive" with the "sounds" to decode,
// or "archive" (the effect archive), "effects" it must hold, "commonArchive" (the particle-texture
// archive) and "commonTextures" to write out from it
public sealed class BrawlFxImportKind : MphRecomp.Import.IImportKind
{
    public const string ImportKind = "brawl";

    public string Kind => ImportKind;

    private static IEnumerable<(string Name, string Sha1)> Files(ImportRecipe r)
    {
        foreach (System.Text.Json.JsonElement f in r.Root.GetProperty("files").EnumerateArray())
            yield return (f.GetProperty("name").GetString() ?? "", f.GetProperty("sha1").GetString() ?? "");
    }

    private static List<string> Strings(ImportRecipe r, string key)
    {
        List<string> names = new();
        if (r.Root.TryGetProperty(key, out System.Text.Json.JsonElement list))
            foreach (System.Text.Json.JsonElement e in list.EnumerateArray())
                names.Add(e.GetString() ?? "");
        return names;
    }

    public IEnumerable<(string Name, string Sha1)> Sources(ImportRecipe recipe)
        => Files(recipe);

    public void Run(ImportContext ctx, ImportRecipe recipe, string outDir,
        Action<float, string> progress, CancellationToken ct)
    {
        // "soundArchive": only the sounds the recipe names are imported, as .wav
        string? sounds = recipe.OptStr("soundArchive");
        // a sound recipe returns here; the archive and texture keys are never read
        if (sounds != null)
        {
            RunSounds(ctx, recipe, sounds, outDir, progress, ct);
            return;
        }

        // "archive": the effect archive, whose "REFF" member must hold every name in "effects"
        // "commonArchive": the archive whose "REFT" member holds the "commonTextures"
        string modelSpec = recipe.Str("archive");
        string commonSpec = recipe.Str("commonArchive");
        progress(0, Path.GetFileName(modelSpec));
        byte[] modelBytes = ctx.File(modelSpec);
        BrawlArchive model = BrawlArchive.Read(modelBytes);

        // only the first REFF member is checked
        BrawlArchiveEntry textureEntry = model.Entries.FirstOrDefault(e => e.Magic == "REFF")
            ?? throw new InvalidDataException(modelSpec + " has no effect file");
        BrawlEffectFile effects = BrawlEffects.Read(model.DataOf(textureEntry));
        // every missing name is gathered so one error lists them all, and this runs before
        // anything is written to outDir
        List<string> missing = Strings(recipe, "effects").Where(n => effects.Find(n) == null).ToList();
        if (missing.Count > 0)
            throw new InvalidDataException(modelSpec + " lacks effects " + string.Join(", ", missing));

        // the archive's own bytes, copied as they are
        File.WriteAllBytes(Path.Combine(outDir, Path.GetFileName(modelSpec)), modelBytes);

        // every brres in the archive that holds a "3DModels(NW4R)" folder, numbered in archive order
        string modelsDir = Path.Combine(outDir, "models");
        Directory.CreateDirectory(modelsDir);
        // counts only the written files, so bres members 0, 1 and 2 with models in 0 and 2 give
        // 0.brres and 1.brres
        int loose = 0;
        foreach (BrawlArchiveEntry brres in model.Entries.Where(e => e.Magic == "bres"))
        {
            BrawlResFile brresFile = BrawlResFile.Read(model.DataOf(brres));
            if (!brresFile.Folders.Any(f => f.Name == "3DModels(NW4R)"))
                continue;
            File.WriteAllBytes(Path.Combine(modelsDir, $"{loose++}.brres"), model.DataOf(brres).ToArray());
        }
        ct.ThrowIfCancellationRequested();

        progress(0.3f, Path.GetFileName(commonSpec));
        BrawlArchive decode = BrawlArchive.Read(ctx.File(commonSpec));
        BrawlArchiveEntry set = decode.Entries.FirstOrDefault(e => e.Magic == "REFT") ?? throw new InvalidDataException(commonSpec + " has no particle textures");
        // ToDictionary throws on a duplicate texture name; skipped colour-table textures aren't in
        // it, so listing one below is reported as lacking
        Dictionary<string, BrawlTexture> textures = BrawlTextures
            .ReadParticleTextures(decode.DataOf(set)).Textures.ToDictionary(t => t.Name, StringComparer.Ordinal);

        // every name "commonTextures" lists, as a png under its name with its format appended, so
        // two formats of one name can't collide
        string commonDir = Path.Combine(outDir, "common");
        Directory.CreateDirectory(commonDir);
        foreach (string name in Strings(recipe, "commonTextures"))
        {
            ct.ThrowIfCancellationRequested();
            if (!textures.TryGetValue(name, out BrawlTexture? found))
                throw new InvalidDataException(commonSpec + " lacks texture " + name);
            // written as the name, a dot, the format name and ".png"
            PngOut.Write(Path.Combine(commonDir, name + "." + BrawlPixels.FormatName(found.Format) + ".png"),
                found.Rgba, found.Width, found.Height);
        }
        progress(1, "");
    }

    // "soundArchive": each name "sounds" lists, decoded from the sound archive and written as a wav
    // under "sounds", with a sounds.txt line apiece: name, rate, volume and loop start (-1 for none)
    private static void RunSounds(ImportContext ctx, ImportRecipe recipe, string archivePath,
        string outDir, Action<float, string> progress, CancellationToken ct)
    {
        List<string> names = Strings(recipe, "sounds");
        string soundsDir = Path.Combine(outDir, "sounds");
        Directory.CreateDirectory(soundsDir);
        List<string> rows = new();
        using Stream source = ctx.Source.OpenRead(archivePath);
        BrawlSoundArchive archive = BrawlSoundArchive.Open(source);
        for (int i = 0; i < names.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // reported before each decode, so 4 names give 0, 0.25, 0.5, 0.75, then 1 at the end
            progress((float)i / names.Count, names[i]);
            BrawlSoundSample sample = archive.Decode(names[i])
                ?? throw new InvalidDataException(archivePath + " lacks sound " + names[i]);
            // only the first channel is written
            MusyX.WriteWav(Path.Combine(soundsDir, names[i] + ".wav"), sample.Channels[0], sample.Rate);
            // e.g. "jump 32000 127 -1" for a sound that doesn't loop
            rows.Add($"{names[i]} {sample.Rate} {sample.Volume} {(sample.Loops ? sample.LoopStart : -1)}");
        }
        // the manifest is written only after every sound decodes; a failure part-way leaves the
        // earlier wavs without it
        File.WriteAllLines(Path.Combine(outDir, "sounds.txt"), rows);
        progress(1, "");
    }
}

public sealed record BrawlFxTexture(string Name, int Width, int Height,
    byte[] Rgba, string PngPath, bool IntensityAlpha);

public sealed class BrawlFxModel
{
    public required BrawlMesh Mesh { get; init; }
    public BrawlMeshAnimation? Animation { get; init; }
    // keyed by the mesh's material names
    public Dictionary<string, GxMaterial> Materials { get; init; } = new();
}

public sealed class BrawlFxDraw
{
    public string? Texture;
    public readonly List<BrawlFxVertex> Verts = new();
    public bool Additive;
}
