/*
 * Turns a decoded animation into per-frame, per-joint float32 export arrays. Sample expands keyed
 * channels through ChprAnimCodec.SampleTrack, and constants into one row per frame, for each
 * (joint, slot). Export lays those rows into frame-by-joint grids with Put and combines them with
 * the rig's rest pose. It then flattens everything into frame-major arrays. Quaternions are
 * handled as (w, x, y, z) and written out as (x, y, z, w).
 */
using System.Linq;

namespace MphRecomp.Import.Beyond;

/// <summary>
/// Pose resolution (sample + ensure all 3 slots per joint + quat normalize)
/// and export assembly.
/// </summary>
public static class ChprPose
{
    public static System.Collections.Generic.Dictionary<
        (string Joint, ChprSlot Slot), double[][]> Sample(ChprDecodedAnim a)
    {
        int frames = a.Frames;
        var d = new System.Collections.Generic.Dictionary<(string, ChprSlot), double[][]>();
        foreach (var kv in a.Channels)
        {
            d[kv.Key] = ChprAnimCodec.SampleTrack(
                kv.Value.Item1, kv.Value.Item2, frames);
        }
        // constants fill every slot without a keyed channel
        foreach (var kv in a.Consts)
        {
            // A keyed channel wins over a constant for the same joint and slot. The constant is
            // cloned, so normalizing it leaves a.Consts unchanged.
            if (d.ContainsKey(kv.Key))
            {
                continue;
            }
            var v = (double[])kv.Value.Clone();
            if (kv.Key.Item2 == ChprSlot.Rot)
            {
                // quat normalize
                double n = 0.0;
                foreach (double x in v)
                {
                    n += x * x;
                }
                n = System.Math.Sqrt(n);
                for (int i = 0; i < v.Length; i++)
                {
                    v[i] /= n;
                }
            }
            var arr = new double[frames][];
            for (int f = 0; f < frames; f++)
            {
                // Every frame refers to the same array v, so writing into one frame's row changes
                // all frames of this key.
                arr[f] = v;
            }
            d[kv.Key] = arr;
        }
        return d;
    }

    private static void Put(
        double[,,] dst,
        int k,
        double[][] rows,
        int frames,
        int width)
    {
        // broadcastable to (frames, 1, width): a 1-wide row broadcasts
        for (int f = 0; f < frames; f++)
        {
            // rows needs at least frames entries. A row of width length is copied, and a
            // one-element row is repeated across the width, so for width 3, [0.5] becomes 0.5,
            // 0.5, 0.5. Any other length throws.
            double[] r = rows[f];
            if (r.Length != width && r.Length != 1)
            {
                throw new ChprAnimException(
                    $"could not broadcast input array from shape ({frames},{r.Length}) into shape ({frames},{width})");
            }
            for (int x = 0; x < width; x++)
            {
                dst[f, k, x] = r.Length == 1 ? r[0] : r[x];
            }
        }
    }

