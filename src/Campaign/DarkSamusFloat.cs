using System;
using System.Collections.Generic;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

/// <summary>
/// A floating idle clip for the Dark armor, built from its ready pose and the two step poses of its legs.
///
/// <para>The upper body plays the ready pose. Each leg is held halfway between its two step poses. The trunk leans,
/// bobs, drifts and sways to a beat, and the feet are pinned by IK to where they first came to rest. The clip is then
/// lowered so that its lowest vertex meets the ready pose's lowest vertex.</para>
///
/// <para>The tables an animation reads are shared between every copy of the character, so the clip is added once per
/// body and kept in a list. While the float is switched off, the clip plays the ready pose's frames instead.</para>
/// </summary>
public static class DarkSamusFloat
{
    public const string Clip = "float_idle_secondhunt";

    // Seconds. One step of the beat.
    private const float Cycle = 1.0f;
    // Seconds. The length of the clip, and of one slow sway.
    private const float Length = 2.0f;

    // Up and down with every step.
    private const float Bob = 0.03f;

    // Degrees of spine lean, and how far it swings with the beat.
    private const float Lean = 7f;
    private const float LeanBob = 4f;
    private const float LeanLag = -0.12f;
    private const float NeckBob = 2f;
    private const float NeckLag = -0.10f;

    // Toe pitch and foot roll in degrees, and their lag behind the beat.
    private const float ToesL = 5, ToesLLag = -0.31f;
    private const float ToesR = 0, ToesRLag = 0.0f;
    private const float FootRollL = 4, FootRollLLag = 0.53f;
    private const float FootRollR = 4, FootRollRLag = -0.38f;

    // Sideways drift of the root over one slow sway, and the spine roll that goes with it.
    private const float Drift = 0.006f;
    private const float Roll = 1.2f;

    // How far the front foot is lifted, how far ahead of the beat, and its lowest lift.
    private const float FrontLift = 0.085f;
    private const float FrontLead = 0.21f;
    private const float FrontBase = 0.03f;
    // How far the back foot is lifted while the front one is down.
    private const float BackLift = 0.012f;

    // Forward and back swing of the feet.
    private const float FootSwing = 0.013f;
    private const float FrontSwingLag = 0.04f;
    private const float BackSwingLag = 0.15f;

    // Taken off the root's height, so a negative value raises it.
    private const float Drop = -0.05f;

    // Degrees.
    private const float PelvisYaw = 21f;
    private const float PelvisRoll = -4f;
    private const float PelvisPitch = 4f;
    private const float SpineRoll = 12f;
    private const float NeckJut = 58f;
    private const float HeadPitch = 24f;

    // Shoulder bones, the bone they point at, and the direction given to <see cref="Across"/>.
    private static readonly (string Bone, string Child, float Pitch, float Side, float OutX)[] Clavicles =
    {
        ("L_collar", "L_shoulder", -9, 7, 1),
        ("R_collar", "R_shoulder", 24, 28, -1),
    };

    // Limb bones, the bone they point at, and the direction given to <see cref="Dir"/> with its swing to the beat.
    private static readonly (string Bone, string Child, float Pitch, float Side, float PitchBob, float PitchLag, float SideBob, float SideLag)[] Limbs =
    {
        ("L_hip", "L_knee", 62, 9, 0, 0, 0, 0),
        ("L_knee", "L_ankle", -24, -9, 0, 0, 0, 0),
        ("L_ankle", "L_ball", 0, -2, 0, 0, 0, 0),
        ("R_hip", "R_knee", 48, -13, 0, 0, 0, 0),
        ("R_knee", "R_ankle", -43, -1, 0, 0, 0, 0),
        ("R_ankle", "R_ball", 4, 1, 0, 0, 0, 0),
        ("L_shoulder", "L_elbow", -15, 46, 3.5f, 0.27f, 3.5f, -0.2f),
        ("L_elbow", "L_wrist", 61, 0, 5, 0.48f, 4, 0.16f),
        ("L_wrist", "L_middle_1", 41, 1, 4.5f, 0.53f, 6, 0.24f),
    };

    private static bool _on = true;

    // Every clip made so far, with the frames it plays while floating and while not.
    private static readonly List<(HdGun.Anim Anim, Frames Float, Frames Ready)> _made = new();

    private readonly record struct Frames(float[] Data, int Keys, float Tick, float Duration);

