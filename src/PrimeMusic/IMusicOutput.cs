namespace MphRecomp.PrimeMusic;

/// <summary>Where a music track plays: the sound output pulls the stream's PCM from a reader of its own.</summary>
public interface IMusicOutput
{
    /// <summary>Plays the stream in place of what is playing, at the gain, fading in over fadeIn seconds, from
    /// startAt seconds into the track after delay seconds of silence; with loop, the track starts over at its end.</summary>
    void Start(IMusicStream stream, float gain, float fadeIn, float startAt, float delay, bool loop);

    /// <summary>Fades what is playing out over fadeTime seconds (0: at once) and stops it.</summary>
    void Stop(float fadeTime);
}
