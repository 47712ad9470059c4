/*
 * Turns a REFF effect file held in memory into immutable records. Read checks the file header,
 * limits all further reads to the declared file size, finds the effect block through the header
 * and then walks its directory of named items. It passes each item's byte range to ReadEffect.
 * ReadEffect splits an effect into an emitter block, a particle block, two track tables and the
 * packed tracks. It passes each track to ReadTrack, which splits it into a 32-byte header and five
 * sized parts and decodes the keys and names. The small helpers at the end read signed bytes, byte
 * runs, float runs, vectors and colours through BrawlBytes, and every read carries a label naming
 * the part it belongs to.
 */
using System.Numerics;

namespace MphRecomp.Import.Brawl;

/// <summary>Reads big-endian REFF effect files: the file header, the effect block's set name and the directory of effects.</summary>
public static class BrawlEffects {
    /// <summary>
    /// ReadEmitter reads fields up to DepthOffset at 0x13C, which ends at 0x140, so this minimum
    /// lets every fixed emitter field be read from an emitter of the smallest accepted size.
    /// </summary>
    public const int EmitterMinSize = 0x140;
    /// <summary>
    /// The last fixed particle field, RotationOffset, is 12 bytes at 0x7C and ends at 0x88, where
    /// the three texture names begin.
    /// </summary>
    public const int ParticleFixedSize = 0x88;
    /// <summary>
    /// The header holds eight single bytes and 16-bit words in its first 12 bytes, then five 32-bit
    /// part sizes from 12 to 32.
    /// </summary>
    public const int TrackHeaderSize = 0x20;
    /// <summary>
    /// ReadTrack rejects any track whose first byte differs from this value.
    /// </summary>
    public const byte TrackMagic = 0xAC;

    /// <summary>
    /// Overload that wraps the whole array and reads it through the memory-based Read below.
    /// </summary>
    public static BrawlEffectFile Read(byte[] data) => Read(new ReadOnlyMemory<byte>(data));

    public static BrawlEffectFile Read(ReadOnlyMemory<byte> data) {
        const string header = "effect file header";
        ReadOnlySpan<byte> span = data.Span;
        // The file starts with "REFF", followed by a 16-bit byte-order mark at 4, a flags word at
        // 6, the total size at 8 and the effect block's offset at 12.
        BrawlBytes.Magic(span, 0L, "REFF", header);
        int bom = BrawlBytes.U16(span, 4L, header);
        if (bom != 0xFEFF) {
            throw new InvalidDataException($"{header}: byte-order mark 0x{bom:X4}, only big-endian (0xFEFF) is read");
        }
        int flags = BrawlBytes.U16(span, 6L, header);
        uint fileSize = BrawlBytes.U32(span, 8L, header);
        // The span must hold at least fileSize bytes. From here on, reads use the slice cut to
        // that size, so bytes past the declared size are ignored and no offset can reach them.
        BrawlBytes.Need(span, 0L, fileSize, header);
        ReadOnlySpan<byte> file = span.Slice(0, (int)fileSize);

        // The block offset is a 16-bit word counted from the start of the file, and the block
        // repeats the "REFF" magic.
        int block = BrawlBytes.U16(file, 12L, header);
        BrawlBytes.Magic(file, block, "REFF", "effect block");
        uint directoryOffset = BrawlBytes.U32(file, block + 8L, "effect block");
        // The set name is a length-prefixed ASCII string: its 16-bit length is at block + 20 and
        // its bytes start at block + 24.
        int setNameLength = BrawlBytes.U16(file, block + 20L, "effect block");
        string setName = BrawlBytes.Ascii(file, block + 24L, setNameLength, "effect block set name");

        // The directory offset counts from its own field at block + 8. For example, a block at
        // 0x10 with an offset of 0x40 puts the directory at 0x58.
        long directory = block + 8L + directoryOffset;
        int count = BrawlBytes.U16(file, directory + 4L, "effect directory");
        var effects = new List<BrawlEffect>(count);
        // The item count is at directory + 4, and items start at directory + 8. Items are packed
        // with no alignment: a 16-bit name length, the name, a 32-bit offset and a 32-bit size. An
        // item with a six-byte name takes 2 + 6 + 8 = 16 bytes.
        long cursor = directory + 8L;
        for (int index = 0; index < count; index++) {
            string item = $"effect directory item {index}";
            int nameLength = BrawlBytes.U16(file, cursor, item);
            string name = BrawlBytes.Ascii(file, cursor + 2L, nameLength, item + " name");
            cursor += 2 + nameLength;
            uint offset = BrawlBytes.U32(file, cursor, item);
            uint size = BrawlBytes.U32(file, cursor + 4L, item);
            cursor += 8L;
            string part = "effect " + name;
            // Item offsets are relative to the directory start, not the file start. The effect's
            // whole range must lie within the file slice before it is cut out, and the relative
            // offset becomes DataPosition.
            BrawlBytes.Need(file, directory + offset, size, part);
            effects.Add(ReadEffect(file.Slice((int)(directory + offset), (int)size), name, (int)offset, part));
        }
        return new BrawlEffectFile(setName, flags, effects);
    }

