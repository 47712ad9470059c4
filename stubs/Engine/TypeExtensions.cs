// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
namespace MphRead;

public static class TypeExtensions
{
    public static bool TestFlag<T>(this T value, T flag) where T : struct, Enum
        => (Convert.ToInt64(value) & Convert.ToInt64(flag)) != 0;
}
