// Stand-in for OpenTK.Mathematics (not served by any registry here): only the members this program calls, written for it.
using System;

namespace OpenTK.Mathematics;

public static class MathHelper
{
    public const float Pi = MathF.PI;
    public const float TwoPi = 2 * Pi;
    public const float PiOver2 = Pi / 2;

    public static float DegreesToRadians(float degrees) => degrees * (Pi / 180f);
    public static float RadiansToDegrees(float radians) => radians * (180f / Pi);
    // Never throws for min > max (unlike Math.Clamp): the upper bound is applied first, then the lower.
    public static float Clamp(float n, float min, float max) => MathF.Max(MathF.Min(n, max), min);
    public static float Lerp(float start, float end, float t) => start + t * (end - start);
}
