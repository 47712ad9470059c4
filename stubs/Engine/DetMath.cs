// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine's math that lands the same on every machine; the stand-in runs on one machine and uses .NET's.
namespace MphRead;

public static class DetMath
{
    public static double Sin(double x) => Math.Sin(x);
    public static double Cos(double x) => Math.Cos(x);
    public static double Tan(double x) => Math.Tan(x);
    public static double Asin(double x) => Math.Asin(x);
    public static double Acos(double x) => Math.Acos(x);
    public static double Atan(double x) => Math.Atan(x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);
    public static double Exp(double x) => Math.Exp(x);
    public static double Log(double x) => Math.Log(x);
    public static double Pow(double x, double y) => Math.Pow(x, y);
}

public static class DetMathF
{
    public static float Sin(float x) => MathF.Sin(x);
    public static float Cos(float x) => MathF.Cos(x);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
}