    public static bool On => _on;

    public static bool Made
    {
        get
        {
            lock (_made)
            {
                return _made.Count > 0;
            }
        }
    }

    /// <summary>
    /// Switches every clip made so far between the float and the ready pose it was made from.
    /// </summary>
    public static void Set(bool on)
    {
        // The flag and every clip change under one lock, so a clip added during Set ends up in the
        // same state as the others.
        lock (_made)
        {
            _on = on;
            foreach ((HdGun.Anim anim, Frames floating, Frames ready) in _made)
            {
                Use(anim, on ? floating : ready);
            }
        }
    }

    private static void Use(HdGun.Anim anim, Frames frames)
    {
        anim.Frames = frames.Data;
        anim.Keys = frames.Keys;
        anim.Tick = frames.Tick;
        anim.Duration = frames.Duration;
    }

    /// <summary>
    /// Both legs use the same pair of step clips.
    /// </summary>
    public static string? Make(NativeBody body, string ready, string legsA, string legsB) =>
        Make(body, ready, legsA, legsB, legsA, legsB);

    /// <summary>
    /// Adds the float clip to a body and returns its name, or null if the body lacks the clips or bones it needs.
    /// </summary>
    public static string? Make(NativeBody body, string ready, string leftA, string leftB, string rightA, string rightB)
    {
        HdGun g = body.Data;
        // A body that already has the clip is not built again, and nothing is added to the list a
        // second time.
        if (body.Clip(Clip) != null)
        {
            return Clip;
        }
        // Keys are written as 7 floats a bone: the rotation's x, y, z, w and then the translation.
        if (g.KeyStride != 7
            || body.Clip(ready) is not { } stand
            || body.Clip(leftA) is not { } leftStepA
            || body.Clip(leftB) is not { } leftStepB
            || body.Clip(rightA) is not { } rightStepA
            || body.Clip(rightB) is not { } rightStepB
            || stand.Duration <= 0)
        {
            return null;
        }

        int root = body.Bone("Skeleton_Root");
        int spine = body.Bone("Spine_1");
        int neck = body.Bone("Neck_1");
        int leftHip = body.Bone("L_hip");
        int rightHip = body.Bone("R_hip");
        int leftKnee = body.Bone("L_knee");
        int rightKnee = body.Bone("R_knee");
        int leftAnkle = body.Bone("L_ankle");
        int rightAnkle = body.Bone("R_ankle");
        if (Math.Min(Math.Min(Math.Min(root, spine), Math.Min(neck, leftHip)),
                Math.Min(Math.Min(rightHip, leftKnee), Math.Min(rightKnee, Math.Min(leftAnkle, rightAnkle)))) < 0)
        {
            return null;
        }
        // The head is optional. Limbs and clavicles whose bone or child is missing are skipped.
        int head = body.Bone("Head_1");

        var limbs = new List<(int Bone, int Child, int Index)>();
        for (int i = 0; i < Limbs.Length; i++)
        {
            int bone = body.Bone(Limbs[i].Bone);
            if (bone < 0)
            {
                continue;
            }
            int child = body.Bone(Limbs[i].Child);
            if (child >= 0)
            {
                limbs.Add((bone, child, i));
            }
        }

        // Which leg each bone belongs to: 1 for the left, 2 for the right, 0 for the rest of the body.
        int count = g.BoneCount;
        int[] legOf = new int[count];
        legOf[leftHip] = 1;
        legOf[rightHip] = 2;
        // Relies on the order listing parents before children, so a bone's leg is known before its
        // children are reached.
        foreach (int bone in g.Order)
        {
            if (g.Parent[bone] >= 0 && legOf[g.Parent[bone]] > 0)
            {
                legOf[bone] = legOf[g.Parent[bone]];
            }
        }

        const float tick = 1f / 30;
        // 2 s at 30 per second gives 61 keys, ending at t = 2.0. Every wave here has a whole
        // number of periods in 2 s, so the last key's procedural terms match the first's.
        int frames = (int)MathF.Round(Length / tick) + 1;
        float[] data = new float[frames * count * 7];
        var rot = new Quaternion[count];
        var trans = new Vector3[count];
        var world = new Matrix4[count];
        // Every distance in the constants is divided by the body's scale. With a scale of 2, Bob
        // becomes 0.015.
        float scale = 1f / body.Scale;
        Matrix4? leftFoot = null, rightFoot = null;

        for (int frame = 0; frame < frames; frame++)
        {
            float t = frame * tick;
            // A positive lag delays the wave. With a lag of 0.25 it peaks at t = 0.5 rather than
            // 0.25.
            float Behind(float lag) => MathF.Sin(MathHelper.TwoPi * (t / Cycle - lag));
            float beat = MathF.Sin(MathHelper.TwoPi * t / Cycle);
            float sway = MathF.Sin(MathHelper.TwoPi * t / Length);

            for (int bone = 0; bone < count; bone++)
            {
                if (legOf[bone] > 0)
                {
                    // Both step clips are sampled at time 0 only, so the legs don't follow t until
                    // the IK below.
                    g.Sample(legOf[bone] == 1 ? leftStepA : rightStepA, 0, bone, out Quaternion rotA, out Vector3 transA);
                    g.Sample(legOf[bone] == 1 ? leftStepB : rightStepB, 0, bone, out Quaternion rotB, out Vector3 transB);
                    rot[bone] = Quaternion.Slerp(rotA, rotB, 0.5f);
                    trans[bone] = Vector3.Lerp(transA, transB, 0.5f);
                }
                else
                {
                    // Wraps the ready clip. Its duration was checked to be above zero, so the
                    // modulo can't give NaN.
                    g.Sample(stand, t % stand.Duration, bone, out rot[bone], out trans[bone]);
                }
            }
            Build(g, rot, trans, world);

            Turn(g, root, Matrix4.CreateRotationX(Rad(PelvisPitch)) * Matrix4.CreateRotationZ(Rad(PelvisRoll)) * Matrix4.CreateRotationY(Rad(PelvisYaw)), rot, trans, world);
            float lean = Lean + LeanBob * Behind(LeanLag);
            Turn(g, spine, Matrix4.CreateRotationX(Rad(lean)) * Matrix4.CreateRotationZ(Rad(SpineRoll + Roll * sway)), rot, trans, world);
            Turn(g, neck, Matrix4.CreateRotationX(Rad(NeckJut + NeckBob * Behind(NeckLag))), rot, trans, world);
            if (head >= 0)
            {
                // Sets the head's forward to a fixed pitch, whatever the neck left it at.
                Vector3 forward = Vector3.TransformVector(Vector3.UnitZ, world[head].ClearTranslation().ClearScale());
                Turn(g, head, Matrix4.CreateRotationX(Rad(HeadPitch) - MathF.Atan2(-forward.Y, forward.Z)), rot, trans, world);
            }

            foreach ((string name, string childName, float pitch, float sideAngle, float outX) in Clavicles)
            {
                int from = body.Bone(name);
                int to = body.Bone(childName);
                if (from >= 0 && to >= 0)
                {
                    // Read each frame, because the turns above have moved the child.
                    TurnOnto(g, from, world[to].ExtractTranslation() - world[from].ExtractTranslation(), Across(pitch, sideAngle, outX), rot, trans, world);
                }
            }

            foreach ((int bone, int child, int index) in limbs)
            {
                var limb = Limbs[index];
                float pitch = limb.Pitch + limb.PitchBob * Behind(limb.PitchLag);
                float sideAngle = limb.Side + limb.SideBob * Behind(limb.SideLag);
                TurnOnto(g, bone, world[child].ExtractTranslation() - world[bone].ExtractTranslation(), Dir(pitch, sideAngle), rot, trans, world);
            }

            // The feet are held where the first frame put them.
            leftFoot ??= world[leftAnkle];
            rightFoot ??= world[rightAnkle];

            // Drop is subtracted, so -0.05 lifts the root. At the top of a beat the rise is 0.03 +
            // 0.05 = 0.08 before scaling.
            Move(g, root, new Vector3(Drift * sway, Bob * beat - Drop, 0) * scale, rot, trans, world);

            // Maps the wave from -1..1 to 0..1. The left lift runs from 0.03 to 0.115, and the
            // right one is 0.012 only while the left is down.
            float front = 0.5f * (1 + Behind(-FrontLead));
            Vector3 leftLift = new Vector3(0, FrontBase + FrontLift * front, FootSwing * Behind(FrontSwingLag)) * scale;
            Vector3 rightLift = new Vector3(0, BackLift * (1 - front), FootSwing * Behind(BackSwingLag)) * scale;
            Pin(g, leftHip, leftKnee, leftAnkle, leftFoot.Value * Matrix4.CreateTranslation(leftLift), rot, trans, world);
            Pin(g, rightHip, rightKnee, rightAnkle, rightFoot.Value * Matrix4.CreateTranslation(rightLift), rot, trans, world);

            // Pin has just overwritten the ankle rotation with the pinned one, so the toe and roll
            // sway must come after it.
            Turn(g, leftAnkle, Matrix4.CreateRotationX(Rad(ToesL * Behind(ToesLLag))) * Matrix4.CreateRotationZ(Rad(FootRollL * Behind(FootRollLLag))), rot, trans, world);
            Turn(g, rightAnkle, Matrix4.CreateRotationX(Rad(ToesR * Behind(ToesRLag))) * Matrix4.CreateRotationZ(Rad(FootRollR * Behind(FootRollRLag))), rot, trans, world);

            for (int bone = 0; bone < count; bone++)
            {
                int at = (frame * count + bone) * 7;
                data[at] = rot[bone].X;
                data[at + 1] = rot[bone].Y;
                data[at + 2] = rot[bone].Z;
                data[at + 3] = rot[bone].W;
                data[at + 4] = trans[bone].X;
                data[at + 5] = trans[bone].Y;
                data[at + 6] = trans[bone].Z;
            }
        }

        var anim = new HdGun.Anim
        {
            Name = Clip,
            Keys = frames,
            Tick = tick,
            Duration = (frames - 1) * tick,
            Frames = data,
        };

        // Lowers or raises the float so that its lowest point meets the ready pose's.
        float standLow = float.MaxValue;
        float floatLow = float.MaxValue;
        // The minima are taken over every second ready key and every third float key only.
        for (int key = 0; key < stand.Keys; key += 2)
        {
            standLow = Math.Min(standLow, Lowest(body, stand, key * stand.Tick));
        }
        for (int key = 0; key < frames; key += 3)
        {
            floatLow = Math.Min(floatLow, Lowest(body, anim, key * tick));
        }
        // Stays at the maximum when there are no vertices, and then no shift is made.
        if (floatLow < float.MaxValue && standLow < float.MaxValue)
        {
            // The world-up offset is carried into the root's local frame through its ancestors'
            // first-frame rotation, and the same shift goes into every key.
            Vector3 shift = Vector3.TransformVector(Vector3.UnitY * (standLow - floatLow), ParentRotation(g, anim, root).Inverted());
            for (int key = 0; key < frames; key++)
            {
                int at = (key * count + root) * 7;
                data[at + 4] += shift.X;
                data[at + 5] += shift.Y;
                data[at + 6] += shift.Z;
            }
        }

        g.Anims[Clip] = anim;
        var floating = new Frames(data, frames, tick, anim.Duration);
        // Keeps the ready clip's own arrays, which Use swaps in while the float is off.
        var readyFrames = new Frames(stand.Frames, stand.Keys, stand.Tick, stand.Duration);
        lock (_made)
        {
            _made.Add((anim, floating, readyFrames));
            // A clip made while the float is off starts on the ready pose, as Set would have left
            // it.
            if (!_on)
            {
                Use(anim, readyFrames);
            }
        }
        return Clip;
    }

