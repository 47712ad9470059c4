using OpenTK.Mathematics;
using EA = MphRead.Entities.PlayerAnimation;
using P = MphRead.Entities.PlayerEntity;

namespace MphRecomp.Campaign;

// The native biped's animation over one clip per state. Samus does not
// own her clips, so the choice is made by the game's own transition test (HdPlayerAnimInfos) -
// this only picks a lane and steps the clip. No per-clip code, so any set scores.
public sealed partial class NativeBodyAnimator
{
    /// <summary>
    /// Crossfade length in seconds. Each fade here (clips, upper lane, wall twist) moves by dt /
    /// FadeTime per step, so at 0.12 it runs from 0 to 1 in 0.12 s whatever the step size.
    /// </summary>
    public const float FadeTime = 0.12f;
    readonly NativeBody body;
    readonly BodyClips map;
    public NativeBody Body => body;
    public string Playing => cur?.Name ?? "";
    /// <summary>
    /// Empty once the upper lane has fully eased out, even while tcur still names a clip.
    /// </summary>
    public string PlayingTorso => tw > 0 ? tcur?.Name ?? "" : "";
    public float Time => t;   // the moving clip's time
    // The wall's inward direction while clung or still leaving the wall, else null.
    public Vector3? WallFacing => clung || outLeft > 0 ? wallInto : null;
    string key = "";
    HdGun.Anim? cur, prev;
    float t, prevT, fade, fadeTime = FadeTime;
    bool clung;
    float outLeft;
    Vector3 wallInto;           // into the wall - the pose turns the frame toward this
    Vector3? lastPos;           // last step's - the travel clip's ground speed is measured
    // The two spine lanes - the body root is the game's model transform:
    // the hips, upper body and flourishes animate it; the lower body turns the model, not the hips.
    readonly int torsoRoot;
    readonly int aimBone;
    readonly int pinShoulder, pinElbow, pinEnd;
    // The turn and pitch applied to the arm while clung, and the arm's wiring for it: the shoulder
    // joint, the elbow, and the end whose position is held to the wall.
    float wallTwist;            // eases the pin and the turn in and out between clip changes
    HdGun.Anim? tcur, tprev;
    float tt, tprevT, tfade, tw;
    bool tloop;
    int tframe;
    /// <summary>
    /// Starts outside any real state so the first state seen is never taken as a restart.
    /// </summary>
    EA tstate = (EA)(-1);
    // The game's four-direction lean (PlayerEntity.HostLean) drives a blend toward the clip for the direction you walk.
    readonly HdGun.Anim[]? lean;
    readonly HdGun.Anim? leanIdle;
    bool curLean, prevLean;
    const string LeanKey = "lean";
    Vector2 leanDir = Vector2.UnitY;
    readonly float[] leanW = new float[5];
    /// <summary>
    /// Up to five entries per state (four lean clips plus the idle), for the current and the
    /// previous state during a cross-state fade.
    /// </summary>
    readonly HdGun.Anim[] mixA = new HdGun.Anim[5 + 5]; // the current and previous state's lean mixes
    readonly float[] mixT = new float[10], mixW = new float[10];
    string? flourish;                       // the set's flourish still playing
    string? lastFlourish;                   // the last flourish started - the arms hold from here
    bool idleFlourished;                    // the idle flourish has played out during this rest
    int playNow = BodyFlourish.PlayNow;
    const float FlourishEase = 0.25f;       // the ramp in and out against the clip
    const float FlourishFade = 0.3f;        // the flourish's fade out
    const float LeanTime = 0.1f;            // the lean easing time

    public NativeBodyAnimator(NativeBody body, BodyClips map)
    {
        this.body = body;
        this.map = map;
        torsoRoot = map.TorsoRoot.Length > 0 ? body.Bone(map.TorsoRoot) : -1;
        aimBone = map.AimBone.Length > 0 ? body.Bone(map.AimBone) : -1;
        (pinShoulder, pinElbow, pinEnd) = PinBones(body, map);
        if (map.Lean is { Item1: { } a, Item2: { } b, Item3: { } c, Item4: { } d }
            && body.Clip(a) is { } ca && body.Clip(b) is { } cb && body.Clip(c) is { } cc && body.Clip(d) is { } cd)
        {
            lean = [ca, cb, cc, cd];
            leanIdle = body.Clip(map.Idle);
        }
    }

