using System;
using System.Collections.Generic;
using System.IO;

namespace MphRecomp.Import.Retro3;

// Sound definition: a weighted entry list plus flags (bit 0 loops). Each entry names its clip
// (the sound asset, the tail of its unique id), its weight, index and first parameter.
public sealed class Caud3
{
    public string Name = "";
    public uint Flags;
    public bool Loops => (Flags & 1) != 0;
    public readonly List<(ulong Clip, float Weight, int Index, int Parm0)> Entries = new();

    public static Caud3 Load(byte[] b)
    {
        if (System.Text.Encoding.Latin1.GetString(b, 0, 4) != "CAUD")
            throw new InvalidDataException("not a Corruption sound (CAUD)");
        var c = new Caud3();
        int o = 8;
        c.Name = Be.CString(b, o, out int n); o = n + 1;
        uint assets = Be.U32(b, o); o += 4;
        for (uint i = 0; i < assets; i++) { Be.CString(b, o, out n); o = n + 1; } // event names
        o += 16;
        c.Flags = Be.U32(b, o);                 // loop flag
        uint count = Be.U32(b, o + 4); o += 8;
        for (uint i = 0; i < count; i++)
        {
            int size = (int)Be.U32(b, o);
            int p = o + 4;
            // The weight sits at offset 28, so an entry needs at least 32 bytes. The index and
            // first parameter need 44 bytes and read as 0 in shorter entries.
            if (size < 32 || p + size > b.Length) throw new InvalidDataException(
                $"CAUD {c.Name}: entry {i} runs past the file");
            c.Entries.Add((Retro.Part.U64(b, p), Be.F32(b, p + 28),
                size >= 44 ? (int)Be.U32(b, p + 36) : 0,
                size >= 44 ? (int)Be.U32(b, p + 40) : 0));
            // Advancing by the declared size skips any extra bytes in an entry. An entry at 100
            // with size 44 puts the next one at 148.
            o = p + size;
        }
        return c;
    }

    /// <summary>
    /// A clip (CSMP): the magic, a version, then chunks (tag, size) until DATA, which holds a
    /// standard 0x60-byte DSP header and one channel of DSP ADPCM frames. Gives the samples,
    /// the rate, whether it loops and the header's gain, the multiplier the source plays at.
    /// </summary>
    public static (short[] Samples, int Rate, bool Loops, int Mult) Decode(byte[] b)
    {
        if (System.Text.Encoding.Latin1.GetString(b, 0, 4) != "CSMP")
            throw new InvalidDataException("not a Corruption sound clip (CSMP)");
        int o = 8;
        while (o + 8 <= b.Length && System.Text.Encoding.Latin1.GetString(b, o, 4) != "DATA") o += 8 + (int)Be.U32(b, o + 4);
        if (o + 8 + 0x60 > b.Length) throw new InvalidDataException("CSMP: no DATA chunk with a DSP header");
        o += 8;
        int count = Be.I32(b, o);
        if (count < 0 || o + 0x60 + (count + 13L) / 14 * 8 > b.Length)
            throw new InvalidDataException($"CSMP: {count} samples run past the file");
        var coefs = new short[16];
        for (int i = 0; i < 16; i++) coefs[i] = Be.I16(b, o + 0x1C + 2 * i);
        var pcm = new short[count];
        var st = new Retro.DspAdpcm.ChannelState();
        Span<short> frame = stackalloc short[14];
        for (int n = 0; n < count; n += 14)
        {
            Retro.DspAdpcm.DecodeFrame(b.AsSpan(o + 0x60 + n / 14 * 8, 8), coefs, ref st, frame);
            frame[..Math.Min(14, count - n)].CopyTo(pcm.AsSpan(n));
        }
        return (pcm, Be.I32(b, o + 8), Be.U16(b, o + 0xC) != 0, Be.U16(b, o + 0x3C));
    }
}
