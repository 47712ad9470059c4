using System.Numerics;
using System.Text;
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Brawl;

// One sound as fighter data uses it: the sample it plays, at its own rate and
// volume, with whether it ends there or loops, and — if it loops — where the
// looping part starts.  The sample's length is `Channels[c].Length`; all
// channels of one sample are decoded to the same length.
public sealed record BrawlSoundSample(
    string Name,
    int Rate,
    int Volume,
    bool Loops,
    int LoopStart,
    short[][] Channels
);

// A sound archive, opened over an existing stream and read in place, so nothing is
// extracted.  This reader turns a sound's name into its decoded samples, seeking the
// bytes it needs at that point.  The sound's number comes from the name table, its
// record is the element of that number in the info block's sound list, and the file it
// plays is found through that file's first placement, which names a group and an item.
// The format is read from Brawl's own headers:
// https://wiki.tockdom.com/wiki/BRSAR_(File_Format).
public sealed class BrawlSoundArchive
{
    private const int KindSample = 3;
    private const int EncodingDspAdpcm = 2;
    private const int NibblesPerFrame = 16;

    private readonly Stream _stream;
    private readonly long _length;
    private readonly byte[] _info;
    private readonly Dictionary<string, int> _byName;

    // The one byte reuse there is: several sounds of a fighter name the same file, and a
    // file section is the one part of the archive that is read whole to decode.
    private readonly Dictionary<int, byte[]> _files = new Dictionary<int, byte[]>();
    private readonly object _gate = new object();

    private BrawlSoundArchive(Stream stream, long length, byte[] info, Dictionary<string, int> byName)
    {
        _stream = stream; _length = length; _info = info; _byName = byName;
    }

    // Opens the archive over `stream`, reading it in place — seeking reads, never its whole
    // length in memory, and the stream must outlive the archive.  The header and the three
    // sections' own headers are read here; everything a sound needs is read when it is asked
    // for.
    public static BrawlSoundArchive Open(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Seeking is required because every section, and every sound, is read at its own offset.
        if (!stream.CanRead || !stream.CanSeek)
            throw new ArgumentException("The sound archive needs a readable, seekable stream.", nameof(stream));
        // The length is taken once here, and every later read is bounds-checked against it.
        long length = stream.Length;

        byte[] header = ReadAt(stream, length, 0, 40, "sound archive header");
        const int infoElement = 32;
        BrawlBytes.Magic(header, 0, "RSAR", "sound archive header");
        CheckByteOrder(header, 4, "sound archive header");
        uint symbAt = BrawlBytes.U32(header, 16, "sound archive header");
        uint symbLength = BrawlBytes.U32(header, 20, "sound archive header");
        uint infoAt = BrawlBytes.U32(header, 24, "sound archive header");
        uint infoLength = BrawlBytes.U32(header, 28, "sound archive header");
        uint fileAt = BrawlBytes.U32(header, infoElement, "sound archive header");

        byte[] symb = ReadAt(stream, length, symbAt, symbLength, "name section");
        BrawlBytes.Magic(symb, 0, "SYMB", "name section");
        byte[] info = ReadAt(stream, length, infoAt, infoLength, "description section");
        BrawlBytes.Magic(info, 0, "INFO", "description section");
        BrawlBytes.Magic(
            ReadAt(stream, length, fileAt, 4, "data section"), 0, "FILE", "data section");

        string[] names = ReadNames(symb);
        var byName = new Dictionary<string, int>(StringComparer.Ordinal);
        // Links in the info block are relative to offset 8. The sound list's link is the one at
        // offset 8.
        long list = Target(info, 8, baseAt: 8, "sound list link");
        if (list >= 0)
        {
            uint count = BrawlBytes.U32(info, list, "sound list");
            for (int d = 0; d < count; d++)
            {
                string part = $"sound {d}";
                // A list is a 4-byte count followed by one 8-byte link per element.
                long link = Target(info, list + 4 + 8 * d, 8, part + " link");
                if (link < 0) continue;   // a hole in the list, not a sound
                uint nameNumber = BrawlBytes.U32(info, link, part);
                // A name number of all ones marks a record with no name, so it is left out of the
                // lookup.
                if (nameNumber == uint.MaxValue) continue;
                if (nameNumber >= names.Length)
                    throw new InvalidDataException(
                        $"{part}: name number {nameNumber} past the name table ({names.Length} names)");
                // When several records share a name, the first one wins.
                byName.TryAdd(names[nameNumber], d);
            }
        }
        return new BrawlSoundArchive(stream, length, info, byName);
    }