    // Steps toward what the entity says, the run as a whole:
    // AdvanceBodyAnimationFrame's clip selection and the lean clip.
    public void Step(P p, Vector3 position, float dt)
    {
        // The gait clips turn with ground speed: measured over the step.
        var speed = 0f;
        var move = Vector2.Zero;
        if (lastPos is { } last)
            if (dt > 0)
            {
                // Ground velocity in the XZ plane per second. The first step has no last position,
                // so speed stays 0.
                move = new Vector2(position.X - last.X, position.Z - last.Z) / dt;
                speed = move.Length;
            }

        lastPos = position;
        BodyClips.Choice c;
        // While the entity clings to a wall the body holds the clung clip facing into the wall.
        if (p.WallClinging && p.WallClingNormal.LengthSquared > .5f)
        {
            c = new BodyClips.Choice("wall", map.WallIn, false, 1f, false, map.WallLoop, false);
            clung = true;
            wallInto = new Vector3(-p.WallClingNormal.X, 0, -p.WallClingNormal.Z);
        }
        else
        {
            var snap = false;
            if (clung)
            {
                clung = false;
                // the leave clip plays out only while the body still faces into the wall it left
                outLeft = p.Field70 * wallInto.X + p.Field74 * wallInto.Z > 0
                    ? body.Clip(map.WallOut)?.Duration ?? 0 : 0;
                // With no leave clip, the next choice is applied without a fade.
                snap = outLeft <= 0;
            }

            if (outLeft > 0)
            {
                outLeft -= dt;
                c = new BodyClips.Choice("wallout", map.WallOut, false, 1f, false, null, false);
            }
            else
                c = Flourish(p, map.Choose(p) with { Snap = snap });

            if (lean != null) c = Lean(p, c, move, speed, dt);
            // A state in the fit list paces its clip to the game's frame count at 30 fps.
            var info = p.HostBipedModel1.AnimInfo;
            // Example: a clip of 1.0 s with a game FrameCount of 45 gets Rate 1.0 * 30 / 45 =
            // 0.667, so it lasts 1.5 s, which is 45 frames at 30 fps.
            if (map.Fit.Contains((EA)(sbyte)info.Index[0]) && info.FrameCount[0] > 0)
                if (body.Clip(c.Clip) is { } fitted)
                    c = c with { Rate = fitted.Duration * 30f / info.FrameCount[0] };
        }

        // Example: speed 3, native 2, DrawScale 1 gives Rate 1.5. The result is clamped to 0.5–2,
        // so a body standing still still plays at half speed.
        if (c.Walk && body.Speeds.TryGetValue(c.Clip, out var native) && native > 0)
            c = c with { Rate = Math.Clamp(speed / (native * body.DrawScale), .5f, 2f) };   // model scale: the clip's displacement is in body-scaled units
        Step(c, dt);
        // the arm's turn and pitch ease in while clung and out after
        var wallAim = clung && key.Contains('>');
        wallTwist = wallAim ? Math.Min(1, wallTwist + dt / FadeTime) : Math.Max(0, wallTwist - dt / FadeTime);
        if (clung || outLeft > 0)
            StepTorso((EA)(-1), 0, dt, cut: true);
        else
        {
            var pt = p.BipedModel2.AnimInfo;
            StepTorso((EA)(sbyte)pt.Index[0], pt.Frame[0], dt);
        }
    }

