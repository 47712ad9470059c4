// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
using OpenTK.Mathematics;

namespace MphRead;

public static class TypeExtensions
{
    public static bool TestFlag<T>(this T value, T flag) where T : struct, Enum
        => (Convert.ToInt64(value) & Convert.ToInt64(flag)) != 0;

    public static Vector3 AddY(this Vector3 value, float y) => new(value.X, value.Y + y, value.Z);

    public static Vector3 WithY(this Vector3 value, float y) => new(value.X, y, value.Z);

    public static Vector3Fx ToVector3Fx(this Vector3 value) => new(Fixed.ToInt(value.X), Fixed.ToInt(value.Y), Fixed.ToInt(value.Z));
}