    // The record number a fighter's sound name names, or -1 when the archive holds no
    // record of that name.
    public int Find(string name)
        => _byName.TryGetValue(name, out int number) ? number : -1;

    // Decodes a sound to playable samples, or null when this archive has no sound of
    // that name.
    public BrawlSoundSample? Decode(string name)
    {
        int number = Find(name);
        if (number < 0) return null;
        // The lock covers both the `_files` cache and the stream's position. Every read seeks and
        // then reads, and two decodes running at once would otherwise interleave those steps.
        lock (_gate) return DecodeSound(name, number);
    }

    private BrawlSoundSample DecodeSound(string name, int number)
    {
        byte[] info = _info;
        string at = $"sound {number} ({name})";

        // The sound's record, link by link: list → sound → one detail.
        long element = Element(info, 8, (uint)number, 8, "sound list");
        uint file = BrawlBytes.U32(info, element + 4, at);
        int volume = BrawlBytes.U8(info, element + 20, at);
        int kind = BrawlBytes.U8(info, element + 22, at);
        if (kind != KindSample)
            throw new InvalidDataException($"{at}: kind {kind}, not a sample sound ({KindSample})");
        long detail = Required(info, element + 24, 8, at + " detail");
        uint channelList = BrawlBytes.U32(info, detail, at + " detail");

        // Where the file lies: its first placement names a group and an item in it, and
        // that item has to hold this file.
        string fileAt = $"file {file}";
        long placements = Element(info, 32, file, 8, "file list");
        // Element 0 is the file's first placement. Its two words are the group number and the item
        // number.
        long placementList = Element(info, placements + 20, 0, 8, fileAt + " placements");
        uint waveSet = BrawlBytes.U32(info, placementList, fileAt + " placement");
        uint entry = BrawlBytes.U32(info, placementList + 4, fileAt + " placement");

        string groupAt = $"group {waveSet}";
        long group = Element(info, 40, waveSet, 8, "group list");
        uint waves0 = BrawlBytes.U32(info, group + 16, groupAt);
        uint table = BrawlBytes.U32(info, group + 24, groupAt);
        // The group's item list is indexed by the placement's item number.
        long items = Element(info, group + 32, entry, 8, groupAt + " items");

        string pairAt = $"{groupAt} item {entry}";
        // The item must span 24 bytes, even though only its first 16 are read here.
        BrawlBytes.Need(info, items, 24, pairAt);
        uint itemFile = BrawlBytes.U32(info, items, pairAt);
        if (itemFile != file)
            throw new InvalidDataException($"{pairAt}: holds file {itemFile}, not file {file}");
        // This is an absolute stream offset: the group's base plus the item's offset within it.
        long part = (long)waves0 + BrawlBytes.U32(info, items + 4, pairAt);
        uint partLength = BrawlBytes.U32(info, items + 8, pairAt);
        // This is also an absolute stream base, used later for each channel's sample data.
        long waveAt = (long)table + BrawlBytes.U32(info, items + 12, pairAt);

        // The file section, from the stream — cached, for the sounds that reuse it — and its
        // table of contents.
        byte[] bundle;
        // The cache is keyed by file number. The magic and byte-order checks below still run on
        // every call, whether or not the section was cached.
        if (!_files.TryGetValue((int)file, out bundle!))
        {
            bundle = ReadAt(_stream, _length, part, partLength, fileAt + " header part");
            _files[(int)file] = bundle;
        }
        BrawlBytes.Magic(bundle, 0, "RWSD", fileAt);
        CheckByteOrder(bundle, 4, fileAt);
        long dataAt = BrawlBytes.U32(bundle, 16, fileAt);
        long wavesAt = BrawlBytes.U32(bundle, 24, fileAt);
        BrawlBytes.Magic(bundle, dataAt, "DATA", fileAt + " sound section");
        BrawlBytes.Magic(bundle, wavesAt, "WAVE", fileAt + " sample section");

        // The sound's record in the table: the first entry of its note list is the sample
        // this sound plays.
        long pointers = dataAt + 8;
        // Inside the file section, links are relative to 8 bytes past the DATA header, and the
        // sound table list sits at that same place.
        long soundAt = ListElement(bundle, pointers, channelList, pointers, fileAt + " sound table");
        long noteList = Element(bundle, soundAt + 16, 0, pointers, $"{fileAt} sound {channelList} notes");
        // The index is read as signed, so a negative value is rejected by the check below along
        // with one past the count.
        int waveIndex = BrawlBytes.I32(bundle, noteList, $"{fileAt} sound {channelList} note");

        // The sample's header: the encoding, whether it loops, the channel count, rate, loop
        // and end addresses, the channel table and the base of the sample data.
        uint waveCount = BrawlBytes.U32(bundle, wavesAt + 8, fileAt + " sample section");
        if (waveIndex < 0 || waveIndex >= waveCount)
            throw new InvalidDataException(
                $"{fileAt}: sample {waveIndex} past the sample table ({waveCount} samples)");
        string waveAt_ = $"{fileAt} sample {waveIndex}";
        long wave = wavesAt + BrawlBytes.U32(bundle, wavesAt + 12 + 4 * waveIndex, waveAt_);
        int encoding = BrawlBytes.U8(bundle, wave, waveAt_);
        if (encoding != EncodingDspAdpcm)
            throw new InvalidDataException(
                $"{waveAt_}: encoding {encoding}, only DSP-ADPCM ({EncodingDspAdpcm}) is read");
        bool loops = BrawlBytes.U8(bundle, wave + 1, waveAt_) == 1;
        int channels = BrawlBytes.U8(bundle, wave + 2, waveAt_);
        // The rate is 24 bits: one high byte, then a 16-bit low part. For example, 0x00 then
        // 0x7D00 gives 32000.
        int rate = (BrawlBytes.U8(bundle, wave + 3, waveAt_) << 16) | BrawlBytes.U16(bundle, wave + 4, waveAt_);
        uint loopEnd = BrawlBytes.U32(bundle, wave + 8, waveAt_);
        uint end = BrawlBytes.U32(bundle, wave + 12, waveAt_);
        // The channel table offset is relative to the sample header. The data-block base below is
        // relative to `waveAt` in the stream.
        long samples = wave + BrawlBytes.U32(bundle, wave + 16, waveAt_);
        long blocks = waveAt + BrawlBytes.U32(bundle, wave + 20, waveAt_);

        int total = SampleCount(end);
        // Each 8-byte frame decodes to 14 samples, so this rounds up: 15 samples need 2 frames.
        int frames = (total + 14 - 1) / 14;
        var buffers = new short[channels][];
        // Both spans are allocated once, outside the loop. `frame` holds the 16 decoder
        // coefficients and is refilled whole for every channel. `block` receives each decoded
        // frame.
        Span<short> frame = stackalloc short[NibblesPerFrame];
        Span<short> block = stackalloc short[14];
        for (int channel = 0; channel < channels; channel++)
        {
            string channelAt = $"{waveAt_} channel {channel}";
            // The channel record and its decoder settings are located relative to the sample
            // header. The sample data is located relative to the stream block base.
            long channelBlock = wave + BrawlBytes.U32(bundle, samples + 4 * channel, channelAt);
            long decoder = wave + BrawlBytes.U32(bundle, channelBlock + 4, channelAt);
            long data = blocks + BrawlBytes.U32(bundle, channelBlock, channelAt);

            // There are 16 signed coefficients of 2 bytes each. The two history samples follow at
            // +36 and +38.
            for (int index = 0; index < NibblesPerFrame; index++)
                frame[index] = BrawlBytes.I16(bundle, decoder + 2 * index, channelAt + " decoder settings");
            var state = new DspAdpcm.ChannelState
            {
                Hist1 = BrawlBytes.I16(bundle, decoder + 36, channelAt + " decoder settings"),
                Hist2 = BrawlBytes.I16(bundle, decoder + 38, channelAt + " decoder settings"),
            };
            state.Held = (short)state.Hist1;
            // Only the frames the sample count needs are read, straight from the stream at an
            // absolute offset. The file section cached above is not used for audio.
            byte[] audio = ReadAt(_stream, _length, data, (long)frames * 8, channelAt + " data");

            var decoded = new short[total];
            for (int index = 0; index < frames; index++)
            {
                DspAdpcm.DecodeFrame(audio.AsSpan(index * 8, 8), frame, ref state, block);
                int first = index * 14;
                // The last frame may be cut short, so each channel holds exactly `total` samples.
                int count = Math.Min(14, total - first);
                block[..count].CopyTo(decoded.AsSpan(first, count));
            }
            buffers[channel] = decoded;
        }
        return new BrawlSoundSample(name, rate, volume, loops, SampleNumber(loopEnd), buffers);
    }

