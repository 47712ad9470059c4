namespace MphRecomp.Online.Voice;

/// <summary>A microphone: once started, it hands over one frame of 320 samples (16 kHz mono, 20 ms) at a time.</summary>
public interface IVoiceCapture : IDisposable
{
    bool Running { get; }

    /// <summary>Why the last <see cref="Start"/> failed.</summary>
    string? Error { get; }

    /// <summary>False when the device wouldn't start, with <see cref="Error"/> saying why.</summary>
    bool Start(Action<short[]> onFrame);

    void Stop();
}
