using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Bodies;

/// <summary>
/// Puppets a source skeleton's animation onto a different proportioned
/// skeleton by driving the driven body's OWN FK chain. The driven chain's
/// bone offsets stay untouched -- only the pose rotation is added on top.
/// Each driven bone copies the source's pose rotation, aimed at its
/// own-proportioned child where same-named source/target bone pairs exist,
/// and the pelvis follows the source pelvis travel scaled by the ratio of
/// the two bind pelvis heights; driven roots follow the source roots'
/// travel by the same scale.
///
/// Works entirely in animation-key space (engine-space positions) without
/// importer matrix scales.
/// </summary>
public static class BodyClipRetarget
{
    /// <summary>Name of the one-pose animprj bind clip emitted per body.</summary>
    public const string BindClip = "bind";

    /// <summary>driven bone -> its own-proportioned child to aim at.
    /// Chains without a shared child on both skeletons fall back to the
    /// parent's bind rotation.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> AimChild = Build();

    /// <summary>
    /// Both sides use the "L_" and "R_" prefixes. Fingers map only _1 to _2 and _2 to _3, so a _3
    /// joint keeps its parent's bind rotation, and the wrist aims at middle_1.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> Build()
    {
        System.Collections.Generic.Dictionary<string, string> d = new(System.StringComparer.Ordinal);
        foreach (string s in new[] { "L_", "R_" })
        {
            d[s + "collar"] = s + "shoulder";
            d[s + "shoulder"] = s + "elbow";
            d[s + "elbow"] = s + "wrist";
            d[s + "wrist"] = s + "middle_1";
            d[s + "hip"] = s + "knee";
            d[s + "knee"] = s + "ankle";
            d[s + "ankle"] = s + "ball";
            foreach (string f in new[] { "thumb", "index", "middle", "ring", "pinky" })
            {
                d[s + f + "_1"] = s + f + "_2";
                d[s + f + "_2"] = s + f + "_3";
            }
        }
        return d;
    }