    private static float Rad(float deg) => MathHelper.DegreesToRadians(deg);

    /// <summary>
    /// A downward direction tilted forwards by <paramref name="pitch"/> and to the side by <paramref name="side"/>,
    /// both in degrees.
    /// </summary>
    private static Vector3 Dir(float pitch, float side)
    {
        float p = Rad(pitch), s = Rad(side);
        // Always unit length. Pitch 0 and side 0 give straight down; pitch 90 and side 0 give +Z.
        return new(MathF.Sin(s), -MathF.Cos(s) * MathF.Cos(p), MathF.Cos(s) * MathF.Sin(p));
    }

    /// <summary>
    /// A sideways direction, going out along X by <paramref name="outX"/>, tilted down by <paramref name="pitch"/>
    /// and forwards by <paramref name="side"/>, both in degrees.
    /// </summary>
    private static Vector3 Across(float pitch, float side, float outX) =>
        new Vector3(outX, -MathF.Tan(Rad(pitch)), MathF.Tan(Rad(side))).Normalized();

    /// <summary>
    /// The world-space transforms of every bone for a given set of local poses, each bone's rotation and translation
    /// accumulated down its parent.
    /// </summary>
    private static void Build(HdGun g, Quaternion[] rot, Vector3[] trans, Matrix4[] world)
    {
        foreach (int bone in g.Order)
        {
            Matrix4 local = Matrix4.CreateFromQuaternion(rot[bone]) * Matrix4.CreateTranslation(trans[bone]);
            world[bone] = g.Parent[bone] >= 0 ? local * world[g.Parent[bone]] : local;
        }
    }

