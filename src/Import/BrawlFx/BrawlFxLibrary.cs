/*
 * Loads an effects folder by unpacking its single .pac, reading the required REFF effect data and
 * the optional EFLS list, then walking every archive entry to gather textures from REFT and bres
 * entries and models from bres entries that hold 3D models. Textures go into one name-keyed
 * dictionary where later writes replace earlier ones, and PNGs from the common folder are written
 * last, so they win over archive textures of the same name. ModelOf maps an effect's list entry to
 * a model by index, so models are kept in archive order.
 */
using MphRecomp.Assets;
using Brawl = MphRecomp.Import.Brawl;

namespace MphRecomp.Import.BrawlFx;

/// <summary>A Brawl effects archive read through the game's own .pac unpack + REFF readers.</summary>
public sealed class BrawlFxLibrary
{
    public Brawl.BrawlEffectFile Effects { get; }
    public Brawl.BrawlEffectList? List { get; }
    public IReadOnlyList<BrawlFxModel> Models { get; }
    public IReadOnlyDictionary<string, BrawlFxTexture> Textures { get; }

    private BrawlFxLibrary(Brawl.BrawlEffectFile effects, Brawl.BrawlEffectList? list,
        List<BrawlFxModel> models, Dictionary<string, BrawlFxTexture> textures)
    {
        Effects = effects;
        List = list;
        Models = models;
        Textures = textures;
    }

    /// <summary>The model a listed effect uses, via its EFLS entry's model index.</summary>
    public BrawlFxModel? ModelOf(string effect)
    {
        // A missing list or an unknown effect gives -1, and the bounds check then returns null; an
        // index of 3 with only two models also returns null.
        int index = List?.Find(effect)?.ModelFile ?? -1;
        return index >= 0 && index < Models.Count ? Models[index] : null;
    }

    /// <summary>Loads the folder's single .pac plus any dumped textures in its common folder.</summary>
    public static BrawlFxLibrary Load(string dir)
    {
        // Single throws when the folder holds no .pac or more than one.
        string pac = Directory.GetFiles(dir, "*.pac").Single();
        Brawl.BrawlArchive archive = Brawl.BrawlArchive.Read(File.ReadAllBytes(pac));

        // First throws when there is no REFF entry, while a missing EFLS entry only leaves the
        // list null.
        Brawl.BrawlEffectFile effects = Brawl.BrawlEffects.Read(archive.DataOf(archive.Entries.First(e => e.Magic == "REFF")));
        Brawl.BrawlArchiveEntry? listEntry = archive.Entries.FirstOrDefault(e => e.Magic == "EFLS");
        Brawl.BrawlEffectList? list = listEntry == null ? null : Brawl.BrawlEffectList.Read(archive.DataOf(listEntry));

        var textures = new Dictionary<string, BrawlFxTexture>(StringComparer.Ordinal);
        var models = new List<BrawlFxModel>();
        foreach (Brawl.BrawlArchiveEntry entry in archive.Entries)
        {
            if (entry.Magic == "REFT")
            {
                foreach (Brawl.BrawlTexture t in Brawl.BrawlTextures.ReadParticleTextures(archive.DataOf(entry)).Textures)
                    Put(t);
            }
            else if (entry.Magic == "bres")
            {
                Brawl.BrawlResFile res = Brawl.BrawlResFile.Read(archive.DataOf(entry));
                if (res.Folders.Any(f => f.Name == "Textures(NW4R)"))
                    foreach (Brawl.BrawlTexture t in Brawl.BrawlTextures.ReadResources(res, out _))
                        Put(t);
                if (!res.Folders.Any(f => f.Name == "3DModels(NW4R)"))
                    continue;
                // Only the first mesh is kept, and only the first animation when an AnmChr folder
                // exists.
                Brawl.BrawlMesh mesh = Brawl.BrawlMesh.ReadAll(res)[0];
                Brawl.BrawlMeshAnimation? anim = res.Folders.Any(f => f.Name == "AnmChr(NW4R)")
                    ? Brawl.BrawlMeshAnimation.ReadAll(res).FirstOrDefault() : null;

                // models.Count before the Add is this model's index, so models/0.brres pairs with
                // the first model; otherwise the entry bytes go to a temp file, because
                // Mdl0Gx.Read takes a path.
                string brres = Path.Combine(dir, "models", $"{models.Count}.brres");
                if (!File.Exists(brres))
                {
                    brres = Path.Combine(Path.GetTempPath(),
                        $"brawlfx_{Path.GetFileNameWithoutExtension(pac)}_{models.Count}.brres");
                    File.WriteAllBytes(brres, archive.DataOf(entry).ToArray());
                }
                models.Add(new BrawlFxModel
                {
                    Mesh = mesh,
                    Animation = anim,
                    Materials = Mdl0Gx.Read(brres).GroupBy(m => m.Name).ToDictionary(g => g.Key, g => g.First()),
                });
            }
        }

        string commonDir = Path.Combine(dir, "common");
        if (Directory.Exists(commonDir))
            foreach (string png in Directory.GetFiles(commonDir, "*.png"))
            {
                string stem = Path.GetFileNameWithoutExtension(png);
                // A stem such as "spark.I8" splits at its last dot into "spark" and "I8"; a stem
                // with no dot or only a leading dot is skipped.
                int dot = stem.LastIndexOf('.');
                if (dot <= 0)
                    continue;
                string name = stem[..dot];
                string encoding = stem[(dot + 1)..];
                // Dumped textures carry no size or pixels, only their file path.
                textures[name] = new BrawlFxTexture(name, 0, 0, null, png,
                    IntensityAlpha: encoding is "I4" or "I8");
            }
        return new BrawlFxLibrary(effects, list, models, textures);

        // Formats 0 and 1 get the same intensity-alpha flag that dumped files get from an I4 or I8
        // suffix.
        void Put(Brawl.BrawlTexture t)
            => textures[t.Name] = new BrawlFxTexture(
                t.Name, t.Width, t.Height, t.Rgba, null, IntensityAlpha: t.Format is 0 or 1);
    }
}
