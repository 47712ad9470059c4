using OpenTK.Mathematics;
using P = MphRead.Entities.PlayerEntity;

namespace MphRecomp.Campaign;

// The animator's pose side: blending the clip pair to rest, the lean's weighted blend, the
// arm's aim and wall pin.
public sealed partial class NativeBodyAnimator
{
    // Bind to the current pose - the body's per-bone blends: the lean mix, the fading pair, or
    // the clip alone
    public bool Pose(P? who = null)
    {
        if (cur == null)
            return false;
        // The lean mix is also used while fading out of a lean state, so the outgoing lean still
        // blends as four clips.
        if (lean != null && (curLean || (prevLean && prev != null && fade < 1)))
            PoseLean();
        else if (prev != null && fade < 1)
            body.Pose(prev, prevT, cur, t, fade);   // the pair blend
        else
            body.Pose(cur, t, null, 0, 0);          // the lone clip
        if (torsoRoot >= 0 && tcur != null && tw > 0)
            body.PoseLayer(torsoRoot, tcur, tt, tprev, tprevT, tfade, tw);
        // The head aim while an entity stands as the player
        if (who != null && aimBone >= 0)
            AimTwist(who);
        // The flourish's arm weight
        map.FlourishWeight = FlourishWeight();
        map.AfterPose?.Invoke(body, who);   // after the weights - their reads wear the final pose

        return true;
    }

    // The grapple arm: the wrist reaches from the pose toward the grapple tip, by the grapple pose's
    // weight, along the shoulder's line at the arm's full length. Returns the wrist in world space,
    // or null when there is no grapple pose or arm.
    public Vector3? GrappleArm(P p, Matrix4 model)
    {
        var pose = p.HostGrapplePose;
        if (pose <= 0)
            return null;
        var shoulder = body.Bone("L_shoulder");
        var elbow = body.Bone("L_elbow");
        var wrist = body.Bone("L_wrist");
        if (shoulder < 0 || elbow < 0 || wrist < 0)
            return null;
        var root = body.World[shoulder].ExtractTranslation();
        var bend0 = body.World[elbow].ExtractTranslation();     // the pose's own joints
        var wrist0 = body.World[wrist].ExtractTranslation();
        // Model space, measured from the shoulder. A tip on the shoulder gives no direction, so
        // the arm is left alone.
        var tip = Vector3.TransformPosition(p.HostGrapplePoseTip, model.Inverted()) - root; // the tip in model space, from the shoulder
        if (tip.LengthSquared < 1e-8f)
            return null;
        tip.Normalize();
        // Reach is upper plus lower arm length taken from the current pose, so the arm points
        // straight at full extension.
        var target = root + tip * ((bend0 - root).Length + (wrist0 - bend0).Length);   // the arm at full reach toward the tip
        var limb0 = body.World[wrist];
        // Example: a pose weight of 0.5 puts the wrist halfway between the pose's wrist and the
        // full reach.
        limb0.Row3.Xyz = Vector3.Lerp(wrist0, target, pose);
        body.PinLimb(shoulder, elbow, wrist, limb0);
        return Vector3.TransformPosition(body.World[wrist].ExtractTranslation(), model);
    }

    void PoseLean()
    {
        var n = 0;
        // The current state takes the fade factor and the previous state takes the rest. With no
        // fade, the current state gets weight 1.
        var w = prev != null && fade < 1 ? fade : 1;        // current the factor, previous the rest
        AddState(curLean, cur, t, w, ref n);
        if (w < 1)
            AddState(prevLean, prev, prevT, 1 - w, ref n);  // the cross-state ease: both states
        body.PoseMix(mixA, mixT, mixW, n);
    }

    // One state's lean blend: the clip's four-way blend inside the mix, or the single clip outside it
    void AddState(bool lean, HdGun.Anim? clip, float t, float w, ref int n)
    {
        if (!lean)
        {
            Add(clip, t, w, ref n);
            return;
        }

        for (var i = 0; i < 4; i++)
            Add(this.lean![i], this.lean[i].Duration > 0 ? t % this.lean[i].Duration : 0, leanW[i] * w, ref n);
        if (leanIdle != null)
            Add(leanIdle, leanIdle.Duration > 0 ? t % leanIdle.Duration : 0, leanW[4] * w, ref n);
    }

