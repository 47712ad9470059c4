/*
 * Checks the music decoders, the movie decoder and the First Hunt import. Each test builds a small
 * byte image in memory and compares every decoded sample or pixel with values traced by hand. The
 * RSF, DSP and FSB3 helpers write headers that hold only the fields the readers check. ReadAll
 * pulls interleaved PCM through an IMusicReader, and Channel splits one channel back out. The
 * movie tests build FVDS containers and picture packets, then a temporary cart folder with a
 * made-up ARM9 image that FirstHuntGame.Register must accept before the player, save, menu and
 * model tests can read from it.
 */
using System.Buffers.Binary;
using System.Text;
using MphRead;
using MphRecomp.FirstHunt;
using MphRecomp.FirstHunt.Movies;
using MphRecomp.PrimeMusic;
using Xunit;

namespace MphRecomp.Tests;

public class MusicTests
{
    /// <summary>
    /// Sizes the buffer for frames times channels interleaved samples and asks for up to that many
    /// frames in one Read call. got is how many frames came back, which is fewer at the end of a
    /// stream that does not loop. Passing a reader lets the caller inspect it afterwards, for
    /// example its Finished flag; without one, a fresh reader is opened at the start.
    /// </summary>
    private static short[] ReadAll(IMusicStream m, int frames, out int got, IMusicReader? reader = null)
    {
        var pcm = new short[frames * m.Channels];
        got = (reader ?? m.OpenReader()).Read(pcm, frames);
        return pcm;
    }

    /// <summary>
    /// Picks channel c out of interleaved PCM: with two channels, frame i of the right channel is
    /// at index 2i+1.
    /// </summary>
    private static short[] Channel(short[] pcm, int channels, int c, int frames) =>
        Enumerable.Range(0, frames).Select(i => pcm[i * channels + c]).ToArray();

    // --- RSF: G.721 ADPCM, left half then right half ---

    // 96 codes a channel, small and large steps of both signs (the right channel is the left one byte on)
    private static readonly byte[] Left = Convert.FromHexString("32911B11D14235A9DEC2549F3CA22501064333F3E9A50C0CA31B021B11235DE33C3A09E09A3119AD92AA5B8C3A8B216C");
    /// <summary>
    /// Each array is 48 bytes with two 4-bit codes per byte, which gives 96 samples per channel.
    /// </summary>
    private static readonly byte[] Right = Convert.FromHexString("911B11D14235A9DEC2549F3CA22501064333F3E9A50C0CA31B021B11235DE33C3A09E09A3119AD92AA5B8C3A8B216C32");
    // the CCITT G.721 reference decoder's output for those codes, low nibble first
    private static readonly short[] LeftPcm =
    [
        16, 24, 8, -60, -48, 8, 8, 8, 8, -20, 12, 40, 60, 48, -104, -132, -40, -56, 52, -80, 100, 180, 16, -240,
        -192, 140, 136, -264, 316, 168, 88, 12, 432, 88, 264, 412, 348, 376, 380, 148, -444, -196, 532, -528,
        -572, -204, -456, -112, 236, -584, -684, -88, 188, 40, -476, -80, 92, 116, 264, 220, -100, 432, 448, 64,
        -204, 228, -360, 232, -676, -184, -60, -164, -672, -1120, -184, 416, -1124, -212, -536, -1228, 176,
        -1628, -2152, -2388, -2488, 1352, -1424, -4776, -10708, 2660, -6464, -17476, -688, 5740, -9580, 16516
    ];
    private static readonly short[] RightPcm =
    [
        8, -60, -40, 8, 8, 8, 8, -16, 16, 40, 56, 40, -104, -124, -32, -48, 48, -76, 100, 172, 8, -240, -180,
        144, 128, -260, 308, 160, 68, -4, 420, 56, 236, 372, 304, 328, 324, 100, -464, -192, 524, -548, -544,
        -152, -416, -72, 256, -568, -636, -36, 212, 44, -460, -40, 104, 116, 256, 208, -112, 428, 416, 28, -220,
        228, -372, 244, -680, -144, -32, -148, -652, -1080, -112, 460, -1124, -144, -496, -1176, 252, -1600,
        -2052, -2240, -2296, 1552, -1380, -4652, -10360, 3248, -6296, -17072, 368, 6276, -9564, 16968, 9224,
        9464
    ];

    /// <summary>
    /// The RSF image is the left half followed by the right half, so 96 bytes give two channels of
    /// 96 samples. Asking for 100 frames shows that the stream stops at 96 and sets its reader's
    /// Finished flag rather than padding.
    /// </summary>
    [Fact]
    public void RsfFileDecodesToTheReferenceSamples()
    {
        var rsf = new RsfMusic([.. Left, .. Right], loops: false);
        Assert.Equal(2, rsf.Channels);
        Assert.Equal(96, rsf.SampleCount);
        IMusicReader reader = rsf.OpenReader();
        short[] pcm = ReadAll(rsf, 100, out int got, reader);
        Assert.Equal(96, got);
        Assert.True(reader.Finished);
        Assert.Equal(LeftPcm, Channel(pcm, 2, 0, 96));
        Assert.Equal(RightPcm, Channel(pcm, 2, 1, 96));
    }