    /// <summary>
    /// The effect is laid out as a reserved word at 0, the emitter size at 4 and the emitter bytes
    /// from 8. Next come a 32-bit particle size and the particle bytes, then the particle track
    /// table, the emitter track table, and finally the tracks themselves. Each region's position is
    /// derived from the sizes of the regions before it.
    /// </summary>
    private static BrawlEffect ReadEffect(ReadOnlySpan<byte> effect, string name, int position, string part) {
        uint reserved = BrawlBytes.U32(effect, 0L, part);
        uint emitterSize = BrawlBytes.U32(effect, 4L, part + " emitter size");
        if (emitterSize < EmitterMinSize) {
            throw new InvalidDataException($"{part}: emitter size 0x{emitterSize:X} is below 0x{EmitterMinSize:X}");
        }
        BrawlBytes.Need(effect, 8L, emitterSize, part + " emitter");
        // The emitter slice is exactly emitterSize bytes, so any bytes past the 0x140 fixed fields
        // stay in the emitter's Raw. For example, an emitterSize of 0x140 puts the particle size
        // word at 0x148 and the particle bytes at 0x14C.
        BrawlEmitter emitter = ReadEmitter(effect.Slice(8, (int)emitterSize), part + " emitter");

        long particleStart = 8L + emitterSize;
        uint particleSize = BrawlBytes.U32(effect, particleStart, part + " particle size");
        BrawlBytes.Need(effect, particleStart + 4L, particleSize, part + " particle");
        BrawlParticle particle = ReadParticle(effect.Slice((int)(particleStart + 4L), (int)particleSize), part + " particle");

        // Each table is a 16-bit count, a 16-bit at-birth count, then count offsets and count
        // sizes, for 4 + 8 × count bytes. With three particle tracks, the emitter table starts 28
        // bytes after the particle table.
        long particleTable = particleStart + 4L + particleSize;
        string particleTableName = part + " particle track table";
        int particleTrackCount = BrawlBytes.U16(effect, particleTable, particleTableName);
        int particleTracksAtBirth = BrawlBytes.U16(effect, particleTable + 2L, particleTableName);
        uint[] particleSizes = TableSizes(effect, particleTable, particleTrackCount, particleTableName);

        long emitterTable = particleTable + 4L + 8L * particleTrackCount;
        string emitterTableName = part + " emitter track table";
        int emitterTrackCount = BrawlBytes.U16(effect, emitterTable, emitterTableName);
        int emitterTracksAtBirth = BrawlBytes.U16(effect, emitterTable + 2L, emitterTableName);
        uint[] emitterSizes = TableSizes(effect, emitterTable, emitterTrackCount, emitterTableName);

        // The tracks are read back to back, particle tracks first and then emitter tracks, each in
        // table order. Only the sizes from the tables are used; the stored offsets are not
        // consulted, so a track's position is the running sum of the sizes before it.
        long cursor = emitterTable + 4L + 8L * emitterTrackCount;
        var particleTracks = new List<BrawlEffectTrack>(particleTrackCount);
        for (int index = 0; index < particleTrackCount; index++) {
            string trackName = $"{part} particle track {index}";
            BrawlBytes.Need(effect, cursor, particleSizes[index], trackName);
            particleTracks.Add(ReadTrack(effect.Slice((int)cursor, (int)particleSizes[index]), true, index, trackName));
            cursor += particleSizes[index];
        }
        var emitterTracks = new List<BrawlEffectTrack>(emitterTrackCount);
        for (int index = 0; index < emitterTrackCount; index++) {
            string trackName = $"{part} emitter track {index}";
            BrawlBytes.Need(effect, cursor, emitterSizes[index], trackName);
            emitterTracks.Add(ReadTrack(effect.Slice((int)cursor, (int)emitterSizes[index]), false, index, trackName));
            cursor += emitterSizes[index];
        }
        // The last track must end exactly at the effect's end. Trailing padding, or a size that
        // disagrees with the directory item's size, is rejected here.
        if (cursor != effect.Length) {
            throw new InvalidDataException($"{part}: animation tables end at 0x{cursor:X}, but the effect's size is 0x{effect.Length:X}");
        }

        return new BrawlEffect {
            Name = name,
            DataPosition = position,
            DataSize = effect.Length,
            Reserved00 = reserved,
            EmitterSize = (int)emitterSize,
            ParticleSize = (int)particleSize,
            Emitter = emitter,
            Particle = particle,
            ParticleTrackCount = particleTrackCount,
            ParticleTracksAtBirth = particleTracksAtBirth,
            EmitterTrackCount = emitterTrackCount,
            EmitterTracksAtBirth = emitterTracksAtBirth,
            ParticleTracks = particleTracks,
            EmitterTracks = emitterTracks,
        };
    }

    /// <summary>A track table holds a count word, then one offset and one size per track; this returns the sizes.</summary>
    private static uint[] TableSizes(ReadOnlySpan<byte> effect, long table, int count, string part) {
        BrawlBytes.Need(effect, table, 4L + 8L * count, part);
        var sizes = new uint[count];
        for (int index = 0; index < count; index++) {
            // Sizes follow the offsets. With a count of 2, offsets sit at table + 4 and table + 8,
            // and sizes at table + 12 and table + 16.
            sizes[index] = BrawlBytes.U32(effect, table + 4L + 4L * count + 4L * index, part);
        }
        return sizes;
    }

