using MphRecomp.Import.Retro;
using MphRecomp.Import.Retro3;

namespace MphRecomp.Import.Guns;

/// <summary>What the gun writer writes: a skeleton, skinned meshes with their materials, the textures they name, and clips.</summary>
public sealed class GunSource
{
    public GunSkeleton Skeleton = new();
    /// <summary>A texture's bytes (a Retro TXTR) by its id.</summary>
    public Func<ulong, byte[]> Texture = _ => [];
    /// <summary>Where it comes from, written into the materials file.</summary>
    public string Source = "";
    public readonly List<GunMesh> Meshes = new();
    /// <summary>The clips by name, each loaded when it is written.</summary>
    public readonly List<(string Name, Func<Retro.Anim> Load)> Animations = new();
}

/// <summary>A Retro model's triangles: corners indexing positions, normals and texcoords, a material each, and each corner's skin.</summary>
public sealed class GunMesh
{
    public float[] Positions = [], Normals = [], Uv0 = [];
    public Cmdl.Corner[] Triangles = [];
    public int[] TriangleMaterial = [];
    public List<GunMaterial> Materials = new();
    /// <summary>A corner's bones (skeleton ids) and weights; null for a model without a skin, which rides the first bone.</summary>
    public Func<Cmdl.Corner, IEnumerable<(uint Bone, float Weight)>>? SkinOf;

    public static GunMesh From(Cmdl m) => new()
    {
        Positions = m.Positions, Normals = m.Normals, Uv0 = m.Uv0, Triangles = m.Triangles, TriangleMaterial = m.TriangleMaterial,
        Materials = m.Materials.Select(GunMaterial.From).ToList(),
        SkinOf = m.Skin is { } skin ? c => skin[c.P].Where(bw => bw.Weight > 0) : null,
    };
}

/// <summary>A Retro skeleton: bones by id in ascending order, each with its parent's index (-1 for a root), name and bind position.</summary>
public sealed class GunSkeleton
{
    public uint[] Ids = [];
    public int[] Parent = [];
    public string[] Names = [];
    /// <summary>Bind positions in model space, x, y, z per bone.</summary>
    public double[][] Bind = [];

    public static GunSkeleton From(Cinf c)
    {
        uint[] ids = c.SortedIds().ToArray();
        var index = ids.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
        return new GunSkeleton
        {
            Ids = ids,
            // A bone that is its own parent, or whose parent is missing, is a root.
            Parent = ids.Select(id => c.Bones[id].Parent != id && index.TryGetValue(c.Bones[id].Parent, out int p) ? p : -1).ToArray(),
            Names = ids.Select(id => c.Bones[id].Name ?? $"bone{id}").ToArray(),
            Bind = ids.Select(id => new[] { c.Bones[id].X, c.Bones[id].Y, c.Bones[id].Z }).ToArray(),
        };
    }
}

/// <summary>A GX material as the gun writer writes it: its textures, whether it is lit, and its blend.</summary>
public sealed class GunMaterial
{
    public ulong[] TexIds = [];
    public uint Flags;
    public uint[] Channels = [];
    public int BlendSrc = 1, BlendDst;

    public static GunMaterial From(Cmdl.Material m) => new()
    {
        TexIds = m.TexIds.Select(static x => (ulong)x).ToArray(), Flags = m.Flags, Channels = m.Channels,
        BlendSrc = m.BlendSrc, BlendDst = m.BlendDst,
    };

    public static GunMaterial From(GxMaterial3 m) => new()
    {
        TexIds = m.TexIds, Flags = m.Flags, Channels = m.Channels, BlendSrc = m.BlendSrc, BlendDst = m.BlendDst,
    };
}