    /// <summary>Retargets clip `a` (authored for skeleton `src`) onto
    /// skeleton `dst`; `pelvis` must exist on both.</summary>
    public static Retro.Anim Retarget(Cinf src, Cinf dst, Retro.Anim a, string pelvis)
    {
        Dictionary<string, uint> byName = new(StringComparer.Ordinal);
        foreach (Cinf.Bone b in src.Bones.Values)
        {
            if (b.Name != null)
            {
                // With duplicate source names, the first bone enumerated wins.
                byName.TryAdd(b.Name, b.Id);
            }
        }
        List<uint> w = TopDown(dst);
        List<uint> s = TopDown(src);
        // driven bone -> source bone of the same name
        Dictionary<uint, uint> map = [];
        // driven bind world rot per bone
        Dictionary<uint, double[]> tpose = [];
        foreach (uint id in w)
        {
            Cinf.Bone b = dst.Bones[id];
            // Because of the top-down order, the parent's bind rotation is already in tpose. Roots
            // and self-parented bones start from identity.
            double[] pr = dst.Bones.ContainsKey(b.Parent) && b.Parent != id && tpose.TryGetValue(b.Parent, out double[]? pt)
                ? pt : Q.Identity;
            if (b.Name == null || !byName.TryGetValue(b.Name, out uint sid))
            {
                // A driven bone with no same-named source bone takes its parent's bind rotation
                // and is left out of map.
                tpose[id] = pr;
                continue;
            }
            map[id] = sid;
            double[] bd = pr;
            if (AimChild.TryGetValue(b.Name, out string? achild))
            {
                Cinf.Bone? ca = Find(dst, achild);
                if (ca != null && byName.TryGetValue(achild, out uint caId))
                {
                    double[] du = Dir(b, ca);
                    double[] dv = Dir(src.Bones[sid], src.Bones[caId]);
                    if (du.Length == 3 && dv.Length == 3)
                    {
                        // This rotates the driven bind direction onto the source bind direction,
                        // so the source pose applied after it keeps the driven limb's own length.
                        // If either bone pair is degenerate, the parent rotation stays.
                        bd = Q.Arc(du, dv);
                    }
                }
            }
            tpose[id] = bd;
        }
        uint? spId = byName.TryGetValue(pelvis, out uint sp) ? sp : null;
        uint? dpId = Find(dst, pelvis)?.Id;
        // Example: a driven pelvis Z of 0.9 and a source pelvis Z of 1.2 give k = 0.75. A missing
        // pelvis, or a source height at or below 1e-6, leaves k at 1.0 instead of dividing by it.
        double k = spId is uint spn && dpId is uint dpn && src.Bones[spn].Z > 1e-6
            ? dst.Bones[dpn].Z / src.Bones[spn].Z : 1.0; // ground-distance scale
        // root bones of the source and driven skeletons
        List<uint> roots = src.Bones.Values.Where(b => b.Parent == b.Id || !src.Bones.ContainsKey(b.Parent))
            .Select(b => b.Id).ToList();
        List<uint> driven = dst.Bones.Values.Where(b => b.Id != dpId && (b.Parent == b.Id || !dst.Bones.ContainsKey(b.Parent)))
            .Select(b => b.Id).ToList();
        Retro.Anim o = new()
        {
            Duration = a.Duration,
            Tick = a.Tick,
            Keys = a.Keys,
        };
        foreach (uint id in w)
        {
            o.Rot[id] = new List<double[]>(a.Keys);
        }
        if (dpId is uint dp)
        {
            o.Trans[dp] = new List<double[]>(a.Keys);
        }
        foreach (uint id in driven)
        {
            o.Trans[id] = new List<double[]>(a.Keys);
        }
        Dictionary<uint, double[]> swr = []; // per-key source world rot
        Dictionary<uint, double[]> dwr = []; // per-key driven world rot
        for (int k0 = 0; k0 < a.Keys; k0++)
        {
            swr.Clear();
            dwr.Clear();
            foreach (uint id in s)
            {
                Cinf.Bone b = src.Bones[id];
                double[] pose = a.Rot.TryGetValue(id, out List<double[]>? rs)
                    ? rs[Math.Min(k0, rs.Count - 1)] : Q.Identity;
                // Source world rotation is parent world times local pose. This needs s in
                // parent-before-child order.
                swr[id] = b.Parent != id && swr.TryGetValue(b.Parent, out double[]? pr) ? Q.Mul(pr, pose) : pose;
            }
            foreach (uint id in w)
            {
                Cinf.Bone b = dst.Bones[id];
                double[] pr = b.Parent != id && dwr.TryGetValue(b.Parent, out double[]? d) ? d : Q.Identity;
                double[] cur = map.TryGetValue(id, out uint sid)
                    ? Q.Mul(swr[sid], tpose[id]) : pr; // unmapped -> follows parent
                dwr[id] = cur;
                // The local key is the parent's world rotation undone, then normalized against
                // drift.
                o.Rot[id].Add(Q.Normalize(Q.Mul(Q.Conj(pr), cur)));
            }
            if (dpId is uint root)
            {
                List<double[]> t = o.Trans[root];
                t.Add(spId is uint sr && a.Trans.TryGetValue(sr, out List<double[]>? ts)
                    ? Scaled(ts[Math.Min(k0, ts.Count - 1)], k) : Offset(dst, dst.Bones[root]));
            }
            for (int r = 0; r < driven.Count; r++)
            {
                double[] child = Offset(dst, dst.Bones[driven[r]]);
                // Only the first driven root takes the travel. The offset of each source root from
                // its bind position is added after scaling by k. Example: a root that moves from X
                // 0 to 2 with k = 0.75 adds 1.5.
                if (r == 0)
                {
                    foreach (uint main in roots)
                    {
                        if (!a.Trans.TryGetValue(main, out List<double[]>? ts))
                        {
                            continue;
                        }
                        double[] cur = ts[Math.Min(k0, ts.Count - 1)];
                        Cinf.Bone bb = src.Bones[main];
                        child[0] += (cur[0] - bb.X) * k;
                        child[1] += (cur[1] - bb.Y) * k;
                        child[2] += (cur[2] - bb.Z) * k;
                    }
                }
                o.Trans[driven[r]].Add(child);
            }
        }
        return o;
    }

    /// <summary>One-pose bind clip: identity rotations, bind offsets,
    /// two keys.</summary>
    public static Retro.Anim Bind(Cinf sk)
    {
        // Two keys one frame apart give the single pose a nonzero span.
        Retro.Anim o = new() { Duration = 1.0 / 30.0, Tick = 1.0 / 30.0, Keys = 2 };
        foreach (Cinf.Bone b in sk.Bones.Values)
        {
            o.Rot[b.Id] = [Q.Identity, Q.Identity];
            double[] off = Offset(sk, b);
            o.Trans[b.Id] = [off, off];
        }
        return o;
    }