    /// <summary>
    /// All four TEV stages are read whatever TevStageCount holds. The stage fields fill 0x9C to
    /// 0xEB without gaps: colour inputs 0x9C–0xAB, colour fields 0xAC–0xBF, alpha inputs 0xC0–0xCF,
    /// alpha fields 0xD0–0xE3, then constant selectors 0xE4–0xE7 and 0xE8–0xEB.
    /// </summary>
    private static BrawlEmitter ReadEmitter(ReadOnlySpan<byte> m, string part) {
        var stages = new BrawlTevStage[4];
        for (int stage = 0; stage < 4; stage++) {
            // Each stage's colour and alpha fields are five consecutive bytes, so stage 2 reads
            // colour fields at 0xB6–0xBA and alpha fields at 0xDA–0xDE.
            int colour = 0xAC + 5 * stage;
            int alpha = 0xD0 + 5 * stage;
            stages[stage] = new BrawlTevStage {
                ColourInputs = Bytes(m, 0x9C + 4 * stage, 4, part),
                ColourOperation = BrawlBytes.U8(m, colour, part),
                ColourBias = BrawlBytes.U8(m, colour + 1, part),
                ColourScale = BrawlBytes.U8(m, colour + 2, part),
                ColourClamp = BrawlBytes.U8(m, colour + 3, part),
                ColourOutput = BrawlBytes.U8(m, colour + 4, part),
                AlphaInputs = Bytes(m, 0xC0 + 4 * stage, 4, part),
                AlphaOperation = BrawlBytes.U8(m, alpha, part),
                AlphaBias = BrawlBytes.U8(m, alpha + 1, part),
                AlphaScale = BrawlBytes.U8(m, alpha + 2, part),
                AlphaClamp = BrawlBytes.U8(m, alpha + 3, part),
                AlphaOutput = BrawlBytes.U8(m, alpha + 4, part),
                KonstColourSelect = BrawlBytes.U8(m, 0xE4 + stage, part),
                KonstAlphaSelect = BrawlBytes.U8(m, 0xE8 + stage, part),
            };
        }

        // Fields are read at fixed offsets in ascending order. Signed-byte fields go through S8,
        // and single bytes widen to int. Raw copies the entire emitter slice, including any bytes
        // past 0x140.
        return new BrawlEmitter {
            GeneralFlags = BrawlBytes.U32(m, 0x00, part),
            EmissionFlags = BrawlBytes.U32(m, 0x04, part),
            EmitterLife = BrawlBytes.U16(m, 0x08, part),
            ParticleLife = BrawlBytes.U16(m, 0x0A, part),
            ParticleLifeRandom = S8(m, 0x0C, part),
            ChildParticleFollow = S8(m, 0x0D, part),
            EmitIntervalRandom = S8(m, 0x0E, part),
            EmitCountRandom = S8(m, 0x0F, part),
            EmitCount = BrawlBytes.F32(m, 0x10, part),
            EmitStartFrame = BrawlBytes.U16(m, 0x14, part),
            RunAheadFrames = BrawlBytes.U16(m, 0x16, part),
            EmitInterval = BrawlBytes.U16(m, 0x18, part),
            ParticleFollow = S8(m, 0x1A, part),
            ChildEmitterFollow = S8(m, 0x1B, part),
            ShapeParams = Floats(m, 0x1C, 6, part),
            EmitSubdivision = BrawlBytes.U16(m, 0x34, part),
            InitialSpeedRandom = S8(m, 0x36, part),
            MomentumRandom = S8(m, 0x37, part),
            SpeedFromCentre = BrawlBytes.F32(m, 0x38, part),
            SpeedFromYAxis = BrawlBytes.F32(m, 0x3C, part),
            SpeedRandomDirection = BrawlBytes.F32(m, 0x40, part),
            SpeedAlongNormal = BrawlBytes.F32(m, 0x44, part),
            NormalSpread = BrawlBytes.F32(m, 0x48, part),
            SpeedAlongDirection = BrawlBytes.F32(m, 0x4C, part),
            DirectionSpread = BrawlBytes.F32(m, 0x50, part),
            Direction = V3(m, 0x54, part),
            EmitterScale = V3(m, 0x60, part),
            EmitterRotation = V3(m, 0x6C, part),
            EmitterTranslation = V3(m, 0x78, part),
            FadeNear = BrawlBytes.U8(m, 0x84, part),
            FadeFar = BrawlBytes.U8(m, 0x85, part),
            FadeMinEmission = BrawlBytes.U8(m, 0x86, part),
            FadeAlpha = BrawlBytes.U8(m, 0x87, part),
            RandomSeed = BrawlBytes.U32(m, 0x88, part),
            Reserved8C = Bytes(m, 0x8C, 8, part),
            DrawFlags = BrawlBytes.U16(m, 0x94, part),
            AlphaCompare0 = BrawlBytes.U8(m, 0x96, part),
            AlphaCompare1 = BrawlBytes.U8(m, 0x97, part),
            AlphaCombine = BrawlBytes.U8(m, 0x98, part),
            TevStageCount = BrawlBytes.U8(m, 0x99, part),
            TevClamp = BrawlBytes.U8(m, 0x9A, part),
            IndirectStage = BrawlBytes.U8(m, 0x9B, part),
            TevStages = stages,
            BlendMode = BrawlBytes.U8(m, 0xEC, part),
            SrcFactor = BrawlBytes.U8(m, 0xED, part),
            DstFactor = BrawlBytes.U8(m, 0xEE, part),
            LogicOp = BrawlBytes.U8(m, 0xEF, part),
            ColourSources = Bytes(m, 0xF0, 4, part),
            KonstSources = Bytes(m, 0xF4, 4, part),
            DepthCompare = BrawlBytes.U8(m, 0xF8, part),
            AlphaFlickerKind = BrawlBytes.U8(m, 0xF9, part),
            AlphaFlickerPeriod = BrawlBytes.U16(m, 0xFA, part),
            AlphaFlickerRandom = BrawlBytes.U8(m, 0xFC, part),
            AlphaFlickerAmplitude = BrawlBytes.U8(m, 0xFD, part),
            LightingMode = BrawlBytes.U8(m, 0xFE, part),
            LightKind = BrawlBytes.U8(m, 0xFF, part),
            LightAmbient = Rgba(m, 0x100, part),
            LightDiffuse = Rgba(m, 0x104, part),
            LightRadius = BrawlBytes.F32(m, 0x108, part),
            LightPosition = V3(m, 0x10C, part),
            IndirectMatrix = Floats(m, 0x118, 6, part),
            IndirectScaleExponent = S8(m, 0x130, part),
            IndirectPivotX = S8(m, 0x131, part),
            IndirectPivotY = S8(m, 0x132, part),
            Reserved133 = BrawlBytes.U8(m, 0x133, part),
            ParticleShape = BrawlBytes.U8(m, 0x134, part),
            ShapeOptions = Bytes(m, 0x135, 7, part),
            DepthOffset = BrawlBytes.F32(m, 0x13C, part),
            Raw = m.ToArray(),
        };
    }

