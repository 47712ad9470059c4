/*
 * Retargets a donor body's node animation 26 onto hunter models and appends the result to each
 * model as node animation group 26. Set and SetFrom pick the death style from a data directory
 * setting, which fills Root or Ragdoll. Prepare registers the FirstHunt data and then calls Add
 * for two models of each hunter. Add checks the group lists, calls Bake, and records each finished
 * model in a weak table so it is never baked twice. Bake runs forward kinematics on both skeletons
 * in the idle pose, rebuilds target world rotations and positions frame by frame, and packs local
 * Euler and offset tracks into NodeAnimation records.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MphRead;
using OpenTK.Mathematics;

namespace MphRecomp.Anim;

/// <summary>
/// Appends a baked collapse node animation to each hunter model by retargeting node animation 26 of the
/// FirstHunt body onto the target skeleton, measured against both models' idle pose (animation 8).
/// Material, texcoord and texture groups are padded with empty groups to match.
/// </summary>
public static class DeathCollapse
{
    /// <summary>
    /// Frame 0 of this animation is the rest pose that both skeletons are measured against.
    /// </summary>
    const int Idle = 8;

    /// <summary>
    /// Keys are target node names and values are donor node names. Bake walks from each target node
    /// up through its ancestors to the first mapped name, so an unmapped child follows its nearest
    /// mapped ancestor.
    /// </summary>
    static readonly Dictionary<string, string> Map = new()
    {
        ["Skeleton_Root"] = "Pelvis",
        ["Pelvis"] = "Pelvis",
        ["L_hip"] = "Geo_L_Thigh",
        ["L_knee"] = "Geo_L_Calf",
        ["L_ankle"] = "Geo_L_Foot",
        ["R_hip"] = "Geo_R_Thigh",
        ["R_knee"] = "Geo_R_Calf",
        ["R_ankle"] = "Geo_R_Foot",
        ["Spine_2"] = "Spine_2",
        ["Head_1"] = "Geo_Head",
        ["L_shoulder"] = "L_shoulder",
        ["L_elbow"] = "L_elbow",
        ["L_wrist"] = "L_wrist",
        ["R_shoulder"] = "R_shoulder",
        ["R_elbow"] = "R_elbow",
        ["R_wrist"] = "R_wrist",
        ["L_varias2_SDK"] = "Geo_L_Shoulder",
        ["R_varias2_SDK"] = "Geo_R_Shoulder",
    };

    /// <summary>Data directory when the FirstHunt death animation is selected; otherwise null.</summary>
    public static string Root { get; set; }

    /// <summary>True when the ragdoll death animation is selected.</summary>
    public static bool Ragdoll { get; set; }

    public static void Set(string death, string dataDir)
    {
        // Root is set only for "firsthunt" when PublicBuild is false; Ragdoll is set
        // independently.
        Root = death == "firsthunt" && !Config.RecompSettings.PublicBuild ? dataDir : null;
        Ragdoll = death == "ragdoll";
    }

    public static void SetFrom(string dataDir)
        => Set(DeathFrom(dataDir), dataDir);

    /// <summary>
    /// Returns the first DeathAnimation value, with the key matched ignoring case. A missing key, a
    /// non-string value, or an unreadable or malformed file gives null; other exceptions propagate.
    /// </summary>
    static string DeathFrom(string dataDir)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllBytes(System.IO.Path.Combine(dataDir, "recomp_settings.json")));
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Name.Equals("DeathAnimation", StringComparison.OrdinalIgnoreCase))
                    return p.Value.ValueKind == System.Text.Json.JsonValueKind.String ? p.Value.GetString() : null;
            }
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
        }
        return null;
    }

    /// <summary>
    /// Registers the FirstHunt data and appends the baked animation to both models of every hunter.
    /// Returns false if registration failed.
    /// </summary>
    public static bool Prepare(string importRoot)
    {
        // On failure no model is touched.
        if (!FirstHunt.FirstHuntGame.Register(importRoot))
            return false;

        Model fh = MphRead.Entities.PlayerEntity.FirstHuntBody().Model;
        foreach (Hunter hunter in new[] { Hunter.Samus, Hunter.Kanden, Hunter.Trace, Hunter.Sylux, Hunter.Noxus, Hunter.Spire, Hunter.Weavel, Hunter.Guardian })
        {
            // Add skips a model that is already recorded, so a model reached twice, or a repeated
            // Prepare, gets only one bake.
            Add(Read.GetModelInstance(Metadata.HunterModels[hunter][0]).Model, fh);
            Add(Read.GetModelInstance(Metadata.HunterModels[hunter][1]).Model, fh);
        }
        return true;
    }

    /// <summary>Appends the bake and empty placeholder groups; false if the animation groups are unexpected or the bake fails</summary>
    public static bool Add(Model target, Model fh)
    {
        // The table is keyed by model reference and does not keep models alive.
        if (_done.TryGetValue(target, out _))
            return true;
        AnimationGroups a = target.AnimationGroups;
        // Exactly 26 node groups are required so that the bake lands at index 26, the same index
        // as the donor animation.
        if (a.Node is not List<NodeAnimationGroup> node || a.Material is not List<MaterialAnimationGroup> mat
            || a.Texcoord is not List<TexcoordAnimationGroup> tc || a.Texture is not List<TextureAnimationGroup> tex
            || node.Count != 26 || node.Count <= Idle)
        {
            return false;
        }
        // Nothing is modified until the bake succeeds, so a failed Add leaves the model unchanged
        // and can be retried.
        NodeAnimationGroup bake = Bake(target, fh);
        if (bake == null)
            return false;
        node.Add(bake);
        // Each other group kind also needs an entry at index 26.
        Pad(mat, MaterialAnimationGroup.Empty);
        Pad(tc, TexcoordAnimationGroup.Empty);
        Pad(tex, TextureAnimationGroup.Empty);
        _done.AddOrUpdate(target, target);
        return true;
    }

    static void Pad<T>(List<T> list, Func<T> empty)
    {
        // Grows the list to 27 entries; for example, 20 entries get 7 empties, and longer lists
        // are left as they are.
        while (list.Count <= 26)
            list.Add(empty());
    }

    /// <summary>
    /// Retargets the donor's node animation 26 onto the target skeleton: each target node follows the
    /// rotation of its mapped donor node relative to the donor's idle pose, the pelvis follows the donor
    /// pelvis scaled by height, and the body is lifted so no animated node drops below the target's
    /// lowest idle node. Rotations are stored as Euler angles unwound across frames. Null if the
    /// skeletons are not recognized or the bake is too large.
    /// </summary>
    public static NodeAnimationGroup Bake(Model target, Model fh)
    {
        if (fh.AnimationGroups.Node.Count <= 26)
            return null;
        DsSkeleton fhSkel = new DsSkeleton(fh);
        DsSkeleton skel = new DsSkeleton(target);
        int fhFrames = fh.AnimationGroups.Node[26].FrameCount;
        int D = fhSkel.IndexOf("Pelvis");
        int T = skel.IndexOf("Pelvis");
        // Falls back to Skeleton_Root for targets without a Pelvis node.
        if (T < 0)
            T = skel.IndexOf("Skeleton_Root");
        if (fhFrames <= 0 || D < 0 || T < 0)
            return null;

        int[] donor = new int[skel.Count];
        for (int i = 0; i < skel.Count; i++)
        {
            donor[i] = -1;
            // The search keeps climbing while donor[i] is negative, so a mapped name missing from
            // the donor skeleton moves on to the next ancestor. A root's negative parent ends the
            // loop, and -1 means the node keeps its rest rotation.
            for (int n = i; n >= 0 && donor[i] < 0; n = skel.Parent[n])
            {
                if (Map.TryGetValue(skel.Names[n], out string d))
                    donor[i] = fhSkel.IndexOf(d);
            }
        }

        var fhPose = new SkeletonPose(fhSkel.Count);
        var fhFk = new Matrix4[fhSkel.Count];
        var fhRest = new Matrix4[fhSkel.Count];
        // The idle pose, run through forward kinematics, gives the world rest matrices for both
        // skeletons.
        DsSkeleton.Sample(fh, Idle, 0, fhPose);
        fhSkel.Fk(fhPose, fhRest);
        var selfPose = new SkeletonPose(skel.Count);
        var selfRest = new Matrix4[skel.Count];
        DsSkeleton.Sample(target, Idle, 0, selfPose);
        skel.Fk(selfPose, selfRest);

        // This is the ratio of rest pelvis heights. A target pelvis at 1.2 and a donor pelvis at
        // 0.8 give 1.5, so a donor pelvis drop of 0.4 becomes 0.6. The 0.01 minimum guards against
        // a zero or negative donor height.
        float heightScale = selfRest[T].ExtractTranslation().Y / System.MathF.Max(0.01f, fhRest[D].ExtractTranslation().Y);
        // The lowest rest Y among animated target nodes; it stays at MaxValue when no node is
        // animated.
        float floor = float.MaxValue;
        for (int i = 0; i < skel.Count; i++)
        {
            if (selfPose.Animated[i])
                floor = System.MathF.Min(floor, selfRest[i].ExtractTranslation().Y);
        }
        Vector3 textureScale = target.Scale;

        // Holds the length of the first row of each target rest world matrix. Offsets are divided
        // by the parent's value so they are expressed without accumulated scale.
        float[] fhLocal = new float[skel.Count];
        for (int i = 0; i < skel.Count; i++)
            fhLocal[i] = selfRest[i].Row0.Xyz.Length;

        var floats = new List<float>();
        var rot = new List<float>();
        var trans = new List<float>();
        var dict = new Dictionary<string, NodeAnimation>();
        var eu = new Vector3[skel.Count, fhFrames];
        var tr = new Vector3[skel.Count, fhFrames];
        var rr = new Matrix3[skel.Count];
        var pp = new Vector3[skel.Count];
        for (int f = 0; f < fhFrames; f++)
        {
            // fhPose and fhFk are reused buffers that are overwritten every frame.
            DsSkeleton.Sample(fh, 26, f, fhPose);
            fhSkel.Fk(fhPose, fhFk);
            // Order yields parents before children, so rr and pp of the parent are ready.
            foreach (int i in Order(skel))
            {
                Matrix3 rw = Rot(selfRest[i]);
                // The world rotation is the target rest rotation followed by the mapped donor
                // node's change from its idle rotation.
                rr[i] = donor[i] >= 0 ? rw * Rot(fhRest[donor[i]]).Inverted() * Rot(fhFk[donor[i]]) : rw;
                if (skel.Parent[i] < 0)
                    pp[i] = selfRest[i].ExtractTranslation();
                else
                {
                    int p0 = skel.Parent[i];
                    // The rest offset from the parent is moved into the parent's rest frame,
                    // rotated by the parent's new rotation, and added to the parent's new
                    // position. Root nodes keep their rest position.
                    Vector3 d = (selfRest[i].ExtractTranslation() - selfRest[p0].ExtractTranslation()) * Rot(selfRest[p0]).Inverted();
                    pp[i] = pp[p0] + d * rr[p0];
                }
            }
            // Places the target pelvis at its rest position plus the donor pelvis displacement
            // scaled by heightScale.
            Vector3 shift = selfRest[T].ExtractTranslation() + (fhFk[D].ExtractTranslation() - fhRest[D].ExtractTranslation()) * heightScale - pp[T];
            float low = float.MaxValue;
            for (int i = 0; i < skel.Count; i++)
            {
                if (skel.Parent[i] >= 0 && selfPose.Animated[i])
                    low = System.MathF.Min(low, pp[i].Y + shift.Y);
            }
            // Lifts the body so no animated non-root node goes below floor; for example, floor 0
            // and low -0.3 add 0.3 to shift.Y.
            if (low < floor)
                shift.Y += floor - low;
            for (int i = 0; i < skel.Count; i++)
            {
                // Root nodes are not shifted.
                if (skel.Parent[i] >= 0)
                    pp[i] += shift;
            }
            for (int i = 0; i < skel.Count; i++)
            {
                int p = skel.Parent[i];
                // The local rotation and offset are taken relative to the parent, with the offset
                // in the parent's frame and divided by the parent's scale length.
                Matrix3 orient = p >= 0 ? rr[i] * rr[p].Inverted() : rr[i];
                Vector3 offset = p >= 0 ? (pp[i] - pp[p]) * rr[p].Inverted() / fhLocal[p] : pp[i];
                Vector3 angles = Euler(orient);
                // Unwraps each angle to within π of the previous frame; for example, a previous
                // 3.1 and a new -3.1 become about 3.18.
                if (f > 0)
                    angles = new Vector3(Near(angles.X, eu[i, f - 1].X), Near(angles.Y, eu[i, f - 1].Y), Near(angles.Z, eu[i, f - 1].Z));
                eu[i, f] = angles;
                tr[i, f] = offset * textureScale;
            }
        }

        for (int i = 0; i < skel.Count; i++)
        {
            // Nodes not animated in the idle pose get no entry in the dictionary.
            if (!selfPose.Animated[i])
                continue;
            // Scale is one constant value per axis taken from the idle pose, stored as three
            // consecutive floats. Rotation and translation store fhFrames values per axis, with
            // each axis contiguous.
            var raw = new NodeAnim() { ScaleLength = 1, ScaleIndex = (ushort)floats.Count, RotateBlend = 1, RotateLength = (ushort)fhFrames, TranslateBlend = 1, TranslateLength = (ushort)fhFrames };
            floats.Add(selfPose.S[i].X);
            floats.Add(selfPose.S[i].Y);
            floats.Add(selfPose.S[i].Z);
            for (int ax = 0; ax < 3; ax++)
            {
                raw.RotateIndex[ax] = (ushort)rot.Count;
                for (int f = 0; f < fhFrames; f++)
                    rot.Add(eu[i, f][ax]);
                raw.TranslateIndex[ax] = (ushort)trans.Count;
                for (int f = 0; f < fhFrames; f++)
                    trans.Add(tr[i, f][ax]);
            }
            // Track indices are ushort, so a bake is abandoned once either list holds more than
            // 65535 floats.
            if (rot.Count > ushort.MaxValue || trans.Count > ushort.MaxValue)
                return null;
            dict[skel.Names[i]] = raw.Build();
        }
        return new NodeAnimationGroup(RawGroup(fhFrames), floats, rot, trans, dict);
    }

    /// <summary>
    /// Each pass emits nodes whose parent is already placed. Parents [-1, 2, 0] give 0 and then 2
    /// in the first pass, and 1 in the second.
    /// </summary>
    static IEnumerable<int> Order(DsSkeleton s)
    {
        var placed = new bool[s.Count];
        for (int placedN = 0; placedN < s.Count;)
        {
            for (int i = 0; i < s.Count; i++)
            {
                if (!placed[i] && (s.Parent[i] < 0 || placed[s.Parent[i]]))
                {
                    placed[i] = true;
                    yield return i;
                    placedN++;
                }
            }
        }
    }

    /// <summary>
    /// Takes the upper 3x3 and normalizes each row to remove scale.
    /// </summary>
    static Matrix3 Rot(Matrix4 m)
        => new Matrix3(new Vector3(m.Row0.X, m.Row0.Y, m.Row0.Z).Normalized(),
                       new Vector3(m.Row1.X, m.Row1.Y, m.Row1.Z).Normalized(),
                       new Vector3(m.Row2.X, m.Row2.Y, m.Row2.Z).Normalized());

    /// <summary>Euler angles of a rotation matrix; zero Z angle at gimbal lock</summary>
    public static Vector3 Euler(Matrix3 m)
    {
        // d is the cosine of the Y angle. Near zero, at a Y of about ±90°, X comes from other
        // elements and Z is fixed at 0.
        float d = MathF.Sqrt(m.M11 * m.M11 + m.M12 * m.M12);
        float b = MathF.Atan2(-m.M13, d);
        return d > 1e-5f
            ? new Vector3(MathF.Atan2(m.M23, m.M33), b, MathF.Atan2(m.M12, m.M11))
            : new Vector3(MathF.Atan2(-m.M32, m.M22), b, 0.0f);
    }

    static float Near(float a, float prev)
    {
        while (a - prev > MathF.PI)
            a -= MathF.PI * 2.0f;
        while (a - prev < -MathF.PI)
            a += MathF.PI * 2.0f;
        return a;
    }

    /// <summary>
    /// Only the first of five uints, the frame count, is written before the bytes are reinterpreted
    /// as the group header.
    /// </summary>
    static RawNodeAnimationGroup RawGroup(int frames)
    {
        Span<uint> span = stackalloc uint[5];
        span[0] = (uint)frames;
        return MemoryMarshal.Read<RawNodeAnimationGroup>(MemoryMarshal.AsBytes(span));
    }

    static readonly ConditionalWeakTable<Model, object> _done = new();

    /// <summary>
    /// Builds a 48-byte NodeAnimation with each field repeated for three axes. The scale index goes
    /// up by one per axis to reach the three consecutive scale floats, and bytes not written stay
    /// zero from Clear.
    /// </summary>
    sealed class NodeAnim
    {
        public ushort ScaleLength;
        public ushort ScaleIndex;
        public byte RotateBlend;
        public ushort RotateLength;
        public readonly ushort[] RotateIndex = new ushort[3];
        public byte TranslateBlend;
        public ushort TranslateLength;
        public readonly ushort[] TranslateIndex = new ushort[3];

        public NodeAnimation Build()
        {
            Span<byte> data = stackalloc byte[48];
            data.Clear();
            for (int i = 0; i < 3; i++)
            {
                Write(data, 4 + i * 2, ScaleLength);
                Write(data, 10 + i * 2, (ushort)(ScaleIndex + i));
                data[16 + i] = RotateBlend;
                Write(data, 20 + i * 2, RotateLength);
                Write(data, 26 + i * 2, RotateIndex[i]);
                data[32 + i] = TranslateBlend;
                Write(data, 36 + i * 2, TranslateLength);
                Write(data, 42 + i * 2, TranslateIndex[i]);
            }
            return MemoryMarshal.Read<NodeAnimation>(data);
        }

        static void Write(Span<byte> b, int at, ushort v)
        {
            // Little-endian, low byte first.
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
        }
    }
}

/// <summary>Per-node scale, rotation and translation with an animated flag</summary>
public sealed class SkeletonPose
{
    /// <summary>
    /// Scale starts at one; rotation, translation and Animated start at zero or false.
    /// </summary>
    public readonly Vector3[] S, R, T;
    public readonly bool[] Animated;

    public SkeletonPose(int n)
    {
        S = new Vector3[n];
        R = new Vector3[n];
        T = new Vector3[n];
        Animated = new bool[n];
        for (int i = 0; i < n; i++)
            S[i] = Vector3.One;
    }

    public void CopyFrom(SkeletonPose o)
    {
        // Copies this pose's lengths, so o must be at least as long.
        Array.Copy(o.S, S, S.Length);
        Array.Copy(o.R, R, R.Length);
        Array.Copy(o.T, T, T.Length);
        Array.Copy(o.Animated, Animated, Animated.Length);
    }
}
