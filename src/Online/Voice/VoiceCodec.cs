namespace MphRecomp.Online.Voice;

/// <summary>
/// Encode of a voice frame with Opus: 16 kHz mono at 16 kbps, variable bit rate, with
/// in-band forward error correction planned for 10% loss.
/// </summary>
public sealed class VoiceEncoder
{
    /// <summary>
    /// 16,000 samples a second × 20 ms = 320 samples a frame.
    /// </summary>
    private const int SampleRate = 16000;
    private const int FrameSamples = 320;

    private readonly Concentus.IOpusEncoder _enc;

    public VoiceEncoder()
    {
        // The static flag is set before each codec is made, so both ends use the managed Concentus
        // codec.
        Concentus.OpusCodecFactory.AttemptToUseNativeLibrary = false; // managed in-tree (Concentus)
        _enc = Concentus.OpusCodecFactory.CreateEncoder(
            SampleRate, 1, Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
        _enc.Bitrate = 16000;
        _enc.Complexity = 5;
        _enc.UseVBR = true;
        _enc.UseInbandFEC = true;
        // Tells the encoder how much loss to spend its error-correction bits against.
        _enc.PacketLossPercent = 10;
        _enc.UseDTX = false;                 // silence costs a frame and keeps the room's clock steady
        _enc.SignalType = Concentus.Enums.OpusSignal.OPUS_SIGNAL_VOICE;
    }

    /// <summary>
    /// One 320-sample frame into <paramref name="output"/>. Returns bytes written.
    /// </summary>
    public int Encode(short[] pcm, Span<byte> output) =>
        _enc.Encode(pcm, FrameSamples, output, output.Length);

    /// <summary>New speaker, fresh state — do it at the start of every local line.</summary>
    public void Reset() => _enc.ResetState();
}

public sealed class VoiceDecoder
{
    private const int SampleRate = 16000;
    private const int FrameSamples = 320;

    private readonly Concentus.IOpusDecoder _dec;

    public VoiceDecoder()
    {
        Concentus.OpusCodecFactory.AttemptToUseNativeLibrary = false;
        _dec = Concentus.OpusCodecFactory.CreateDecoder(SampleRate, 1);
    }

    /// <summary>
    /// One frame of PCM, or a concealment frame — the player does not need the wire to say which.
    /// <para>A frame that will not parse gets concealment rather than silence.</para>
    /// <paramref name="fec"/> decodes the in-band forward error correction the sender's codec
    /// packed into this packet, carrying the frame before it.</summary>
    public int Decode(ReadOnlySpan<byte> data, short[] pcm, bool fec = false)
    {
        // Under 2 bytes is treated like a frame that won't parse.
        if (data.Length < 2)
        {
            return Conceal(pcm);
        }
        try
        {
            // With fec true, the redundancy in this packet rebuilds the frame that came before it.
            return _dec.Decode(data, pcm, FrameSamples, fec);
        }
        catch (Concentus.OpusException)
        {
            return Conceal(pcm);
        }
    }

    /// <summary>What the codec makes up from its own state; silence if even that fails.</summary>
    public int Conceal(short[] pcm)
    {
        try
        {
            // Empty data asks the codec to conceal from its own state.
            return _dec.Decode(default, pcm, FrameSamples, false);
        }
        catch (Concentus.OpusException)
        {
            Array.Clear(pcm);
            // Silence still counts as a full frame, so the mix and the clock carry on.
            return FrameSamples;
        }
    }

    public void Reset() => _dec.ResetState();
}