    /// <summary>
    /// The world rotation of a bone's parent, with its translation and scale cleared.
    /// </summary>
    private static Matrix4 ParentWorldRotation(HdGun g, int bone, Matrix4[] world) =>
        g.Parent[bone] < 0
            ? Matrix4.Identity
            : world[g.Parent[bone]].ClearTranslation().ClearScale();

    /// <summary>
    /// Adds <paramref name="r"/>, given in the world frame, to a bone's rotation through the frame its parent
    /// carries, and builds again.
    /// </summary>
    private static void Turn(HdGun g, int bone, Matrix4 r, Quaternion[] rot, Vector3[] trans, Matrix4[] world)
    {
        Matrix4 parent = ParentWorldRotation(g, bone, world);
        // The world rotation is local times parent, so the new world rotation is the old one
        // followed by r about world axes. The bone's translation is untouched.
        Matrix4 applied = Matrix4.CreateFromQuaternion(rot[bone]) * parent * r * parent.Inverted();
        rot[bone] = applied.ExtractRotation(rowNormalise: true).Normalized();
        // Every later turn in the frame reads world positions, so they are rebuilt after each
        // change.
        Build(g, rot, trans, world);
    }

    /// <summary>
    /// Turns a bone the shortest way round so that the world vector <paramref name="from"/> points the way
    /// <paramref name="to"/> does.
    /// </summary>
    private static void TurnOnto(HdGun g, int bone, Vector3 from, Vector3 to, Quaternion[] rot, Vector3[] trans, Matrix4[] world)
    {
        if (from.LengthSquared < 1e-10f || to.LengthSquared < 1e-10f)
        {
            return;
        }
        from.Normalize();
        to.Normalize();
        Vector3 axis = Vector3.Cross(from, to);
        // The axis vanishes for parallel or opposite vectors, and the bone is left as it is.
        if (axis.LengthSquared < 1e-12f)
        {
            return;
        }
        // Rounding can push the dot product slightly past ±1, where Acos returns NaN.
        float angle = MathF.Acos(Math.Clamp(Vector3.Dot(from, to), -1, 1));
        Turn(g, bone, Matrix4.CreateFromAxisAngle(axis.Normalized(), angle), rot, trans, world);
    }

