/*
 * Holds the current stick dead zones and aim curve as static values that Load refreshes from
 * settings, and applies them. Setting values outside the allowed lists fall back to 15 percent and
 * the linear curve. Aim shaping reshapes a stick vector's length with a power curve while keeping
 * its direction.
 */
using System;
using System.Numerics;

namespace MphRecomp.Input;

public static class StickShape
{
    public const int DefaultDeadZone = 15; // hardware percent

    public const string Linear = "linear";
    public const string Smooth = "smooth";
    public const string Precise = "precise";
    public const string Aggressive = "aggressive";

    // Percentages, selectable from Settings. The default stays 15.
    public static readonly int[] DeadZonePercents =
        ([0, 3, 5, 8, 10, 12, DefaultDeadZone, 18, 20, 25, 30, 35, 40]);

    // Each curve maps the post-deadzone extent, keeping full range.
    public static readonly string[] AimCurves = ([Linear, Smooth, Precise, Aggressive]);

    // User settings. Volatile fields, not locks: the value is one word and the next call
    // re-reads it.
    private static volatile float _left = DefaultDeadZone / 100f;
    private static volatile float _right = DefaultDeadZone / 100f;

    private static volatile float _aimPower = 1f;

    public static float LeftDeadZone => _left;

    public static float RightDeadZone => _right;

    public static float AimPower => _aimPower;

    /// <summary>
    /// The cut is per axis: a component whose magnitude is under the threshold becomes 0 regardless
    /// of the other axis.
    /// </summary>
    public static float Left(float v) => Math.Abs(v) < _left ? 0f : v;

    public static float Right(float v) => Math.Abs(v) < _right ? 0f : v;

    public static void Load(Config.RecompSettings s)
    {
        _left = DeadZonePercent(s.LeftStickDeadZone) / 100f;
        _right = DeadZonePercent(s.RightStickDeadZone) / 100f;
        _aimPower = Power(AimCurveName(s.AimCurve));
    }

    /// <summary>
    /// Only listed percentages pass through; for example 7 becomes 15.
    /// </summary>
    public static int DeadZonePercent(int v) =>
        Array.IndexOf(DeadZonePercents, v) < 0 ? DefaultDeadZone : v;

    /// <summary>
    /// Null or unknown names fall back to Linear.
    /// </summary>
    public static string AimCurveName(string v) => v is not null && Array.IndexOf(AimCurves, v) >= 0
        ? v : Linear;

    public static float Power(string curve) => curve switch
    {
        Smooth => 1.5f,
        Precise => 2.2f,
        Aggressive => 0.7f,
        _ => 1f,
    };

    public static void ShapeAim(ref float x, ref float y) => ShapeAim(ref x, ref y, _aimPower);

    public static void ShapeAim(ref float x, ref float y, float power)
    {
        if (power == 1f)
        {
            return;
        }

        float length = MathF.Sqrt(x * x + y * y);
        // A zero length would divide by zero. Lengths of 1 or more stay unchanged, so full tilt
        // keeps full range.
        if (length <= 0f || length >= 1f)
        {
            return;
        }

        // Scaling both components by length^power/length makes the new length length^power. With
        // Precise (2.2), a half tilt becomes about 0.22.
        float scale = MathF.Pow(length, power) / length;
        x *= scale;
        y *= scale;
    }
}
