/*
 * Builds the animation setup for a Dark Samus body and registers it when the module loads. The
 * body's clips pick the variant: an upper-case ready clip gives the Echoes mapping, and a
 * lower-case one gives the Corruption mapping. Each mapping sends player states to looping base
 * clips and torso overlays, then adds shared leg and trail settings. If a cannon clip exists, a
 * Hold is recorded from its first frame. After each pose, the Hold bends the right arm toward the
 * stored aim, pitched by the player's vertical facing and faded against the flourish.
 */
using System;
using System.Runtime.CompilerServices;
using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

public static class DarkSamusBody
{
    public const float Sink = 0.03f;
    private const float EchoesLift = -0.03f;
    private const float CorruptionLift = -0.0069999993f;

    private const string Uncurl = "A_outofBoostBall_toChargeReady_dark_samus";
    private const float UncurlFade = 0.35f;

    /// <summary>
    /// Trail colour as 0–1 channels, so (90, 200, 255) becomes about (0.35, 0.78, 1.0).
    /// </summary>
    public static readonly Vector3 Trail = new Vector3(90f, 200f, 255f) / 255f;

    // -- which palette this is, and what that palette needs -------------------

    [ModuleInitializer]
    internal static void Init() => BodyClips.Register(For);

    /// <summary>
    /// Returns null for a body that has neither ready clip, so other registered factories can claim
    /// it.
    /// </summary>
    private static BodyClips? For(NativeBody body)
    {
        if (body.Clip("B_ready_dark_samus") != null) return Echoes(body);
        if (body.Clip("b_ready_dark_samus") != null) return Corruption(body);
        return null;
    }

    /// <summary>
    /// Adds the legs-only states, then sets the trail. When the variant plays its own uncurl clip,
    /// Unmorph is left out of SuitLegs.
    /// </summary>
    private static void Vanilla(BodyClips m, bool ownUnmorph)
    {
        m.SuitLegs.Add(PlayerAnimation.Flourish);
        if (!ownUnmorph) m.SuitLegs.Add(PlayerAnimation.Unmorph);
        m.SuitLegs.UnionWith(new[] {
            PlayerAnimation.Pivot, PlayerAnimation.RunForward,
            PlayerAnimation.RunBackward, PlayerAnimation.RunLeft,
            PlayerAnimation.RunRight,
        });
        m.Trail = Trail;
    }

    // -- Echoes ----------------------------------------------------------------

    private static BodyClips Echoes(NativeBody body)
    {
        // FlourishSet is prepared against the same ready clip and Spine_1 root that the torso
        // overlays use below.
        var m = new BodyClips {
            Idle = "B_ready_dark_samus",
            Lift = EchoesLift,
            FlourishSet = BodyFlourish.Prepare(body, BodyFlourish.Echoes, "B_ready_dark_samus", "Spine_1"),
        };
        foreach (var c in new[] {
            PlayerAnimation.Spawn, PlayerAnimation.Morph,
            PlayerAnimation.Idle, PlayerAnimation.Crouch,
            PlayerAnimation.Flourish, PlayerAnimation.Unmorph,
            PlayerAnimation.Pivot, PlayerAnimation.Jump,
            PlayerAnimation.Fall, PlayerAnimation.Land
        })
        {
            // One looping ready clip covers every listed state, including Unmorph until an uncurl
            // clip replaces it.
            m.Set(c, "B_ready_dark_samus", loop: true);
        }
        var uncurl = body.Clip(Uncurl) != null;
        // The uncurl clip is used only when the body has it. Echoes then passes true to Vanilla,
        // so Unmorph stays out of SuitLegs.
        if (uncurl)
        {
            m.Set(PlayerAnimation.Unmorph, Uncurl);
            m.Fit.Add(PlayerAnimation.Unmorph);
            m.FadeOut[Uncurl] = UncurlFade;
        }
        m.Set(PlayerAnimation.WalkForward, "B_glideForward_dark_samus", loop: true);
        m.Set(PlayerAnimation.WalkBackward, "B_glideBackwards_dark_samus", loop: true);
        m.Set(PlayerAnimation.WalkLeft, "B_glideLeft_dark_samus", loop: true);
        m.Set(PlayerAnimation.WalkRight, "B_glideRight_dark_samus", loop: true);
        m.Lean = ("B_glideForward_dark_samus", "B_glideBackwards_dark_samus",
                  "B_glideLeft_dark_samus",    "B_glideRight_dark_samus");
        // Running reuses the glide clips, so walk and run look the same for this variant.
        m.Set(PlayerAnimation.RunForward, "B_glideForward_dark_samus", loop: true);
        m.Set(PlayerAnimation.RunBackward, "B_glideBackwards_dark_samus", loop: true);
        m.Set(PlayerAnimation.RunLeft, "B_glideLeft_dark_samus", loop: true);
        m.Set(PlayerAnimation.RunRight, "B_glideRight_dark_samus", loop: true);
        m.TorsoRoot = "Spine_1";
        m.SetTorso(PlayerAnimation.Missile, "A_MissileBarrage_dark_samus");
        m.SetTorso(PlayerAnimation.Charge, "A_BoostBall_ChargeReady_dark_samus", true);
        m.SetTorso(PlayerAnimation.ChargeShot, "A_BoostBall_ChargeShot_dark_samus");
        m.SetTorso(PlayerAnimation.DamageFront, "R_heavyHitF_dark_samus");
        m.SetTorso(PlayerAnimation.DamageBack, "R_heavyHitB_dark_samus");
        m.SetTorso(PlayerAnimation.DamageRight, "R_heavytHitR_dark_samus");
        m.SetTorso(PlayerAnimation.DamageLeft, "R_heavyHitL_dark_samus");
        var hold = HoldOf(body);
        // The lambda reads m.FlourishWeight on each call, not once here. A full flourish (weight
        // 1) gives a hold weight of 0, and Apply returns at once.
        if (hold != null) m.AfterPose = (b, who) => hold.Apply(b, who, 1f - m.FlourishWeight);
        Vanilla(m, uncurl);
        return m;
    }

