namespace MphRecomp.Import.Beyond;

/// <summary>A character file read whole: its skeleton, and its clips decoded on demand.</summary>
public sealed class ChprCharacter
{
    public Chpr Chpr = new();
    public ChprSkeleton Skeleton = new();

    /// <summary>What decoding one clip came to: the clip, or why there is none.</summary>
    public sealed record DecodeResult(bool Ok, string Status, string Message, ChprAnimation? Animation);

    public static ChprCharacter Load(byte[] asset)
    {
        Chpr chpr = Chpr.Parse(asset);
        return new ChprCharacter { Chpr = chpr, Skeleton = ChprSkeleton.Build(chpr) };
    }

    /// <summary>The first clip of that name, or -1.</summary>
    public int FindAnim(string name) => Chpr.Anims.FindIndex(a => a.Name == name);

    /// <summary>Decodes clip <paramref name="index"/> and combines it with the skeleton's rest pose; a damaged clip is a result, not a throw.</summary>
    public DecodeResult Decode(int index)
    {
        try
        {
            ChprDecodedAnim d = ChprAnimCodec.Decode(Chpr.Anims[index], index, Chpr.AbsNodes.Names);
            return new DecodeResult(true, "ok", "", ChprPose.Export(Skeleton, d));
        }
        catch (Exception e) when (e is ChprAnimException or InvalidDataException)
        {
            return new DecodeResult(false, "damaged", e.Message, null);
        }
    }
}

/// <summary>One clip's tracks as decoded: keyed channels, constant channels and visibility flags, by joint name.</summary>
public sealed class ChprDecodedAnim
{
    public string Name = "";
    public int Index;
    public int Set;
    public double RateFactor = 1;
    public int Frames;
    /// <summary>Keyed channels: the keys' frames, ascending, and each key's values.</summary>
    public readonly Dictionary<(string Joint, ChprSlot Slot), (int[] Keys, double[][] Values)> Channels = new();
    public readonly Dictionary<(string Joint, ChprSlot Slot), double[]> Consts = new();
    public readonly Dictionary<string, bool> Bools = new(StringComparer.Ordinal);
    /// <summary>The visibility flags' names in the order the clip gives them.</summary>
    public readonly List<string> BoolOrder = new();
}

// A clip's track data (Chpr.Anim.Data), little-endian:
//   u32 channel count, { u32 node; u8 slot (0 rotation, 1 translation, 2 scale); u8 width (1-4);
//     u32 key count; { u16 frame; f32[width] } };
//   u32 constant count, { u32 node; u8 slot; u8 width; f32[width] };
//   u32 flag count, { string name; u8 value }.
// Rotations are deltas w, x, y, z onto the rest rotation; translations and scales are deltas too.
// As with the rest of the character file, this is the plainest layout that carries what the
// program reads of a clip.

