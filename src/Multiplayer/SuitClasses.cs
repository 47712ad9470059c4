namespace MphRecomp.Multiplayer;

/// <summary>
/// A suit's region rules for sorting its texture pixels into colour classes, as SuitColours lists them per skin.
/// Textures are named by their hash; -1 leaves a level unset.
/// </summary>
public static class SuitClasses
{
    public sealed record Rules(float Lift, float Shade, string[]? Lit, string[]? Kept, bool Mirror, float Dim,
        SuitPieces.Spec? Pieces, string[]? Greyed, Region[] Regions);

    /// <summary>A part of one texture: a UV box, narrowed to an outline in pixels when one is given, and the class it
    /// forces.</summary>
    public sealed record Region(string Texture, float U0, float V0, float U1, float V1, int[]? Outline,
        bool Lights, bool Second, bool Kept);
}
