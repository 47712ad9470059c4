/*
 * Plays an RSF file by running one G.721 decoder per channel over the file's halves. Readers share
 * the file bytes but hold their own position and decoder state.
 */
using System.IO;
using MphRecomp.Import;

namespace MphRecomp.PrimeMusic;

/// <summary>A music track from an RSF file: stereo 4-bit G.721 codes, the left channel in the file's first half and
/// the right in its second, looping the whole file or playing once.</summary>
public sealed class RsfMusic : IMusicStream
{
    public const int Rate = 32000;

    private readonly byte[] _file;
    private readonly int _half;

    public RsfMusic(byte[] file, bool loops)
    {
        // Files under four bytes are rejected.
        if (file.Length < 4) throw new InvalidDataException("RSF file too short");

        _file = file;
        // Each half holds one channel with two codes per byte, so a 1025-byte file has a half of
        // 512 and 1024 frames. An odd file's last byte is never read.
        _half = file.Length / 2;
        SampleCount = _half * 2;
        Loops = loops;
        LoopEnd = SampleCount;
    }

    public int Channels => 2;

    public int SampleRate => Rate;

    public int SampleCount { get; }

    public bool Loops { get; }
    public int LoopStart => 0;
    public int LoopEnd { get; }

    public IMusicReader OpenReader() => new Reader(this);

    private sealed class Reader : IMusicReader
    {
        private readonly RsfMusic _m;
        private long _position;
        private bool _finished;
        private G721 _left = new(), _right = new();

        public Reader(RsfMusic m) => _m = m;

        public long Position => _position;

        public bool Finished => _finished;

        public void Restart()
        {
            _position = 0;
            _finished = false;
            _left = new G721();
            _right = new G721();
        }

        public int Read(Span<short> destination, int frames)
        {
            // Output is interleaved stereo, so it needs two shorts per frame.
            if (destination.Length < frames * 2L) throw new ArgumentException("destination too small", nameof(destination));

            int wrote = 0;
            while (wrote < frames)
            {
                if (_position >= _m.SampleCount)
                {
                    if (!_m.Loops)
                    {
                        _finished = true;
                        break;
                    }
                    // Restart also renews both decoders, so each loop decodes exactly like the
                    // first pass.
                    Restart();
                }
                // The low nibble of each byte plays before the high one, and Decode keeps only the
                // low four bits of what it is given.
                int byteIdx = (int)(_position >> 1);
                int shift = (int)(_position & 1) * 4;
                destination[wrote * 2] = _left.Decode(_m._file[byteIdx] >> shift);
                destination[wrote * 2 + 1] = _right.Decode(_m._file[_m._half + byteIdx] >> shift);
                ++wrote;
                ++_position;
            }
            // Once the non-looping tail is fully played, finish on the spot.
            if (!_m.Loops && _position >= _m.SampleCount) _finished = true;
            return wrote;
        }
    }
}