/// <summary>Decodes a clip's tracks and samples a keyed track frame by frame.</summary>
public static class ChprAnimCodec
{
    public static ChprDecodedAnim Decode(Chpr.Anim a, int index, string[] nodes)
    {
        var d = new ChprDecodedAnim { Name = a.Name, Index = index, Set = a.Set, RateFactor = a.RateFactor, Frames = a.Frames };
        var c = new BeyondCursor(a.Data, 0, a.Data.Length, $"clip {a.Name}");
        (string, ChprSlot, int) Target()
        {
            uint node = c.U32();
            int slot = c.U8(), width = c.U8();
            if (node >= nodes.Length)
                throw new ChprAnimException($"clip {a.Name}: a track names node {node} of {nodes.Length}");
            if (slot > 2 || width is < 1 or > 4)
                throw new ChprAnimException($"clip {a.Name}: a track of {nodes[node]} has slot {slot} and width {width}");
            return (nodes[node], (ChprSlot)slot, width);
        }
        for (int i = 0, n = c.Count(10, "channel"); i < n; i++)
        {
            var (joint, slot, width) = Target();
            int count = c.Count(2 + 4 * width, "key");
            if (count == 0)
                throw new ChprAnimException($"clip {a.Name}: the {slot} track of {joint} has no keys");
            var keys = new int[count];
            var values = new double[count][];
            for (int k = 0; k < count; k++)
            {
                keys[k] = c.U16();
                if (keys[k] >= a.Frames || k > 0 && keys[k] <= keys[k - 1])
                    throw new ChprAnimException($"clip {a.Name}: the {slot} track of {joint} keys frame {keys[k]} out of order or past {a.Frames} frames");
                values[k] = Values(c, width);
            }
            if (!d.Channels.TryAdd((joint, slot), (keys, values)))
                throw new ChprAnimException($"clip {a.Name}: the {slot} track of {joint} is given twice");
        }
        for (int i = 0, n = c.Count(10, "constant"); i < n; i++)
        {
            var (joint, slot, width) = Target();
            if (!d.Consts.TryAdd((joint, slot), Values(c, width)))
                throw new ChprAnimException($"clip {a.Name}: the {slot} constant of {joint} is given twice");
        }
        for (int i = 0, n = c.Count(5, "flag"); i < n; i++)
        {
            string name = c.Str();
            if (d.Bools.TryAdd(name, c.U8() != 0))
                d.BoolOrder.Add(name);
        }
        return d;
    }

    private static double[] Values(BeyondCursor c, int width)
    {
        var v = new double[width];
        for (int k = 0; k < width; k++)
            v[k] = c.F32();
        return v;
    }

    /// <summary>
    /// One row per frame: held at the first key before it and the last key after it, linear
    /// between keys. Four-wide rows (rotations) are normalised after blending.
    /// </summary>
    public static double[][] SampleTrack(int[] keys, double[][] values, int frames)
    {
        var rows = new double[frames][];
        int k = 0;
        for (int f = 0; f < frames; f++)
        {
            while (k + 1 < keys.Length && keys[k + 1] <= f)
                k++;
            double[] a = values[k];
            if (f <= keys[k] || k + 1 == keys.Length)
            {
                rows[f] = (double[])a.Clone();
                continue;
            }
            double[] b = values[k + 1];
            double t = (double)(f - keys[k]) / (keys[k + 1] - keys[k]);
            var row = new double[a.Length];
            for (int i = 0; i < row.Length; i++)
                row[i] = a[i] + (b[i] - a[i]) * t;
            if (row.Length == 4)
            {
                double n = Math.Sqrt(row.Sum(x => x * x));
                for (int i = 0; i < 4; i++)
                    row[i] /= n;
            }
            rows[f] = row;
        }
        return rows;
    }
}

/// <summary>
/// One clip ready to export: its joints (ordinal order) with their parents, the rest pose, and per
/// frame each joint's rotation (x, y, z, w), translation and scale, both combined with the rest
/// pose and as the raw deltas. Arrays are frame-major: frame f, joint j at f × joints + j.
/// </summary>
public sealed class ChprAnimation
{
    public string Name = "";
    public int Index;
    public int Set;
    public int Frames;
    public string[] Joints = Array.Empty<string>();
    public double RateFactor;
    public double FpsAssumed;
    public double DurationAssumed;
    public float[] RestRotXyzw = Array.Empty<float>();
    public float[] RestTrans = Array.Empty<float>();
    public float[] RotXyzw = Array.Empty<float>();
    public float[] Trans = Array.Empty<float>();
    public float[] Scale = Array.Empty<float>();
    public float[] DeltaRotXyzw = Array.Empty<float>();
    public float[] DeltaTrans = Array.Empty<float>();
    public float[] DeltaScale = Array.Empty<float>();
    /// <summary>Per joint: whether rotation, translation and scale are keyed.</summary>
    public bool[] Animated = Array.Empty<bool>();
    public int AnimatedChannels;
    public string[] Parents = Array.Empty<string>();
    public string[] VisNames = Array.Empty<string>();
    public bool[] VisValues = Array.Empty<bool>();
}