    // -- Corruption ------------------------------------------------------------

    private static BodyClips Corruption(NativeBody body)
    {
        // Make either returns a clip key or null. On null the plain ready clip is used as the idle
        // and base loop.
        var floatK = DarkSamusFloat.Make(body, "b_ready_dark_samus",
            "b_float_right_c_dark_samus", "b_float_right_c_dark_samus",
            "b_float_forward_c_dark_samus", "b_float_forward_c_dark_samus")
            ?? "b_ready_dark_samus";
        var m = new BodyClips {
            Idle = floatK,
            Lift = CorruptionLift,
            FlourishSet = BodyFlourish.Prepare(body, BodyFlourish.Corruption, floatK, "Spine_1"),
        };
        // Pivot and the Run states get no base clip here, unlike Echoes.
        foreach (var c in new[] {
            PlayerAnimation.Spawn, PlayerAnimation.Morph,
            PlayerAnimation.Idle, PlayerAnimation.Crouch,
            PlayerAnimation.Flourish, PlayerAnimation.Unmorph,
            PlayerAnimation.Jump, PlayerAnimation.Fall,
            PlayerAnimation.Land
        })
        {
            m.Set(c, floatK, loop: true);
        }
        m.Set(PlayerAnimation.WalkForward, "b_float_forward_c_dark_samus", loop: true);
        m.Set(PlayerAnimation.WalkBackward, "b_float_back_c_dark_samus", loop: true);
        m.Set(PlayerAnimation.WalkLeft, "b_float_left_c_dark_samus", loop: true);
        m.Set(PlayerAnimation.WalkRight, "b_float_right_c_dark_samus", loop: true);
        m.Lean = ("b_float_forward_c_dark_samus", "b_float_back_c_dark_samus",
                  "b_float_left_c_dark_samus", "b_float_right_c_dark_samus");
        m.TorsoRoot = "Spine_1";
        m.SetTorso(PlayerAnimation.Missile, "a_mega_blaster_c_dark_samus");
        m.SetTorso(PlayerAnimation.Charge, "a_mega_blaster_c_steady_dark_samus", true);
        m.SetTorso(PlayerAnimation.ChargeShot, "a_mega_blaster_c_dark_samus");
        m.SetTorso(PlayerAnimation.DamageFront, "r_heavy_hit_dark_samus");
        m.SetTorso(PlayerAnimation.DamageBack, "r_heavy_hit_dark_samus");
        m.SetTorso(PlayerAnimation.DamageRight, "r_hit_right_dark_samus");
        m.SetTorso(PlayerAnimation.DamageLeft, "r_hit_left_dark_samus");
        var hold = HoldOf(body);
        if (hold != null) m.AfterPose = (b, who) => hold.Apply(b, who, 1f - m.FlourishWeight);
        // Corruption has no uncurl clip, so Unmorph is always added to SuitLegs.
        Vanilla(m, false);
        return m;
    }

