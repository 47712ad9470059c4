using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

/// <summary>
/// The arena's baked mesh: the room's own geometry, the models placed in it (each in a pass of its own), and its
/// fluids, written as arena.bin with the materials in arena.gx.json and the textures as PNGs beside them.
/// </summary>
public static partial class ArenaHdWriter
{
    /// <summary>
    /// A point of a model placed by a script transform (position, rotation in degrees about X, Y and Z, and scale):
    /// scaled, turned about X, then Y, then Z, then moved.
    /// </summary>
    public static Vector3 Place(float[] xf, Vector3 p)
    {
        Matrix4 m = Matrix4.CreateScale(xf[6], xf[7], xf[8])
            * Matrix4.CreateRotationX(MathHelper.DegreesToRadians(xf[3]))
            * Matrix4.CreateRotationY(MathHelper.DegreesToRadians(xf[4]))
            * Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(xf[5]))
            * Matrix4.CreateTranslation(xf[0], xf[1], xf[2]);
        return Vector3.TransformPosition(p, m);
    }

    /// <summary>A model placed in the arena: its asset, its script transform and the pass it is drawn in; a skinned
    /// model carries its skin and each bone's pose.</summary>
    public sealed record Placed(uint Model, float[] Xf, int Pass)
    {
        public uint? Skin { get; init; }
        public Dictionary<uint, Matrix4>? Pose { get; init; }
    }

    /// <summary>How a fluid looks: its top and side textures and how fast each scrolls, its colour, tint and alpha.</summary>
    public sealed record FluidLook(uint TopTexture, float TopSpeedU, float TopSpeedV, uint SideTexture, float SideSpeedU,
        float SideSpeedV, float[] Color, float[] Tint, float Alpha);

    /// <summary>A fluid drawn as a box in source coordinates, its surface at the given height.</summary>
    public sealed record Fluid(float[] Min, float[] Max, float Surface, FluidLook Look);
}