    /// <summary>
    /// The fixed 136 bytes are checked as a whole before any field is read. Four RGBA colours
    /// occupy 0x00–0x0F, one every four bytes.
    /// </summary>
    private static BrawlParticle ReadParticle(ReadOnlySpan<byte> p, string part) {
        BrawlBytes.Need(p, 0L, ParticleFixedSize, part);
        var colours = new BrawlRgba[4];
        for (int index = 0; index < 4; index++) {
            colours[index] = Rgba(p, 4 * index, part);
        }
        var textureScale = new Vector2[3];
        var textureTranslation = new Vector2[3];
        // Texture scales sit at 0x2C, 0x34 and 0x3C, and translations at 0x50, 0x58 and 0x60. The
        // texture rotation vector fills the 12 bytes between them at 0x44.
        for (int index = 0; index < 3; index++) {
            textureScale[index] = V2(p, 0x2C + 8 * index, part);
            textureTranslation[index] = V2(p, 0x50 + 8 * index, part);
        }
        var textureNames = new string[3];
        // Exactly three names follow the fixed block, each a 16-bit length and then that many
        // ASCII bytes, with no padding between them. Any bytes after the third name are not
        // decoded but remain in Raw.
        long cursor = ParticleFixedSize;
        for (int index = 0; index < 3; index++) {
            string nameName = $"{part} texture name {index + 1}";
            int length = BrawlBytes.U16(p, cursor, nameName);
            textureNames[index] = BrawlBytes.Ascii(p, cursor + 2L, length, nameName);
            cursor += 2 + length;
        }

        return new BrawlParticle {
            Colours = colours,
            Size = V2(p, 0x10, part),
            Scale = V2(p, 0x18, part),
            Rotation = V3(p, 0x20, part),
            TextureScale = textureScale,
            TextureRotation = V3(p, 0x44, part),
            TextureTranslation = textureTranslation,
            Reserved68 = Bytes(p, 0x68, 12, part),
            TextureWrap = BrawlBytes.U16(p, 0x74, part),
            TextureFlip = BrawlBytes.U8(p, 0x76, part),
            AlphaRef0 = BrawlBytes.U8(p, 0x77, part),
            AlphaRef1 = BrawlBytes.U8(p, 0x78, part),
            RotationRandom = Bytes(p, 0x79, 3, part),
            RotationOffset = V3(p, 0x7C, part),
            TextureNames = textureNames,
            Raw = p.ToArray(),
        };
    }

