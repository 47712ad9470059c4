/*
 * Parses a CHR0 bone animation from a BRES file's bytes into per-bone keyframe curves, and samples
 * those curves into poses. ReadAll walks the mesh-animation folder and calls Read on each entry's
 * position. Read checks the block's magic, declared size and version 4, then reads each bone
 * record into a Track through ReadTrack. ReadTrack decodes a flag word to choose, for each
 * component, an identity value, a fixed float or a keyed curve from ReadCurve. Read builds every
 * Track and Curve up front, and Evaluate afterwards only samples them, nine curves per bone,
 * through Curve.At.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Numerics;

namespace MphRecomp.Import.Brawl;

// A CHR0 (NW4R) bone animation.
//
// Each bone's track holds scale, rotation and translation, three components each.
public sealed class BrawlMeshAnimation
{
    /// <summary>
    /// Keyed by bone name; Read rejects a second track for the same name, so this always matches
    /// Bones entry for entry.
    /// </summary>
    private readonly Dictionary<string, Track> _tracks;

    public string Name { get; }

    /// <summary>
    /// Read from a 16-bit field, so 0 to 65535. Evaluate does not use it; frames past the last key
    /// hold that key's value.
    /// </summary>
    public int FrameCount { get; }

    /// <summary>
    /// True only when the 32-bit word at 0x20 is exactly 1.
    /// </summary>
    public bool Loops { get; }

    public IReadOnlyList<string> Bones { get; }

    private BrawlMeshAnimation(
        string name, int frameCount, bool loops,
        List<string> bones, Dictionary<string, Track> tracks)
    {
        Name = name;
        FrameCount = frameCount;
        Loops = loops;
        Bones = bones;
        _tracks = tracks;
    }

    // Null on a bone the clip does not animate.
    public BrawlBonePose? Evaluate(string boneName, float frame)
    {
        if (!_tracks.TryGetValue(boneName, out Track? track))
        {
            return null;
        }
        // Components 0-2 are scale x, y and z, 3-5 rotation and 6-8 translation, the same slots
        // that ReadTrack fills as 3 * group + axis.
        Curve[] c = track.Components;
        return new BrawlBonePose(
            new Vector3(c[0].At(frame), c[1].At(frame), c[2].At(frame)),
            new Vector3(c[3].At(frame), c[4].At(frame), c[5].At(frame)),
            new Vector3(c[6].At(frame), c[7].At(frame), c[8].At(frame)));
    }

    // Every animation in the file, in folder order.
    public static List<BrawlMeshAnimation> ReadAll(BrawlResFile file)
    {
        var results = new List<BrawlMeshAnimation>();
        foreach (BrawlResItem item in file.Folder(BrawlResFile.MeshAnimations))
        {
            results.Add(Read(file, item.Position));
        }
        return results;
    }

    public static BrawlMeshAnimation Read(BrawlResFile file, int position)
    {
        ReadOnlySpan<byte> d = file.Data.Span;
        // Error context for reads before the name is known; it is replaced by the clip's name once
        // that has been read.
        string part = $"mesh animation at 0x{position:X}";
        BrawlBytes.Magic(d, position, "CHR0", part);
        // The fixed 0x28-byte header is checked first, then the whole size the header declares.
        BrawlBytes.Need(d, position, 0x28, part + " header");
        uint size = BrawlBytes.U32(d, position + 4, part);
        BrawlBytes.Need(d, position, size, part);
        uint version = BrawlBytes.U32(d, position + 8, part);
        uint boneTable = BrawlBytes.U32(d, position + 0x10, part);
        int nameAt = BrawlBytes.I32(d, position + 0x14, part);
        // The name offset is relative to the block start; widening to long keeps a large offset
        // from overflowing int.
        string name = BrawlResFile.Name(d, position + (long)nameAt, part);
        part = $"mesh animation {name}";
        // The version is checked after the name is read, so the error can name the clip.
        if (version != 4)
        {
            throw new InvalidDataException($"{part}: version {version}, only version 4 is read");
        }
        int frameCount = BrawlBytes.U16(d, position + 0x1C, part);
        bool loops = BrawlBytes.U32(d, position + 0x20, part) == 1;

        var bones = new List<string>();
        var tracks = new Dictionary<string, Track>();
        // A zero bone-table offset gives a clip with no bones, on which Evaluate returns null for
        // every name.
        if (boneTable != 0)
        {
            string boneFolder = part + " bone folder";
            foreach ((string boneName, long at) in BrawlMesh.Records(d, position + boneTable, boneFolder))
            {
                if (tracks.ContainsKey(boneName))
                {
                    throw new InvalidDataException($"{part}: bone {boneName} has two tracks");
                }
                tracks[boneName] = ReadTrack(d, at, part + " track " + boneName);
                bones.Add(boneName);
            }
        }
        return new BrawlMeshAnimation(name, frameCount, loops, bones, tracks);
    }

    // One bone's nine animated components: three groups, each of three components.
    private sealed class Track
    {
        public readonly Curve[] Components = new Curve[9];
    }

    private static Track ReadTrack(ReadOnlySpan<byte> d, long at, string part)
    {
        // The flag word sits at record + 4, and the component words follow from + 8. For group c
        // (0 scale, 1 rotation, 2 translation), bit 22+c set means animated, bit 4+c means one
        // word serves x, y and z, bit 13+3c+n marks axis n as a literal float, and the key format
        // comes from bits 25 (2 bits), 27 (3 bits) or 30 (2 bits).
        uint flags = BrawlBytes.U32(d, at + 4, part);
        var track = new Track();
        // p advances 4 bytes per stored word only: a constant group uses none, and an isotropic
        // group uses one.
        long p = at + 8;
        for (int c = 0; c < 3; c++)
        {
            // A missing component is the identity: unit scale, zero elsewhere.
            float identity = c == 0 ? 1 : 0;
            bool constant = ((flags >> (22 + c)) & 1) == 0;
            if (constant)
            {
                for (int n = 0; n < 3; n++)
                {
                    track.Components[3 * c + n] = Curve.Fixed(identity);
                }
                continue;
            }
            bool isotropic = ((flags >> (4 + c)) & 1) != 0;
            int format = c == 0 ? (int)((flags >> 25) & 3) : c == 1 ? (int)((flags >> 27) & 7) : (int)((flags >> 30) & 3);
            int components = isotropic ? 1 : 3;
            for (int n = 0; n < components; n++)
            {
                bool fixedValue = ((flags >> (13 + 3 * c + n)) & 1) != 0;
                string ctx = $"{part} {(c == 0 ? "scale" : c == 1 ? "rotation" : "translation")} {"xyz"[n]}";
                Curve curve = fixedValue
                    ? Curve.Fixed(BrawlBytes.F32(d, p, ctx))
                    : ReadCurve(d, at + BrawlBytes.I32(d, p, ctx), format, ctx);
                p += 4;
                if (isotropic)
                {
                    for (int n2 = 0; n2 < 3; n2++)
                    {
                        track.Components[3 * c + n2] = curve;
                    }
                }
                else
                {
                    track.Components[3 * c + n] = curve;
                }
            }
        }
        return track;
    }

    /// <summary>
    /// The key count is a u16 at + 0. Kinds 1 and 2 hold step and base floats at + 8 and + 12, with
    /// keys from + 0x10; kind 3 keys start at + 8. Any other kind throws, and so does a zero count.
    /// </summary>
    private static Curve ReadCurve(ReadOnlySpan<byte> d, long at, int kind, string part)
    {
        part += $" curve at 0x{at:X}";
        int keyCount = BrawlBytes.U16(d, at, part);
        if (keyCount == 0)
        {
            throw new InvalidDataException(part + ": no keys");
        }
        var frames = new float[keyCount];
        var values = new float[keyCount];
        var slopes = new float[keyCount];
        if (kind == 1 || kind == 2)
        {
            float step = BrawlBytes.F32(d, at + 8, part);
            float initial = BrawlBytes.F32(d, at + 12, part);
            int bytes = kind == 1 ? 4 : 6;
            long p = at + 0x10;
            BrawlBytes.Need(d, p, bytes * (long)keyCount, part + " keys");
            for (int i = 0; i < keyCount; i++)
            {
                long q = p + bytes * i;
                if (kind == 1)
                {
                    uint key = BrawlBytes.U32(d, q, part);
                    // Kind 1 packs 8 bits of frame, a 12-bit value index and a 12-bit signed
                    // slope. For example, 0x0A800FFF gives frame 10, value initial + 2048 * step,
                    // and slope raw 4095, which is -1, so -1/32.
                    frames[i] = key >> 24;
                    values[i] = initial + ((key >> 12) & 0xFFF) * step;
                    int raw = (int)key & 0xFFF;
                    slopes[i] = ((raw >= 2048 ? raw - 4096 : raw)) / 32f;
                }
                else
                {
                    // Kind 2 takes six bytes per key: frame as u16 / 32, value as initial + u16 *
                    // step, and slope as i16 / 256.
                    frames[i] = BrawlBytes.U16(d, q, part) / 32f;
                    values[i] = initial + BrawlBytes.U16(d, q + 2, part) * step;
                    slopes[i] = BrawlBytes.I16(d, q + 4, part) / 256f;
                }
            }
        }
        else if (kind == 3)
        {
            BrawlBytes.Need(d, at + 8, 12 * keyCount, part + " keys");
            for (int i = 0; i < keyCount; i++)
            {
                long q = at + 8 + 12 * i;
                frames[i] = BrawlBytes.F32(d, q, part);
                values[i] = BrawlBytes.F32(d, q + 4, part);
                slopes[i] = BrawlBytes.F32(d, q + 8, part);
            }
        }
        else
        {
            throw new InvalidDataException($"{part}: curve kind {kind} not supported");
        }
        // Interpolation assumes ordered keys.
        for (int i = 1; i < keyCount; i++)
        {
            // The negated comparison also rejects NaN frames. Equal frames pass, and At's scan
            // moves past them, so a segment it interpolates always has positive width.
            if (!(frames[i] >= frames[i - 1]))
            {
                throw new InvalidDataException(
                    $"{part}: key {i} frame {frames[i]} before key {i - 1} frame {frames[i - 1]}");
            }
        }
        return Curve.Keys(frames, values, slopes);
    }

    // One component of one bone's track.
    //
    // Between keys this is a cubic Hermite over normalised time, with the stored slopes
    // scaled by the key spacing. Outside the key range it holds the nearest key.
    private sealed class Curve
    {
        private readonly float[] _frames;
        private readonly float[] _values;
        private readonly float[] _slopes;

        private Curve(float[] frames, float[] values, float[] slopes)
        {
            _frames = frames;
            _values = values;
            _slopes = slopes;
        }

        /// <summary>
        /// A single key, so At returns v at any frame; the zero frame and slope are never read.
        /// </summary>
        public static Curve Fixed(float v) => new(new float[1], new[] { v }, new float[1]);

        public static Curve Keys(float[] frames, float[] values, float[] slopes) => new(frames, values, slopes);

        public float At(float f)
        {
            int n = _frames.Length;
            if (n == 1)
            {
                return _values[0];
            }
            // The negated test also sends a NaN frame to the first value.
            if (!(f >= _frames[0]))
            {
                return _values[0];
            }
            if (f >= _frames[n - 1])
            {
                return _values[n - 1];
            }
            int i = 0;
            // Finds the last key at or before f. Since f is below the last frame here, i + 1
            // always stays in range.
            while (i + 1 < n && _frames[i + 1] <= f)
            {
                i++;
            }
            float key = _frames[i];
            float d = _frames[i + 1] - key;
            // t runs from 0 up to but not including 1. For keys at 10 and 20 with f = 15, d = 10
            // and t = 0.5, so the result is 0.5*v0 + 1.25*s0 + 0.5*v1 - 1.25*s1.
            float t = (f - key) / d;
            float t2 = t * t;
            float t3 = t2 * t;
            return ((2 * t3) - (3 * t2) + 1) * _values[i]
                   + ((t3 - (2 * t2) + t) * d * _slopes[i])
                   + ((-2 * t3) + (3 * t2)) * _values[i + 1]
                   + ((t3 - t2) * d * _slopes[i + 1]);
        }
    }
}
