/*
 * Reads a sound group's container into sound entries, macro byte strings and sample headers, then
 * plays one sound's macro into 16-bit PCM. Parse picks one of two layouts by the first 32-bit word
 * and slices four blobs from it: sequences, macros, a sample table and raw sample data. Pcm
 * decodes a sample's ADPCM frames from the sample data kept by Parse and caches the result by
 * sample id. Render walks a macro eight bytes at a time and passes one Voice struct by ref to
 * Need, Produce, Ticks and Env, which share its position, envelope and output list.
 */
#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace MphRecomp.Import.Retro
{
    using System;
    using System.Collections.Generic;

    public sealed class Agsc
    {
        /// <summary>
        /// Caps rendered length: the first sample started sets max = 10 × its rate, so a 32000 Hz
        /// sample allows 320000 output values.
        /// </summary>
        private const float MaxSeconds = 10f;
        public string Group = "";
        public readonly Dictionary<ushort, Sfx> Sounds = new();
        public readonly Dictionary<ushort, byte[]> Macros = new();
        public readonly Dictionary<ushort, Sample> Samples = new();

        /// <summary>
        /// Raw sample data; Pcm reads eight-byte frames from it starting at Sample.Offset.
        /// </summary>
        private byte[] _samp = Array.Empty<byte>();
        /// <summary>
        /// Decoded PCM keyed by sample id; the cached array itself is returned, so a caller that
        /// changes it changes later renders too.
        /// </summary>
        private readonly Dictionary<ushort, short[]> _pcm = new();

        public static Agsc Parse(byte[] b)
        {
            var g = new Agsc();
            var blob = new byte[4][];
            byte[] mcro, seq, tbl;
            // A first word of 1 selects the versioned layout; anything else is read as the
            // name-prefixed layout.
            if (Be.U32(b, 0) == 1u)
            {
                // Versioned container: group name at 4, then four blob sizes and the blobs.
                g.Group = Be.CString(b, 4, out int nameEnd);
                // The four sizes sit two bytes past nameEnd + 1, and the blobs follow the sixteen
                // bytes of sizes back to back.
                int wid = nameEnd + 1 + 2;
                int at = wid + 16;
                for (int i = 0; i < 4; i++)
                {
                    int size = (int)Be.U32(b, wid + 4 * i);
                    blob[i] = Be.Slice(b, at, size);
                    at += size;
                }
                // Here the blob order is macros, sequences, table, samples.
                mcro = blob[0];
                seq = blob[1];
                tbl = blob[2];
                g._samp = blob[3];
            }
            else
            {
                // Otherwise two names, then four size-prefixed blobs; samples come before the table.
                Be.CString(b, 0, out int end);
                // The first name is read only to find where the group name starts.
                g.Group = Be.CString(b, end + 1, out end);
                int p = end + 1;
                for (int i = 0; i < 4; i++)
                {
                    int size = (int)Be.U32(b, p);
                    blob[i] = Be.Slice(b, p + 4, size);
                    p += 4 + size;
                }
                mcro = blob[0];
                seq = blob[1];
                tbl = blob[3];
                g._samp = blob[2];
            }

            // Each entry links to the next by byte offset; 0xffffffff ends. Kind 1 holds the sound table.
            for (int p = 0; p + 8 <= seq.Length;)
            {
                // The link is an offset from the start of seq, not from this entry.
                uint seqPos = Be.U32(seq, p);
                if (seqPos == 0xffffffff) break;
                // Kind sits at +6 and the table offset at +28, so a kind-1 entry is read only if
                // 32 bytes are present.
                if (Be.U16(seq, p + 6) == 1 && p + 32 <= seq.Length)
                {
                    int cmds = (int)Be.U32(seq, p + 28);
                    // The stated count is cut to the records that fit: with seq 100 bytes long and
                    // cmds 40, at most (100 − 40 − 4) / 10 = 6 records are read; an offset out of
                    // range gives none.
                    int count = cmds >= 0 && cmds <= seq.Length - 4
                        ? Math.Min(Be.U16(seq, cmds), (seq.Length - cmds - 4) / 10)
                        : 0;
                    for (int i = 0; i < count; i++)
                    {
                        // Ten-byte records after a four-byte header: id, macro id, then five
                        // single bytes; the tenth byte is not read.
                        int c = cmds + 4 + i * 10;
                        var sfx = new Sfx(Be.U16(seq, c), Be.U16(seq, c + 2), seq[c + 4],
                            seq[c + 5], seq[c + 6], seq[c + 7], seq[c + 8]);
                        // A later record with the same id replaces the earlier one.
                        g.Sounds[sfx.Id] = sfx;
                    }
                }
                // Links must move forward, which keeps the walk finite.
                if (seqPos <= p) break; // malformed list
                p = (int)seqPos;
            }

            // Macros start at the offset stored at 0, each after a (length, id) header.
            // length counts the eight header bytes.
            int p2 = (int)Be.U32(mcro, 0);
            // The start offset comes from an unsigned word cast to int, so a huge value turns
            // negative and reads no macros.
            while (p2 >= 0 && p2 + 8 <= mcro.Length)
            {
                uint lenM = Be.U32(mcro, p2);
                // Stops on the end marker, on a length shorter than its own header, or on one that
                // runs past the blob.
                if (lenM == 0xffffffff || lenM < 8 || lenM > mcro.Length - p2) break;
                // A length of 24 stores the 16 bytes after the header under the id at +4.
                g.Macros[Be.U16(mcro, p2 + 4)] = Be.Slice(mcro, p2 + 8, (int)lenM - 8);
                p2 += (int)lenM;
            }

            // tbl entries pack 32 bytes, with the DSP coefficient offset last; an id of 0xffff ends them.
            for (int p = 0; p + 32 <= tbl.Length && Be.U16(tbl, p) != 0xffff; p += 32)
            {
                int coefOff = (int)Be.U32(tbl, p + 28);
                // Needs 40 bytes at coefOff: eight skipped, then sixteen coefficients; a bad
                // offset drops only this entry.
                if (coefOff < 0 || coefOff > tbl.Length - 40) continue;
                var coefs = new short[16];
                for (int i = 0; i < 16; i++) coefs[i] = Be.I16(tbl, coefOff + 8 + i * 2);
                // Offsets used: id 0, data offset 4, root key 12, rate 14, count from the low 24
                // bits at 16, loop start 20, loop length 24.
                var s = new Sample(Be.U16(tbl, p), Be.U32(tbl, p + 4), tbl[p + 12], Be.U16(tbl, p + 14),
                    (int)(Be.U32(tbl, p + 16) & 0xffffff), (int)Be.U32(tbl, p + 20), (int)Be.U32(tbl, p + 24), coefs);
                g.Samples[s.Id] = s;
            }
            return g;
        }

        public sealed record Sfx(ushort Id, ushort Macro, byte Priority, byte MaxVoices,
            byte Velocity, byte Pan, byte Key);
        public sealed record Sample(ushort Id, uint Offset, byte RootKey, int Rate,
            int Count, int LoopStart, int LoopLength, short[] Coefs);

        public short[] Pcm(Sample s)
        {
            if (_pcm.TryGetValue(s.Id, out var cached)) return cached;
            // Whole frames past Offset times 14: 100 bytes left gives 12 frames, 168 samples; an
            // offset past the end gives 0.
            long avail = s.Offset < (uint)_samp.Length ? (_samp.Length - s.Offset) / 8 * 14 : 0;
            var pcm = new short[(int)Math.Min(s.Count, avail)];
            // The channel state carries history from frame to frame, so frames must be decoded in
            // order.
            var st = new DspAdpcm.ChannelState();
            Span<short> frame = stackalloc short[14];
            // DSP-ADPCM keeps fourteen samples per eight-byte frame.
            for (int n = 0, i = 0; n < pcm.Length; n += 14, i++)
            {
                long p = s.Offset + (long)i * 8;
                if (p + 8 > _samp.Length) break;
                DspAdpcm.DecodeFrame(_samp.AsSpan((int)p, 8), s.Coefs, ref st, frame);
                // The last frame is cut so only the requested count is copied.
                frame[..Math.Min(14, pcm.Length - n)].CopyTo(pcm.AsSpan(n));
            }
            _pcm[s.Id] = pcm;
            return pcm;
        }

        /// <summary>
        /// Plays a sound's macro into PCM: its sample at the sound's key, its waits, volume and
        /// fades; a looping sample's loop comes back apart in Loop. Null when the group has no
        /// such sound or no macro for it.
        /// </summary>
        public Rendered? Render(ushort sfx)
        {
            if (!Sounds.TryGetValue(sfx, out var sound) || !Macros.TryGetValue(sound.Macro, out var m)) return null;
            var r = new Rendered();
            // The envelope starts at full level; rate and max stay 0 until a sample starts, so
            // waits before then emit nothing.
            var v = new Voice { outp = new List<float>(), env = 1, envTo = 1, vol = sound.Velocity / 127f };
            int key = sound.Key;
            // Each command is two big-endian words; read as the little-endian bytes of those
            // words, byte 0 is the opcode and the parameters follow.
            for (int pc = 0; pc + 8 <= m.Length; pc += 8)
            {
                // B(i) is byte i of this value and H(i) joins bytes i and i+1 little-endian.
                ulong w = Be.U32(m, pc) | (ulong)Be.U32(m, pc + 4) << 32;
                int B(int i) => (int)(w >> 8 * i) & 0xFF;
                int H(int i) => B(i) | B(i + 1) << 8;
                int op = B(0);
                if (op is 0 or 1)                                   // end, stop
                {
                    r.Steps.Add(op == 0 ? "end" : "stop");
                    if (op == 1) v.playing = false;
                    break;
                }
                switch (op)
                {
                    case 4 or 7:                                    // wait (ticks or ms), to the sample's end or for a time
                        int ms = H(6);
                        // B(3) non-zero or ms 0xFFFF waits to the sample's end via Need; otherwise
                        // ms becomes output samples via Ticks.
                        int n = B(3) != 0 || ms == 0xFFFF ? Need(ref v) : Ticks(ms, ref v);
                        r.Steps.Add($"wait {(n == int.MaxValue ? "forever" : n.ToString(System.Globalization.CultureInfo.InvariantCulture))}");
                        // A looping sample waited on to its end plays forever: its loop is kept apart.
                        if (n == int.MaxValue) pc = m.Length;
                        else Produce(n, ref v);
                        break;
                    case 0x0D:                                      // scale volume
                        // Velocity 127, B(1) 64, B(2) 0 gives about 0.504.
                        v.vol = Math.Clamp(sound.Velocity / 127f * (sbyte)B(1) / 127f + (sbyte)B(2) / 127f, 0, 1);
                        r.Steps.Add($"volume {v.vol:0.###}");
                        break;
                    case 0x0F or 0x14:                              // envelope, fade in: to the scaled level over a time
                        // Fade in ramps from 0 and envelope from the current level; the length is
                        // in output samples at the voice rate.
                        Env(op == 0x14 ? 0 : v.env, Math.Clamp((sbyte)B(1) / 127f + (sbyte)B(2) / 127f, 0, 1), Ticks(H(6), ref v), ref v);
                        r.Steps.Add($"{(op == 0x14 ? "fade in" : "envelope")} to {v.envTo:0.###} over {v.envLen}");
                        break;
                    case 0x10:                                      // start sample
                        if (!Samples.TryGetValue((ushort)H(1), out var smp)) { r.Skipped.Add(op); break; }
                        // Only the first sample started fixes the output rate; later samples are
                        // resampled to it through step.
                        if (r.Rate == 0) { r.Rate = v.rate = smp.Rate; v.max = (int)(MaxSeconds * v.rate); }
                        v.s = smp;
                        v.pcm = Pcm(smp);
                        // A 16000 Hz sample on 32000 Hz output at key 72, root 60: 0.5 × 2 = 1.0
                        // source samples per output sample.
                        v.step = smp.Rate / (double)v.rate * Math.Pow(2, (key - smp.RootKey) / 12.0);
                        // Start position from the second word, held to the last index.
                        v.pos = Math.Min((uint)(w >> 32), (uint)Math.Max(v.pcm.Length - 1, 0));
                        v.playing = v.pcm.Length > 0;
                        r.Steps.Add($"start sample {smp.Id} at key {key}");
                        break;
                    case 0x11:                                      // stop sample
                        v.playing = false;
                        r.Steps.Add("stop sample");
                        break;
                    case 0x18 or 0x19:                              // add note, set note
                        // Both forms read B(1) as signed.
                        key = op == 0x18 ? key + (sbyte)B(1) : (sbyte)B(1);
                        r.Steps.Add($"key {key}");
                        break;
                    default:
                        r.Skipped.Add(op);
                        break;
                }
            }
            // A one-shot still sounding when the macro ends plays out.
            if (Need(ref v) is var rest and < int.MaxValue) Produce(rest, ref v);
            r.Pcm = v.outp.Select(static x => (short)Math.Clamp(x, short.MinValue, short.MaxValue)).ToArray();
            // The loop is rendered once, using the final volume and envelope target, stepping from
            // LoopStart by the same pitch step.
            if (v.playing && v.s is { LoopLength: > 0 } ls)
            {
                var loop = new List<short>();
                for (double p = ls.LoopStart; p < Math.Min(v.pcm!.Length, ls.LoopStart + ls.LoopLength); p += v.step)
                    loop.Add((short)Math.Clamp(v.pcm[(int)p] * v.vol * v.envTo, short.MinValue, short.MaxValue));
                r.Loop = loop.ToArray();
            }
            return r;
        }

        /// <summary>
        /// Mutable and passed by ref, so the helpers update Render's one copy; pos is a fractional
        /// index into pcm and envAt is the output index where the ramp began.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct Voice
        {
            public bool playing;
            public Sample? s;
            public short[]? pcm;
            public double pos, step;
            public List<float> outp;
            public float env, envTo, envFrom;
            public int envLen, envAt;
            public float vol;
            public int max, rate;
        }

        /// <summary>
        /// Rate stays 0 if no sample was started; Skipped holds unhandled opcodes and 0x10 commands
        /// naming no known sample.
        /// </summary>
        public sealed class Rendered
        {
            public int Rate;
            public short[] Pcm = Array.Empty<short>();
            public readonly List<string> Steps = new();
            public readonly List<int> Skipped = new();
            public short[] Loop = Array.Empty<short>();
        }

        /// <summary>
        /// A one-shot needs its rest at the current step: 1000 samples, pos 0, step 0.5 gives 2000;
        /// a looping sample gives int.MaxValue and a silent voice 0.
        /// </summary>
        private static int Need(ref Voice v)
            => v.playing && v.s != null && v.s.LoopLength <= 0
                ? (int)Math.Ceiling((v.pcm!.Length - v.pos) / v.step)
                : v.playing && v.s != null ? int.MaxValue : 0;

        /// <summary>
        /// Appends up to n values, stopping at max, with a linear envelope and linear interpolation
        /// between neighbours.
        /// </summary>
        private static void Produce(int n, ref Voice v)
        {
            for (int i = 0; i < n && v.outp.Count < v.max; i++)
            {
                int t = v.outp.Count;
                // envFrom 0, envTo 1, envLen 100, and t 25 past envAt gives 0.25; past the ramp,
                // envTo holds.
                v.env = v.envLen <= 0 || t >= v.envAt + v.envLen
                    ? v.envTo : v.envFrom + (v.envTo - v.envFrom) * (t - v.envAt) / v.envLen;
                float smp = 0;
                if (v.playing && v.pcm != null)
                {
                    int i0 = (int)v.pos;
                    double f = v.pos - i0;
                    // At the last index the neighbour is the loop start for a looping sample,
                    // otherwise the same sample.
                    int i1 = i0 + 1 < v.pcm.Length ? i0 + 1 : v.s!.LoopLength > 0 ? v.s.LoopStart : i0;
                    smp = (float)(v.pcm[i0] * (1 - f) + v.pcm[i1] * f);
                    v.pos += v.step;
                    int lim = v.s!.LoopLength > 0 ? Math.Min(v.pcm.Length, v.s.LoopStart + v.s.LoopLength) : v.pcm.Length;
                    if (v.pos >= lim)
                    {
                        // Wrapping subtracts the loop length, keeping the fractional overshoot.
                        if (v.s.LoopLength > 0) v.pos -= lim - v.s.LoopStart;
                        else v.playing = false;
                    }
                }
                v.outp.Add(smp * v.vol * v.env);
            }
        }

        /// <summary>
        /// Widened to long before multiplying: 500 ms at 32000 Hz gives 16000.
        /// </summary>
        private static int Ticks(int ms, ref Voice v) => (int)(ms * (long)v.rate / 1000);

        /// <summary>
        /// The ramp is anchored at the current output length, so it starts with the next value
        /// Produce emits.
        /// </summary>
        private static void Env(float from, float to, int len, ref Voice v)
        {
            v.envFrom = from;
            v.envTo = to;
            v.envAt = v.outp.Count;
            v.envLen = len;
        }
    }
}
