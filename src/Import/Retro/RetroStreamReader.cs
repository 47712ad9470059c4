namespace MphRecomp.Import.Retro;

/// <summary>One playing position in an RS03 stream: interleaved frames, back to the loop start at
/// the loop end, or finished at the last sample.</summary>
public sealed class RetroStreamReader
{
    private readonly RetroStream _s;

    internal RetroStreamReader(RetroStream s) => _s = s;

    public long Position { get; private set; }

    public bool Finished { get; private set; }

    public void Restart() { Position = 0; Finished = false; }

    public int Read(Span<short> destination, int frames)
    {
        int end = _s.Loops ? _s.LoopEnd : _s.SampleCount, written = 0;
        while (written < frames)
        {
            if (Position >= end)
            {
                if (!_s.Loops) { Finished = true; break; }
                Position = _s.LoopStart;
            }
            for (int c = 0; c < _s.Channels; c++)
                destination[written * _s.Channels + c] = _s.Pcm[c][Position];
            written++;
            Position++;
        }
        if (!_s.Loops && Position >= end) Finished = true;
        return written;
    }
}