    /// <summary>
    /// The header's bytes 0–3 hold the magic, kind, value type and component mask. Bytes 4–11 hold
    /// the process flags, loop count, random seed, frame count and a reserved word, and bytes 12–31
    /// hold the five part sizes.
    /// </summary>
    private static BrawlEffectTrack ReadTrack(ReadOnlySpan<byte> track, bool isParticle, int index, string part) {
        string header = part + " header";
        BrawlBytes.Need(track, 0L, TrackHeaderSize, header);
        byte magic = track[0];
        if (magic != TrackMagic) {
            throw new InvalidDataException($"{header}: first byte 0x{magic:X2}, expected 0x{TrackMagic:X2}");
        }
        byte kind = track[1];
        byte valueType = track[2];
        byte componentBits = track[3];
        // The component count is the number of set bits in the mask. For example, 0b0000_0111
        // gives 3.
        int componentCount = 0;
        for (int bit = 0; bit < 8; bit++) {
            if ((componentBits & (1 << bit)) != 0) {
                componentCount++;
            }
        }

        var sizes = new uint[5];
        // The header plus all five parts must add up to the track's exact size. Sizes 0x20, 0, 0,
        // 0x10 and 0 make 0x20 + 0x30 = 0x50. Because of this check, the slices below always fit.
        long total = TrackHeaderSize;
        for (int partIndex = 0; partIndex < 5; partIndex++) {
            sizes[partIndex] = BrawlBytes.U32(track, 12 + 4 * partIndex, header);
            total += sizes[partIndex];
        }
        if (total != track.Length) {
            throw new InvalidDataException($"{part}: header + five parts make 0x{total:X} bytes, but the track's size is 0x{track.Length:X}");
        }

        // The parts are cut in the fixed order of keys, ranges, random data, names and extra data.
        // The random and extra parts are kept only as raw bytes.
        long position = TrackHeaderSize;
        ReadOnlySpan<byte> keysPart = track.Slice((int)position, (int)sizes[0]);
        position += sizes[0];
        ReadOnlySpan<byte> rangesPart = track.Slice((int)position, (int)sizes[1]);
        position += sizes[1];
        ReadOnlySpan<byte> randomPart = track.Slice((int)position, (int)sizes[2]);
        position += sizes[2];
        ReadOnlySpan<byte> namesPart = track.Slice((int)position, (int)sizes[3]);
        position += sizes[3];
        ReadOnlySpan<byte> extraPart = track.Slice((int)position, (int)sizes[4]);

        string keysName = part + " keys";
        int keyCount = 0;
        int keySize = 0;
        int keysReserved = 0;
        var keys = new List<BrawlTrackKey>();
        byte[] keysTrailing = Array.Empty<byte>();
        // An empty keys part leaves the counts at zero and the key list empty. Otherwise the part
        // opens with a 16-bit key count and a reserved 16-bit word.
        if (keysPart.Length > 0) {
            keyCount = BrawlBytes.U16(keysPart, 0L, keysName);
            keysReserved = BrawlBytes.U16(keysPart, 2L, keysName);
            long available = keysPart.Length - 4;
            if (keyCount > 0) {
                // Three components give a 16-byte key for type 0 (three bytes padded to four) and
                // a 24-byte key for types 3 and 6. Any other type divides the space evenly: 0x40
                // bytes for three keys gives 21 bytes each, leaving 1 trailing byte.
                keySize = valueType switch {
                    0 => 12 + ((componentCount + 1) & ~1),
                    3 or 6 => 12 + 4 * componentCount,
                    _ => (int)(available / keyCount),
                };
                // Only the even-share case can fall below the 12 bytes every key needs before its
                // value.
                if (keySize < 12) {
                    throw new InvalidDataException($"{keysName}: {keyCount} keys don't fit in 0x{available:X} bytes");
                }
            }
            // With no keys, the range to cover is zero bytes and keySize stays 0.
            BrawlBytes.Need(keysPart, 4L, (long)keyCount * keySize, keysName);
            for (int keyIndex = 0; keyIndex < keyCount; keyIndex++) {
                // A key holds its frame at 0, a reserved word at 2, FlagsA at 4–7, FlagsB at 8–11
                // and its value from 12 to the end.
                ReadOnlySpan<byte> key = keysPart.Slice(4 + keyIndex * keySize, keySize);
                ReadOnlySpan<byte> value = key.Slice(12);
                byte[]? bytes = null;
                float[]? floats = null;
                // Type 0 keeps only componentCount bytes and drops the padding byte, which
                // RawValue still holds.
                if (valueType == 0) {
                    bytes = value.Slice(0, componentCount).ToArray();
                } else if (valueType is 3 or 6) {
                    floats = Floats(value, 0L, componentCount, $"{keysName} key {keyIndex}");
                } else {
                    bytes = value.ToArray();
                }
                keys.Add(new BrawlTrackKey {
                    Frame = BrawlBytes.U16(key, 0L, keysName),
                    Reserved02 = BrawlBytes.U16(key, 2L, keysName),
                    FlagsA = key.Slice(4, 4).ToArray(),
                    FlagsB = key.Slice(8, 4).ToArray(),
                    Bytes = bytes,
                    Floats = floats,
                    RawValue = value.ToArray(),
                    Raw = key.ToArray(),
                });
            }
            // Whatever lies past the last key is kept. With zero keys, this is every byte after
            // the four-byte prefix.
            keysTrailing = keysPart.Slice(4 + keyCount * keySize).ToArray();
        }

        // Only the first 16-bit word of the ranges part is decoded. A part shorter than two bytes
        // counts as no ranges.
        int rangeCount = rangesPart.Length < 2 ? 0 : BrawlBytes.U16(rangesPart, 0L, part + " ranges");

        var names = new List<string>();
        if (namesPart.Length > 0) {
            string namesName = part + " names";
            int nameCount = BrawlBytes.U16(namesPart, 0L, namesName);
            // The names part starts with a 16-bit count. The first name sits at 4 + 4 × count, and
            // the bytes before it are skipped but kept in NamesPart. With two names, the first one
            // starts at offset 12.
            long cursor = 4L + 4L * nameCount;
            BrawlBytes.Need(namesPart, 0L, cursor, namesName);
            // Names are length-prefixed and packed with no padding, in the same way as the
            // directory names.
            for (int nameIndex = 0; nameIndex < nameCount; nameIndex++) {
                int length = BrawlBytes.U16(namesPart, cursor, $"{namesName} {nameIndex}");
                names.Add(BrawlBytes.Ascii(namesPart, cursor + 2L, length, $"{namesName} {nameIndex}"));
                cursor += 2 + length;
            }
        }

        // Bytes 4–11 of the header are read here directly from their fixed positions.
        return new BrawlEffectTrack {
            IsParticleTrack = isParticle,
            Index = index,
            Magic = magic,
            Kind = kind,
            ValueType = valueType,
            ComponentBits = componentBits,
            ComponentCount = componentCount,
            ProcessFlags = track[4],
            LoopCount = track[5],
            RandomSeed = BrawlBytes.U16(track, 6L, header),
            FrameCount = BrawlBytes.U16(track, 8L, header),
            Reserved0A = BrawlBytes.U16(track, 10L, header),
            KeysSize = sizes[0],
            RangesSize = sizes[1],
            RandomSize = sizes[2],
            NamesSize = sizes[3],
            ExtraSize = sizes[4],
            KeyCount = keyCount,
            KeysReserved = keysReserved,
            KeySize = keySize,
            Keys = keys,
            KeysTrailing = keysTrailing,
            KeysPart = keysPart.ToArray(),
            RangesPart = rangesPart.ToArray(),
            RangeCount = rangeCount,
            RandomPart = randomPart.ToArray(),
            NamesPart = namesPart.ToArray(),
            Names = names,
            ExtraPart = extraPart.ToArray(),
            Raw = track.ToArray(),
        };
    }

