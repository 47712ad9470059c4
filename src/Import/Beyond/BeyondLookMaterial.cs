namespace MphRecomp.Import.Beyond;

using System;

/// <summary>
/// One look material, decoded: per material ID, the corners' normals (three per corner) and
/// texture coordinates (two per corner).
/// </summary>
public sealed class BeyondLookMaterial
{
    public int MaterialId;
    public string Name = "";
    public double[] Normals = Array.Empty<double>();  // corners × 3
    public object Gx;
    public double[] Uv = Array.Empty<double>();       // corners × 2

    /// <summary>
    /// Counted from Normals alone.
    /// </summary>
    public int CornerCount => Normals.Length / 3;
}
