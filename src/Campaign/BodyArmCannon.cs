using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

/// <summary>A remote body's own arm-cannon, made drawable: the gun, plus the bind-pose portion of the
/// arm it is rigidly fixed to. Everything is built once from the decoded body; the poses are cheap and
/// re-done every frame.
/// </summary>
public sealed class BodyArmCannon
{
    public readonly NativeBody Body;

    /// <summary>The elbow, and the bone the muzzle sits on.</summary>
    public readonly int Elbow, Tip;

    /// <summary>The triangles on the gun's side of the elbow, per material.</summary>
    public readonly int[][] Cut;

    /// <summary>Body space into cannon space: origin at the muzzle, +z along the gun's axis.</summary>
    public readonly Matrix4 ToCannon;

    /// <summary>How far the cut reaches behind the muzzle, at model scale.</summary>
    public readonly float Length;

    /// <summary>The first-person gun's size to line up with.</summary>
    public readonly float Size;

    /// <summary>Where the blast reads from, in the cannon's own units; null where there is no hot end.</summary>
    public readonly Vector3? Blast;

    /// <summary>Muzzle-flash strength.</summary>
    public readonly float Light;

    /// <summary>How solid the gun reads.</summary>
    public readonly float Alpha;

    /// <summary>The bones of the hand clip's subtree, or null where no hand clip plays.</summary>
    private readonly bool[] _hand;

    /// <summary>Echoes' flash strength and the final suit's gun opacity.</summary>
    private const float EchoesLight = 1.6f;
    private const float FinalAlpha = 0.55f;

    private readonly Spec _spec;
    private readonly HdGun.Anim? _poseClip, _handClip;

    private BodyArmCannon(NativeBody body, int elbow, int tip, int[][] cut, Matrix4 toCannon, float length, Spec spec)
    {
        Body = body; Elbow = elbow; Tip = tip; Cut = cut; ToCannon = toCannon; Length = length; Size = spec.Size;
        Blast = spec.Blast; Light = spec.Light; Alpha = spec.Alpha; _spec = spec;
        _poseClip = spec.Clip != null ? body.Clip(spec.Clip) : null;
        _handClip = spec.HandClip != null ? body.Clip(spec.HandClip) : null;
        int hand = spec.Hand != null ? body.Bone(spec.Hand) : -1;
        if (_handClip != null && hand >= 0)
        {
            HdGun data = body.Data;
            _hand = new bool[data.BoneCount];
            foreach (int b in data.Order)
                _hand[b] = b == hand || data.Parent[b] >= 0 && _hand[data.Parent[b]];
        }
    }

    /// <summary>Pose the gun: the poser, the pose clip or bind, and any hand clip over its own hand.
    /// Cheap; called per frame by the renderers that draw the gun.</summary>
    public void Pose(double seconds = 0)
    {
        HdGun data = Body.Data;
        // A poser replaces the whole pose, so the pose clip, bind pose and hand clip are all
        // skipped.
        if (_spec.Poser != null)
        {
            _spec.Poser(Body);
            return;
        }
        if (_poseClip != null)
            Body.Pose(_poseClip, _spec.T);
        else
            for (int i = 0; i < data.BoneCount; i++)
                Body.World[i] = Matrix4.CreateTranslation(data.Bind[i]);
        // A zero duration is rejected here because the modulo below would otherwise give NaN.
        if (_hand == null || _handClip == null || _handClip.Duration <= 0)
            return;
        // Loops the clip. A negative seconds value gives a negative t, since % keeps the sign.
        float t = (float)(seconds % _handClip.Duration);
        foreach (int b in data.Order)
            if (_hand[b])
            {
                data.Sample(_handClip, t, b, out Quaternion rotation, out Vector3 deform);
                // Local rotation, then translation, then the parent's world. This overwrites the
                // pose-clip result for the hand's subtree, and even the hand bone reads its
                // parent's world.
                Body.World[b] = Matrix4.CreateFromQuaternion(rotation) * Matrix4.CreateTranslation(deform)
                    * Body.World[data.Parent[b]];
            }
    }

    /// <summary>The pirate trooper's blast point.</summary>
    private static readonly Vector3 TrooperBlast = new(-0.015f, -0.055f, -0.045f);

