using MphRecomp.Frontend;
using MphRecomp.Import;
using Stubs;

namespace MphRecomp;

internal static partial class Program
{
    /// <summary>
    /// The import screen ("import games"): each game's row followed by its items' rows, importing into the data
    /// folder, run until the window closes. Up and Down move the focus; A on a game imports what it lacks (on the
    /// trilogy's row, all three games), on an item that item; the pop-up's questions take A (yes) and B (no), and A
    /// or B stops a running import. The file picker is the window's input: when the screen asks for a disc, a folder
    /// or a key file, the next line is its path. The screen is ticked each frame, and frames run on while it works.
    /// </summary>
    internal static int RunImport(string dataDir, HeadlessWindow window, TextWriter output) =>
        RunImport(new ImportGames(dataDir) { Popup = new MenuPopup(), Log = Console.Error.WriteLine }, window, output);

    internal static int RunImport(ImportGames screen, HeadlessWindow window, TextWriter output)
    {
        ImportHost.Pick = Picker(window);
        screen.StartKeptCheck();
        int focus = 0;
        while (true)
        {
            screen.Tick();
            screen.Popup.Tick();
            List<(string Game, ImportItemInfo? Item)> rows = ImportRows(screen);
            focus = Math.Clamp(focus, 0, rows.Count - 1);
            window.Show(ImportScreen(screen, rows[focus]));
            WindowInput input;
            if (screen.Busy)
            {
                if (!window.Poll(out input))
                {
                    Thread.Sleep(16);
                    continue;
                }
            }
            else if (!window.Next(out input))
                return 0;
            if (input.IsTouch)
                screen.Popup.Touch(input.X, input.Y);
            else if (Enum.TryParse(input.Key, true, out MenuKeys key) && !screen.Popup.Press(key))
            {
                if (key is MenuKeys.Up or MenuKeys.Down)
                    focus += key == MenuKeys.Down ? 1 : -1;
                else if (key == MenuKeys.A && rows[focus].Item is { } item)
                    screen.ImportOne(rows[focus].Game, item);
                else if (key == MenuKeys.A && rows[focus].Game == ImportGames.TrilogyId)
                    screen.ImportTrilogy();
                else if (key == MenuKeys.A)
                    screen.ImportAll(rows[focus].Game);
            }
        }
    }

    /// <summary>The screen's rows: each game, then its items.</summary>
    private static List<(string Game, ImportItemInfo? Item)> ImportRows(ImportGames screen)
    {
        var rows = new List<(string, ImportItemInfo?)>();
        foreach (ImportGames.GameRow game in ImportGames.GameRows)
        {
            rows.Add((game.Id, null));
            foreach (ImportItemInfo item in screen.Game(game.Id)?.Items ?? [])
                rows.Add((game.Id, item));
        }
        return rows;
    }

    /// <summary>What the import screen shows: the focused row and the pop-up.</summary>
    private static string ImportScreen(ImportGames screen, (string Game, ImportItemInfo? Item) row)
    {
        string focus = ImportGames.Row(row.Game).Title + (row.Item is { } item ? $": {ImportGames.ItemName(item)} ({item.Status})" : "");
        string popup = screen.Popup.IsOpen ? $" | popup: {screen.Popup.Text!.Replace('\n', ' ')} [{screen.Popup.Buttons}]" : "";
        return $"import | focus: {focus}{popup}";
    }
}
