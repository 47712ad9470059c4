using System.Globalization;

namespace MphRecomp.Config;

/// <summary>
/// The touch sensitivity ladder: fine steps near zero, tenths up to 3,
/// halves up to 10 and whole numbers up to 18. Saves without a stored
/// value fall back to the game's own sensitivity level.
/// </summary>
public static class TouchScale
{

public const float DegreesPerCm = 10f;
public const float Default = 2f;
public const float Min = 0.01f;
public const float Max = 18f;

public static readonly float[] Steps = BuildSteps();

/// <summary>
/// Steps rise throughout, 55 in all: 0.01, 0.02, 0.05, then 0.1 to 3.0, 3.5 to 10 and 11 to 18. A
/// delta of +1 in Step therefore always moves to a larger value.
/// </summary>
private static float[] BuildSteps()
{
var levels = new System.Collections.Generic.List<float> { Min, 0.02f, 0.05f };
for (int tenths = 1; tenths <= 30; tenths++)
levels.Add(tenths / DegreesPerCm);
for (int halves = 7; halves <= 20; halves++)
levels.Add(halves / 2f);
for (int level = 11; level <= 18; level++)
levels.Add(level);
return levels.ToArray();
}

// Matched by nearest value, so a value between steps reopens on the
// closest one.
public static int Index(float value)
{
// On a tie the lower step wins, and a NaN value gives step 0.
int nearest = 0;
for (int i = 1; i < Steps.Length; i++)
if (System.MathF.Abs(Steps[i] - value) < System.MathF.Abs(Steps[nearest] - value))
nearest = i;
return nearest;
}

public static float Step(float value, int delta)
{
return Steps[System.Math.Clamp(Index(value) + delta, 0, Steps.Length - 1)];
}

public static float Clamp(float value)
{
return float.IsFinite(value) ? System.Math.Clamp(value, Min, Max) : Default;
}

public static string Text(float value)
{
return Steps[Index(value)].ToString("0.##", CultureInfo.InvariantCulture);
}

// The value a game level means, for saves that predate a stored value.
public static float FromLevel(int level)
{
// Level 8 gives the default of 2, and each level scales it by 1.2. Level 1 is 2/1.2^7 ≈ 0.56, read
// as 0.6; level 15 is ≈ 7.17, read as 7.
return Steps[Index(Default * System.MathF.Pow(1.2f, System.Math.Clamp(level, 1, 15) - 8))];
}

public static float Of(RecompSettings s)
{
// A zero, negative or NaN stored value counts as absent.
return s.TouchSens > 0f ? Clamp(s.TouchSens) : FromLevel(s.GameSensitivity);
}
}