    /// <summary>The body's spec, null where nothing in it matches a known gun.</summary>
    private static Spec? SpecOf(NativeBody body)
    {
        // The pirate gun, over R_gun_LCTR.
        if (body.Bone("R_gun_LCTR") >= 0)
            return new(body.Clip("A_gunloop_pirate") != null ? "A_gunloop_pirate" : null, 0, "R_gun_LCTR", 0.7f,
                TrooperBlast);
        // Echoes' Dark Samus; the final suit's gun fades and drops its hatch.
        if (body.Clip("A_MissileBarrage_dark_samus") != null)
            return !System.IO.Path.GetFileName(body.Dir.TrimEnd('/', '\\')).EndsWith("Final",
                StringComparison.OrdinalIgnoreCase)
                ? new Spec("A_MissileBarrage_dark_samus", 0, DarkSamusBody.TipOf(body), 0.7f, Light: EchoesLight)
                : new Spec("A_MissileBarrage_dark_samus", 0, DarkSamusBody.TipOf(body), 0.7f,
                    Alpha: FinalAlpha, Drop: new Hide(5, new(0.489f, 0.764f)));
        // The steady pose clip over the Dark bind.
        return body.Clip("a_mega_blaster_c_steady_dark_samus") != null
            ? new Spec("a_mega_blaster_c_steady_dark_samus", 0, DarkSamusBody.TipOf(body), 0.75f)
            : null;
    }

    /// <summary>This body's gun, framed along the elbow-to-tip line; null where there is no gun.</summary>
    public static BodyArmCannon? For(NativeBody body)
    {
        Spec? spec = SpecOf(body);
        if (spec == null)
            return null;
        int elbow = body.Bone("R_elbow");
        int tip = body.Bone(spec.Tip);
        if (elbow < 0 || tip < 0)
            return null;
        int[][] cut = CutBelow(body, elbow, spec.Drop);
        // A throwaway instance with identity framing, built only so Pose can write the spec's pose
        // into Body.World before the elbow and tip are read.
        var shell = new BodyArmCannon(body, elbow, tip, cut, Matrix4.Identity, 0, spec);
        shell.Pose();
        // Row3 holds the translation, so these are the elbow's and muzzle's posed positions.
        Vector3 downArm = body.World[elbow].Row3.Xyz, muzzle = body.World[tip].Row3.Xyz;
        return Finish(body, elbow, tip, cut, spec, muzzle, (muzzle - downArm).Normalized(), Vector3.UnitY);
    }

    /// <summary>A gun built from game work rather than the bind pose: <paramref name="gun"/> gives its
    /// position, long axis and up hint (pose space when <paramref name="pose"/> supplies the pose Pose
    /// re-applies), at <paramref name="size"/>.</summary>
    public static BodyArmCannon? Held(NativeBody body, string elbowBone, string tipBone, Action<NativeBody>? pose,
        Func<NativeBody, (Vector3 position, Vector3 axis, Vector3 up)?> gun, float size,
        Vector3? blast = null)
    {
        int elbow = body.Bone(elbowBone), tip = body.Bone(tipBone);
        if (elbow < 0 || tip < 0)
            return null;
        // No pose clip and light 1; the caller's pose becomes the poser that Pose re-runs.
        var spec = new Spec(null, 0, tipBone, size, blast, 1, null, null, pose);
        int[][] cut = CutBelow(body, elbow);
        var shell = new BodyArmCannon(body, elbow, tip, cut, Matrix4.Identity, 0, spec);
        shell.Pose();
        (Vector3 position, Vector3 axis, Vector3 up)? g = gun(body);
        // Rejects a missing result or an axis shorter than 1e-6 before it is normalized.
        if (g is not { } found || found.axis.LengthSquared < 1e-12f)
            return null;
        var (position, axis, up) = found;
        return Finish(body, elbow, tip, cut, spec, position, axis.Normalized(), up);
    }

    /// <summary>The triangle indices whose vertices all weight a bone of the elbow's subtree — the part
    /// kept when the body's own arm is cut below its elbow. <paramref name="drop"/> hides every triangle
    /// with a vertex within 0.002 of the held <see cref="Hide.Uv"/> in that material.</summary>
    private static int[][] CutBelow(NativeBody body, int elbow, Hide? drop = null)
    {
        HdGun data = body.Data;
        var inSub = new bool[data.BoneCount];
        // Relies on Order listing each parent before its children, so the parent's flag is already
        // set when a child is visited.
        foreach (int b in data.Order)
            inSub[b] = b == elbow || data.Parent[b] >= 0 && inSub[data.Parent[b]];
        var cut = new int[data.Materials.Length][];
        for (int m = 0; m < data.Materials.Length; m++)
        {
            HdGun.Material mat = data.Materials[m];
            bool On(int v)
            {
                // Each vertex spans 19 floats: position at 0 to 2, UV at 6 and 7, four palette
                // slots at 11 to 14 and their weights at 15 to 18.
                int q = v * 19;
                for (int j = 0; j < 4; j++)
                    if (mat.Vertices[q + 15 + j] > 0 && inSub[mat.Palette[(int)mat.Vertices[q + 11 + j]]])
                        return true;
                return false;
            }
            bool Dropped(int v)
            {
                if (drop is null || drop.Material != m)
                    return false;
                int q = v * 19;
                // Both UV coordinates must lie within 0.002 of the hatch's UV for the vertex to
                // count as dropped.
                return MathF.Abs(mat.Vertices[q + 6] - drop.Uv.X) < 0.002f
                    && MathF.Abs(mat.Vertices[q + 7] - drop.Uv.Y) < 0.002f;
            }
            var keep = new List<int>();
            // The vertices form a plain triangle list, and a trailing partial triangle is skipped.
            for (int i = 0; i + 2 < mat.VertexCount; i += 3)
                if (On(i) && On(i + 1) && On(i + 2) && !Dropped(i) && !Dropped(i + 1) && !Dropped(i + 2))
                { keep.Add(i); keep.Add(i + 1); keep.Add(i + 2); }
            cut[m] = keep.ToArray();
        }
        return cut;
    }

