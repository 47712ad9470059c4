/*
 * Maps version-3 material modes to a blend kind and level-of-detail bias, with unlisted modes
 * falling to Blend with zero bias, and tells which blend kinds are additive.
 */
namespace MphRecomp.Campaign;

public static class RetroBlends
{
    /// (blendMode, lodBias) for a version-3 material mode.
    public static (RetroBlend Blend, float Lod) Mp3(int mode) => mode switch
    {
        1 or 0xB => (RetroBlend.Add, 0),
        2 => (RetroBlend.AddOne, 0),
        3 => (RetroBlend.Max, 0),
        4 => (RetroBlend.Add, 1),
        5 => (RetroBlend.Add, 0.5f),
        6 => (RetroBlend.Add, 0.25f),
        7 => (RetroBlend.Soft, 0),
        8 => (RetroBlend.Blend, 1),
        9 => (RetroBlend.Blend, 0.5f),
        0xA => (RetroBlend.Blend, 0.25f),
        _ => (RetroBlend.Blend, 0),
    };

    /// <summary>
    /// True only for Add and AddOne.
    /// </summary>
    public static bool Adds(this RetroBlend b) => b is RetroBlend.Add or RetroBlend.AddOne;
}