    // The vertex flourish, played once through over the state clip:
    // restarted on each fresh jump, started at rest, dropped once the jump clip is left or played out.
    BodyClips.Choice Flourish(P p, BodyClips.Choice c)
    {
        if (map.FlourishSet == null)
            return c;
        var state = (EA)(sbyte)p.HostBipedModel1.AnimInfo.Index[0];
        if (state != EA.Idle)
            idleFlourished = false;
        var jump = state == EA.Jump || c.Clip == map.ClipFor(EA.Jump);
        // A change in PlayNow marks a new jump, even if the state never left Jump.
        if (jump && playNow != BodyFlourish.PlayNow)            // fresh jump: restart the flourish
        {
            playNow = BodyFlourish.PlayNow;
            flourish = BodyFlourish.Start(body, map.FlourishSet);
        }
        else if (state == EA.Idle)
        {
            if (flourish == null && !idleFlourished)
                flourish = BodyFlourish.Start(body, map.FlourishSet); // idle flourish at rest
            else if (flourish != null && (cur?.Name != flourish || t >= cur.Duration))
            {
                flourish = null;                                // played out: the idle clip returns
                idleFlourished = true;
            }
        }
        else if (!jump || flourish == null || cur?.Name != flourish || t >= cur.Duration)
            flourish = null;                                    // the arms hold off, eased out
        if (flourish == null)
            return c;
        lastFlourish = flourish;
        // The key is the flourish's own name, so Step's fade choice can compare the key against
        // the flourish. The jump clip follows once it ends.
        return new BodyClips.Choice(flourish, flourish, false, 1, false, map.ClipFor(EA.Jump), false);
    }

    // The flourish's arm weight, blended across a running fade.
    float FlourishWeight()
    {
        if (lastFlourish == null)
            return 0;
        if (prev != null && fade < 1)
            return FlourishRamp(cur, t) * fade + FlourishRamp(prev, prevT) * (1 - fade);
        return FlourishRamp(cur, t);
    }

    // The leaning clip whose way the move points, with its weights blending toward it - the game's
    // HostLean. With no move the clip's own way holds.
    BodyClips.Choice Lean(P p, BodyClips.Choice c, Vector2 move, float speed, float dt)
    {
        // Only a choice naming one of the four lean clips is remapped. Any other clip passes
        // through unchanged.
        int i = Array.FindIndex(lean!, a => a.Name == c.Clip);
        if (i < 0)
            return c;
        Vector2 w = i switch
        {
            0 => Vector2.UnitY, 1 => -Vector2.UnitY, 2 => -Vector2.UnitX, _ => Vector2.UnitX,
        };
        if (speed > .05f)
        {
            var fwd = new Vector2(p.Field70, p.Field74);
            var side = new Vector2(-p.Field74, p.Field70);
            // The move in the body's frame (x to the side, y forward). Dividing by speed makes it
            // unit length.
            w = new(Vector2.Dot(move, side), Vector2.Dot(move, fwd));
            w /= speed;
        }

        // eased toward the new way while the lean runs, set outright on entering it
        leanDir = curLean ? Vector2.Lerp(leanDir, w, 1 - MathF.Exp(-dt / LeanTime)) : w;
        // the unit blend: the way's length spread over its axes' magnitudes
        var (x, z, m) = (leanDir.X, leanDir.Y, leanDir.Length);
        var sum = Math.Abs(x) + Math.Abs(z);
        // Example: leanDir (0.6, 0.8) has m = 1 and sum = 1.4, giving forward 0.571, right 0.429
        // and idle 0. Example: leanDir (0.3, 0) gives right 0.3 and idle 0.7.
        var scale = sum > .0001f ? Math.Min(1f, m) / sum : 0;
        leanW[0] = Math.Max(0f, z) * scale;     // forward
        leanW[1] = Math.Max(0f, -z) * scale;    // back
        leanW[2] = Math.Max(0f, -x) * scale;    // left
        leanW[3] = Math.Max(0f, x) * scale;     // right
        leanW[4] = 1 - (leanW[0] + leanW[1] + leanW[2] + leanW[3]);     // the native idle, in the mix
        // Without an idle clip the idle share would pose nothing, so the chosen direction's clip
        // takes the full weight.
        if (leanIdle == null && leanW[4] > .999f)   // no idle clip: the chosen clip holds alone
        {
            Array.Clear(leanW);
            leanW[i] = 1;
        }

        // One key and one clip for all four directions, so changing direction does not restart the
        // clip or start a fade.
        return c with { Key = LeanKey, Clip = lean![0].Name };   // what Step sees running the lean, under its own key
    }

    public void StepStanding(float dt)
    {
        Step(map.Standing(), dt);
        StepTorso((EA)(-1), 0, dt);
    }