    /// <summary>
    /// Sending code 7, the largest positive step, sixteen times in a row pushes the predictor past
    /// the 16-bit range. The test expects the output to reach short.MaxValue and then stay at it
    /// for every later sample, with no jump to a negative value.
    /// </summary>
    [Fact]
    public void G721OvershootIsHeldAtTheEdgeInsteadOfWrapping()
    {
        var g = new G721();
        short[] loud = [.. Enumerable.Range(0, 16).Select(_ => g.Decode(7))];
        Assert.Equal(short.MaxValue, loud.Max());
        Assert.All(loud.SkipWhile(s => s < short.MaxValue), s => Assert.Equal(short.MaxValue, s));
    }

    /// <summary>
    /// With loops on, reading 100 frames gives all 100. After sample 96 the decoders restart, so
    /// frames 96 to 99 match the first four reference samples, which holds only if the predictor
    /// state is reset rather than carried over. A 3-byte file is expected to throw
    /// InvalidDataException.
    /// </summary>
    [Fact]
    public void LoopingRsfStartsOverWithFreshDecoders()
    {
        var rsf = new RsfMusic([.. Left, .. Right], loops: true);
        short[] pcm = ReadAll(rsf, 100, out int got);
        Assert.Equal(100, got);
        Assert.Equal(LeftPcm[..4], Channel(pcm, 2, 0, 100)[96..]);
        Assert.Throws<InvalidDataException>(() => new RsfMusic(new byte[3], false));
    }

    // --- DSP / FSB3: GameCube ADPCM ---

    // two frames: +1 per sample at shift 11, then -2 per sample at shift 12 (coefficient pair 0 is 1.0, 0)
    private static readonly byte[] Frames = [0x00, .. Enumerable.Repeat((byte)0x11, 7), 0x01, .. Enumerable.Repeat((byte)0xFF, 7)];
    /// <summary>
    /// First frame: 1 to 14. The second frame starts from 14 and steps by -2, giving 12, 10 and so
    /// on down to -14.
    /// </summary>
    private static readonly short[] FramesPcm = [.. Enumerable.Range(1, 14).Select(i => (short)i), .. Enumerable.Range(1, 14).Select(i => (short)(14 - 2 * i))];