    // A nibble address — sixteen nibbles to an 8-byte frame, the first two of them the
    // frame's header — to the index of the sample at or past it.
    private static int SampleNumber(uint address)
    {
        // The address splits into an 8-byte frame (high bits) and a nibble within it (low four
        // bits). Nibbles 0 and 1 are the frame header, so both map to the frame's first sample:
        // 0x21 and 0x22 both give 2 * 14 = 28, and 0x25 gives 31. The result is capped at
        // int.MaxValue.
        ulong frame = address >> 4; long nibble = address & 0xf;
        return (int)Math.Min((long)frame * 14 + Math.Max(0, nibble - 2), int.MaxValue);
    }

    // An end address — one past the last sample, in those coordinates — to a count of
    // samples.  The count `n` needs exactly the bytes up through address `n + 1`, so a
    // count ending inside a frame's two header bytes still collects that frame's payload.
    private static int SampleCount(uint end)
    {
        ulong frame = end >> 4; long nibble = end & 0xf;
        // For example, end 0x12 is frame 1, nibble 2, giving 14 + 1 = 15 samples. That needs two
        // frames, so 16 bytes are read per channel.
        long count = (long)frame * 14 + (nibble >= 2 ? nibble - 1 : 0);
        // This cap keeps `total + 14 - 1` and the per-channel arrays within int range.
        if (count > 0x3FFFFFFF)
            throw new InvalidDataException(
                $"sample end address 0x{end:X} is too large");
        return (int)count;
    }