    // -- the cannon, and the arm that holds it ---------------------------------

    public static string TipOf(NativeBody body)
        => body.Bone("GUN_Particle_LCTR") >= 0 ? "GUN_Particle_LCTR" : "Gun_LCTR";

    /// <summary>
    /// Tries the Echoes missile clip first, then the Corruption steady clip, each sampled at time
    /// 0. Returns null if neither clip exists or For fails.
    /// </summary>
    public static Hold? HoldOf(NativeBody body)
        => body.Clip("A_MissileBarrage_dark_samus") != null
            ? Hold.For(body, "A_MissileBarrage_dark_samus", 0f, TipOf(body))
            : body.Clip("a_mega_blaster_c_steady_dark_samus") != null
                ? Hold.For(body, "a_mega_blaster_c_steady_dark_samus", 0f, TipOf(body))
                : null;

    /// <summary>
    /// Stores a right-arm pose, captured once from a cannon clip, that can be laid over any later
    /// pose. Locals are held in row-vector form: child world = local × parent world.
    /// </summary>
    public sealed class Hold
    {
        /// <summary>
        /// A bone index of -1 marks the wrist as absent. Shoulder and elbow are always valid once
        /// built.
        /// </summary>
        private readonly int _shoulder, _elbow, _wrist;
        private readonly Matrix4 _shoulderRot;
        private readonly Matrix4 _elbowLocal;
        private readonly Matrix4 _wristLocal;

        /// <summary>
        /// Angle between the elbow-to-tip direction and +Z. For example (0,0,1) gives 0 and (1,0,0)
        /// gives 90.
        /// </summary>
        public readonly float OffDegrees;

        private Hold(int shoulder, int elbow, int wrist, Matrix4 shoulderRot,
            Matrix4 elbowLocal, Matrix4 wristLocal, float off)
        {
            (_shoulder, _elbow, _wrist) = (shoulder, elbow, wrist);
            (_shoulderRot, _elbowLocal, _wristLocal, OffDegrees) = (shoulderRot, elbowLocal, wristLocal, off);
        }

        public static Hold? For(NativeBody body, string clip, float t, string tip)
        {
            var shoulder = body.Bone("R_shoulder");
            var elbow = body.Bone("R_elbow");
            var wrist = body.Bone("R_wrist");
            var gun = body.Bone(tip);
            // The shoulder, elbow and tip bones and an HdGun.Anim clip are required. The wrist is
            // optional.
            if (shoulder < 0 || elbow < 0 || gun < 0 || body.Clip(clip) is not HdGun.Anim anim) return null;
            // The reads below come from body.World after it is posed at time t.
            body.Pose(anim, t);
            var rot = body.World[shoulder].ClearTranslation();
            var elbowLocal = body.World[elbow] * body.World[shoulder].Inverted();
            var wristLocal = wrist >= 0 ? body.World[wrist] * body.World[elbow].Inverted() : Matrix4.Identity;
            var dir = body.World[gun].Row3.Xyz - body.World[elbow].Row3.Xyz;
            // A tip sitting on the elbow gives no usable direction, so no hold is made.
            if (dir.LengthSquared < 1e-10f) return null;
            dir.Normalize();
            var off = MathHelper.RadiansToDegrees(MathF.Acos(Math.Clamp(dir.Z, -1f, 1f)));
            // The stored shoulder rotation includes the turn that carries the recorded gun
            // direction onto +Z.
            return new Hold(shoulder, elbow, wrist, rot * Turn(dir, Vector3.UnitZ), elbowLocal, wristLocal, off);
        }

        public void Apply(NativeBody body, PlayerEntity who) => Apply(body, who, 1f);

        // While the body leaves ball form the hold fades in over the second half of the clip.
        public void Apply(NativeBody body, PlayerEntity? who, float release)
        {
            var a = release;
            if (who != null && (sbyte)who.HostBipedModel1.AnimInfo.Index[0] == (sbyte)PlayerAnimation.Unmorph)
            {
                var info = who.HostBipedModel1.AnimInfo;
                // Example: frame 30 of 40 gives prog 0.75 and a factor of 0.5. The first half of
                // the clip gives 0. A zero frame count counts as finished.
                var prog = info.FrameCount[0] > 0 ? (float)info.Frame[0] / info.FrameCount[0] : 1f;
                a *= Math.Clamp(2f * prog - 1f, 0f, 1f);
            }
            Apply(body, aimY: who?.FacingVector.Y ?? 0f, weight: a);
        }

