using System.Globalization;
using MphRead;
using MphRead.Entities;
using MphRecomp.Arenas;
using OpenTK.Mathematics;

namespace MphRecomp;

internal static partial class Program
{
    /// <summary>The data folder's folder the arena editor saves its room files in.</summary>
    public const string PlacementsFolder = "placements";

    /// <summary>
    /// A line of the arena editor, which a match in developer mode takes, each at the player's spot: `item NAME` places
    /// a pickup, `spawn` a spawn facing the player's way, `pad X Y Z` a jump pad that throws onto that point;
    /// `nearest` names the pickup nearest, `delete` takes it away, `save` writes the room's file. Whether it was one.
    /// </summary>
    private static bool Edit(PickupPlacement editor, string line, TextWriter output)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || PlayerEntity.Main is not { } me)
            return false;
        Vector3 spot = editor.SpotAtFeet(me) ?? me.Position;
        string At(Vector3 v) => string.Create(CultureInfo.InvariantCulture, $"({v.X:0.##}, {v.Y:0.##}, {v.Z:0.##})");
        switch (words[0])
        {
            case "item" when words.Length == 2 && Enum.TryParse(words[1], true, out ItemType type) && PickupPlacement.Placeable.Contains(type):
                editor.AddItem(type, spot);
                output.WriteLine($"editor: {PickupPlacement.Label(type)} at {At(spot)}");
                return true;
            case "spawn":
                editor.AddSpawn(spot, me.FacingVector);
                output.WriteLine($"editor: spawn at {At(spot)}");
                return true;
            case "pad" when words.Length == 4 && words.Skip(1).All(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out _)):
                var target = new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture),
                    float.Parse(words[3], CultureInfo.InvariantCulture));
                output.WriteLine(editor.AddJumpPad(spot, target, out _) != null
                    ? $"editor: jump pad at {At(spot)} onto {At(target)}" : $"editor: no jump pad reaches {At(target)} from {At(spot)}");
                return true;
            case "nearest" or "delete":
                if (editor.Nearest(spot) is not { } near)
                    output.WriteLine("editor: nothing near");
                else
                {
                    if (words[0] == "delete")
                        editor.Delete(near.Entity);
                    output.WriteLine(string.Create(CultureInfo.InvariantCulture,
                        $"editor: {(words[0] == "delete" ? "deleted" : "nearest")} {near.Label}, {near.Distance:0.##} away"));
                }
                return true;
            case "save":
                output.WriteLine(editor.Save() ? $"editor: saved {editor.Path}" : $"editor: {editor.LastError}");
                return true;
        }
        return false;
    }
}
