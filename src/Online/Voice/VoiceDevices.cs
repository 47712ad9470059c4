namespace MphRecomp.Online.Voice;

/// <summary>
/// The platform's microphone and speakers, and where voice writes its log — all set by
/// the host.
/// </summary>
public static class VoiceDevices
{
    /// <summary>
    /// Makes a microphone; it may answer null where the platform has none.
    /// </summary>
    public static Func<IVoiceCapture>? Capture { get; set; }

    /// <summary>
    /// May be left null; the playback loop then paces itself by the clock.
    /// </summary>
    public static Func<IVoicePlayback>? Playback { get; set; }

    /// <summary>
    /// Whether the output is the built-in loudspeaker.
    /// </summary>
    public static Func<bool>? OnLoudspeaker { get; set; }

    public static Action<string>? Log { get; set; }

    /// <summary>
    /// Nothing is written while Log is unset.
    /// </summary>
    internal static void Write(string line) => Log?.Invoke(line);
}