    /// <summary>
    /// Two-bone IK for a hip–knee–ankle chain: places the knee on the side it already bends to, turns the hip onto
    /// it and the knee onto the target, then gives the ankle the target's rotation. A target out of reach is clamped
    /// to the chain's length; a chain or target of no length is left as it is.
    /// </summary>
    private static void Pin(HdGun g, int hip, int knee, int end, Matrix4 target, Quaternion[] rot, Vector3[] trans, Matrix4[] world)
    {
        Vector3 a = world[hip].ExtractTranslation();
        Vector3 b = world[knee].ExtractTranslation();
        Vector3 c = world[end].ExtractTranslation();
        Vector3 t = target.ExtractTranslation();
        float la = (b - a).Length;
        float lb = (c - b).Length;
        Vector3 ab = t - a;
        float dist = ab.Length;
        if (dist < 1e-5f || la < 1e-5f || lb < 1e-5f)
        {
            return;
        }
        ab /= dist;
        // Keeps the hip–target distance inside the range a triangle with sides la and lb can span,
        // so the square root below never gets a negative argument. With la 0.4, lb 0.3 and a
        // target 0.9 away, reach becomes 0.6999 and the leg ends up almost straight.
        float reach = Math.Clamp(dist, MathF.Abs(la - lb) + 1e-4f, la + lb - 1e-4f);
        // Law of cosines: how far along the hip–target line the knee's foot point lies. With la =
        // lb = 0.4 and reach 0.4, along is 0.2 and height is about 0.346.
        float along = (la * la - lb * lb + reach * reach) / (2 * reach);
        float height = MathF.Sqrt(MathF.Max(0, la * la - along * along));
        // The part of the current hip–knee offset that is square to the hip–target line, so the
        // knee bends to the side it already bends to.
        Vector3 bend = b - a - Vector3.Dot(b - a, ab) * ab;
        if (bend.LengthSquared < 1e-10f)
        {
            // The knee lies on the line, so a side is taken square to the line and world up. If
            // the line itself is vertical, X is used.
            bend = Vector3.Cross(ab, Vector3.UnitY);
        }
        if (bend.LengthSquared < 1e-10f)
        {
            bend = Vector3.UnitX;
        }
        bend.Normalize();
        Vector3 kneeAt = a + ab * along + bend * height;

        TurnOnto(g, hip, b - a, kneeAt - a, rot, trans, world);
        // The hip turn moved the ankle, so its position is read again.
        c = world[end].ExtractTranslation();
        // Aims at the clamped reach point rather than the target itself, so an out-of-reach target
        // leaves the leg pointing at it.
        TurnOnto(g, knee, c - kneeAt, a + ab * reach - kneeAt, rot, trans, world);
        Matrix4 ankle = ParentWorldRotation(g, end, world);
        // In the row-vector order used here, local times parent world gives world. So the target's
        // world rotation times the inverse of the parent's gives the ankle's local rotation.
        rot[end] = (target.ClearTranslation().ClearScale() * ankle.Inverted())
            .ExtractRotation(rowNormalise: true).Normalized();
        Build(g, rot, trans, world);
    }

