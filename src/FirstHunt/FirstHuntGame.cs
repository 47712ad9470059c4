using System.IO;
using MphRead;
using MphRecomp.Arenas;
using MphRecomp.Import;

namespace MphRecomp.FirstHunt;

/// <summary>
/// The First Hunt demo as a game of its own: the cart's files the user imported, in the folder
/// &lt;import root&gt;/firsthunt (the cart's data folder, and its ARM9 binary as arm9.bin).
/// </summary>
public static class FirstHuntGame
{
    public const string Folder = "firsthunt";
    public const string Arm9File = "arm9.bin";

    /// <summary>Points the engine's First Hunt files and the cart's tables at the imported demo; false, with
    /// nothing changed, where it is not imported.</summary>
    public static bool Register(string importRoot)
    {
        string dir = Path.Combine(importRoot, Folder);
        string arm9 = Path.Combine(dir, Arm9File);
        if (!File.Exists(arm9))
            return false;
        FirstHuntRules.Arm9 = File.ReadAllBytes(arm9);
        Paths.FhFileSystem = dir;
        return true;
    }

    /// <summary>
    /// Imports the demo from the user's cart: its data folder's files and its ARM9 binary into the folder, then each
    /// level converted to an arena, its outcome recorded in the import record (a level that fails stops none of the
    /// others) and the arenas registered again. False, with nothing written, for a cart of another game.
    /// </summary>
    public static bool Import(string importRoot, NdsRom rom, Action<string> log)
    {
        if (!FirstHuntArena.IsFirstHunt(rom))
        {
            log($"not a First Hunt cart: its game code is {rom.GameCode}");
            return false;
        }
        string dir = Path.Combine(importRoot, Folder);
        // The ARM9 binary is read first and written last: Register takes the folder by it.
        var files = rom.Files.Where(f => f.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
            .Select(f => (Name: f[5..], Data: rom.Get(f))).Append((Arm9File, rom.Arm9())).ToList();
        foreach ((string name, byte[] data) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name))!);
            File.WriteAllBytes(Path.Combine(dir, name), data);
        }
        log($"first hunt: {files.Count} files into {dir}");
        foreach (FirstHuntArena.Def d in FirstHuntArena.All)
        {
            (ItemImportStatus status, string message) = (ItemImportStatus.Complete, "");
            try
            {
                FirstHuntArena.Import(rom, d, FirstHuntArena.ItemDir(importRoot, d), log);
            }
            // a level that can't be converted fails alone
            catch (Exception e)
            {
                (status, message) = (ItemImportStatus.Failed, e.Message);
                log($"{d.InGameName}: not imported: {e.Message}");
            }
            ImportedContent.Record(importRoot, "fh", $"{FirstHuntArena.ImportKind}/{d.Key}", status, message);
        }
        FirstHuntArena.EnsureRegistered();
        return true;
    }
}
