/*
 * Builds extra HD clips by replaying DS hunter animations on an HD skeleton. AddClips first
 * measures both rests: HD bind world and local matrices from the inverse binds, and the DS pose
 * from animation group 8 at frame 0, turned to HD facing by Convert. It then works out a per-bone
 * correction rotation, optional held binds, mover translation scale and floor offset. For each
 * clip it samples every DS frame, runs the local Mats function to fill the shared world array, and
 * stores each bone's parent-relative rotation and translation as one key. The finished clips are
 * written into the body's own data under the spec's prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRead.Entities;
using MphRecomp.Anim;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

/// <summary>
/// Maps a DS hunter skeleton's animation clips onto an HD body with its own
/// rest pose and limb proportions. Mapped bones take the DS rotation relative
/// to the DS rest, corrected so the DS bone direction lands on the HD one;
/// movers carry DS translation scaled by the leg-length ratio.
/// </summary>
public static class DsRetarget
{
    /// <summary>
    /// Keys are one DS frame apart, so Tick is 1/30 s and Duration is (keys - 1) / 30.
    /// </summary>
    private const float DsFps = 30f;

    /// <summary>How one DS hunter model maps onto an HD body.</summary>
    /// <param name="Hunter">DS hunter whose first model supplies the clips.</param>
    /// <param name="Map">HD bone, DS bone, HD child the bone points along, DS bone it points at
    /// (<c>"*fwd"</c> = nearest axis of the DS rest rotation to +Z, <c>""</c> = no correction,
    /// <c>null</c> = inherit the parent's correction).</param>
    /// <param name="Movers">HD bones that follow a DS bone's translation.</param>
    /// <param name="DstLeg">HD hip, knee and ankle used for the leg-length ratio.</param>
    /// <param name="Prefix">Prepended to each clip name.</param>
    /// <param name="FloorClip">HD clip whose first key sets the floor height.</param>
    /// <param name="FloorBones">HD bones whose lowest point is matched to that clip.</param>
    public sealed record Spec(
        Hunter Hunter,
        (string Bone, string DsSource, string Along, string AtSibling)[] Map,
        (string Bone, string DsBone)[] Movers,
        (string Hip, string Knee, string Ankle) DstLeg,
        string Prefix,
        string? FloorClip = null,
        string[]? FloorBones = null);

    /// <summary>
    /// Rows with null Along and Fwd reuse the parent's correction; the empty-string rows reset it
    /// to identity.
    /// </summary>
    private static readonly (string Bone, string Ds, string Along, string Fwd)[] Map =
    [
        ("HipN", "Pelvis", "", ""),
        ("BodyN", "Spine_1", "", ""),
        ("BustN", "Spine_2", "", ""),
        ("HeadN", "Head_1", "", ""),
        ("LShoulderJ", "L_shoulder", "LArmJ", "L_elbow"),
        ("LArmJ", "L_elbow", "LHandN", "L_wrist"),
        ("LHandN", "L_wrist", null!, null!),
        ("RShoulderJ", "R_shoulder", "RArmJ", "R_elbow"),
        ("RArmJ", "R_elbow", "RHandN", "*fwd"),
        ("LLegJ", "L_hip", "LKneeJ", "L_knee"),
        ("LKneeJ", "L_knee", "LFootJ", "L_ankle"),
        ("LFootJ", "L_ankle", null!, null!),
        ("RLegJ", "R_hip", "RKneeJ", "R_knee"),
        ("RKneeJ", "R_knee", "RFootJ", "R_ankle"),
        ("RFootJ", "R_ankle", null!, null!),
    ];

    /// <summary>
    /// For this spec, only HipN follows the DS pelvis translation; it sets no floor clip, so its
    /// drop stays zero.
    /// </summary>
    public static readonly Spec ZeroSuit = new(
        Hunter.Samus,
        Map,
        [("HipN", "Pelvis")],
        ("LLegJ", "LKneeJ", "LFootJ"),
        "ds:"
    );

    /// <summary>
    /// A half turn about Y, which is its own inverse, so Turn * m * Turn converts both ways.
    /// </summary>
    private static readonly Matrix4 Turn = Matrix4.CreateRotationY(MathF.PI);

    /// <param name="hold">HD clip whose first key replaces the bind of the named bones
    /// and their unmapped descendants.</param>
    public static void AddClips(
        NativeBody body,
        IReadOnlyList<PlayerAnimation> clips,
        Func<PlayerAnimation, bool> loops,
        (string Clip, string[] Bones)? hold = null
    ) => AddClips(body, ZeroSuit, clips, loops, hold);

    public static void AddClips(
        NativeBody body,
        Spec spec,
        IReadOnlyList<PlayerAnimation> clips,
        Func<PlayerAnimation, bool> loops,
        (string Clip, string[] Bones)? hold = null
    )
    {
        // Clips are added straight into this data's Anims table, so the body gains them in place.
        HdGun g = body.Data;
        Model ds = Read.GetModelInstance(Metadata.HunterModels[spec.Hunter][0]).Model;
        DsSkeleton s = new(ds);
        SkeletonPose pose = new(s.Count);
        Matrix4[] buf = new Matrix4[s.Count];

        int n = g.BoneCount;
        var bind = new Matrix4[n];
        for (int i = 0; i < n; i++)
        {
            // HD bind world matrices are recovered by inverting the stored inverse binds.
            bind[i] = g.InvBind[i].Inverted();
        }
        var bindLocal = new Matrix4[n];
        for (int i = 0; i < n; i++)
        {
            // With OpenTK's row-vector order, world = local * parentWorld, so local = world *
            // parentWorld⁻¹; a root keeps its world matrix.
            bindLocal[i] = g.Parent[i] >= 0 ? bind[i] * bind[g.Parent[i]].Inverted() : bind[i];
        }
        // DS group 8 at frame 0 serves as the DS rest that every later frame is measured against.
        DsSkeleton.Sample(ds, 8, 0, pose);
        s.Fk(pose, buf);
        var rest = Convert(buf);
        var src = new int[n];
        var corr = new Matrix4[n];
        var mapped = new bool[n];
        // -1 marks an HD bone with no DS source; Mats then poses it from its local bind.
        Array.Fill(src, -1);
        for (int i = 0; i < n; i++)
        {
            corr[i] = Matrix4.Identity;
        }

        // g.Order must list parents before children, because each bone first copies its parent's
        // correction.
        foreach (int i in g.Order)
        {
            corr[i] = g.Parent[i] >= 0 ? corr[g.Parent[i]] : Matrix4.Identity;
            // Only the first row naming the bone is used.
            int row = Array.FindIndex(spec.Map, e => e.Bone == g.Names[i]);
            if (row < 0)
            {
                continue;
            }
            (string _, string dsBone, string along, string fwd) = spec.Map[row];
            int sd = s.IndexOf(dsBone);
            if (sd < 0)
            {
                // A DS bone missing from the skeleton leaves the HD bone unmapped but still
                // carrying the parent's correction.
                continue;
            }
            src[i] = sd;
            mapped[i] = true;
            if (along == "")
            {
                // An empty Along means this bone's DS rotation is used as is, with no inherited
                // correction.
                corr[i] = Matrix4.Identity;
                continue;
            }
            if (along is null)
            {
                // A null Along keeps the correction copied from the parent.
                continue;
            }
            int ai = g.BoneIndex(along);
            if (ai < 0)
            {
                continue;
            }
            // Direction from this HD bone to its named child at bind.
            Vector3 want = bind[ai].ExtractTranslation() - bind[i].ExtractTranslation();
            Vector3 have;
            if (fwd == "*fwd")
            {
                // No DS child to aim at, so the rest rotation's axis closest to +Z stands in as
                // the bone direction.
                have = NearestAxis(rest[sd], Vector3.UnitZ);
            }
            else
            {
                int fd = s.IndexOf(fwd);
                if (fd < 0)
                {
                    continue;
                }
                have = rest[fd].ExtractTranslation() - rest[sd].ExtractTranslation();
            }
            // The stored rotation turns the HD bone direction onto the DS one. At DS rest, Mats
            // gives the bone Rot(bind) * corr, since the rest and current DS rotations cancel.
            corr[i] = Onto(want, have);
        }
        // If the named clip is not on the body, the hold is ignored.
        if (hold is { } held && held.Clip != null && held.Bones != null && body.Clip(held.Clip) is { } cap)
        {
            // Held bones and their unmapped descendants rest at the clip's first key.
            var frozen = new bool[n];
            foreach (int i in g.Order)
            {
                frozen[i] =
                    System.Array.IndexOf(held.Bones, g.Names[i]) >= 0 || (g.Parent[i] >= 0 && frozen[g.Parent[i]]);
                // Mapped bones keep following the DS motion; only unmapped frozen bones take the
                // clip's first key as their local bind.
                if (!(frozen[i] && !mapped[i]))
                {
                    continue;
                }
                g.Sample(cap, 0f, i, out var rot, out var tr);
                // This changes only bindLocal; corrections and mover positions still use the
                // original bind.
                bindLocal[i] = Matrix4.CreateFromQuaternion(rot) * Matrix4.CreateTranslation(tr);
            }
        }
        var mover = new int[n];
        Array.Fill(mover, -1);
        foreach (var (gb, md) in spec.Movers)
        {
            int gi = g.BoneIndex(gb);
            int sd = s.IndexOf(md);
            if (gi >= 0 && sd >= 0)
            {
                // If two movers name the same HD bone, the later one wins.
                mover[gi] = sd;
            }
        }
        // Scales DS translation to HD size: an HD leg of 0.9 over a DS leg of 0.45 gives 2, so a
        // 0.05 pelvis dip becomes 0.1. The floor of 1e-5 prevents division by zero; a missing bone
        // makes its leg count as 1.
        var legRatio =
            Leg(bind, g, spec.DstLeg.Hip, spec.DstLeg.Knee, spec.DstLeg.Ankle)
            / Math.Max(1e-5f, Leg(rest, s, "L_hip", "L_knee", "L_ankle"));
        var restInv = new Matrix4[s.Count];
        for (int i = 0; i < s.Count; i++)
        {
            // Rotation-only inverse of each DS rest bone, so Mats applies the change from rest,
            // not the absolute DS rotation.
            restInv[i] = Rot(rest[i]).Inverted();
        }

        // Lowers or raises movers so the floor bones at DS rest meet the floor clip's first key.
        var world = new Matrix4[n];
        // Must still be zero when the DS rest is measured below, or the offset would count itself.
        var drop = Vector3.Zero;
        if (spec.FloorClip != null && spec.FloorBones != null && body.Clip(spec.FloorClip) is { } pressed)
        {
            var fb = Array.ConvertAll(spec.FloorBones, g.BoneIndex);
            if (Array.TrueForAll(fb, b => b >= 0))
            {
                // Mats needs mover, legRatio and restInv, so this has to follow them. M42 is the
                // world Y translation.
                Mats(rest); var bind_floor = fb.Min(b => world[b].M42);
                body.Pose(pressed, 0, null, 0, 0);
                var now_floor = fb.Min(b => body.World[b].M42);
                // Example: rest floor at 0.02 and clip floor at -0.05 give a drop of -0.07 on
                // every mover.
                drop = new Vector3(0, now_floor - bind_floor, 0);
            }
        }

        foreach (var a in clips)
        {
            string name = spec.Prefix + a.ToString();
            // Skips names already present and enum values outside the DS group list.
            if (g.Anims.ContainsKey(name) || (sbyte)a < 0 || (sbyte)a >= ds.AnimationGroups.Node.Count)
            {
                continue;
            }
            int frames = ds.AnimationGroups.Node[(sbyte)a].FrameCount;
            if (frames <= 0)
            {
                continue;
            }
            // Looping clips get one extra key; k % frames makes it repeat frame 0 so the loop
            // closes. For 20 frames that means 21 keys and a duration of 20/30 s.
            int keys = loops(a) ? frames + 1 : frames;
            var anim = new HdGun.Anim
            {
                Name = name,
                Keys = keys,
                Tick = 1f / DsFps,
                Duration = (keys - 1) / DsFps,
            };
            // Keys are laid out key-major, then bone, each KeyStride floats wide.
            anim.Frames = new float[keys * n * g.KeyStride];
            for (int k = 0; k < keys; k++)
            {
                DsSkeleton.Sample(ds, (sbyte)a, k % frames, pose);
                s.Fk(pose, buf);
                var cur = Convert(buf);
                Mats(cur);
                foreach (int i in g.Order)
                {
                    var pw = g.Parent[i] >= 0 ? world[g.Parent[i]] : Matrix4.Identity;
                    // The key stores each bone relative to its parent, undoing the world
                    // composition in Mats.
                    var loc = g.Parent[i] >= 0 ? world[i] * pw.Inverted() : world[i];
                    var q = loc.ExtractRotation();
                    var t = loc.ExtractTranslation();

                    // Each slot holds quaternion x, y, z, w, then translation x, y, z, then scale
                    // when the stride has room for it.
                    int at = (k * n + i) * g.KeyStride;
                    anim.Frames[at] = q.X;
                    anim.Frames[at + 1] = q.Y;
                    anim.Frames[at + 2] = q.Z;
                    anim.Frames[at + 3] = q.W;
                    anim.Frames[at + 4] = t.X;
                    anim.Frames[at + 5] = t.Y;
                    anim.Frames[at + 6] = t.Z;
                    if (g.KeyStride >= 10)
                    {
                        // Scale is always written as 1; DS scale is not carried over.
                        anim.Frames[at + 7] = 1f;
                        anim.Frames[at + 8] = 1f;
                        anim.Frames[at + 9] = 1f;
                    }
                }
            }
            // Assigned only after every key is filled.
            g.Anims[name] = anim;
        }

        // HD world matrices for one converted DS pose.
        void Mats(Matrix4[] cur)
        {
            // Parent-first order lets each bone read its parent's world matrix, which is already
            // written for this pose.
            foreach (int b in g.Order)
            {
                var pw = g.Parent[b] >= 0 ? world[g.Parent[b]] : Matrix4.Identity;
                // A mapped bone applies the DS rotation change from rest after its bind and
                // correction. An unmapped bone carries its local bind rotation on the parent's
                // world rotation.
                var orient = mapped[b]
                    ? Rot(bind[b]) * corr[b] * restInv[src[b]] * Rot(cur[src[b]])
                    : Rot(bindLocal[b]) * Rot(pw);
                // A mover sits at its bind position plus the scaled DS translation change plus the
                // floor drop. Any other bone places its local bind offset in the parent's frame.
                var pos = mover[b] >= 0
                    ? bind[b].ExtractTranslation()
                        + (cur[mover[b]].ExtractTranslation() - rest[mover[b]].ExtractTranslation()) * legRatio
                        + drop
                    : Vector3.TransformPosition(bindLocal[b].ExtractTranslation(), pw);
                // Rotation is applied first, then translation, so pos is the bone's world origin.
                world[b] = orient * Matrix4.CreateTranslation(pos);
            }
        }
    }

    /// <summary>Turns DS world matrices half a turn about Y into HD facing.</summary>
    private static Matrix4[] Convert(Matrix4[] ds)
    {
        var w = new Matrix4[ds.Length];
        for (int i = 0; i < ds.Length; i++)
        {
            // Conjugating by the half turn negates X and Z: a DS point (1, 2, 3) maps to (-1, 2,
            // -3).
            w[i] = Turn * ds[i] * Turn;
        }
        return w;
    }

    /// <summary>
    /// Keeps only the rotation and drops the translation.
    /// </summary>
    private static Matrix4 Rot(Matrix4 m) => Matrix4.CreateFromQuaternion(m.ExtractRotation());

    /// <summary>Shortest-arc rotation.</summary>
    internal static Matrix4 Onto(Vector3 from, Vector3 to)
    {
        // A zero-length vector has no direction, so no rotation is applied.
        if (from.LengthSquared < 1e-12f || to.LengthSquared < 1e-12f)
        {
            return Matrix4.Identity;
        }
        from.Normalize();
        to.Normalize();
        Vector3 axis = Vector3.Cross(from, to);
        // Clamping keeps Acos from returning NaN when rounding pushes the dot past ±1.
        float cos = Math.Clamp(Vector3.Dot(from, to), -1f, 1f);
        if (axis.LengthSquared < 1e-12f)
        {
            // Parallel vectors need no turn.
            if (cos > 0f)
            {
                return Matrix4.Identity;
            }
            // Opposite vectors: any axis perpendicular to from works for a half turn. Crossing
            // with X is used unless from lies almost along X, where Y is used instead.
            axis = Math.Abs(from.X) < 0.9f ? Vector3.Cross(from, Vector3.UnitX) : Vector3.Cross(from, Vector3.UnitY);
        }
        return Matrix4.CreateFromAxisAngle(axis.Normalized(), MathF.Acos(cos));
    }

    /// <summary>The signed local axis of the rotation that points closest to <paramref name="want"/>.</summary>
    private static Vector3 NearestAxis(Matrix4 world, Vector3 want)
    {
        var q = Rot(world);
        Vector3 best = Vector3.UnitZ;
        var bd = float.MinValue;
        foreach (
            var a in new[]
            {
                Vector3.UnitX,
                -Vector3.UnitX,
                Vector3.UnitY,
                -Vector3.UnitY,
                Vector3.UnitZ,
                -Vector3.UnitZ,
            }
        )
        {
            // Each signed local axis is taken to world space; the one with the largest dot product
            // wins, and +Z is never kept by default because any dot exceeds MinValue.
            var w = Vector3.TransformNormal(a, q);
            float d = Vector3.Dot(w, want);
            if (d > bd)
            {
                bd = d;
                best = w;
            }
        }
        return best;
    }

    /// <summary>HD's own rest thigh+shin for a gun.</summary>
    private static float Leg(Matrix4[] w, HdGun g, string a, string b, string c)
    {
        int ha = g.BoneIndex(a);
        int hb = g.BoneIndex(b);
        int hc = g.BoneIndex(c);
        // Thigh plus shin length from hip, knee and ankle world positions; 1 if any bone is
        // missing.
        return ha < 0 || hb < 0 || hc < 0
            ? 1f
            : (w[hb].ExtractTranslation() - w[ha].ExtractTranslation()).Length
                + (w[hc].ExtractTranslation() - w[hb].ExtractTranslation()).Length;
    }

    private static float Leg(Matrix4[] w, DsSkeleton s, string a, string b, string c)
    {
        int ha = s.IndexOf(a);
        int hb = s.IndexOf(b);
        int hc = s.IndexOf(c);
        // The same measure over the DS skeleton's bone names.
        return ha < 0 || hb < 0 || hc < 0 ? 1f : (w[hb].ExtractTranslation() - w[ha].ExtractTranslation()).Length
                + (w[hc].ExtractTranslation() - w[hb].ExtractTranslation()).Length;
    }
}