    /// <summary>
    /// Reinterprets the byte as signed, so 0xFF becomes -1 and 0x80 becomes -128.
    /// </summary>
    private static sbyte S8(ReadOnlySpan<byte> data, long offset, string part) => (sbyte)BrawlBytes.U8(data, offset, part);

    /// <summary>
    /// Returns a copy of count bytes starting at offset, so the record keeps no reference to the
    /// caller's buffer.
    /// </summary>
    private static byte[] Bytes(ReadOnlySpan<byte> data, long offset, int count, string part) {
        BrawlBytes.Need(data, offset, count, part);
        return data.Slice((int)offset, count).ToArray();
    }

    /// <summary>
    /// The whole run of 4 × count bytes is covered before any float is read. The floats are
    /// consecutive and four bytes apart.
    /// </summary>
    private static float[] Floats(ReadOnlySpan<byte> data, long offset, int count, string part) {
        BrawlBytes.Need(data, offset, 4L * count, part);
        var values = new float[count];
        for (int index = 0; index < count; index++) {
            values[index] = BrawlBytes.F32(data, offset + 4L * index, part);
        }
        return values;
    }

    /// <summary>
    /// Two consecutive floats at offset and offset + 4.
    /// </summary>
    private static Vector2 V2(ReadOnlySpan<byte> data, long offset, string part) =>
        new(BrawlBytes.F32(data, offset, part), BrawlBytes.F32(data, offset + 4L, part));

    /// <summary>
    /// Three consecutive floats at offset, offset + 4 and offset + 8.
    /// </summary>
    private static Vector3 V3(ReadOnlySpan<byte> data, long offset, string part) =>
        new(BrawlBytes.F32(data, offset, part), BrawlBytes.F32(data, offset + 4L, part), BrawlBytes.F32(data, offset + 8L, part));

    /// <summary>
    /// Takes four bytes as they appear, one per channel, with no byte-order conversion.
    /// </summary>
    private static BrawlRgba Rgba(ReadOnlySpan<byte> data, long offset, string part) {
        BrawlBytes.Need(data, offset, 4L, part);
        int at = (int)offset;
        return new BrawlRgba(data[at], data[at + 1], data[at + 2], data[at + 3]);
    }
}

/// <summary>A REFF effect file: the effect block's set name, the header's flags word and the effects of its directory.</summary>
public sealed record BrawlEffectFile(string SetName, int Flags, IReadOnlyList<BrawlEffect> Effects);

/// <summary>One effect dictionary item: an emitter, its particle, and the keyframed animation over them.</summary>
public sealed record BrawlEffect {
    /// <summary>
    /// The name from the directory item.
    /// </summary>
    public string Name { get; init; } = null!;
    /// <summary>
    /// Offset from the start of the effect directory, not from the start of the file.
    /// </summary>
    public int DataPosition { get; init; }
    /// <summary>
    /// Size from the directory item, which the tracks must fill exactly.
    /// </summary>
    public int DataSize { get; init; }

    /// <summary>The first data word of the effect.</summary>
    public uint Reserved00 { get; init; }

    /// <summary>
    /// The full emitter block size, which can exceed the 0x140 bytes decoded.
    /// </summary>
    public int EmitterSize { get; init; }
    /// <summary>
    /// The particle block size, which covers the fixed bytes and the three texture names.
    /// </summary>
    public int ParticleSize { get; init; }
    public BrawlEmitter Emitter { get; init; } = null!;
    public BrawlParticle Particle { get; init; } = null!;
    /// <summary>
    /// Table counts as read. The at-birth counts come from each table's second word and are only
    /// stored.
    /// </summary>
    public int ParticleTrackCount { get; init; }
    public int ParticleTracksAtBirth { get; init; }
    public int EmitterTrackCount { get; init; }
    public int EmitterTracksAtBirth { get; init; }
    /// <summary>
    /// Tracks in table order. Index gives each track's position within its own list.
    /// </summary>
    public IReadOnlyList<BrawlEffectTrack> ParticleTracks { get; init; } = null!;
    public IReadOnlyList<BrawlEffectTrack> EmitterTracks { get; init; } = null!;
}

/// <summary>The emitter block of at least 320 bytes: behaviour and emission flags, the emit and shape volume parameters, velocity
/// and age randomness, scale/rotation/translation, fade, a hardware TEV setup, the blending, alpha-flicker and lighting fields,
/// and the whole block raw. Every RGBA colour is four bytes, red-green-blue-alpha.</summary>
public sealed record BrawlEmitter {
    /// <summary>
    /// Properties follow the emitter block's byte offsets in ascending order, from 0x00 to 0x13C.
    /// </summary>
    public uint GeneralFlags { get; init; }
    public uint EmissionFlags { get; init; }
    public int EmitterLife { get; init; }
    public int ParticleLife { get; init; }
    /// <summary>
    /// Signed-byte fields hold the raw byte reinterpreted as signed, from -128 to 127.
    /// </summary>
    public sbyte ParticleLifeRandom { get; init; }
    public sbyte ChildParticleFollow { get; init; }
    public sbyte EmitIntervalRandom { get; init; }
    public sbyte EmitCountRandom { get; init; }
    /// <summary>
    /// Stored as a 32-bit float at 0x10, not as an integer.
    /// </summary>
    public float EmitCount { get; init; }
    public int EmitStartFrame { get; init; }
    public int RunAheadFrames { get; init; }
    public int EmitInterval { get; init; }
    public sbyte ParticleFollow { get; init; }
    public sbyte ChildEmitterFollow { get; init; }

