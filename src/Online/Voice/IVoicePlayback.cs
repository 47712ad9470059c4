namespace MphRecomp.Online.Voice;

/// <summary>The speakers voice plays on, at 16 kHz mono.</summary>
public interface IVoicePlayback : IDisposable
{
    /// <summary>Plays the first <paramref name="count"/> samples; blocks while the device's ring is full.</summary>
    void Write(short[] pcm, int count);
}
