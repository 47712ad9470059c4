using System.Buffers.Binary;

namespace MphRecomp.PrimeMusic;

/// <summary>
/// Music in Nintendo's GameCube ADPCM format, from standard <c>.dsp</c> files (one per channel) or
/// from an FSB3 bank's GameCube ADPCM sample, whose channels interleave in two-byte units.
///
/// Blocks of eight bytes hold fourteen samples: a header byte selecting a coefficient pair and a
/// shift, then fourteen signed 4-bit deltas, each added to a prediction from the previous two
/// samples.
/// </summary>
public sealed class DspMusic : IMusicStream
{
    private const int HeaderSize = 0x60;

    /// <summary>
    /// For .dsp this is the whole file, header included. For FSB3 it is only this channel's
    /// de-interleaved data.
    /// </summary>
    private readonly byte[][] _frames;   // per channel, the frame range of the file
    private readonly int[] _offsets;     // per channel, where frame zero starts in the file
    private readonly short[][] _coefs;   // per channel, eight coefficient pairs

    public int Channels { get; }
    public int SampleRate { get; }
    public int SampleCount { get; }
    public bool Loops { get; }
    public int LoopStart { get; }
    public int LoopEnd { get; }

    private DspMusic(byte[][] frames, int[] offsets, short[][] coefs,
        int rate, int samples, bool loops, int loopStart, int loopEnd)
    {
        _frames = frames; _offsets = offsets; _coefs = coefs;
        Channels = frames.Length;
        SampleRate = rate;
        // Never more samples than every channel's frames hold.
        int limit = int.MaxValue;
        for (int i = 0; i < Channels; i++)
            limit = Math.Min(limit, (frames[i].Length - offsets[i]) / 8 * 14);
        SampleCount = Math.Min(samples, limit);
        if (SampleCount < 1) throw new InvalidDataException("the track holds no samples");
        LoopStart = 0;
        LoopEnd = SampleCount;
        loopEnd = Math.Min(loopEnd, SampleCount);
        // A loop that starts outside the track, or is empty after clamping, makes the track play
        // once instead.
        if (loops && loopStart >= 0 && loopStart < loopEnd)
        {
            Loops = true;
            LoopStart = loopStart;
            LoopEnd = loopEnd;
        }
    }

    /// <summary>A standard <c>.dsp</c>: 96 byte header, then whole ADPCM frames with no padding.</summary>
    public static bool IsDsp(ReadOnlySpan<byte> file) => file.Length >= HeaderSize
        && U32(file, 0x08) is >= 4000 and <= 96000 && U16(file, 0x0E) == 0   // rate, format
        && U32(file, 0x04) >= U32(file, 0x00);                                // nibbles cover the samples

    public static DspMusic FromDsp(params byte[][] files)
    {
        if (files.Length is < 1 or > 2) throw new ArgumentException("one or two DSP files", nameof(files));
        var coefs = new short[files.Length][];
        // bytes takes the smallest count at 0x00 over the files and is passed as the sample count.
        var bytes = int.MaxValue;
        int rate = 0;
        bool loops = true;
        int loopStart = 0, loopEnd = int.MaxValue;
        for (int j = 0; j < files.Length; j++)
        {
            var file = files[j];
            if (!IsDsp(file)) throw new InvalidDataException("not a standard DSP file");
            int rate0 = (int)U32(file, 0x08);
            if (j > 0 && rate0 != rate) throw new InvalidDataException("the channels' rates differ");
            rate = rate0;
            bytes = Math.Min(bytes, (int)U32(file, 0x00));
            coefs[j] = Coefs(file, 0x1C);
            bool loops0 = U16(file, 0x0C) != 0;
            // Looping needs every channel to loop, and the range is their overlap, from the latest
            // start to the earliest end.
            loops &= loops0;
            // The header's end address is that of the last looped sample; the +1 makes LoopEnd
            // exclusive.
            if (loops0)
            {
                loopStart = Math.Max(loopStart, NibbleToSample(U32(file, 0x10)));
                loopEnd = Math.Min(loopEnd, NibbleToSample(U32(file, 0x14)) + 1);
            }
        }
        var offsets = new int[files.Length];
        // The frames are whole files here, so frame zero starts after the 96-byte header.
        Array.Fill(offsets, HeaderSize);
        return new DspMusic(files, offsets, coefs, rate, bytes, loops, loopStart, loopEnd);
    }

    /// <summary>A nibble address to a sample index: each sixteen nibbles hold two header nibbles
    /// and fourteen samples.</summary>
    private static int NibbleToSample(uint nibble) => (int)(nibble / 16 * 14 + Math.Max(0, (int)(nibble % 16) - 2));

