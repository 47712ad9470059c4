using MphRecomp.Config;
using MphRecomp.Frontend;
using MphRecomp.Profile;
using MphRecomp.Replay;
using Stubs;

namespace MphRecomp;

// the profile pack from the start: this data folder's profile written to a pack file, or a pack file brought in
internal static partial class Program
{
    /// <summary>
    /// With no file, writes the data folder's profile (the hunter licence, the synced settings, the saves) into a pack
    /// in the data folder under its default name, the licence kept with the pack's device tag. With a file, brings that
    /// pack in: planned against what this device changed since the last sync, the player asked (A takes the pack's, B
    /// keeps this device's) for each save changed on both sides, then applied, saying what it took. A file that isn't a pack is refused with its reason.
    /// </summary>
    internal static int RunProfile(string dataDir, string pack, HeadlessWindow window, TextWriter output)
    {
        string savesDir = Path.Combine(dataDir, "saves"), settingsPath = Path.Combine(dataDir, SettingsFile);
        HunterLicense license = HunterLicense.Load(dataDir);
        RecompSettings settings = RecompSettings.Load(settingsPath);
        if (pack == "")
        {
            string path = Path.Combine(dataDir, ProfilePack.FileNameFor(license.Name, DateTime.Now));
            ProfileManifest written = ProfilePack.Write(path, license, settings, savesDir, dataDir, ReplayPrep.BuildId);
            license.Save(dataDir);   // the device tag the pack carries is kept, so every pack from here carries it
            output.WriteLine($"profile written to {path}: {written.Name}, {written.Slots.Count} campaign files"
                + (written.FirstHunt ? ", first hunt" : ""));
            return 0;
        }
        ProfileImport import;
        try
        {
            import = ProfilePack.Read(pack);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            output.WriteLine($"{pack}: {e.Message}");
            return 1;
        }
        ProfilePack.Plan(import, savesDir, dataDir);
        foreach (SlotPlan both in import.Slots.Where(s => s.Action == SlotAction.Conflict))
        {
            window.Show($"{both.File} changed here ({both.Here}) and in the pack ({both.There}): take the pack's? (A yes, B no)");
            both.UseIncoming = window.Next(out WindowInput answer) && answer.Key == "A";
        }
        foreach (string took in ProfilePack.Apply(import, license, settings, savesDir, dataDir))
            output.WriteLine(took);
        license.Save(dataDir);
        settings.Save(settingsPath);
        return 0;
    }
}
