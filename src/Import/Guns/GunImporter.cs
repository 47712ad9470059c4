using MphRecomp.Import.Retro;
using MphRecomp.Import.Retro3;

namespace MphRecomp.Import.Guns;

/// <summary>A Prime 1 or 2 gun: the recipe's character, its skeleton and its single clips, through the gun writer.</summary>
public static class GunImporter
{
    /// <summary>What a gun or body export wrote.</summary>
    public sealed class Result
    {
        public readonly List<string> Log = new();
        public int Bones, Materials, Animations, Bytes, Textures;
    }

    public static Result Export(Func<uint, byte[]> res, GunRecipe r, string outDir,
        Action<float, string>? progress = null, CancellationToken ct = default)
    {
        bool echoes = r.Game == "mp2";
        var (mesh, cskr, cinf) = Ancs.FindCharacter(res(r.Ancs), r.Char);
        var cmdl = Cmdl.Load(res, mesh, cskr, r.MatSet);
        var src = new GunSource
        {
            Skeleton = GunSkeleton.From(Cinf.Load(res(cinf))),
            Texture = id => res(checked((uint)id)),
            Source = $"{r.Char} gun (Retro, the owner's " + (echoes ? "Echoes" : "Prime") + " disc)",
        };
        src.Meshes.Add(GunMesh.From(cmdl));
        var set = Ancs.Parse(res(r.Ancs)).Set ?? throw new InvalidDataException($"{r.Ancs:x8}: no animation set found");
        foreach (var (name, anim) in SingleClips(set.Anims, Ancs.Prims, p => p.AnimId))
            src.Animations.Add((name, () => Retro.Anim.Load(res(anim), echoesEndian: echoes)));
        var result = new Result();
        progress?.Invoke(0.05f, $"{r.Char}: model {mesh:x8} ({cmdl.TriangleCount} tris), {src.Skeleton.Ids.Length} bones, {src.Animations.Count} clips");
        GunWriter.Write(src, outDir, result, new GunWriter.Options { BaseName = "gun" }, progress, ct);
        return result;
    }

    /// <summary>The clips made of one primitive, in the set's order; a name given twice keeps its first place and its last clip.</summary>
    internal static List<(string Name, TId Anim)> SingleClips<TMeta, TPrim, TId>(IEnumerable<(string, TMeta)> anims,
        Func<TMeta, List<TPrim>> prims, Func<TPrim, TId> id)
    {
        var order = new List<string>();
        var ids = new Dictionary<string, TId>(StringComparer.Ordinal);
        foreach (var (name, meta) in anims)
        {
            var p = prims(meta);
            if (p.Count != 1) continue;
            if (!ids.ContainsKey(name)) order.Add(name);
            ids[name] = id(p[0]);
        }
        return order.Select(n => (n, ids[n])).ToList();
    }
}

/// <summary>A Prime 3 gun: the recipe's CHAR, its model, skin, skeleton and single clips, through the gun writer.</summary>
public static class Gun3Importer
{
    public static GunImporter.Result Export(Pak3Set res, Gun3Recipe r, string outDir,
        Action<float, string>? progress = null, CancellationToken ct = default)
    {
        var (name, parts) = Char3.CharIds(res.Get(r.Char), res.TypeOf);
        ulong One(string type) => parts.Where(x => x.Type == type).Select(x => new ulong?(x.Id)).FirstOrDefault()
            ?? throw new InvalidDataException($"CHAR {r.Char:x16} names no {type}");
        var cmdl = Cmdl3.Load(res.Get(One("CMDL")), r.MatSet);
        var skin = Skin3.Load(res.Get(One("CSKR")), cmdl.PositionCount, cmdl.SkinOrder, cmdl.TrianglePositions());
        var src = new GunSource
        {
            Skeleton = GunSkeleton.From(Cinf.Load(res.Get(One("CINF")))),
            Texture = res.Get,
            Source = $"{name} gun (Retro, the owner's Corruption disc)",
        };
        src.Meshes.Add(new GunMesh
        {
            Positions = cmdl.Positions, Normals = cmdl.Normals, Uv0 = cmdl.Uv0,
            Triangles = cmdl.Triangles, TriangleMaterial = cmdl.TriangleMaterial,
            Materials = cmdl.Materials.Select(x => GunMaterial.From(Material3Gx.ToGx(x))).ToList(),
            SkinOf = c => skin[c.P].Where(bw => bw.Weight > 0),
        });
        var clips = Char3.Animations(res.Get(r.Char), id => res.TypeOf(id) == "ANIM");
        foreach (var (clip, anim) in GunImporter.SingleClips(clips, Char3.Prims, p => p.AnimId))
            src.Animations.Add((clip, () => Anim3.Load(res.Get(anim))));
        var result = new GunImporter.Result();
        progress?.Invoke(0.05f, $"{name}: model {One("CMDL"):x16} ({cmdl.TriangleCount} tris), {src.Skeleton.Ids.Length} bones, {src.Animations.Count} clips");
        GunWriter.Write(src, outDir, result, new GunWriter.Options { BaseName = "gun" }, progress, ct);
        return result;
    }
}
