// Plain stand-in for the game window, its keyboard/touch input and its screen. The program runs headless: each
// line of the input is one key (its name) or one touch ("touch X Y"), what the screen shows is printed as text,
// and the end of the input closes the window.
using System.Collections.Concurrent;
using System.Globalization;

namespace Stubs;

/// <summary>One line of input: a key by name, or a touch at a screen point; Line is the whole line (a typed path).</summary>
public readonly record struct WindowInput(string Key, int X = 0, int Y = 0, string Line = "")
{
    public bool IsTouch => Key == "touch";

    public static WindowInput Parse(string line)
    {
        string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 3 && parts[0] == "touch"
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
            && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y))
            return new WindowInput("touch", x, y);
        return new WindowInput(parts.Length > 0 ? parts[0] : "", Line: line.Trim());
    }
}

public sealed class HeadlessWindow
{
    private readonly BlockingCollection<WindowInput> _inputs = new();
    private readonly TextWriter _screen;
    private string _shown = "";

    public HeadlessWindow(TextReader input, TextWriter screen)
    {
        _screen = screen;
        var reader = new Thread(() =>
        {
            for (string? line; (line = input.ReadLine()) != null;)
                if (line.Trim().Length > 0)
                    _inputs.Add(WindowInput.Parse(line));
            _inputs.CompleteAdding();
        }) { IsBackground = true, Name = "window input" };
        reader.Start();
    }

    /// <summary>The window closes once the input has ended and every line was taken.</summary>
    public bool IsOpen => !_inputs.IsCompleted;

    /// <summary>Waits for the next input; false once the window has closed.</summary>
    public bool Next(out WindowInput input) => _inputs.TryTake(out input, Timeout.Infinite);

    /// <summary>The next input if one is waiting, without waiting.</summary>
    public bool Poll(out WindowInput input) => _inputs.TryTake(out input);

    /// <summary>Prints what the screen shows, when it changed.</summary>
    public void Show(string screen)
    {
        if (screen == _shown)
            return;
        _shown = screen;
        _screen.WriteLine(screen);
        _screen.Flush();
    }
}
