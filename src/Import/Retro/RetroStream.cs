namespace MphRecomp.Import.Retro;

// An RS03 music stream: a 0x60-byte header, then DSP ADPCM data whose channels interleave in
// blocks of 0x8F00 bytes (the last block of each channel shorter, the rest split evenly).
//   0x00 "RS\0\3"   0x04 channels   0x08 samples   0x0C rate   0x14 loop flag (16 bits)
//   0x18 loop start, 0x1C loop end (nibble addresses)   0x20 16 coefficients per channel, 0x20 apart
public sealed class RetroStream
{
    private const int HeaderSize = 0x60, Block = 0x8F00;

    public readonly int Channels, SampleRate, SampleCount, LoopStart, LoopEnd;
    public readonly bool Loops;
    internal readonly short[][] Pcm;

    public static bool IsRetroStream(byte[] b) =>
        b.Length >= HeaderSize && Be.U32(b, 0) == 0x5253_0003 && Be.U32(b, 4) is 1 or 2;

    public RetroStream(byte[] b)
    {
        if (!IsRetroStream(b)) throw new InvalidDataException("not an RS03 stream");
        Channels = (int)Be.U32(b, 4);
        SampleCount = Be.I32(b, 8);
        SampleRate = Be.I32(b, 0xC);
        int data = b.Length - HeaderSize;
        if (SampleCount < 0 || (long)(SampleCount + 13) / 14 * 8 * Channels > data)
            throw new InvalidDataException($"RS03: {SampleCount} samples in {data} bytes of data");
        Pcm = new short[Channels][];
        // The last round of blocks is split evenly between the channels.
        int whole = data / (Block * Channels), last = data % (Block * Channels) / Channels;
        Span<short> frame = stackalloc short[14];
        for (int c = 0; c < Channels; c++)
        {
            var bytes = new byte[whole * Block + last];
            for (int k = 0; k <= whole; k++)
                b.AsSpan(HeaderSize + k * Block * Channels + c * (k < whole ? Block : last), k < whole ? Block : last)
                    .CopyTo(bytes.AsSpan(k * Block));
            var coefs = new short[16];
            for (int i = 0; i < 16; i++) coefs[i] = Be.I16(b, 0x20 + 0x20 * c + 2 * i);
            var pcm = Pcm[c] = new short[SampleCount];
            var st = new DspAdpcm.ChannelState();
            for (int n = 0; n < SampleCount; n += 14)
            {
                DspAdpcm.DecodeFrame(bytes.AsSpan(n / 14 * 8, 8), coefs, ref st, frame);
                frame[..Math.Min(14, SampleCount - n)].CopyTo(pcm.AsSpan(n));
            }
        }
        // The end address is that of the last looped sample; the +1 makes LoopEnd exclusive.
        LoopEnd = SampleCount;
        int start = Sample(Be.U32(b, 0x18)), end = Math.Min(Sample(Be.U32(b, 0x1C)) + 1, SampleCount);
        if (Be.U16(b, 0x14) != 0 && start < end) (Loops, LoopStart, LoopEnd) = (true, start, end);
    }

    /// <summary>A nibble address to a sample: sixteen nibbles hold two header nibbles and fourteen samples.</summary>
    private static int Sample(uint nibble) => (int)(nibble / 16 * 14 + Math.Max(0, (int)(nibble % 16) - 2));

    public RetroStreamReader OpenReader() => new(this);
}
