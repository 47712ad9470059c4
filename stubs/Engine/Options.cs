// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine's three sets of options (fixes, features and cheats), each a set of static switches; Commit
// hands the switches in force as name/value pairs. The stand-in's sets hold only the switches the program sets.
using System.Reflection;

namespace MphRead;

public static partial class Bugfixes
{
    public static IReadOnlyList<(string Name, string Value)> Commit() => OptionSet.Of(typeof(Bugfixes));
}

public static partial class Features
{
    public static IReadOnlyList<(string Name, string Value)> Commit() => OptionSet.Of(typeof(Features));
}

public static partial class Cheats
{
    public static IReadOnlyList<(string Name, string Value)> Commit() => OptionSet.Of(typeof(Cheats));
}

internal static class OptionSet
{
    /// <summary>A set's public static fields, by name, each with its value as text.</summary>
    public static IReadOnlyList<(string Name, string Value)> Of(Type set) => set
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(f => (f.Name, f.GetValue(null)?.ToString() ?? ""))
        .ToList();
}