    // The upper lane: on while the map names a clip for the state, restarted when the game restarts
    // the state's animation, eased out otherwise
    void StepTorso(EA state, int frame, float dt, bool cut = false)
    {
        HdGun.Anim? to = null;
        var loop = false;
        if (torsoRoot >= 0 && !cut && map.TorsoFor(state, out var torso))
        {
            to = body.Clip(torso.Item1);
            loop = torso.Item2;
        }

        if (to == null)
        {
            tstate = (EA)(-1);
            tw = cut ? 0 : Math.Max(0, tw - dt / FadeTime);
            if (tw <= 0)
            {
                tcur = tprev = null;
                return;
            }

            AdvanceTorso(dt);
            return;
        }

        // On a non-looping state, the game's frame going backwards within the same state means the
        // game restarted it.
        var restarted = state == tstate && frame < tframe && !loop;
        if (!ReferenceEquals(to, tcur) || restarted || tw <= 0)
        {
            // The outgoing clip is blended only if the lane was visible. Otherwise the new clip
            // starts unfaded.
            tprev = tw > 0 ? tcur : null;
            tprevT = tt;
            tfade = tprev == null ? 1 : 0;
            tcur = to;
            tt = 0;
        }

        tloop = loop;
        tstate = state;
        tframe = frame;
        tw = Math.Min(1, tw + dt / FadeTime);
        AdvanceTorso(dt);
    }

    // The upper lane's clock: the same step as the hips' and the same skip-to-duration on the
    // overrun
    void AdvanceTorso(float dt)
    {
        if (tcur == null)
            return;
        tt += dt;
        if (tloop && tcur.Duration > 0)
            tt %= tcur.Duration;
        else if (tt > tcur.Duration) tt = tcur.Duration;
        if (tprev != null && tfade < 1) tfade = Math.Min(1, tfade + dt / FadeTime);
    }

    public void Step(BodyClips.Choice c, float dt)
    {
        // Matching the key, or the chained key built from it, keeps the current clip. This stops a
        // chained clip being sent back to its entry clip each step.
        if (c.Key != key && !key.StartsWith(c.Key + ">", StringComparison.Ordinal) || cur == null)
        {
            var to = body.Clip(c.Clip) ?? body.Clip(map.Idle);
            if (to != null && !ReferenceEquals(to, cur))
            {
                prev = cur;
                prevT = t;
                prevLean = curLean;
                // The first clip, or a snapped choice, appears at full weight with no fade.
                fade = prev == null || c.Snap ? 1 : 0;
                // Entering a flourish fades over at least FlourishFade, even when the outgoing
                // clip's own fade is shorter.
                fadeTime = c.Key == flourish ? Math.Max(FadeOf(prev), FlourishFade) : FadeOf(prev);
                cur = to;
                t = 0;
            }

            key = c.Key;
            curLean = c.Key == LeanKey;
        }

        if (cur == null)
            return;
        t += dt * c.Rate;
        // Once chained, the follow-on clip loops whatever the choice's Loop flag says.
        if (key.Contains('>'))          // cut to its end: cycle until the new state applies
        {
            if (cur.Duration > 0)
                t %= cur.Duration;
        }
        else if (c.Loop && cur.Duration > 0)
            t %= cur.Duration;
        else if (t > cur.Duration)
        {
            // The elapsed step then the skip-to-duration on overrun then chains to the next clip
            if (c.Then != null && body.Clip(c.Then) is { } next)
            {
                prev = cur;
                // The outgoing clip is held at its last frame during the fade.
                prevT = cur.Duration;
                prevLean = curLean;
                fade = 0;
                fadeTime = FadeOf(prev);
                cur = next;
                t = 0;
                // This key is what the check at the top of Step accepts as unchanged while the
                // same choice keeps coming.
                key = c.Key + ">" + c.Then;
            }
            else t = cur.Duration;
        }

        if (prev != null && fade < 1)
            fade = Math.Min(1, fade + dt / fadeTime);
    }

    // A clip's own fade out, else flourishes ease out in FlourishFade, else FadeTime
    float FadeOf(HdGun.Anim? from) => from is { } f && map.FadeOut.TryGetValue(f.Name, out var d) && d > 0 ? d
        : from?.Name == lastFlourish ? FlourishFade : FadeTime;

    // The ease in and out of a flourish: 1, held to the last ease frames
    float FlourishRamp(HdGun.Anim? a, float t) => a?.Name == lastFlourish ? Math.Clamp(Math.Min(t, a!.Duration - t) / FlourishEase, 0f, 1f) : 0f;
}