    /// <summary>Parameters of the selected volume shape.</summary>
    public float[] ShapeParams { get; init; } = null!;

    public int EmitSubdivision { get; init; }
    public sbyte InitialSpeedRandom { get; init; }
    public sbyte MomentumRandom { get; init; }
    public float SpeedFromCentre { get; init; }
    public float SpeedFromYAxis { get; init; }
    public float SpeedRandomDirection { get; init; }
    public float SpeedAlongNormal { get; init; }
    public float NormalSpread { get; init; }
    public float SpeedAlongDirection { get; init; }
    public float DirectionSpread { get; init; }
    public Vector3 Direction { get; init; }
    public Vector3 EmitterScale { get; init; }
    public Vector3 EmitterRotation { get; init; }
    public Vector3 EmitterTranslation { get; init; }
    public byte FadeNear { get; init; }
    public byte FadeFar { get; init; }
    public byte FadeMinEmission { get; init; }
    public byte FadeAlpha { get; init; }
    public uint RandomSeed { get; init; }
    /// <summary>
    /// Eight bytes at 0x8C–0x93, kept undecoded.
    /// </summary>
    public byte[] Reserved8C { get; init; } = null!;
    public int DrawFlags { get; init; }
    /// <summary>
    /// Single bytes widened to int, so their values range from 0 to 255.
    /// </summary>
    public int AlphaCompare0 { get; init; }
    public int AlphaCompare1 { get; init; }
    public int AlphaCombine { get; init; }
    public int TevStageCount { get; init; }
    public int TevClamp { get; init; }
    public int IndirectStage { get; init; }
    /// <summary>
    /// Always four stages, read whether or not TevStageCount is lower.
    /// </summary>
    public IReadOnlyList<BrawlTevStage> TevStages { get; init; } = null!;
    public int BlendMode { get; init; }
    public int SrcFactor { get; init; }
    public int DstFactor { get; init; }
    public int LogicOp { get; init; }
    /// <summary>
    /// Four bytes at 0xF0 and four at 0xF4, in file order.
    /// </summary>
    public byte[] ColourSources { get; init; } = null!;
    public byte[] KonstSources { get; init; } = null!;
    public int DepthCompare { get; init; }
    public int AlphaFlickerKind { get; init; }
    public int AlphaFlickerPeriod { get; init; }
    public int AlphaFlickerRandom { get; init; }
    public int AlphaFlickerAmplitude { get; init; }
    public int LightingMode { get; init; }
    public int LightKind { get; init; }
    public BrawlRgba LightAmbient { get; init; }
    public BrawlRgba LightDiffuse { get; init; }
    public float LightRadius { get; init; }
    public Vector3 LightPosition { get; init; }
    /// <summary>
    /// Six floats at 0x118–0x12F.
    /// </summary>
    public float[] IndirectMatrix { get; init; } = null!;
    public sbyte IndirectScaleExponent { get; init; }
    public sbyte IndirectPivotX { get; init; }
    public sbyte IndirectPivotY { get; init; }
    public int Reserved133 { get; init; }
    public int ParticleShape { get; init; }
    /// <summary>
    /// Seven bytes at 0x135–0x13B, right before DepthOffset.
    /// </summary>
    public byte[] ShapeOptions { get; init; } = null!;
    public float DepthOffset { get; init; }
    /// <summary>
    /// The whole emitter slice, including any bytes past the decoded 0x140.
    /// </summary>
    public byte[] Raw { get; init; } = null!;
}

/// <summary>One stage of the emitter's TEV setup.</summary>
public sealed record BrawlTevStage {
    /// <summary>
    /// Four input selector bytes for this stage.
    /// </summary>
    public byte[] ColourInputs { get; init; } = null!;
    /// <summary>
    /// These five values come from five consecutive bytes of the emitter block.
    /// </summary>
    public int ColourOperation { get; init; }
    public int ColourBias { get; init; }
    public int ColourScale { get; init; }
    public int ColourClamp { get; init; }
    public int ColourOutput { get; init; }
    public byte[] AlphaInputs { get; init; } = null!;
    public int AlphaOperation { get; init; }
    public int AlphaBias { get; init; }
    public int AlphaScale { get; init; }
    public int AlphaClamp { get; init; }
    public int AlphaOutput { get; init; }
    public int KonstColourSelect { get; init; }
    public int KonstAlphaSelect { get; init; }
}

