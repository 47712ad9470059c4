namespace MphRecomp.Online;

/// <summary>
/// The fixed chat vocabulary, by wire index.
/// </summary>
public static class ChatPresets
{
    /// <summary>Index 0..N-1 in display order.</summary>
    public static readonly string[] All =
    {
        "GG", "Nice shot!", "Well played!", "Rematch?", "One more!", "Ready!", "Wait for me",
        "Thanks!", "Sorry!", "Pick an arena", "Good luck!", "Hello!", "Follow me", "Watch out!", "Oops", "I'm back", "Need a break", "Help!",
    };

    /// <summary>
    /// The index travels on the wire, so reordering All changes what already-sent indexes show;
    /// append only.
    /// </summary>
    public static bool Valid(int index) => index >= 0 && index < All.Length;

    /// <summary>
    /// Out-of-range indexes give "" rather than throwing.
    /// </summary>
    public static string Text(int index) => Valid(index) ? All[index] : "";

    /// <summary>The eight slots of the wheel, as indexes into All.</summary>
    public static readonly int[] Wheel = { 0, 1, 3, 4, 11, 13, 7, 8 };
}