    // -- the name table ------------------------------------------------------------

    // The names in the symbol table's name table, in the record order every index in the
    // archive is counted in, which is the order the names are stored.
    private static string[] ReadNames(byte[] symb)
    {
        long list = 8 + BrawlBytes.U32(symb, 8, "name table");
        uint count = BrawlBytes.U32(symb, list, "name table");
        // Checking that the offsets fit before allocating means a bogus count fails here rather
        // than allocating a huge array.
        BrawlBytes.Need(symb, list + 4, 4L * count, "name table");
        var names = new string[(int)count];
        for (int d = 0; d < count; d++)
        {
            // Name offsets are relative to offset 8 of the name section.
            long string_ = 8 + BrawlBytes.U32(symb, list + 4 + 4 * d, "name table");
            if (string_ >= symb.Length)
                throw new InvalidDataException(
                    $"name {d}: offset 0x{string_:X} past the name section (0x{symb.Length:X} bytes)");
            // The check above guarantees this slice starts inside the section.
            Span<byte> section = symb.AsSpan((int)string_);
            int end = section.IndexOf((byte)0);
            if (end < 0)
                throw new InvalidDataException($"name {d}: no terminating zero before the end of the name section");
            names[d] = Encoding.ASCII.GetString(section[..end]);
        }
        return names;
    }

