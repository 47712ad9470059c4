namespace MphRecomp.Import.Beyond;

using System;

/// <summary>One decoded material batch (draw call) of a mesh.</summary>
public sealed class BeyondMesh
{
    public int Number;                 // the material batch index
    /// <summary>
    /// -1 when the draw call belongs to no level of detail.
    /// </summary>
    public int Lod;                    // LOD level, or -1 when none
    public int MaterialId;             // the batch's material slot
    public string Name = "";           // "Mesh{N}_LOD{l}_MatID{m}"
    public float[] Positions = Array.Empty<float>();  // verts × 3
    public int[] Indices = Array.Empty<int>();             // triangle list
    public int InfluencesPerVertex;
    /// <summary>
    /// Holds InfluencesPerVertex joints per vertex, in vertex order.
    /// </summary>
    public int[] Joints = Array.Empty<int>();         // verts × InfluencesPerVertex
    public float[] Weights = Array.Empty<float>();    // verts × InfluencesPerVertex
    public string[] JointNames = Array.Empty<string>();

    public int VertexCount => Positions.Length / 3;
    public int TriangleCount => Indices.Length / 3;
}