/// <summary>The particle block - 136 fixed bytes holding four RGBA colours, size, scale, plane rotation, three texture scales, a
/// texture rotation, three texture translations, wrap and flip modes, alpha references and rotation randomness - followed by
/// three texture names.</summary>
public sealed record BrawlParticle {
    /// <summary>
    /// Four colours taken from the first 16 bytes of the block.
    /// </summary>
    public BrawlRgba[] Colours { get; init; } = null!;
    public Vector2 Size { get; init; }
    public Vector2 Scale { get; init; }
    public Vector3 Rotation { get; init; }
    /// <summary>
    /// Three scale pairs from 0x2C and three translation pairs from 0x50, in index order.
    /// </summary>
    public Vector2[] TextureScale { get; init; } = null!;
    public Vector3 TextureRotation { get; init; }
    public Vector2[] TextureTranslation { get; init; } = null!;
    /// <summary>
    /// Twelve bytes at 0x68–0x73, kept undecoded.
    /// </summary>
    public byte[] Reserved68 { get; init; } = null!;
    public int TextureWrap { get; init; }
    public int TextureFlip { get; init; }
    public int AlphaRef0 { get; init; }
    public int AlphaRef1 { get; init; }
    /// <summary>
    /// Three bytes at 0x79–0x7B, kept as a byte array.
    /// </summary>
    public byte[] RotationRandom { get; init; } = null!;
    public Vector3 RotationOffset { get; init; }

    /// <summary>The three texture names that immediately follow the fixed block.</summary>
    public IReadOnlyList<string> TextureNames { get; init; } = null!;

    /// <summary>The fixed block and the three names, exactly as they appear.</summary>
    public byte[] Raw { get; init; } = null!;
}

/// <summary>Four 8-bit channels, red-green-blue-alpha in that order.</summary>
public readonly record struct BrawlRgba(byte R, byte G, byte B, byte A);

/// <summary>One animation track - a 32-byte header followed by five parts: keys, ranges, random data, names and extra data.
/// Particle tracks address the particle block; emitter tracks address the emitter block. Each key holds 12 bytes before its
/// value: value type 0 holds one byte per component padded to an even length, types 3 and 6 one float per component, and any
/// other type an equal share of the key block.</summary>
public sealed record BrawlEffectTrack {
    /// <summary>
    /// True for tracks read from the particle table, false for tracks from the emitter table.
    /// </summary>
    public bool IsParticleTrack { get; init; }
    /// <summary>
    /// Position within its own table, starting at 0.
    /// </summary>
    public int Index { get; init; }

    /// <summary>The track magic, always 0xAC.</summary>
    public byte Magic { get; init; }

    /// <summary>The track-kind byte.</summary>
    public int Kind { get; init; }

    /// <summary>
    /// Selects the key layout: 0 for bytes, 3 or 6 for floats, and any other value for an even
    /// split of the key block.
    /// </summary>
    public int ValueType { get; init; }
    public int ComponentBits { get; init; }
    /// <summary>
    /// The number of set bits in ComponentBits, from 0 to 8.
    /// </summary>
    public int ComponentCount { get; init; }
    public int ProcessFlags { get; init; }
    public int LoopCount { get; init; }
    public int RandomSeed { get; init; }
    public int FrameCount { get; init; }
    public int Reserved0A { get; init; }
    /// <summary>
    /// The five part sizes from the header. Their sum plus 32 equals the track's length.
    /// </summary>
    public uint KeysSize { get; init; }
    public uint RangesSize { get; init; }
    public uint RandomSize { get; init; }
    public uint NamesSize { get; init; }
    public uint ExtraSize { get; init; }
    /// <summary>
    /// Zero when the keys part is empty.
    /// </summary>
    public int KeyCount { get; init; }

    /// <summary>The key block's second 16-bit word.</summary>
    public int KeysReserved { get; init; }

    /// <summary>
    /// Zero when there are no keys.
    /// </summary>
    public int KeySize { get; init; }
    public IReadOnlyList<BrawlTrackKey> Keys { get; init; } = null!;
    /// <summary>
    /// Zero when the ranges part is shorter than two bytes.
    /// </summary>
    public int RangeCount { get; init; }

    /// <summary>The names listed in the names part.</summary>
    public IReadOnlyList<string> Names { get; init; } = null!;

    /// <summary>Bytes of the key block after the last key.</summary>
    public byte[] KeysTrailing { get; init; } = null!;

    /// <summary>The five parts, verbatim. The structured views above decode these bytes; converters and tests can compare or
    /// rewrite any part without changing its framing.</summary>
    public byte[] KeysPart { get; init; } = null!;
    public byte[] RangesPart { get; init; } = null!;
    public byte[] RandomPart { get; init; } = null!;
    public byte[] NamesPart { get; init; } = null!;
    public byte[] ExtraPart { get; init; } = null!;
    /// <summary>
    /// The whole track, header included.
    /// </summary>
    public byte[] Raw { get; init; } = null!;
}

/// <summary>One key on a track - a 16-bit frame, a second 16-bit word, two four-byte data fields, the value the track's type
/// reads, and the key's own bytes.</summary>
public sealed record BrawlTrackKey {
    /// <summary>
    /// The key's first 16-bit word.
    /// </summary>
    public int Frame { get; init; }
    public int Reserved02 { get; init; }

    /// <summary>The first four-byte data field.</summary>
    public byte[]? FlagsA { get; init; }

    /// <summary>
    /// The second four-byte data field, at key bytes 8–11.
    /// </summary>
    public byte[]? FlagsB { get; init; }

    /// <summary>For type 0 one byte per component; for types other than 0, 3 and 6 every byte after the two data fields; absent
    /// otherwise.</summary>
    public byte[]? Bytes { get; init; }

    /// <summary>One float per component, types 3 and 6 only.</summary>
    public float[]? Floats { get; init; }

    /// <summary>The bytes after the two data fields.</summary>
    public byte[] RawValue { get; init; } = null!;

    /// <summary>The key's bytes, verbatim.</summary>
    public byte[] Raw { get; init; } = null!;
}
