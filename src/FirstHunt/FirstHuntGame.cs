using System.IO;
using MphRead;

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
}
