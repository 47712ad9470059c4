using System.Numerics;

namespace MphRecomp.Assets;

// A Collada mesh import's raw result: per-vertex arrays, with textures addressed by file name.
// File paths are relative to wherever the .dae lived.
public sealed class DaeMesh
{
    public string Material = "";   // the <triangles> group's material attribute, as authored
    /// <summary>
    /// Opaque white unless the import sets a diffuse constant.
    /// </summary>
    public Vector4 FlatColor = Vector4.One;   // diffuse constant

    // a single <triangles> group is one material - so one texture, one opacity, and its spec and
    // incandescence maps when it has them.
    public string? TextureFile;    // base color texture, relative to the .dae
    public string? SpecFile;       // specular map, relative to the .dae
    public string? IncandFile;     // incandescence map, relative to the .dae
    public string? OpacityFile;    // opacity mask, relative to the .dae

    /// <summary>
    /// These are System.Numerics vectors, not the OpenTK ones used elsewhere.
    /// </summary>
    public readonly List<Vector3> Positions = [];
    public readonly List<Vector3> Normals = [];
    public readonly List<Vector2> Uvs = [];
    public readonly List<Vector4> Colors = [];
}
