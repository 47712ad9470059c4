using MphRecomp.Frontend;
using Stubs;

namespace MphRecomp;

// the file picker the menus ask for (a disc to import from, a DS save for the licence card): a path typed on the window
internal static partial class Program
{
    /// <summary>Shows what is asked for and takes the window's next line as the picked file's path; nothing is picked
    /// once the window has closed.</summary>
    internal static Action<ImportPickRequest, Action<ImportPicked>> Picker(HeadlessWindow window) => (request, picked) =>
    {
        window.Show($"pick {request.Title.ToLowerInvariant()} ({string.Join(", ", request.Extensions)}): type its path");
        picked(window.Next(out WindowInput line) ? new ImportPicked(line.Key, Path.GetFileName(line.Key)) : null);
    };

    /// <summary>Shows what to type and takes the window's next line as the typed text; none once the window has closed.</summary>
    internal static Action<string, Action<string?>> Typed(HeadlessWindow window) => (prompt, typed) =>
    {
        window.Show(prompt);
        typed(window.Next(out WindowInput line) ? line.Key : null);
    };
}
