using System;

namespace MphRecomp.Input;

/// <summary>Mouse sensitivity: the stored value, and the aim it gives for each mouse count.</summary>
public static class MouseScale
{
    public const float Min = 0.1f;
    public const float Max = 10f;
    public const float Default = 2.5f;
    public const float DegreesPerCount = 0.022f;

    public static float Clamp(float sens) => float.IsFinite(sens) ? Math.Clamp(sens, Min, Max) : Default;

    public static float UnitsPerCount(float sens) => Clamp(sens) * DegreesPerCount;
}
