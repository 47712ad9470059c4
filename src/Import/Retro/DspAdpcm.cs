namespace MphRecomp.Import.Retro;

// GameCube DSP ADPCM: eight-byte frames of fourteen samples. The header byte picks one of eight
// coefficient pairs (bits 4-6) and a shift (low nibble); each 4-bit delta is added to the
// prediction from the two samples before it.
public static class DspAdpcm
{
    /// <summary>A channel's decoder history: the last two samples, and the last one as a sample.</summary>
    public struct ChannelState
    {
        public int Hist1, Hist2;
        public short Held;
    }

    /// <summary>Decodes one frame into fourteen samples; the state carries on to the next frame.</summary>
    public static void DecodeFrame(ReadOnlySpan<byte> frame, ReadOnlySpan<short> coefs, ref ChannelState st, Span<short> output)
    {
        int pair = frame[0] >> 4 & 7;
        int shift = frame[0] & 0xF;
        int c1 = coefs[2 * pair], c2 = coefs[2 * pair + 1];
        for (int i = 0; i < 14; i++)
        {
            int nibble = (i & 1) == 0 ? frame[1 + i / 2] >> 4 : frame[1 + i / 2] & 0xF;
            // The nibble is signed: 8..15 are -8..-1.
            int delta = nibble >= 8 ? nibble - 16 : nibble;
            long s = ((long)delta << shift << 11) + 1024 + (long)c1 * st.Hist1 + (long)c2 * st.Hist2 >> 11;
            output[i] = (short)Math.Clamp(s, short.MinValue, short.MaxValue);
            st.Hist2 = st.Hist1;
            st.Hist1 = output[i];
        }
        st.Held = (short)st.Hist1;
    }
}