    // ------------------------------------------------------------ helpers

    /// <summary>Quat xyzw mul/conj/normalize/arc helpers.</summary>
    private static class Q
    {
        public static double[] Mul(double[] a, double[] b) =>
        [
            a[3] * b[0] + a[0] * b[3] + a[1] * b[2] - a[2] * b[1],
            a[3] * b[1] - a[0] * b[2] + a[1] * b[3] + a[2] * b[0],
            a[3] * b[2] + a[0] * b[1] - a[1] * b[0] + a[2] * b[3],
            a[3] * b[3] - a[0] * b[0] - a[1] * b[1] - a[2] * b[2],
        ];

        public static double[] Conj(double[] q) => [-q[0], -q[1], -q[2], q[3]];

        public static double[] Normalize(double[] q)
        {
            double m = Math.Sqrt((q[0] * q[0]) + (q[1] * q[1]) + (q[2] * q[2]) + (q[3] * q[3]));
            // A near-zero quaternion becomes identity instead of dividing by almost nothing.
            return m < 1e-12 ? Identity : [q[0] / m, q[1] / m, q[2] / m, q[3] / m];
        }

        /// <summary>Shortest-arc rotation taking unit u onto unit v.</summary>
        public static double[] Arc(double[] u, double[] v)
        {
            double dot = (u[0] * v[0]) + (u[1] * v[1]) + (u[2] * v[2]);
            // At nearly opposite directions the cross product vanishes, so a fixed half turn is
            // returned.
            if (dot < -0.999999)
            {
                return [0, 0, 1, 0]; // u == -v: 180deg about Z, always defined
            }
            double[] c =
            [
                (u[1] * v[2]) - (u[2] * v[1]),
                (u[2] * v[0]) - (u[0] * v[2]),
                (u[0] * v[1]) - (u[1] * v[0]),
            ];
            // (u×v, 1+dot) normalized is the half-angle form. Example: u = X and v = Y give
            // (0,0,1,1)/√2, which is 90° about Z.
            return Normalize([c[0], c[1], c[2], 1 + dot]);
        }

        public static readonly double[] Identity = [0, 0, 0, 1];
    }

    /// <summary>Chain-relative offset (root = world) from a cinf bone.</summary>
    private static double[] Offset(Cinf sk, Cinf.Bone b) =>
        b.Parent != b.Id && sk.Bones.TryGetValue(b.Parent, out Cinf.Bone? p)
            ? [b.X - p.X, b.Y - p.Y, b.Z - p.Z]
            : [b.X, b.Y, b.Z];

    /// <summary>Ground-translation scale for the retargeted root path.</summary>
    private static double[] Scaled(double[] v, double s) => [v[0] * s, v[1] * s, v[2] * s];

    private static Cinf.Bone? Find(Cinf sk, string name) =>
        sk.Bones.Values.FirstOrDefault(b => b.Name == name);

    /// <summary>Unit parent->child direction; empty when degenerate.</summary>
    private static double[] Dir(Cinf.Bone a, Cinf.Bone b)
    {
        double x = b.X - a.X, y = b.Y - a.Y, z = b.Z - a.Z;
        double m = Math.Sqrt((x * x) + (y * y) + (z * z));
        // An empty result marks bones that are too close, and callers check for Length 3.
        return m < 1e-6 ? [] : [x / m, y / m, z / m];
    }

    /// <summary>Bone ids parent-before-child (FK chaining needs the root
    /// direction first).</summary>
    private static List<uint> TopDown(Cinf sk)
    {
        List<uint> order = [];
        HashSet<uint> done = [];
        void Visit(uint id)
        {
            if (done.Contains(id))
            {
                return;
            }
            Cinf.Bone b = sk.Bones[id];
            if (b.Parent != id && sk.Bones.ContainsKey(b.Parent))
            {
                Visit(b.Parent);
            }
            // The parent is visited before the id is added, which gives parent-before-child order.
            if (done.Add(id))
            {
                order.Add(id);
            }
        }
        foreach (uint id in sk.SortedIds())
        {
            Visit(id);
        }
        return order;
    }
}