    void Add(HdGun.Anim? a, float t, float w, ref int n)
    {
        // Zero-weight entries are skipped, so n never goes past the ten mix slots.
        if (w <= 0)
            return;
        mixA[n] = a!;
        mixT[n] = t;
        mixW[n] = w;
        n++;
    }

    // The aim toward the entity's facing, in the frame of the wall when clung or else of the body's
    // facing
    void AimTwist(P p)
    {
        var dir = p.FacingVector;
        if (dir.LengthSquared < 1e-6f)
            return;
        dir.Normalize();
        var inward = WallFacing ?? new Vector3(p.Field70, 0, p.Field74);
        inward.Y = 0;
        if (inward.LengthSquared < 1e-6f)
            return;
        inward.Normalize();
        var right = Vector3.Cross(Vector3.UnitY, inward);
        // The facing in the wall's or the body's frame: x to the right, y up, z inward.
        var spin = new Vector3(Vector3.Dot(dir, right), dir.Y, Vector3.Dot(dir, inward));
        AimAndPin(body, map, spin, WallFacing != null, wallTwist, aimBone, (pinShoulder, pinElbow, pinEnd));
    }

    // The aim turn, and on the wall the arm's end held where the pose put it before the turn.
    public static void AimAndPin(NativeBody body, BodyClips map, Vector3 d, bool onWall, float wall,
        int aimBone, (int Shoulder, int Elbow, int End) pin)
    {
        var can = onWall && pin.Shoulder >= 0 && pin.Elbow >= 0 && pin.End >= 0;
        // The end is recorded before the turn so the pin can put it back where the pose had it.
        var end0 = can ? body.World[pin.End] : default;
        body.Turn(aimBone, AimTurn(d, onWall, wall, map));
        if (can)
            body.PinLimb(pin.Shoulder, pin.Elbow, pin.End, end0); // the wrist holds its spot on the wall
    }

    // The three bones the arm pins to the wall over, or -1 each when the map names none
    public static (int Shoulder, int Elbow, int End) PinBones(NativeBody body, BodyClips map)
        => map.WallPin is { Item1: { } s, Item2: { } e, Item3: { } h }
            ? (body.Bone(s), body.Bone(e), body.Bone(h)) : (-1, -1, -1);

    // The aim's rotation: the yaw about the y axis then the lift about the yawed horizontal axis
    public static Matrix4 AimTurn(Vector3 d, bool onWall, float wall, BodyClips map)
    {
        var neutral = onWall ? MathF.PI : 0;                // the arm's weapon facing is flipped into the wall
        var yaw = 0f;
        if (onWall && wall > 0 && d.X * d.X + d.Z * d.Z > 1e-6f)
        {
            var delta = MathF.Atan2(d.X, d.Z) - neutral;
            // Wraps the difference into [-π, π] so the clamp acts on the shorter way round.
            delta = MathF.Atan2(MathF.Sin(delta), MathF.Cos(delta));
            yaw = Math.Clamp(delta, -map.WallYawLimit, map.WallYawLimit) * wall; // clamped, ease-blended
        }

        var len = d.Length;
        var s = Math.Clamp(len > 0 ? d.Y / len : 0, -map.AimPitchSin, map.AimPitchSin);
        // Equivalent to asin(s). Since s is clamped, the lift never exceeds the map's pitch limit.
        var pitch = MathF.Atan2(s, MathF.Sqrt(1 - s * s)); // the lift's angle, in its clamp window
        var a = neutral + yaw;
        var axis = Vector3.Cross(new(MathF.Sin(a), 0, MathF.Cos(a)), Vector3.UnitY);
        // Yaw about Y first, then the lift about the yawed horizontal axis.
        return Matrix4.CreateRotationY(yaw) * Matrix4.CreateFromAxisAngle(axis, pitch);
    }
}
