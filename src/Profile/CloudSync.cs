using MphRecomp.Config;
using MphRecomp.Frontend;

namespace MphRecomp.Profile;

/// <summary>
/// Keeps the player's profile in a folder that a cloud drive mirrors: after each change worth carrying, the profile
/// pack there is written afresh from the data folder (the licence, the settings and the saves), so another device
/// takes it with ProfilePack.Read/Plan/Apply. None is set until the player names such a folder.
/// </summary>
public sealed class CloudSync(string folder, string dataDir, string appVersion)
{
    public static CloudSync? Current { get; set; }

    /// <summary>Writes the pack; the reason is what changed ("match", …), for the log.</summary>
    public void Push(string reason)
    {
        HunterLicense license = HunterLicense.Load(dataDir);
        RecompSettings settings = RecompSettings.Load(Path.Combine(dataDir, "recomp_settings.json"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, ProfilePack.FileNameFor(license.Name, DateTime.Now));
        ProfilePack.Write(path, license, settings, dataDir, dataDir, appVersion);
        Console.Error.WriteLine($"cloud sync ({reason}): {path}");
    }
}