        public void Apply(NativeBody body, float aimY, float weight = 1f)
        {
            // At zero weight the current pose is left exactly as it is.
            if (weight <= 0f) return;
            var shoulderRot = _shoulderRot * Pitch(aimY);
            var elbowLocal = _elbowLocal;
            var wristLocal = _wristLocal;
            // Partial weight blends each joint from the live pose toward the hold.
            if (weight < 1f)
            {
                shoulderRot = Mix(body.World[_shoulder].ClearTranslation(), shoulderRot, weight);
                elbowLocal = Mix(body.World[_elbow] * body.World[_shoulder].Inverted(), elbowLocal, weight);
                if (_wrist >= 0) wristLocal = Mix(body.World[_wrist] * body.World[_elbow].Inverted(), wristLocal, weight);
            }
            // Only rotation is replaced. The shoulder keeps its current world position.
            shoulderRot.Row3 = body.World[_shoulder].Row3;
            body.SetWorld(_shoulder, shoulderRot);
            // This must follow SetWorld on the shoulder, so the elbow is rebuilt under the new
            // shoulder. The wrist then follows the new elbow.
            body.SetWorld(_elbow, elbowLocal * body.World[_shoulder]);
            if (_wrist >= 0) body.SetWorld(_wrist, wristLocal * body.World[_elbow]);
        }

        private static Matrix4 Mix(Matrix4 from, Matrix4 to, float w)
        {
            // Rotations are slerped after row normalisation, and translations are lerped on their
            // own.
            var m = Matrix4.CreateFromQuaternion(Quaternion.Slerp(from.ExtractRotation(true), to.ExtractRotation(true), w));
            m.Row3 = new Vector4(Vector3.Lerp(from.Row3.Xyz, to.Row3.Xyz, w), 1f);
            return m;
        }

        public static Vector3 Aim(NativeBody body, string tip)
        {
            // Measures from the elbow, not the shoulder. A zero-length vector is returned
            // unnormalised.
            var shoulder = body.World[body.Bone("R_elbow")].Row3.Xyz;
            var g = body.World[body.Bone(tip)].Row3.Xyz - shoulder;
            return g.LengthSquared > 0f ? g.Normalized() : g;
        }

        // Pitch about X from the facing's vertical component, capped at about 45 degrees.
        public static Matrix4 Pitch(float y)
        {
            var sin = y;
            var cos = MathF.Sqrt(MathF.Max(0f, 1f - y * y));
            // The limit is close to sin 45°. Example: y = 0.5 gives cos ≈ 0.866, while y = 0.9
            // clamps both sin and cos to 0.70703125.
            if (MathF.Abs(y) > 0.70703125f)
            {
                cos = 0.70703125f;
                sin = y <= 0f ? -0.70703125f : 0.70703125f;
            }
            var m = Matrix4.Identity;
            m.Row1 = new Vector4(0f, cos, -sin, 0f);
            m.Row2 = new Vector4(0f, sin, cos, 0f);
            return m;
        }

        // The rotation that turns one unit direction onto another.
        public static Matrix4 Turn(Vector3 from, Vector3 to)
        {
            var axis = Vector3.Cross(from, to);
            // For unit inputs the cross product's length is the sine of the angle between them.
            var sin = axis.Length;
            var cos = Vector3.Dot(from, to);
            // Near-parallel inputs give the identity.
            if (sin < 1e-6f) return Matrix4.Identity;
            axis /= sin;
            var k = 1f - cos;
            var x = axis.X;
            var y = axis.Y;
            var z = axis.Z;
            // Builds an axis-angle rotation matrix from the normalised axis, cos and k = 1 − cos.
            return new Matrix4(
                cos + k * x * x, k * x * y + sin * z, k * x * z - sin * y, 0f,
                k * x * y - sin * z, cos + k * y * y, k * y * z + sin * x, 0f,
                k * x * z + sin * y, k * y * z - sin * x, cos + k * z * z, 0f,
                0f, 0f, 0f, 1f);
        }
    }
}