    /// <summary>
    /// Plan the export arrays: rest pose, sampled tracks combined with the
    /// rest pose, and the raw per-frame deltas, narrowed to float32.
    /// </summary>
    public static ChprAnimation Export(ChprSkeleton rig, ChprDecodedAnim a)
    {
        var samples = Sample(a);
        int frames = a.Frames;
        // Joints come only from sampled keys, in ordinal order. This order fixes the index k used
        // by every output array and by Parents.
        string[] names = samples.Keys
            .Select(k => k.Joint)
            .Distinct()
            .OrderBy(x => x, System.StringComparer.Ordinal)
            .ToArray();
        var sorted = names;
        int j = sorted.Length;
        // Slots with no sample keep their defaults: identity rotation (w = 1) and zero translation
        // and scale deltas. Below, these become the rest translation and a scale of 1.
        var rotAnim = new double[frames, j, 4];
        var transAnim = new double[frames, j, 3];
        var scaleAnim = new double[frames, j, 3];
        for (int f = 0; f < frames; f++)
        {
            for (int k = 0; k < j; k++)
            {
                rotAnim[f, k, 0] = 1.0; // default quaternion w: identity
            }
        }
        var animatedPerJoint = new bool[j * 3];
        for (int k = 0; k < j; k++)
        {
            string name = sorted[k];
            if (samples.TryGetValue((name, ChprSlot.Rot), out var rows))
            {
                Put(rotAnim, k, rows, frames, 4);
            }
            if (samples.TryGetValue((name, ChprSlot.Trans), out rows))
            {
                Put(transAnim, k, rows, frames, 3);
            }
            if (samples.TryGetValue((name, ChprSlot.Scale), out rows))
            {
                Put(scaleAnim, k, rows, frames, 3);
            }
            // Three flags per joint, in rot, trans, scale order, are true only for keyed channels.
            // A slot filled from a constant counts as not animated.
            animatedPerJoint[3 * k] = a.Channels.ContainsKey((name, ChprSlot.Rot));
            animatedPerJoint[3 * k + 1] = a.Channels.ContainsKey((name, ChprSlot.Trans));
            animatedPerJoint[3 * k + 2] = a.Channels.ContainsKey((name, ChprSlot.Scale));
        }

        // rest pose: local rotation and translation per joint
        var restLocal = new double[j][];
        var restLocalT = new double[j][];
        for (int k = 0; k < j; k++)
        {
            (restLocal[k], restLocalT[k]) = rig.RestLocal(sorted[k]);
        }
        var restRot = new float[j * 4];
        var restTrans = new float[j * 3];
        for (int k = 0; k < j; k++)
        {
            var rot = restLocal[k];
            // RestLocal's rotation is read as (w, x, y, z), as QMul below expects, and reordered
            // to (x, y, z, w) for output.
            restRot[4 * k] = (float)rot[1];
            restRot[4 * k + 1] = (float)rot[2];
            restRot[4 * k + 2] = (float)rot[3];
            restRot[4 * k + 3] = (float)rot[0];
            for (int i = 0; i < 3; i++)
            {
                restTrans[3 * k + i] = (float)restLocalT[k][i];
            }
        }
        var rotOut = new float[frames * j * 4];
        var transOut = new float[frames * j * 3];
        var scaleOut = new float[frames * j * 3];
        var deltaRot = new float[frames * j * 4];
        var deltaTrans = new float[frames * j * 3];
        var deltaScale = new float[frames * j * 3];
        var qTmp = new double[4];
        for (int f = 0; f < frames; f++)
        {
            for (int k = 0; k < j; k++)
            {
                // For j = 5, frame 2 and joint 1, the rotation starts at (2*5+1)*4 = 44.
                int ri = (f * j + k) * 4;
                int ti = (f * j + k) * 3;
                // track = sampled quat * rest quat; the delta is the sampled quat
                for (int i = 0; i < 4; i++)
                {
                    qTmp[i] = rotAnim[f, k, i];
                }
                // The sampled quaternion multiplies the rest rotation from the left, so it applies
                // after the rest orientation. Channel samples are used as SampleTrack returns
                // them, with no normalizing here.
                double[] track = ChprMath.QMul(qTmp, restLocal[k]);
                rotOut[ri] = (float)track[1];
                rotOut[ri + 1] = (float)track[2];
                rotOut[ri + 2] = (float)track[3];
                rotOut[ri + 3] = (float)track[0];
                deltaRot[ri] = (float)qTmp[1];
                deltaRot[ri + 1] = (float)qTmp[2];
                deltaRot[ri + 2] = (float)qTmp[3];
                deltaRot[ri + 3] = (float)qTmp[0];
                for (int i = 0; i < 3; i++)
                {
                    transOut[ti + i] =
                        (float)(restLocalT[k][i] + transAnim[f, k, i]);
                    // Scale samples are offsets from 1, so a delta of 0.2 gives 1.2. Translation
                    // samples are added to the rest translation.
                    scaleOut[ti + i] = (float)(1.0 + scaleAnim[f, k, i]);
                    deltaTrans[ti + i] = (float)transAnim[f, k, i];
                    deltaScale[ti + i] = (float)scaleAnim[f, k, i];
                }
            }
        }
        // A joint missing from rig.Index, or one whose parent index is negative, gets an empty
        // parent name.
        var parents = sorted
            .Select(jn => rig.Index.TryGetValue(jn, out int i) && rig.Parent[i] >= 0
                ? rig.Names[rig.Parent[i]]
                : "")
            .ToArray();
        // Visibility names are sorted ordinally, and each value is looked up in a.Bools by name,
        // so every name in BoolOrder must be a key there.
        var vis = a.BoolOrder
            .OrderBy(x => x, System.StringComparer.Ordinal)
            .ToList();
        // The rate is assumed to be 30 frames per second times RateFactor. So 31 frames at
        // RateFactor 1 last (31 - 1) / 30 = 1.0 second, and a single frame lasts 0.
        return new ChprAnimation
        {
            Name = a.Name,
            Index = a.Index,
            Set = a.Set,
            Frames = frames,
            Joints = sorted,
            RateFactor = a.RateFactor,
            FpsAssumed = 30.0 * a.RateFactor,
            DurationAssumed = (frames - 1) / (30.0 * a.RateFactor),
            RestRotXyzw = restRot,
            RestTrans = restTrans,
            RotXyzw = rotOut,
            Trans = transOut,
            Scale = scaleOut,
            DeltaRotXyzw = deltaRot,
            DeltaTrans = deltaTrans,
            DeltaScale = deltaScale,
            Animated = animatedPerJoint,
            AnimatedChannels = animatedPerJoint.Count(x => x),
            Parents = parents,
            VisNames = vis.ToArray(),
            VisValues = vis.Select(x => a.Bools[x]).ToArray(),
        };
    }
}
