using System;
using System.Collections.Generic;
using System.IO;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

/// <summary>
/// A hunter posed natively from <c>body.bin</c> and <c>body.cfg</c>. The scale is
/// derived from the rig's own height: <c>1.7 / height</c> stands it at the player's
/// height. The feet offset stands it on the floor.
/// </summary>
public sealed class NativeBody
{
    public readonly HdGun Data;
    public readonly string Dir;
    public readonly float Height, Feet;
    public readonly string Game;
    public readonly Dictionary<string, float> Speeds = new(System.StringComparer.Ordinal);
    public readonly Matrix4[] World;
    readonly Quaternion[] _rot;
    readonly Vector3[] _trans;

    public const float PlayerHeight = 1.7f;

    NativeBody(string dir, HdGun data, float height, float feet, string game)
    {
        Dir = dir;
        Data = data;
        Height = height;
        Feet = feet;
        Game = game;
        _pirate = data.Anims.ContainsKey("B_ready_pirate");
        World = new Matrix4[data.BoneCount];
        _rot = new Quaternion[data.BoneCount];
        _trans = new Vector3[data.BoneCount];
        for (int i = 0; i < World.Length; i++)
            World[i] = Matrix4.CreateTranslation(data.Bind[i]);
    }

    public static string BinPath(string dir) => Path.Combine(dir, "body.bin");

    public static bool Exists(string dir) => File.Exists(BinPath(dir));

