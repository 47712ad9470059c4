/*
 * Presents an RS03 container's RetroStream as a music stream. Every property and reader call
 * forwards to the RetroStream or its reader.
 */
using MphRecomp.Import;
using MphRecomp.Import.Retro;

namespace MphRecomp.PrimeMusic;

/// <summary>A music track from an RS03 container, read through its RetroStream.</summary>
public sealed class Rs03Music : IMusicStream
{
    public readonly RetroStream Stream;

    public Rs03Music(RetroStream stream) => Stream = stream;

    public int Channels => Stream.Channels;

    public int SampleRate => Stream.SampleRate;

    public int SampleCount => Stream.SampleCount;

    public bool Loops => Stream.Loops;

    public int LoopStart => Stream.LoopStart;

    public int LoopEnd => Stream.LoopEnd;

    /// <summary>
    /// Each call wraps a fresh reader from the RetroStream.
    /// </summary>
    public IMusicReader OpenReader() => new Reader(Stream.OpenReader());

    private sealed class Reader : IMusicReader
    {
        private readonly RetroStreamReader _r;

        public Reader(RetroStreamReader r) => _r = r;

        public long Position => _r.Position;

        public bool Finished => _r.Finished;

        public void Restart() => _r.Restart();

        public int Read(Span<short> destination, int frames) => _r.Read(destination, frames);
    }
}
