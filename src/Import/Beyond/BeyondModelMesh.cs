namespace MphRecomp.Import.Beyond;

using System;

/// <summary>
/// One draw call, decoded: positions, normals, texture coordinates, colours, skin slots and
/// weights, and its triangle list.
/// </summary>
public sealed class BeyondModelMesh
{
    public int Number;
    public int[] Levels = Array.Empty<int>();  // the draw call's LOD levels
    public int Record;            // the source draw record's index
    public int MaterialSlot;      // the draw call's material slot
    public string Name = "";

    public float[] Positions = Array.Empty<float>();  // verts × 3
    public float[] Normals = Array.Empty<float>();    // verts × 3
    public float[] Uv0;          // verts × 2
    public float[] Uv1;          // verts × 2
    public float[] Uv2;          // verts × 2
    public float[] Colors = Array.Empty<float>();     // verts × 4 RGBA
    public int[] Joints = Array.Empty<int>();         // verts × 4 skin slots
    public float[] Weights = Array.Empty<float>();    // verts × 4
    public string[] JointNames = Array.Empty<string>();
    public int[] Indices = Array.Empty<int>();        // triangle list

    /// <summary>
    /// Matches the InfluencesPerVertex of 4 that ToBeyondMesh sets.
    /// </summary>
    public const int SkinSlots = 4;  // slots per vertex in Joints/Weights

    public int VertexCount => Positions.Length / 3;
    public int TriangleCount => Indices.Length / 3;

    /// <summary>
    /// The mesh as a BeyondMesh: its first level as the LOD (-1 when none), four influences per vertex.
    /// </summary>
    public BeyondMesh ToBeyondMesh() => new()
    {
        Number = Number, Lod = Levels.Length > 0 ? Levels[0] : -1, MaterialId = MaterialSlot,
        Name = Name, Positions = Positions, Indices = Indices,
        InfluencesPerVertex = 4, Joints = Joints, Weights = Weights,
        JointNames = JointNames,
    };
}
