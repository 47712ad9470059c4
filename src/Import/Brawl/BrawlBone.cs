using System.Numerics;

namespace MphRecomp.Import.Brawl;

/// <summary>One entry of a model's bone table: its name, number and node, the facing mode, the neutral scale, rotation and
/// translation, the parent, and the bind matrix with its inverse.</summary>
public sealed record BrawlBone(
    string Name,
    int Number,
    int Node,
    int FacingMode,
    Vector3 Scale,
    Vector3 Rotation,
    Vector3 Translation,
    int Parent,
    float[] Bind,
    float[] InverseBind);