    /// <summary>
    /// Shifts a bone by a vector given in the world frame, carried through its parent's rotation into its own, and
    /// builds again. Translating by the world offset directly would be right only if every bone above this one were
    /// axis-aligned with the world, and nothing about a skeleton guarantees that.
    /// </summary>
    private static void Move(HdGun g, int bone, Vector3 delta, Quaternion[] rot, Vector3[] trans, Matrix4[] world)
    {
        trans[bone] += Vector3.TransformVector(delta, ParentWorldRotation(g, bone, world).Inverted());
        Build(g, rot, trans, world);
    }

    /// <summary>
    /// The combined rotation of every bone above <paramref name="bone"/> in the first frame of a clip.
    /// </summary>
    private static Matrix4 ParentRotation(HdGun g, HdGun.Anim anim, int bone)
    {
        Matrix4 result = Matrix4.Identity;
        // In row-vector order this builds parent times grandparent and so on up the chain. Only
        // rotations are kept, as the result turns a direction.
        for (int parent = g.Parent[bone]; parent >= 0; parent = g.Parent[parent])
        {
            g.Sample(anim, 0, parent, out Quaternion r, out Vector3 _);
            result *= Matrix4.CreateFromQuaternion(r);
        }
        return result;
    }

    /// <summary>
    /// The height of the body's lowest skinned vertex while posed at <paramref name="t"/> in a clip.
    /// </summary>
    private static float Lowest(NativeBody body, HdGun.Anim anim, float t)
    {
        body.Pose(anim, t, null, 0, 0);
        float lowest = float.MaxValue;
        float[] palette = Array.Empty<float>();
        for (int i = 0; i < body.Data.Materials.Length; i++)
        {
            HdGun.Material material = body.Data.Materials[i];
            // 16 floats a matrix. The buffer only grows, and it is reused across materials.
            if (palette.Length < material.Palette.Length * 16)
            {
                palette = new float[material.Palette.Length * 16];
            }
            body.FillPalette(i, palette);
            for (int v = 0; v < material.VertexCount; v++)
            {
                // 19 floats a vertex: the position first, bone indices at 11 and weights at 15.
                int at = v * 19;
                float x = material.Vertices[at];
                float y = material.Vertices[at + 1];
                float z = material.Vertices[at + 2];
                float height = 0;
                for (int w = 0; w < 4; w++)
                {
                    float weight = material.Vertices[at + 15 + w];
                    // Unused weight slots are skipped, so their bone indices are never read.
                    if (weight <= 0)
                    {
                        continue;
                    }
                    int m = (int)material.Vertices[at + 11 + w] * 16;
                    // The world Y of the vertex under this matrix: column 1 of a row-major matrix
                    // with its translation in the last row, blended by weight.
                    height += weight * (x * palette[m + 1] + y * palette[m + 5] + z * palette[m + 9] + palette[m + 13]);
                }
                lowest = Math.Min(lowest, height);
            }
        }
        return lowest;
    }
}
