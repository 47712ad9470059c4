using System.Numerics;

namespace MphRecomp.Import.BrawlFx;

// One corner of an effect's drawn triangles: where it is, its texture coordinate, and its primary (with alpha) and
// secondary colours.
public struct BrawlFxVertex
{
    public Vector3 Pos;
    public Vector2 Uv;
    public Vector4 Primary;
    public Vector3 Secondary;
}