    /// <summary>An FSB3 bank: the magic <c>FSB3</c> and room for its first sample header.</summary>
    public static bool IsFsb3(ReadOnlySpan<byte> file) =>
        file.Length >= 0x68 && file[0] == 'F' && file[1] == 'S' && file[2] == 'B' && file[3] == '3';

    public static DspMusic FromFsb3(byte[] file)
    {
        if (!IsFsb3(file)) throw new InvalidDataException("not an FSB3 file");
        int headersSize = (int)L32(file, 0x08);
        int dataSize = (int)L32(file, 0x0C);
        if (L32(file, 0x04) < 1) throw new InvalidDataException("the FSB3 file holds no sample");
        uint mode = L32(file, 0x48);
        if ((mode & 0x02000000) == 0)
            throw new InvalidDataException($"FSB3 sample mode {mode:x8} isn't GameCube ADPCM");
        int channels = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(0x56));
        if (channels is < 1 or > 2) throw new InvalidDataException($"FSB3 sample with {channels} channels");
        if (BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(0x18)) < 0x50 + 0x2E * channels)
            throw new InvalidDataException("FSB3 sample header too short for its ADPCM blocks");
        int sampleCount = (int)L32(file, 0x38);
        int length = (int)L32(file, 0x3C);
        int rate = (int)L32(file, 0x4C);
        // Sample data follows the 24-byte main header and the sample headers.
        int start = 24 + headersSize;
        // The length is clamped to the declared data size and to the bytes left in the file.
        length = Math.Min(Math.Min(length, dataSize), file.Length - start);
        var frames = new byte[channels][];
        var coefs = new short[channels][];
        for (int c = 0; c < channels; c++)
        {
            coefs[c] = Coefs(file, 0x68 + c * 0x2E);
            if (channels == 1)
                frames[c] = file.AsSpan(start, length).ToArray();
            else
            {
                // Channels interleave in two-byte units.
                int count = length / channels;
                var bytes = new byte[count];
                // With two channels, channel 0 takes input bytes 0,1 then 4,5, and channel 1 takes
                // 2,3 then 6,7.
                for (int i = 0; i < count; i++)
                    bytes[i] = file[start + (i / 2) * 2 * channels + c * 2 + (i & 1)];
                frames[c] = bytes;
            }
        }
        bool loops = (mode & 2) != 0;
        int loopStart = (int)L32(file, 0x40);
        int loopEnd = (int)L32(file, 0x44) + 1;
        // FSB3 frames hold only sample data, so every offset is zero.
        return new DspMusic(frames, new int[channels], coefs, rate, sampleCount, loops, loopStart, loopEnd);
    }

    /// <summary>A fresh reader, positioned on the first sample.</summary>
    public IMusicReader OpenReader() => new Reader(this);

    private static short[] Coefs(ReadOnlySpan<byte> f, int at)
    {
        var coefs = new short[16];
        // Coefficients are big-endian even inside the little-endian FSB3 header.
        for (int i = 0; i < 16; i++) coefs[i] = BinaryPrimitives.ReadInt16BigEndian(f[(at + 2 * i)..]);
        return coefs;
    }

    private static uint U32(ReadOnlySpan<byte> f, int at) => BinaryPrimitives.ReadUInt32BigEndian(f[at..]);
    private static ushort U16(ReadOnlySpan<byte> f, int at) => BinaryPrimitives.ReadUInt16BigEndian(f[at..]);
    private static uint L32(ReadOnlySpan<byte> f, int at) => BinaryPrimitives.ReadUInt32LittleEndian(f[at..]);

    /// <summary>Decodes samples <paramref name="from"/>..<paramref name="to"/> (exclusive) of one
    /// frame into <paramref name="output"/>. The history ends holding the last two decoded samples.</summary>
    private static void Decode(
        ReadOnlySpan<byte> frame, short[] coefs, ref int hist1, ref int hist2,
        Span<short> output, int from, int to)
    {
        byte header = frame[0];
        // Bits 4-6 pick one of the eight pairs, and the low nibble plus 11 is the shift.
        int coef = header >> 4 & 7;
        int shift = (header & 0xF) + 11;
        long c1 = coefs[2 * coef], c2 = coefs[2 * coef + 1];
        long h1 = hist1, h2 = hist2;
        for (int i = from; i < to; i++)
        {
            int nibble = frame[1 + i / 2];
            // XOR 8 then minus 8 sign-extends the nibble: 0xF becomes -1, while 0x7 stays 7.
            int delta = ((i & 1) == 0 ? nibble >> 4 : nibble & 0xF) ^ 8;
            // Shift binds looser than +, so the whole sum is shifted. The 1024 rounds the 11-bit
            // fixed-point result.
            long s = ((long)(delta - 8) << shift) + 1024 + c1 * h1 + c2 * h2 >> 11;
            s = Math.Clamp(s, short.MinValue, short.MaxValue);
            output[i] = (short)s;
            h2 = h1;
            h1 = s;
        }
        hist1 = (int)h1;
        hist2 = (int)h2;
    }

    /// <summary>Decodes one 14-sample frame at a time; at the loop end it jumps back to the loop
    /// start with the history latched when the loop's frame was first decoded.</summary>
    private sealed class Reader : IMusicReader
    {
        private const int N = 14;
        private readonly DspMusic _m;
        private readonly int[] _h1, _h2;      // per channel, the last two decoded samples
        private readonly int[] _loopH1, _loopH2;  // ditto, latched when the loop frame is decoded
        private readonly short[] _decoded;        // the current frame, channel-major 14 samples each
        private long _position;
        private long _decodedFrame = -1;
        private bool _haveLoop;
        private bool _finished;
        private bool _jumped;   // just moved to the loop point: decode from there, not from the frame's start

        public Reader(DspMusic m)
        {
            _m = m;
            int c = m.Channels;
            _h1 = new int[c]; _h2 = new int[c]; _loopH1 = new int[c]; _loopH2 = new int[c];
            _decoded = new short[N * c];
        }

        public long Position => _position;
        public bool Finished => _finished;
        /// <summary>
        /// The latched loop history and _haveLoop survive, because they depend on the track, not
        /// the position.
        /// </summary>
        public void Restart() { _position = 0; _decodedFrame = -1; _finished = false; Array.Clear(_h1); Array.Clear(_h2); }

        public int Read(Span<short> destination, int frames)
        {
            var channels = _m.Channels;
            if (destination.Length < (long)frames * channels) throw new ArgumentException("destination too small", nameof(destination));
            // When looping, samples from LoopEnd on are never played.
            long end = _m.Loops ? _m.LoopEnd : _m.SampleCount;   // exclusive
            int written = 0;
            while (written < frames)
            {
                if (_position >= end)
                {
                    if (!_m.Loops) { _finished = true; break; }
                    Jump();
                }
                long frame = _position / N;
                int at = (int)(_position - frame * N);
                if (frame != _decodedFrame) DecodeAt(frame, at);
                // Reading stops at the frame's end, the track end or the request. For example, end
                // 30 with frame 2 at offset 0 gives 2 samples.
                int n = Math.Min((int)Math.Min(N, end - frame * N) - at, frames - written);
                for (int s = 0; s < n; s++)
                    for (int c = 0; c < channels; c++)
                        destination[(written + s) * channels + c] = _decoded[c * N + at + s];
                written += n;
                _position += n;
            }
            // Also set when a request ends exactly on the last sample, not only on the next call.
            if (!_m.Loops && _position >= end) _finished = true;
            return written;
        }

        private void Jump()
        {
            _position = _m.LoopStart;
            _decodedFrame = -1;
            // The history latched at the loop start lets decoding begin mid-frame without decoding
            // the samples before it.
            for (int c = 0; c < _m.Channels; c++) { _h1[c] = _loopH1[c]; _h2[c] = _loopH2[c]; }
            _jumped = true;
        }

        private void DecodeAt(long frame, int within)
        {
            // Only a jump lands mid-frame. Every other decode starts at offset zero.
            int from = _jumped ? within : 0;
            _jumped = false;
            long start = frame * N;
            long loop = _m.LoopStart;
            // The history is latched once, the first time the frame holding LoopStart decodes.
            // Reading from zero passes through that frame before reaching LoopEnd.
            bool snap = _m.Loops && !_haveLoop && loop >= start && loop < start + N;
            for (int c = 0; c < _m.Channels; c++)
            {
                int h1 = _h1[c], h2 = _h2[c];
                var block = _m._frames[c].AsSpan(_m._offsets[c] + (int)(frame * 8), 8);
                var dest = _decoded.AsSpan(c * N, N);
                if (snap)
                {
                    int pre = (int)(loop - start);
                    // pre counts the samples of this frame before the loop start. The latched
                    // history is the two samples just before it.
                    if (pre == 0) { _loopH1[c] = h1; _loopH2[c] = h2; }
                    Decode(block, _m._coefs[c], ref h1, ref h2, dest, from, N);
                    // With pre 1, the sample before dest[0] is the previous frame's last one,
                    // still held in _h1.
                    if (pre == 1) { _loopH1[c] = dest[0]; _loopH2[c] = _h1[c]; }
                    else if (pre >= 2) { _loopH1[c] = dest[pre - 1]; _loopH2[c] = dest[pre - 2]; }
                }
                else
                {
                    Decode(block, _m._coefs[c], ref h1, ref h2, dest, from, N);
                }
                _h1[c] = h1; _h2[c] = h2;
            }
            if (snap) _haveLoop = true;
            _decodedFrame = frame;
        }
    }
}
