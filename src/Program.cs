using MphRecomp.Config;
using MphRecomp.Input;
using Stubs;

namespace MphRecomp;

/// <summary>
/// The start: reads the launch arguments, takes the data folder from the working directory, loads and applies the
/// settings, and runs the window until its input ends.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        Dictionary<string, string> launch = LaunchArgs(args);
        string dataDir = Environment.CurrentDirectory;
        RecompSettings settings = RecompSettings.Load(Path.Combine(dataDir, SettingsFile));
        Apply(settings);
        var window = new HeadlessWindow(Console.In, Console.Out);
        while (window.Next(out WindowInput input))
        {
        }
        return 0;
    }

    public const string SettingsFile = "recomp_settings.json";

    /// <summary>The `--key=value` arguments that MatchSetupText.LaunchArgs writes, by key.</summary>
    internal static Dictionary<string, string> LaunchArgs(string[] args)
    {
        var launch = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string arg in args)
        {
            if (!arg.StartsWith("--", StringComparison.Ordinal))
                continue;
            int eq = arg.IndexOf('=');
            launch[eq < 0 ? arg[2..] : arg[2..eq]] = eq < 0 ? "" : arg[(eq + 1)..];
        }
        return launch;
    }

    /// <summary>Hands the settings to the parts that read them.</summary>
    internal static void Apply(RecompSettings settings)
    {
        StickShape.Load(settings);
        ZoomAim.Load(settings);
        StreamerPrivacy.Apply(settings);
    }
}