    public static NativeBody Load(string dir)
    {
        var data = HdGun.Load(BinPath(dir));
        float height = 0, feet = 0;
        string game = "";
        var speeds = new Dictionary<string, float>(System.StringComparer.Ordinal);
        string cfg = Path.Combine(dir, "body.cfg");
        if (File.Exists(cfg))
        {
            foreach (string line in File.ReadAllLines(cfg))
            {
                // A null separator splits on whitespace. Lines with fewer than two tokens and
                // unknown keys are ignored, and a repeated key keeps its last value.
                var t = line.Split((char[])null!, System.StringSplitOptions.RemoveEmptyEntries);
                if (t.Length < 2)
                    continue;
                if (t[0] == "height")
                    height = float.Parse(t[1], System.Globalization.CultureInfo.InvariantCulture);
                else if (t[0] == "feet")
                    feet = float.Parse(t[1], System.Globalization.CultureInfo.InvariantCulture);
                else if (t[0] == "game")
                    game = t[1];
                else if (t[0] == "speed" && t.Length >= 3)
                    speeds[t[1]] = float.Parse(t[2], System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        // Scale divides by height, so a missing or nonpositive height is rejected. A height of 2
        // gives a Scale of 0.85, and a pirate rig then draws at 0.85 × 1.3 = 1.105.
        if (height <= 0)
            throw new System.IO.InvalidDataException(dir + ": body.cfg has no height");
        var body = new NativeBody(dir, data, height, feet, game);
        foreach (var kv in speeds)
            body.Speeds[kv.Key] = kv.Value;
        return body;
    }

    public HdGun.Anim? Clip(string name) => Data.Anims.TryGetValue(name, out var a) ? a : null;

    /// <summary>Scale to the player's height. A rig of another height stands the same.</summary>
    public float Scale => PlayerHeight / Height;

    /// <summary>
    /// The pirate rigs are drawn at <see cref="TrooperSize"/>; every other rig at 1.
    /// This is not <see cref="Scale"/>, which only matches the player's height.
    /// </summary>
    public float Size => _pirate ? TrooperSize : 1f;

    /// <summary>The scale applied to a mesh matched to the bone rig.</summary>
    public float DrawScale => Scale * Size;

    /// <summary>The size the pirate rigs are drawn at.</summary>
    public static float TrooperSize = 1.3f;

    /// <summary>Whether this rig has the pirate clips. Fixed when the file is read.</summary>
    readonly bool _pirate;

    /// <summary>For each root bone, which bones lie at or below it. Filled on first use.</summary>
    readonly Dictionary<int, bool[]> _subtrees = new();

    /// <summary>Poses every bone from one clip, blended toward a second by <paramref name="wb"/>.</summary>
    public void Pose(HdGun.Anim a, float t, HdGun.Anim? b = null, float tb = 0f, float wb = 0f)
    {
        var g = Data;
        for (int i = 0; i < g.BoneCount; i++)
        {
            // Every bone is overwritten each call, so no earlier pose leaks into this one.
            g.Sample(a, t, i, out _rot[i], out _trans[i]);
            if (b is not null && wb > 0f)
            {
                g.Sample(b, tb, i, out var rb, out var pb);
                _rot[i] = Quaternion.Slerp(_rot[i], rb, wb);
                _trans[i] = Vector3.Lerp(_trans[i], pb, wb);
            }
        }
        BuildWorld();
    }

    /// <summary>
    /// Poses every bone from the first <paramref name="n"/> clips, each by its weight.
    /// Clips with no weight are skipped.
    /// </summary>
    public void PoseMix(HdGun.Anim[] clips, float[] times, float[] weights, int n)
    {
        var g = Data;
        for (int i = 0; i < g.BoneCount; i++)
        {
            float total = 0f;
            for (int k = 0; k < n; k++)
            {
                // If every weight is zero, the bone keeps whatever rotation and translation the
                // last pose left.
                if (weights[k] <= 0f)
                    continue;
                g.Sample(clips[k], times[k], i, out var r, out var p);
                total += weights[k];
                // Running weighted mean: the first weighted clip gets f = 1 and replaces the
                // previous pose outright. Each later clip pulls in by its share of the total so
                // far. With weights 1 and 3, the second clip gets f = 3/4. Weights need not sum to
                // 1.
                float f = weights[k] / total;
                _rot[i] = f >= 1f ? r : Quaternion.Slerp(_rot[i], r, f);
                _trans[i] = f >= 1f ? p : Vector3.Lerp(_trans[i], p, f);
            }
        }
        BuildWorld();
    }

    /// <summary>Composes every bone's local transform over its parent's world, parents first.</summary>
    void BuildWorld()
    {
        var g = Data;
        foreach (int q in g.Order)
        {
            // Row-vector convention: rotate, then translate, then apply the parent's world.
            var m = Matrix4.CreateFromQuaternion(_rot[q]) * Matrix4.CreateTranslation(_trans[q]);
            // Order must list each parent before its children. A parent of -1 marks a root.
            World[q] = g.Parent[q] >= 0 ? m * World[g.Parent[q]] : m;
        }
    }

    /// <summary>Sets a bone's world transform and moves everything attached to it along.</summary>
    public void SetWorld(int bone, Matrix4 world)
    {
        var g = Data;
        World[bone] = world;
        var moved = new bool[g.BoneCount];
        moved[bone] = true;
        foreach (int q in g.Order)
        {
            int parent = g.Parent[q];
            // The bone itself is skipped so the world just set is not rebuilt from its local pose.
            // Only bones below it, marked through their parents, are recomposed.
            if (q != bone && parent >= 0 && moved[parent])
            {
                moved[q] = true;
                World[q] = Matrix4.CreateFromQuaternion(_rot[q]) * Matrix4.CreateTranslation(_trans[q]) * World[parent];
            }
        }
    }

    public int Bone(string name) => Data.BoneIndex(name);

    /// <summary>Turns one bone about its own position, moving everything attached to it.</summary>
    public void Turn(int bone, Matrix4 r)
    {
        var p = World[bone].ExtractTranslation();
        // Moves the bone to the origin, turns it, and moves it back, so it turns about its own
        // position.
        SetWorld(bone, World[bone] * Matrix4.CreateTranslation(-p) * r * Matrix4.CreateTranslation(p));
    }

    /// <summary>
    /// The turn that makes <paramref name="from"/> point along <paramref name="to"/>,
    /// about the bone's own position, which does not move.
    /// </summary>
    void TurnOnto(int bone, Vector3 from, Vector3 to)
    {
        if (from.LengthSquared < 1e-10f || to.LengthSquared < 1e-10f)
            return;
        from.Normalize();
        to.Normalize();
        var axis = Vector3.Cross(from, to);
        if (axis.LengthSquared < 1e-12f)
            return; // parallel either way: already there
        // The dot product of unit vectors can drift just past ±1, which would give NaN from Acos.
        float angle = MathF.Acos(Math.Clamp(Vector3.Dot(from, to), -1f, 1f));
        Turn(bone, Matrix4.CreateFromAxisAngle(axis.Normalized(), angle));
    }

    /// <summary>
    /// Moves a limb (<paramref name="shoulder"/>-<paramref name="elbow"/>-<paramref name="end"/>)
    /// so its end reaches <paramref name="target"/>'s position, with its elbow bent along
    /// the shoulder-target plane on its own rest side.
    /// </summary>
    public void PinLimb(int shoulder, int elbow, int end, Matrix4 target)
    {
        var s = World[shoulder].ExtractTranslation();
        var e = World[elbow].ExtractTranslation();
        var w = World[end].ExtractTranslation();
        var goal = target.ExtractTranslation();
        float upper = (e - s).Length, fore = (w - e).Length;
        var to = goal - s;
        float d = to.Length;
        if (d < 1e-5f || upper < 1e-5f || fore < 1e-5f)
            return;
        var axis = to / d; // shoulder to the target
        // Keeps the shoulder-target distance strictly inside what the two bones can span, so the
        // triangle below always exists. A target out of reach leaves the end short of it along the
        // same line.
        float clamped = Math.Clamp(d, MathF.Abs(upper - fore) + 1e-4f, upper + fore - 1e-4f);
        // Law of cosines: how far along the shoulder-target axis the elbow lies. With upper 3,
        // fore 4 and distance 5, along = (9 - 16 + 25) / 10 = 1.8 and across = sqrt(9 - 3.24) =
        // 2.4.
        float along = (upper * upper - fore * fore + clamped * clamped) / (2 * clamped);
        float across = MathF.Sqrt(MathF.Max(0, upper * upper - along * along));
        // The elbow's offset square to the axis picks the bend side, so the limb bends the way it
        // already does. The fallbacks cover an elbow lying on the axis.
        var side = e - s - Vector3.Dot(e - s, axis) * axis;
        if (side.LengthSquared < 1e-10f)
            side = Vector3.Cross(axis, Vector3.UnitY);
        if (side.LengthSquared < 1e-10f)
            side = Vector3.UnitX;
        side.Normalize();
        var elbowTarget = s + axis * along + side * across;
        TurnOnto(shoulder, e - s, elbowTarget - s);
        // Turning the shoulder moved the end, so its position is read again.
        w = World[end].ExtractTranslation();
        TurnOnto(elbow, w - elbowTarget, s + axis * clamped - elbowTarget);
        // the end takes the target's orientation at its own position
        var tm = target;
        // Row3 holds the translation in this row-vector layout, so the end keeps its own position
        // and takes only the target's turn.
        tm.Row3.Xyz = World[end].ExtractTranslation();
        SetWorld(end, tm);
    }

    /// <summary>
    /// Overlays <paramref name="a"/> from <paramref name="root"/> down onto the current
    /// pose, <paramref name="weight"/> of the way there, crossfading from <paramref name="b"/>
    /// by <paramref name="fade"/>. The root takes the turn of its whole chain in the clip;
    /// each bone below is blended on its own and composed over its parent's world.
    /// </summary>
    public void PoseLayer(int root, HdGun.Anim a, float t, HdGun.Anim? b, float tb, float fade, float weight)
    {
        var g = Data;
        var sub = Subtree(root);
        // The root's world rotation is replaced outright by a blend toward the clip's whole-chain
        // turn, while its position is kept. Its local rotation and translation stay unchanged.
        var turn = ModelTurn(a, t, root);
        if (b is not null && fade < 1f)
            turn = Quaternion.Slerp(ModelTurn(b, tb, root), turn, fade);
        var pending = this.World[root].ExtractRotation(true);
        var position = this.World[root].ExtractTranslation();
        this.World[root] = Matrix4.CreateFromQuaternion(Quaternion.Slerp(pending, turn, weight)) * Matrix4.CreateTranslation(position);
        foreach (int q in g.Order)
        {
            // Bones outside the subtree keep their current world. Because of the parent-first
            // order, each child here composes over an already updated parent.
            if (!sub[q] || q == root)
                continue;
            g.Sample(a, t, q, out var r, out var posn);
            if (b is not null && fade < 1f) { g.Sample(b, tb, q, out var rb, out var pb); r = Quaternion.Slerp(rb, r, fade); posn = Vector3.Lerp(pb, posn, fade); }
            _rot[q] = Quaternion.Slerp(_rot[q], r, weight);
            _trans[q] = Vector3.Lerp(_trans[q], posn, weight);
            var m = Matrix4.CreateFromQuaternion(_rot[q]) * Matrix4.CreateTranslation(_trans[q]);
            this.World[q] = g.Parent[q] >= 0 ? m * this.World[g.Parent[q]] : m;
        }
    }

    /// <summary>The turn a clip gives one bone: its rotation multiplied by every ancestor's.</summary>
    Quaternion ModelTurn(HdGun.Anim a, float t, int bone)
    {
        var g = Data;
        Matrix4 turn = Matrix4.Identity;
        // Walks up to the root, multiplying bone first and ancestors after, which matches the
        // row-vector order used in BuildWorld.
        for (int j = bone; j >= 0; j = g.Parent[j])
        {
            g.Sample(a, t, j, out var r, out _);
            turn *= Matrix4.CreateFromQuaternion(r);
        }
        return turn.ExtractRotation(true);
    }

    bool[] Subtree(int root)
    {
        // The cache is read and filled under one lock, so concurrent first uses cannot corrupt it.
        lock (_subtrees)
            return _subtrees.TryGetValue(root, out var s) ? s : _subtrees[root] = Build(Data, root);
    }

    static bool[] Build(HdGun g, int root)
    {
        var sub = new bool[g.BoneCount];
        sub[root] = true;
        // One pass marks every descendant only because parents come before children in Order.
        foreach (int q in g.Order)
        {
            if (g.Parent[q] >= 0 && sub[g.Parent[q]])
                sub[q] = true;
        }
        return sub;
    }

    /// <summary>
    /// Writes one material's bone palette: the inverse bind matrix times the bone's world
    /// transform, for each bone in the material's palette.
    /// </summary>
    public void FillPalette(int material, float[] dst)
    {
        var pal = Data.Materials[material].Palette;
        for (int i = 0; i < pal.Length; i++)
        {
            // Takes a vertex from bind-pose model space into the bone's frame, then into its posed
            // world.
            var m = Data.InvBind[pal[i]] * World[pal[i]];
            // 16 floats per palette entry in M11 to M44 order, so dst must hold at least
            // Palette.Length * 16 floats.
            int o = i * 16;
            dst[o] = m.M11; dst[o + 1] = m.M12; dst[o + 2] = m.M13; dst[o + 3] = m.M14;
            dst[o + 4] = m.M21; dst[o + 5] = m.M22; dst[o + 6] = m.M23; dst[o + 7] = m.M24;
            dst[o + 8] = m.M31; dst[o + 9] = m.M32; dst[o + 10] = m.M33; dst[o + 11] = m.M34;
            dst[o + 12] = m.M41; dst[o + 13] = m.M42; dst[o + 14] = m.M43; dst[o + 15] = m.M44;
        }
    }

    /// <summary>
    /// The model matrix: feet on the floor, scaled by <see cref="DrawScale"/>, turned to face
    /// along the level part of <paramref name="facing"/>, and raised by the hunter's
    /// pickup height plus <paramref name="lift"/>.
    /// </summary>
    public Matrix4 ModelMatrix(MphRead.Hunter hunter, Vector3 position, Vector3 facing, float lift = 0f)
    {
        var forward = new Vector3(facing.X, 0f, facing.Z);
        // A facing that points straight up or down has no level part and falls back to +Z.
        forward = forward.LengthSquared > 1e-12f ? forward.Normalized() : Vector3.UnitZ;
        var right = Vector3.Cross(Vector3.UnitY, forward);
        var facingTurn = Matrix4.Identity;
        facingTurn.Row0.Xyz = right;
        facingTurn.Row1.Xyz = Vector3.UnitY;
        facingTurn.Row2.Xyz = forward;
        float pickup = MphRead.Fixed.ToFloat(MphRead.Metadata.PlayerValues[(int)hunter].MinPickupHeight);
        // The feet offset is applied before scaling, so Feet is in rig units. The result is then
        // scaled, turned to face, and moved to the position.
        return Matrix4.CreateTranslation(0f, -Feet, 0f) * Matrix4.CreateScale(DrawScale) * facingTurn
            * Matrix4.CreateTranslation(position.X, position.Y + pickup + lift, position.Z);
    }
}