    // -- the info block's links -----------------------------------------------------

    // The absolute address a link names.  Kind 1 is an offset, 0 is an empty link;
    // anything else is not information.
    private static long Target(byte[] d, long at, long baseAt, string part)
    {
        BrawlBytes.Need(d, at, 8, part);
        // The first byte of the 8-byte link is its kind, and the 4 bytes at +4 are the offset.
        int kind = d[at];
        if (kind == 0) return -1;
        if (kind != 1)
            throw new InvalidDataException($"{part}: link kind {kind} at 0x{at:X} is neither an offset (1) nor empty (0)");
        long target = baseAt + BrawlBytes.U32(d, at + 4, part);
        // Only the target's first byte is bounds-checked here.
        if (target >= d.Length)
            throw new InvalidDataException($"{part}: target 0x{target:X} past the end (0x{d.Length:X} bytes)");
        return target;
    }

    // A link that has to name something, in the block `baseAt` is relative to.
    private static long Required(byte[] d, long at, long baseAt, string part)
    {
        long target = Target(d, at, baseAt, part);
        if (target < 0) throw new InvalidDataException($"{part}: the link at 0x{at:X} has no target");
        return target;
    }

    // One element of the list a link names, for an element whose link is the next
    // thing read: the chain of kind-check, bound check and element link in one call.
    private static long Element(byte[] d, long linkAt, uint index, long baseAt, string part)
        => ListElement(d, Required(d, linkAt, baseAt, part), index, baseAt, part);

    // One element of a list, checked against the list's count.
    private static long ListElement(byte[] d, long list, uint index, long baseAt, string part)
    {
        uint count = BrawlBytes.U32(d, list, part);
        if (index >= count)
            throw new InvalidDataException($"{part}: element {index} past the last ({count} elements)");
        return Required(d, list + 4 + 8L * index, baseAt, $"{part} element {index}");
    }

    private static void CheckByteOrder(byte[] d, long at, string part)
    {
        ushort mark = BrawlBytes.U16(d, at, part);
        if (mark != 0xFEFF)
            throw new InvalidDataException($"{part}: byte-order mark 0x{mark:X4}, expected 0xFEFF");
    }

    // One stretch of the stream, read whole, after checking that it lies inside the
    // archive's length.
    private static byte[] ReadAt(Stream stream, long length, long at, long count, string part)
    {
        // The bounds are checked before allocating, so an out-of-range length never allocates.
        if (at < 0 || count < 0 || at + count > length)
            throw new InvalidDataException(
                $"{part}: 0x{count:X} bytes at 0x{at:X} run past the archive's end (0x{length:X} bytes)");
        // A byte array cannot be longer than int.MaxValue.
        if (count > int.MaxValue)
            throw new InvalidDataException($"{part}: 0x{count:X} bytes is too large to read");
        byte[] data = new byte[count];
        stream.Seek(at, SeekOrigin.Begin);
        // ReadExactly throws if the stream runs out before `count` bytes have been read.
        stream.ReadExactly(data);
        return data;
    }
}

// A decoded texture, with its pixel format and its pixels.
public sealed record BrawlTexture(
    string Name,
    int Width,
    int Height,
    int Format,
    byte[] Rgba
);

// A texture reference the importer declined, with the pixel format that said no.
public sealed record BrawlSkippedTexture(string Name, int Format);