    /// <summary>Frame a gun: <paramref name="position"/> and <paramref name="up"/> in pose space,
    /// <paramref name="axis"/> unit. The length reaches behind the muzzle to the rearmost of the cut's
    /// skinned vertices.</summary>
    private static BodyArmCannon Finish(NativeBody body, int elbow, int tip, int[][] cut, Spec spec, Vector3 position, Vector3 axis, Vector3 up)
    {
        HdGun data = body.Data;
        // Removes the axis component from the up hint; if up is parallel to the axis, UnitZ stands
        // in.
        Vector3 v = up - Vector3.Dot(up, axis) * axis;
        v = v.LengthSquared > 1e-8f ? v.Normalized() : Vector3.UnitZ;
        Vector3 u = Vector3.Cross(v, axis);
        // The columns are u, v and the axis, so a row vector times this matrix gives its
        // coordinates along u, v and the axis, with the axis as +z.
        var basis = new Matrix4(u.X, v.X, axis.X, 0, u.Y, v.Y, axis.Y, 0, u.Z, v.Z, axis.Z, 0, 0, 0, 0, 1);
        // Translation applies first, so the muzzle position maps to the origin.
        Matrix4 map = Matrix4.CreateTranslation(-position) * basis;
        float depth = 0;
        // Room for 32 matrices of 16 floats, so palette slots must stay below 32.
        var pal = new float[512];
        for (int i = 0; i < data.Materials.Length; i++)
        {
            if (cut[i].Length == 0)
                continue;
            body.FillPalette(i, pal);
            foreach (int n in cut[i])
                depth = MathF.Max(depth, -Vector3.TransformPosition(Skinned(data.Materials[i], n, pal), map).Z);
        }
        return new BodyArmCannon(body, elbow, tip, cut, map, depth, spec);
    }

    /// <summary>A vertex's skinned position under the given palette.</summary>
    private static Vector3 Skinned(HdGun.Material mat, int v, float[] pal)
    {
        int q = v * 19;
        var p = new Vector4(mat.Vertices[q], mat.Vertices[q + 1], mat.Vertices[q + 2], 1);
        Vector4 sum = Vector4.Zero;
        for (int j = 0; j < 4; j++)
        {
            float w = mat.Vertices[q + 15 + j];
            if (w <= 0)
                continue;
            // The palette slot picks a 16-float matrix within pal.
            int e = (int)mat.Vertices[q + 11 + j] * 16;
            var m = new Matrix4(pal[e], pal[e + 1], pal[e + 2], pal[e + 3], pal[e + 4], pal[e + 5], pal[e + 6],
                pal[e + 7], pal[e + 8], pal[e + 9], pal[e + 10], pal[e + 11], pal[e + 12], pal[e + 13], pal[e + 14],
                pal[e + 15]);
            sum += w * (p * m);
        }
        // Xyz is taken without dividing by w.
        return sum.Xyz;
    }

    /// <summary>How the gun is built: the pose clip and its time, the muzzle bone, the first-person size,
    /// the blast point and flash strength, a hand clip played over its own bone, a <see cref="Poser"/>
    /// that takes over the pose outright, the opacity and a hatch to drop from the cut.</summary>
    private sealed record Spec(string? Clip, float T, string Tip, float Size, Vector3? Blast = null, float Light = 1,
        string? Hand = null, string? HandClip = null, Action<NativeBody>? Poser = null, float Alpha = 1,
        Hide? Drop = null);

    /// <summary>A hatch to hide: the material and its vertex UV.</summary>
    private sealed record Hide(int Material, Vector2 Uv);

    /// <summary>The triangle-index count of the cut.</summary>
    public int Vertices
    {
        // Counts indices; dividing by 3 gives triangles.
        get { int n = 0; foreach (int[] cut in Cut) n += cut.Length; return n; }
    }

