/*
 * Immutable records filled by the mesh reader. They hold vertex arrays of decoded values,
 * per-vertex index triples with -1 for absent fields, objects with their triangles, and draw steps
 * with material and object names resolved.
 */
using System.Collections.Generic;
using System.Numerics;

namespace MphRecomp.Import.Brawl;

public sealed record BrawlVertexArray(
    string Name,
    int Number,
    int Components,
    IReadOnlyList<Vector3> Values);

public readonly record struct BrawlMeshVertex(
    int Position,
    int Normal,
    int Tex0);

public sealed record BrawlMeshObject(
    string Name,
    int Number,
    int Node,
    int PositionArray,
    int NormalArray,
    int Tex0Array,
    IReadOnlyList<(BrawlMeshVertex, BrawlMeshVertex, BrawlMeshVertex)> Triangles);

public sealed record BrawlDrawStep(
    string MaterialName,
    string ObjectName,
    int Object,
    int Bone,
    int Priority,
    bool SeeThrough);
