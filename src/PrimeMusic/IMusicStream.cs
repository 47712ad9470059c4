namespace MphRecomp.PrimeMusic;

/// <summary>A decoded music track: its format, its length and loop in frames, and readers that play it as PCM.</summary>
public interface IMusicStream
{
    int Channels { get; }
    int SampleRate { get; }
    int SampleCount { get; }
    bool Loops { get; }
    int LoopStart { get; }
    int LoopEnd { get; }
    IMusicReader OpenReader();
}

/// <summary>One playing position in a track: Read fills interleaved 16-bit frames and returns how many it wrote.</summary>
public interface IMusicReader
{
    long Position { get; }
    bool Finished { get; }
    void Restart();
    int Read(Span<short> destination, int frames);
}
