// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine tells the program of game events (by name, with their arguments) and of the level messages
// it sends; Any and Tick say whether anyone listens.
namespace MphRead;

public static class GameEvents
{
    /// <summary>Set while anything listens: the engine raises events only then.</summary>
    public static bool Any;
    /// <summary>Set while anything wants the "tick" event each frame.</summary>
    public static bool Tick;
    public static Action<string, object[]>? Listener;
    public static Action<string, object[]>? LogListener;
    /// <summary>Told of each level message: the message, sender id, target id (-1 for none) and its two params.</summary>
    public static Action<Message, int, int, object?, object?>? Messages;

    public static void Raise(string name, params object[] args)
    {
        LogListener?.Invoke(name, args);
        Listener?.Invoke(name, args);
    }
}