    /// <summary>The framing, for the report.</summary>
    public string Describe()
    {
        var parts = new List<string>();
        for (int i = 0; i < Cut.Length; i++)
            if (Cut[i].Length > 0)
                parts.Add($"m{i} {Cut[i].Length / 3}");
        // Invariant culture keeps '.' as the decimal mark in the report.
        return string.Create(CultureInfo.InvariantCulture,
            $"tip {Body.Data.Names[Tip]}, {Vertices / 3} triangles ({string.Join(", ", parts)}), "
            + $"pose {_poseClip?.Name ?? "bind"} t={_spec.T:0.00}, {Length:0.00} units behind the muzzle "
            + $"({Length * Body.Scale:0.000} at body scale), first-person size {Size:0.00} "
            + $"({Length * Body.Scale * Size:0.000} long)")
            + (_hand != null ? $", hand {_spec.Hand} plays {_handClip!.Name}" : "")
            + (Blast is Vector3 b ? FormattableString.Invariant($", blast at {b.X:0.000} {b.Y:0.000} {b.Z:0.000}") : "")
            + (Light != 1 ? FormattableString.Invariant($", light x{Light:0.00}") : "");
    }

    /// <summary>The gun's own frame: bind space into first-person gun space.</summary>
    public Matrix4 GunSpace(float scale, float muzzleOffset, Matrix4 motion, Matrix4 frame)
        => ToCannon * Matrix4.CreateScale(scale) * frame * Matrix4.CreateTranslation(0, 0, muzzleOffset) * motion;
}

/// <summary>The held arm-cannon's first-person motion, from the hunter's own weapon animations.</summary>
public sealed class MphGunMotion
{
    private readonly MphRead.Hunter _hunter;
    private readonly MphRead.ModelInstance _inst;
    private readonly int _node;
    private readonly Matrix4 _restInv;
    private int _anim = -1;

    private MphGunMotion(MphRead.Hunter hunter, MphRead.ModelInstance inst, int node, Matrix4 restInv)
        => (_hunter, _inst, _node, _restInv) = (hunter, inst, node, restInv);

    /// <summary>The motion of the hunter's gun model's "topit" node (or its second node), re-based at
    /// the rest frame.</summary>
    public static MphGunMotion For(MphRead.Hunter hunter)
    {
        MphRead.ModelInstance inst = MphRead.Read.GetModelInstance(MphRead.Metadata.HunterModels[hunter][3], false,
            MphRead.MetaDir.Auto, true);
        IReadOnlyList<MphRead.Node> nodes = inst.Model.Nodes;
        // Defaults to the second node, or to the first when there is only one; the last node named
        // "topit" takes precedence.
        int node = Math.Min(1, nodes.Count - 1);
        for (int i = 0; i < nodes.Count; i++)
            if (nodes[i].Name == "topit")
                node = i;
        // Evaluated with an identity base so that the rest frame itself can be read and inverted.
        var probe = new MphGunMotion(hunter, inst, node, Matrix4.Identity);
        // Frame 0 of KnockbackRight is the rest. Delta at that frame returns identity.
        Matrix4 rest = probe.Evaluate(MphRead.Entities.GunAnimation.KnockbackRight, 0).Inverted();
        return new MphGunMotion(hunter, inst, node, rest);
    }

    /// <summary>The named node this motion reads.</summary>
    public string NodeName => _inst.Model.Nodes[_node].Name;

    /// <summary>The delta a game player's weapon animation and frame describe, re-based at the rest
    /// frame.</summary>
    public Matrix4 Delta(MphRead.Entities.PlayerEntity p) => _restInv * Evaluate(p.GunAnimation, p.GunAnimFrame);

    public Matrix4 Delta(MphRead.Entities.GunAnimation state, int frame) => _restInv * Evaluate(state, frame);

    private Matrix4 Evaluate(MphRead.Entities.GunAnimation state, int frame)
    {
        int id = MphRead.Metadata.GunAnimationIds[(int)_hunter, (int)state, 0];
        // States with no animation fall back to state 3's animation.
        if (id < 0)
            id = MphRead.Metadata.GunAnimationIds[(int)_hunter, 3, 0];
        // SetAnimation is only called when the id changes, so repeated frames of one animation do
        // not reset it.
        if (id != _anim)
        {
            _inst.SetAnimation(id, 0, MphRead.SetFlags.Unk2);
            _anim = id;
        }
        MphRead.AnimationInfo info = _inst.AnimInfo;
        // Keeps the frame within 0 to FrameCount-1, and at 0 when there are no frames.
        info.Frame[0] = Math.Clamp(frame, 0, Math.Max(0, info.FrameCount[0] - 1));
        MphRead.Model model = _inst.Model;
        // Evaluate changes the shared instance's frame and node matrices on every call.
        model.ComputeNodeMatrices(0);
        model.AnimateNodes(0, false, Matrix4.Identity, model.Scale, info);
        return model.Nodes[_node].Animation;
    }
}