    /// <summary>
    /// Builds a mono DSP file: a 0x60-byte big-endian header, then the raw frames. Each 8-byte
    /// frame is one header byte plus 14 four-bit samples, so 16 bytes give a sample count of
    /// 16/8*14 = 28 and a nibble count of 32. Only the first coefficient, at 0x1C, is set (to
    /// 2048), and the rest of the header stays zero.
    /// </summary>
    private static byte[] Dsp(int rate = 32000, bool loops = false, int loopStartNibble = 0, int loopEndNibble = 0, byte[]? frames = null)
    {
        frames ??= Frames;
        var f = new byte[0x60 + frames.Length];
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(0x00), (uint)(frames.Length / 8 * 14));
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(0x04), (uint)(frames.Length * 2));
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(0x08), (uint)rate);
        // The loop flag goes at 0x0C, and the loop bounds at 0x10 and 0x14 are counted in nibbles,
        // not samples.
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(0x0C), (ushort)(loops ? 1 : 0));
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(0x10), (uint)loopStartNibble);
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(0x14), (uint)loopEndNibble);
        BinaryPrimitives.WriteInt16BigEndian(f.AsSpan(0x1C), 2048);
        frames.CopyTo(f, 0x60);
        return f;
    }

    /// <summary>
    /// A request for 30 frames returns 28, because two frames hold 28 samples; the last two slots
    /// of the buffer stay zero.
    /// </summary>
    [Fact]
    public void DspFileDecodesToTheExpectedSamples()
    {
        DspMusic dsp = DspMusic.FromDsp(Dsp());
        Assert.Equal(1, dsp.Channels);
        Assert.Equal(32000, dsp.SampleRate);
        Assert.False(dsp.Loops);
        short[] pcm = ReadAll(dsp, 30, out int got);
        Assert.Equal(28, got);
        Assert.Equal(FramesPcm, pcm[..28]);
    }

    [Fact]
    public void DspLoopJumpsBackWithTheLatchedHistory()
    {
        // loop from sample 14 (nibble 18) through sample 27 (nibble 31)
        DspMusic dsp = DspMusic.FromDsp(Dsp(loops: true, loopStartNibble: 18, loopEndNibble: 31));
        Assert.True(dsp.Loops);
        // Each frame spends two nibbles on its header byte, so nibble 18 is frame 1, nibble 2,
        // which is sample 14. End nibble 31 is sample 27, and it is reported as the exclusive
        // bound 28.
        Assert.Equal((14, 28), (dsp.LoopStart, dsp.LoopEnd));
        // 42 frames are one full pass of 28 plus one trip through the 14-sample loop. The second
        // trip must equal the second frame's samples, so the decoder history saved at the loop
        // start has to be restored rather than keeping the history from the end.
        short[] pcm = ReadAll(dsp, 42, out int got);
        Assert.Equal(42, got);
        Assert.Equal(FramesPcm[14..], pcm[28..]);
    }

    [Fact]
    public void StereoDspNeedsMatchingRatesAndAStandardHeader()
    {
        // Two headers make stereo. The right channel is a single frame of +2 steps, so it gives 2,
        // 4, up to 28, and the pair is cut to that channel's 14 samples.
        DspMusic dsp = DspMusic.FromDsp(Dsp(), Dsp(frames: [0x00, .. Enumerable.Repeat((byte)0x22, 7)]));
        Assert.Equal(2, dsp.Channels);
        Assert.Equal(14, dsp.SampleCount);   // the shorter channel
        short[] pcm = ReadAll(dsp, 14, out _);
        Assert.Equal(Enumerable.Range(1, 14).Select(i => (short)(2 * i)), Channel(pcm, 2, 1, 14));
        // Channels with different rates, a rate of 100, and a file shorter than the 0x60-byte
        // header are each expected to throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => DspMusic.FromDsp(Dsp(), Dsp(rate: 48000)));
        Assert.Throws<InvalidDataException>(() => DspMusic.FromDsp(Dsp(rate: 100)));
        Assert.Throws<InvalidDataException>(() => DspMusic.FromDsp(new byte[0x40]));
    }

    /// <summary>
    /// Builds an FSB3 image with one sample: a 24-byte file header, a sample header of 0x50 bytes
    /// plus 0x2E per channel, then the channel data interleaved. FromFsb3 accepts the default mode
    /// value and refuses 0x10. Each channel gets its own coefficient 2048 at 0x68 + c*0x2E, written
    /// big-endian inside an otherwise little-endian header.
    /// </summary>
    private static byte[] Fsb3(uint mode = 0x02000000, byte[][]? channels = null)
    {
        // The default second channel is one +2 frame followed by a frame whose codes are all zero.
        channels ??= [Frames, [0x00, .. Enumerable.Repeat((byte)0x22, 7), 0x00, .. new byte[7]]];
        // For two 16-byte channels, headers = 0x50 + 0x5C = 172 and data = 32, so the file is 24 +
        // 172 + 32 = 228 bytes.
        int n = channels.Length, headers = 0x50 + 0x2E * n, data = channels[0].Length * n;
        var f = new byte[24 + headers + data];
        "FSB3"u8.CopyTo(f);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(0x04), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(0x08), (uint)headers);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(0x0C), (uint)data);
        BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(0x18), (ushort)headers);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(0x38), (uint)(channels[0].Length / 8 * 14));
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(0x3C), (uint)data);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(0x48), mode);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(0x4C), 22050);
        BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(0x56), (ushort)n);
        // Byte i of channel c lands in two-byte unit i/2, after the same unit of every earlier
        // channel. With two channels, byte 3 of channel 1 goes to data offset 1*4 + 2 + 1 = 7.
        for (int c = 0; c < n; c++)
        {
            BinaryPrimitives.WriteInt16BigEndian(f.AsSpan(0x68 + c * 0x2E), 2048);
            // two-byte units, channel after channel
            for (int i = 0; i < channels[c].Length; i++)
                f[24 + headers + i / 2 * 2 * n + c * 2 + (i & 1)] = channels[c][i];
        }
        return f;
    }

    [Fact]
    public void Fsb3SampleDeinterleavesAndDecodes()
    {
        DspMusic fsb = DspMusic.FromFsb3(Fsb3());
        Assert.Equal((2, 22050, 28, false), (fsb.Channels, fsb.SampleRate, fsb.SampleCount, fsb.Loops));
        short[] pcm = ReadAll(fsb, 28, out int got);
        Assert.Equal(28, got);
        Assert.Equal(FramesPcm, Channel(pcm, 2, 0, 28));
        // The second channel climbs from 2 to 28 over its first frame. Its all-zero second frame
        // then repeats 28, because a coefficient of 1.0 with a zero code reproduces the previous
        // sample.
        Assert.Equal(Enumerable.Range(1, 14).Select(i => (short)Math.Min(28, 2 * i)).Concat(Enumerable.Repeat((short)28, 14)),
            Channel(pcm, 2, 1, 28));
    }

    /// <summary>
    /// Three cases are refused: a mode other than the accepted one, a magic changed to FSB4, and a
    /// sample with three channels.
    /// </summary>
    [Fact]
    public void Fsb3ThatIsNotGameCubeAdpcmIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => DspMusic.FromFsb3(Fsb3(mode: 0x10)));
        byte[] bad = Fsb3();
        bad[3] = (byte)'4';
        Assert.Throws<InvalidDataException>(() => DspMusic.FromFsb3(bad));
        Assert.Throws<InvalidDataException>(() => DspMusic.FromFsb3(Fsb3(channels: [Frames, Frames, Frames])));
    }

    // --- First Hunt movies ---

    private static byte[] Fvds(params (byte[] Video, byte[] Audio)[] frames)
    {
        // Builds an FVDS movie. The 36-byte header holds the magic, 256 at offset 8, the height
        // 192 at offset 12, a value the reader turns into 15.0 frames per second, and a 32768 Hz
        // audio rate. Each frame then gets a 20-byte chunk header whose first word is the size of
        // the rest of the chunk and whose word at 16 is the video length. The video follows, then
        // a 4-byte audio length and the audio. An 8-byte picture with 1 sound byte gives a size of
        // 4 + 8 + 4 + 1 = 17.
        var f = new List<byte>(new byte[36]);
        for (int i = 0; i < 4; i++) f[i] = (byte)"FVDS"[i];
        // Writes a little-endian word into the list in place, so header fields can be filled in
        // after their bytes already exist.
        void I32(int at, int v) { byte[] b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); for (int i = 0; i < 4; i++) f[at + i] = b[i]; }
        I32(8, 256); I32(12, 192); I32(16, 0xF0000); I32(20, 32768);
        foreach ((byte[] video, byte[] audio) in frames)
        {
            int at = f.Count;
            f.AddRange(new byte[20]);
            I32(at, 4 + video.Length + 4 + audio.Length);
            I32(at + 16, video.Length);
            f.AddRange(video);
            f.AddRange(BitConverter.GetBytes(audio.Length));
            f.AddRange(audio);
        }
        return [.. f];
    }

    /// <summary>A picture packet: motion bytes, colour halfwords and flag bits (high bit first).</summary>
    private static byte[] Packet(byte[] motion, ushort[] halves, string bits)
    {
        var words = new List<byte>();
        // Pads the bit string with zeros to a multiple of 32. Each 32-character slice is parsed as
        // binary, first character as the top bit, and stored as a little-endian word. The 3841
        // bits of a full picture become 3872 bits, which is 121 words.
        bits = bits.PadRight((bits.Length + 31) / 32 * 32, '0');
        for (int i = 0; i < bits.Length; i += 32)
            words.AddRange(BitConverter.GetBytes(Convert.ToUInt32(bits.Substring(i, 32), 2)));
        // Packet layout: motion byte count, colour byte count (two bytes per halfword), the motion
        // bytes, the halfwords, then the flag words.
        var p = new List<byte>();
        p.AddRange(BitConverter.GetBytes(motion.Length));
        p.AddRange(BitConverter.GetBytes(halves.Length * 2));
        p.AddRange(motion);
        foreach (ushort h in halves) p.AddRange(BitConverter.GetBytes(h));
        p.AddRange(words);
        return [.. p];
    }

    // every 8x8 block drawn from a palette whose first colour is c, all sixteen indices 0
    private static byte[] FilledPicture(ushort c) =>
        Packet([], [.. Enumerable.Repeat<ushort[]>([c, 0, 0, 0], 32 * 24 * 4).SelectMany(x => x)],
            "0" + string.Concat(Enumerable.Repeat("11010", 32 * 24)));

    /// <summary>
    /// Two frames: a full picture with three sound bytes, and an 8-byte video chunk with no sound.
    /// The offset and length that each Frame reports must point back to those same bytes in the
    /// file.
    /// </summary>
    [Fact]
    public void MovieFileListsEachFramesPictureAndSound()
    {
        byte[] pic = FilledPicture(0x1234);
        byte[] file = Fvds((pic, [1, 2, 3]), ([9, 9, 9, 9, 9, 9, 9, 9], []));
        FvdsFile movie = FvdsFile.Read(file)!;
        Assert.Equal(15.0, movie.FramesPerSecond);
        Assert.Equal(32768, movie.AudioRate);
        Assert.Equal(2, movie.Frames.Count);
        FvdsFile.Frame f = movie.Frames[0];
        Assert.Equal(pic, file.AsSpan(f.VideoOffset, f.VideoLength).ToArray());
        Assert.Equal([1, 2, 3], file.AsSpan(f.AudioOffset, f.AudioLength).ToArray());
        Assert.Equal(0, movie.Frames[1].AudioLength);
    }

    [Fact]
    public void MalformedMovieIsRefused()
    {
        // One good frame with 8 video bytes and 1 audio byte, so its chunk size word is 17.
        byte[] good = Fvds(([1, 2, 3, 4, 5, 6, 7, 8], [1]));
        Assert.NotNull(FvdsFile.Read(good));
        byte[] magic = (byte[])good.Clone();
        magic[0] = (byte)'X';
        Assert.Null(FvdsFile.Read(magic));
        byte[] size = (byte[])good.Clone();
        size[12] = 0;   // height 0
        Assert.Null(FvdsFile.Read(size));
        byte[] sound = (byte[])good.Clone();
        sound[36] += 1;  // the chunk no longer ends where its sound does
        // A zero byte is added at the end so the file still has room for the chunk, now one byte
        // longer. The refusal therefore comes from the size mismatch, not from running out of
        // bytes.
        Assert.Null(FvdsFile.Read([.. sound, 0]));
        // 35 bytes is one short of the 36-byte header.
        Assert.Null(FvdsFile.Read(good[..35]));
    }

    [Fact]
    public void MoviePictureDecodesAndNextFrameCopiesIt()
    {
        var video = new FvdsVideo();
        byte[] pic = FilledPicture(0x1234);
        // Decode returns true, and every pixel of the 256x192 frame takes the palette's first
        // colour.
        Assert.True(video.Decode(pic, 0, pic.Length));
        Assert.All(video.Frame.ToArray(), p => Assert.Equal(0x1234, p));
        // the next frame copies every block in place from the picture before
        byte[] copy = Packet([], [], "0" + string.Concat(Enumerable.Repeat("00", 32 * 24)));
        Assert.True(video.Decode(copy, 0, copy.Length));
        Assert.All(video.Frame.ToArray(), p => Assert.Equal(0x1234, p));
        // run short of flag bits: refused, the picture shown stays
        byte[] shortPacket = Packet([], [], "0000");
        Assert.False(video.Decode(shortPacket, 0, shortPacket.Length));
        // Seven bytes do not even cover the two length words, so they are refused too. Neither
        // refusal changes the frame being shown.
        Assert.False(video.Decode(pic, 0, 7));
        Assert.Equal(0x1234, video.Frame[0]);
        // Reset clears the frame to zero.
        video.Reset();
        Assert.Equal(0, video.Frame[0]);
    }

    [Fact]
    public void QuantisedBlockPicksEachPixelFromThePalette()
    {
        // the first block: palette a, b, and the two colours a third apart; pixel k takes bits 2k, 2k+1
        ushort a = 0x7C00, b = 0x001F;   // blue and red, five bits each
        uint table = 1u << 10 | 2u << 12 | 3u << 14;   // pixels (1,1), (2,1), (3,1)
        // The halfwords for a block are colour a, colour b, then the low half and the high half of
        // the index table.
        var halves = new List<ushort> { a, b, (ushort)table, (ushort)(table >> 16) };
        // Block 0 gets three more groups of four zero halfwords; every other block gets one group
        // of four.
        for (int i = 0; i < 3; i++) halves.AddRange([0, 0, 0, 0]);
        halves.AddRange(Enumerable.Repeat<ushort[]>([0, 0, 0, 0], (32 * 24 - 1) * 4).SelectMany(x => x));
        byte[] pic = Packet([], [.. halves], "0" + string.Concat(Enumerable.Repeat("11010", 32 * 24)));
        var video = new FvdsVideo();
        Assert.True(video.Decode(pic, 0, pic.Length));
        ReadOnlySpan<ushort> frame = video.Frame;
        // Pixel (0,0) has index 0 and takes colour a. Pixel (1,1), one row of 256 down and one
        // column across, has index 1 and takes colour b.
        Assert.Equal(a, frame[0]);
        Assert.Equal(b, frame[256 + 1]);
        Assert.Equal(21 << 10 | 10, frame[256 + 2]);   // two thirds a: (2*31+0+1)/3 = 21 blue, (0+31+1)/3 = 10 red
        Assert.Equal(10 << 10 | 21, frame[256 + 3]);
    }

    // --- First Hunt: the cart's ARM9 binary and files, imported as the game's own folder ---

    // one record: coefficient 0 at table index 1 (0.5), then the first piece's pulse row entry 1 (a pulse at
    // position 0) at gain 1 (1024), every other piece silent
    private static readonly byte[] SoundRecord = [0x01, 0, 0, 0, 0x10, 0x04, .. new byte[34]];

    /// <summary>
    /// Builds a 0x85000-byte ARM9 image that is all zeros except for the words and strings the
    /// First Hunt readers look up. Word and Text take cart addresses and subtract
    /// FirstHuntRules.Arm9Address to get the file offset, so every address used must fall inside
    /// the image.
    /// </summary>
    private static byte[] Arm9()
    {
        var arm9 = new byte[0x85000];
        void Word(int address, int value) => BinaryPrimitives.WriteInt32LittleEndian(arm9.AsSpan(address - FirstHuntRules.Arm9Address), value);
        void Text(int address, string text) => Encoding.ASCII.GetBytes(text).CopyTo(arm9, address - FirstHuntRules.Arm9Address);
        Word(0x02075284, 1000);                  // the Regulator table's stock first row
        Word(0x020759C4, 100);                   // movie 0: volume, top and bottom file names
        Word(0x020759C8, 0x02001000);
        Word(0x020759CC, 0x02001040);
        Text(0x02001000, "data/movies/op_up.vds");
        Text(0x02001040, "data/movies/op_dn.vds");
        Word(0x0206B720 + 4, 16384);             // coefficient tables 0 and 1, entry 1
        Word(0x0206C268 + 4, 1);                 // pulse row 0, entry 1: position 0
        Word(0x0207C7F0 + 72, 0x02002000);       // screen 0 "title": one item
        Word(0x0207C7F0 + 76, 1);
        Text(0x0207C7F0, "title");
        // Each of the title item's two words packs two 16-bit values, low half first: 10 and 20,
        // then 50 and 40. The item's name string starts 40 bytes into the record.
        Word(0x02002000, 10 | 20 << 16);
        Word(0x02002004, 50 | 40 << 16);
        Text(0x02002000 + 40, "title_start");
        return arm9;
    }

    /// <summary>The import root with First Hunt's folder (its ARM9 binary and the given files), registered.</summary>
    private static string FhCart(params (string Name, byte[] Data)[] files)
    {
        // Lays out root/firsthunt with arm9.bin and the given files under their relative names,
        // creating subfolders as needed. It asserts that registering root succeeds, and it returns
        // the firsthunt folder, not the root.
        string root = Directory.CreateTempSubdirectory().FullName;
        string dir = Path.Combine(root, "firsthunt");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "arm9.bin"), Arm9());
        foreach ((string name, byte[] data) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name))!);
            File.WriteAllBytes(Path.Combine(dir, name), data);
        }
        Assert.True(FirstHuntGame.Register(root));
        return dir;
    }

    [Fact]
    public void MovieFromTheCartsTablePlaysPicturesAndSound()
    {
        // A root with no firsthunt folder is refused before any cart is set up.
        Assert.False(FirstHuntGame.Register(Directory.CreateTempSubdirectory().FullName));
        FhCart(("movies/op_up.vds", Fvds((FilledPicture(0x1234), SoundRecord))),
            ("movies/op_dn.vds", Fvds((FilledPicture(0x7C00), []))));
        // The movie table names its files with a leading data/, and the test expects that prefix
        // to resolve to the cart folder where FhCart wrote movies/op_up.vds.
        FhMoviePlayer movie = FhMoviePlayer.Open(FhMovie.Opening);
        Assert.NotNull(movie);
        // The volume of 100 is the first word of movie 0's table entry.
        Assert.Equal((15.0, 32768, 100), (movie.FrameRate, movie.AudioSampleRate, movie.DsVolume));
        // Each 5-bit field is scaled to eight bits: 20*255/31 rounds to 165, 17 to 140 and 4 to
        // 33. 0x7C00 sets only the top field, which lands as 255 in the third byte.
        Assert.Equal([165, 140, 33], movie.TopFrame[..3]);      // 0x1234: 20, 17, 4 of 31
        Assert.Equal([0, 0, 255], movie.BottomFrame[..3]);
        var pcm = new short[1024];
        // 1024 shorts hold 512 stereo frames. Tracing the left channel from a pulse of 1024: the
        // filter state runs 1024, -512, 256, -128, and each output adds 7/8 of the previous
        // output. That gives 1024, then -512 + 896 = 384, then 256 + 336 = 592, then -128 + 518 =
        // 390.
        Assert.Equal(512, movie.ReadAudio(pcm));
        // the top screen on the left: y = x - y[-1] / 2, then 7/8 of the last sample added back; the bottom is silent
        Assert.Equal([1024, 0, 384, 0, 592, 0, 390, 0], pcm[..8]);
        // One second at 15 frames per second is well past the only frame, so the movie ends.
        movie.Update(1.0);
        Assert.True(movie.Finished);
        // The Teaser movie has no entry in this table, so Open returns null and OpenError gives
        // the reason.
        Assert.Null(FhMoviePlayer.Open(FhMovie.Teaser));
        Assert.Contains("no entry", FhMoviePlayer.OpenError);
    }

    [Fact]
    public void MovieWithAMissingFileIsRefused()
    {
        // Only the top-screen file exists, so Open refuses, and OpenError ends with the name of
        // the bottom file it could not find.
        FhCart(("movies/op_up.vds", Fvds((FilledPicture(0x1234), SoundRecord))));
        Assert.Null(FhMoviePlayer.Open(FhMovie.Opening));
        Assert.EndsWith("op_dn.vds", FhMoviePlayer.OpenError);
    }

    [Fact]
    public void FirstHuntFromTheStartShowsItsTitleMovesWithThePadAndPlaysTheIdleMovie()
    {
        // The cart also gets a 48-byte menu_state.bin of zeros.
        string dir = FhCart(("menusTD/menu_state.bin", new byte[48]), ("movies/op_up.vds", Fvds((FilledPicture(0x1234), SoundRecord))),
            ("movies/op_dn.vds", Fvds((FilledPicture(0x7C00), []))));
        var printed = new StringWriter();
        // a line that is no pad button lets a menu step pass idle: forty of them outlast the title's 2400 idle ticks
        string input = "Down\n" + string.Concat(Enumerable.Repeat("wait\n", FhFrontend.AttractTicks / Frontend.RecompMenus.FramesPerInput));
        // RunFirstHunt takes the import root (the parent of the firsthunt folder) and returns 0.
        // The headless window feeds in the input lines and prints each change of screen.
        Assert.Equal(0, Program.RunFirstHunt(Path.GetDirectoryName(dir)!, new Stubs.HeadlessWindow(new StringReader(input), printed), printed));
        // The expected trace: the title page with no focus, Down focusing title_start, the idle
        // time running out into the Opening movie, the movie ending after one picture frame and
        // 256 sound frames, and a return to the title with the focus kept.
        Assert.Equal(["first hunt: page title | focus: none", "first hunt: page title | focus: title_start", "first hunt: movie Opening, 1 frames",
            "movie Opening over: 1 frames, 256 sound frames", "first hunt: page title | focus: title_start"],
            printed.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')));
    }

    [Fact]
    public void FirstHuntFromTheStartNeedsItsImportedCart()
    {
        var printed = new StringWriter();
        // With no cart in the folder, the run exits with 1 and prints a line starting with "no
        // first hunt:".
        Assert.Equal(1, Program.RunFirstHunt(Directory.CreateTempSubdirectory().FullName, new Stubs.HeadlessWindow(new StringReader("Down\n"), printed), printed));
        Assert.StartsWith("no first hunt:", printed.ToString());
    }

    [Fact]
    public void FirstHuntSaveRoundTripsAndFallsBackPastABadChecksum()
    {
        // The cart supplies the stock high-score rows that a new save starts from.
        FhCart();
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "firsthunt.sav");
        // Loading a path that has no file gives a fresh save with the default name and the cart's
        // stock rows; the first row's score is the 1000 written into the ARM9 image.
        FirstHuntSave save = FirstHuntSave.Load(path);
        Assert.Equal(("Samus Aran", 1000u), (save.Name, save.Row(FirstHuntSave.Table.Regulator, 0).Score));
        save.Name = "Sylux";
        // Insert returns the rank the new score takes, 0 being the top; with queryOnly false it
        // also writes the score into the table.
        Assert.Equal(0, save.Insert(FirstHuntSave.Table.Survivor, 9000, 12, queryOnly: false));
        save.Save();
        FirstHuntSave back = FirstHuntSave.Load(path);
        // After the first Save, the generation is 1.
        Assert.Equal(("Sylux", (9000u, 12u), 1), (back.Name, back.Row(FirstHuntSave.Table.Survivor, 0), (int)back.Generation));
        back.Name = "Noxus";
        // The second save goes to slot 0 as the newer copy, and the first save stays at
        // SlotStride.
        back.Save();
        Assert.Equal("Noxus", FirstHuntSave.Load(path).Name);
        byte[] file = File.ReadAllBytes(path);
        file[3] ^= 0xFF;   // the newer slot (0): its checksum no longer holds
        File.WriteAllBytes(path, file);
        // With slot 0's checksum broken, Load falls back to the older slot. Breaking that slot as
        // well leaves only the defaults.
        Assert.Equal("Sylux", FirstHuntSave.Load(path).Name);
        file[FirstHuntSave.SlotStride + 3] ^= 0xFF;
        File.WriteAllBytes(path, file);
        Assert.Equal("Samus Aran", FirstHuntSave.Load(path).Name);
    }

    [Fact]
    public void MenuStatesChainAndScreensReadFromTheCart()
    {
        FhCart();
        // Three records back to back: a 48-byte state at 0, its one 36-byte node at 48, and a
        // second 48-byte state at 84 = 48 + 36. A state record has its name at 0, its node count
        // at 36, its length at 40, and at 44 the offset 84 where the next state begins. A node
        // record has its name at 0 and its start, end and loop values at 30, 32 and 34.
        var file = new byte[48 + 36 + 48];
        Encoding.ASCII.GetBytes("title_open").CopyTo(file, 0);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(36), 1);
        BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(40), 30);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(44), 84);
        Encoding.ASCII.GetBytes("hexStart").CopyTo(file, 48);
        BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(48 + 30), 2);
        BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(48 + 32), 9);
        BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(48 + 34), 4);
        Encoding.ASCII.GetBytes("title_close").CopyTo(file, 84);
        var states = FhMenuData.ReadStates(file);
        // The keys are sorted before comparing, so the test does not depend on the dictionary's
        // order.
        Assert.Equal(["title_close", "title_open"], states.Keys.Order());
        FhMenuStateNode node = states["title_open"].Nodes.Single();
        Assert.Equal(("hexStart", 2, 9, 4, 30), (node.Node, node.Start, node.End, node.Loop, states["title_open"].Length));
        // The screens come from the cart's table, 13 in all; only screen 0 was given a name and an
        // item.
        List<FhMenuScreen> screens = FhMenuData.ReadScreens();
        Assert.Equal(13, screens.Count);
        FhMenuItem start = screens[0].Items.Single();
        Assert.Equal(("title", "title_start", true), (screens[0].Name, start.StateBase, start.IsButton));
        // Contains is expected to accept (30, -30) and refuse (30, 30) for an item whose words
        // hold 10, 20 and 50, 40.
        Assert.True(start.Contains(30, -30));
        Assert.False(start.Contains(30, 30));
    }

    [Fact]
    public void TrainingResultTravelsAsOneLine()
    {
        // A result with seven fields comes back unchanged through ToLine and Parse. Six fields, or
        // an empty field between two spaces, make Parse return null.
        var result = new FhTrainingResult(FhMode.Survivor, false, 4200, 3600, 17, 1, true);
        Assert.Equal(result, FhTrainingResult.Parse(result.ToLine()));
        Assert.Null(FhTrainingResult.Parse("1 0 4200 3600 17 1"));
        Assert.Null(FhTrainingResult.Parse("1 0 4200  3600 17 1 1"));
    }

    // --- First Hunt menu models ---

    [Fact]
    public void FhMenuModelEmitsItsNodesTrianglesInUiPixels()
    {
        // Packs x and y as 4.12 fixed-point shorts into one VTX_16 word, x in the low half and y
        // in the high half; x = 1 becomes 4096.
        static RenderInstruction Vtx(float x, float y) => new(InstructionCode.VTX_16, (uint)(ushort)(short)(x * 4096) | (uint)(ushort)(short)(y * 4096) << 16, 0u);
        var node = new RawNode { Name = "panel", ParentIndex = -1, ChildIndex = -1, NextIndex = -1, Enabled = 1, MeshCount = 1,
            Scale = new Vector3Fx(4096, 4096, 4096) };
        var red = new RawMaterial { Name = "panel_mat", Alpha = 31, TextureId = -1, PaletteId = -1, Diffuse = new ColorRgb { Red = 31 } };
        // COLOR 31 << 5 sets only the middle 5-bit field, which is read back as full green.
        List<RenderInstruction> list = [new(InstructionCode.BEGIN_VTXS, 0u), new(InstructionCode.COLOR, 31u << 5), Vtx(1, 2), Vtx(3, 2), Vtx(1, 4)];
        // Installs a model builder for the name fhmenu:panel and passes any other name to the
        // previous hook. The finally block restores the old hook so other tests see it unchanged.
        Func<string, Model?>? previous = Read.HostBuildModel;
        Read.HostBuildModel = name => name == "fhmenu:panel"
            ? new Model(name, true, new Header { Scale = 4096 * 2 }, [node], [new RawMesh()], [red], [new DisplayList()], [list],
                new AnimationResults(), [], [], [], [], [], [], [])
            : previous?.Invoke(name);
        try
        {
            var model = new FhMenuModel("panel", animated: false);
            var output = new List<MphRecomp.Frontend.WidgetTri>();
            model.Evaluate(new MphRecomp.Frontend.UiTextureCache(), output, alpha: 0.5f, offset: new OpenTK.Mathematics.Vector2(10, 20));
            // The header scale of 4096*2 doubles each vertex before the (10, 20) offset is added:
            // (1, 2) becomes (12, 24), (3, 2) becomes (16, 24) and (1, 4) becomes (12, 28).
            MphRecomp.Frontend.WidgetTri tri = Assert.Single(output);
            // scaled by the model's scale, shifted by the offset, in the vertex's own colour, faded by alpha
            Assert.Equal((12f, 24f, 16f, 28f), (tri.A.X, tri.A.Y, tri.B.X, tri.C.Y));
            // The colour is full green from the vertex, not the material's red diffuse. Alpha is
            // the material's 31 of 31 times the 0.5 passed in.
            Assert.Equal((0f, 1f, 0f, 0.5f), (tri.A.R, tri.A.G, tri.A.B, tri.A.A));
            // TextureId is -1 because the material has no texture.
            Assert.Equal(-1, tri.TextureId);
            output.Clear();
            // Hiding the node by name drops all of its triangles.
            model.Evaluate(new MphRecomp.Frontend.UiTextureCache(), output, hidden: new HashSet<string> { "panel" });
            Assert.Empty(output);
        }
        finally
        {
            Read.HostBuildModel = previous;
        }
    }

    [Fact]
    public void ShuffleNeverRepeatsTheLastTrackWhileAnotherCanPlay()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        // A fixed seed makes the 100 draws the same on every run.
        var rng = new Random(7);
        string? last = null;
        for (int i = 0; i < 100; i++)
        {
            // Each draw is given the previous track and must return a different one.
            Track t = MusicLibrary.Resolve(MusicLibrary.Shuffle, root, null, last, rng);
            Assert.NotEqual(last, t.Id);
            last = t.Id;
        }
        // Hiding every track but the first leaves just one, which may then repeat because nothing
        // else can play.
        List<string> hidden = MusicLibrary.Shown(root, null).Skip(1).Select(t => t.Id).ToList();
        string only = MusicLibrary.Shown(root, hidden).Single().Id;
        Assert.Equal(only, MusicLibrary.Resolve(MusicLibrary.Shuffle, root, hidden, only, rng).Id);
        // With no root at all, Resolve returns null.
        Assert.Null(MusicLibrary.Resolve(MusicLibrary.Shuffle, null, null, null, rng));
    }
}
