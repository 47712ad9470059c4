using MphRecomp.Frontend;
using Stubs;

namespace MphRecomp;

// the file picker the menus ask for (a disc to import from, a DS save for the licence card): a line typed on the window
internal static partial class Program
{
    /// <summary>Shows what is asked for and takes the window's next line as the picked file's path; nothing is picked
    /// once the window has closed.</summary>
    internal static Action<ImportPickRequest, Action<ImportPicked>> Picker(HeadlessWindow window) => (request, picked) =>
        Typer(window)($"pick {request.Title.ToLowerInvariant()} ({string.Join(", ", request.Extensions)}): type its path",
            path => picked(path != null ? new ImportPicked(path, Path.GetFileName(path)) : null));

    /// <summary>Shows the question and takes the window's next line as the answer; none once the window has closed.</summary>
    internal static Action<string, Action<string?>> Typer(HeadlessWindow window) => (question, typed) =>
    {
        window.Show(question);
        typed(window.Next(out WindowInput line) ? line.Key : null);
    };
}
