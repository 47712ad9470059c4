using System;
using System.Collections.Generic;
using OpenTK.Mathematics;
using MphRead.Entities;

namespace MphRecomp.Campaign;

/// <summary>
/// The clips and the motion map of the Brawl zero suit body, each source track
/// retargeted bone for bone.
/// </summary>
public static class BrawlZeroSuitBody
{
    // the slot's own stand clip
    private const string Wait = "Wait1";
    public const string Ds = "ds:"; // the retargeted DS clips

    /// <summary>Prefix of the human clips.</summary>
    public const string Ual = "ual:";
    // the retargets
    private const string Taken = "dsn:";
    private const string Straight = "dss:";

    private const string Upright = "dsu:";
    private static readonly string[] Arms = { "LShoulderN", "RShoulderN" };

    // the motion map's own clips, overwritten per move set
    private const string Idle = "zs:Idle";
    private const string Forward = "zs:Forward";
    private const string Back = "zs:Back";
    private const string Left = "zs:Left";
    private const string Right = "zs:Right";
    public static readonly string[] Crawl = { "Squat", "SquatWait", "SquatF", "SquatB", "SquatRv" };
    // the stand with the arms of the brace pose laid over it
    private const string WaitArms = "zs:WaitArms";
    private const string WaitUp = "zs:WaitUp";
    private const string WaitUpArms = "zs:WaitUpArms";
    private const string Flourish = "Wait2";
    private const string FlourishUp = "zs:Wait2Up";
    /// <summary>
    /// These must stay equal to WaitUpArms and WaitArms.
    /// </summary>
    public const string HoldClip = "zs:WaitUpArms";
    public const string HoldFallback = "zs:WaitArms";
    /// <summary>The torso root the aim turns: <c>"arm"</c> for the right
    /// shoulder, anything else for the bust.</summary>
    public static string Aim = "upper";
    /// <summary>Which body clips the model plays: Samus's retargeted ones,
    /// Samus's as they are, or the human ones.</summary>
    public enum Moves { Samus, SamusAsIs, Human }
    public static Moves Set { get; private set; } = Moves.Samus;
    public static string Info { get; private set; } = "";
    // loaded bodies, so a switch of the move set reaches them
    private static readonly List<(WeakReference<NativeBody> Body, BodyClips Moves)>
        _loaded = new();

    private static readonly PlayerAnimation[] Walks =
    {
        PlayerAnimation.MoveForwards,
        PlayerAnimation.MoveBackwards,
        PlayerAnimation.MoveLeft,
        PlayerAnimation.MoveRight,
    };

    // the jump starts
    private static readonly PlayerAnimation[] Jumps =
    {
        PlayerAnimation.JumpStanding,
        PlayerAnimation.JumpForwards,
        PlayerAnimation.JumpBackwards,
        PlayerAnimation.JumpLeft,
        PlayerAnimation.JumpRight,
    };

    // the landings
    private static readonly PlayerAnimation[] Lands =
    {
        PlayerAnimation.LandingHard,
        PlayerAnimation.LandingNormal,
        PlayerAnimation.Landing,
    };

    // the hits play the plant as the legs and the reaction as the upper
    // body
    private static readonly PlayerAnimation[] Hits =
    {
        PlayerAnimation.DamageForwards,
        PlayerAnimation.DamageBackwards,
        PlayerAnimation.DamageLeft,
        PlayerAnimation.DamageRight,
    };

    /// <summary>
    /// Registers the builder when the module loads, before any body can be built.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        BodyClips.Register(For);
    }

    static bool Loops(PlayerAnimation a)
        => a is PlayerAnimation.MoveForwards or PlayerAnimation.Die
            or PlayerAnimation.MoveBackwards or PlayerAnimation.MoveLeft
            or PlayerAnimation.MoveRight or PlayerAnimation.Bump
            or PlayerAnimation.Dash;

    /// <summary>Builds the retargeted clips and the motion map for a Brawl zero
    /// suit body; null unless the body is one.</summary>
    static BodyClips? For(NativeBody body)
    {
        // Returns null for any body that is not from "ssbb", lacks the stand clip, or lacks either
        // of these bones.
        if (body.Game != "ssbb" || body.Clip(Wait) == null
            || body.Bone("RHaveN") < 0 || body.Bone("RShoulderJ") < 0)
            return null;
        var srcs = new List<PlayerAnimation> { PlayerAnimation.Die, PlayerAnimation.Bump,
            PlayerAnimation.JumpMissile, PlayerAnimation.JumpJetpack };
        srcs.AddRange(Walks);
        srcs.AddRange(Jumps);
        srcs.AddRange(Lands);
        srcs.AddRange(Hits);
        DsRetarget.AddClips(body, srcs, Loops,
            (Wait, new[] { "RHandN", "LHandN" }));
        var rig = new BrawlZeroSuitRig(body);
        foreach (var a in srcs)
        {
            var clip = body.Clip(Ds + a);
            if (clip == null)
                continue;
            bool walk = Array.IndexOf(Walks, a) >= 0;
            // Every retargeted clip gets a taken bake; walks also get straight and upright bakes.
            // Each bake takes the speed of the "ds:" source.
            Bake(body, rig.Bake(body, clip, Taken + a, false, false, false), Ds + a);
            bool raw = a == PlayerAnimation.MoveForwards || a == PlayerAnimation.MoveBackwards;
            if (walk)
                Bake(body, rig.Bake(body, clip, Straight + a, true, raw, false), Ds + a);
            if (walk)
                Bake(body, rig.Bake(body, clip, Upright + a, true, raw, true), Ds + a);
        }
        // the stand with the arms of the retargeted brace pose, and the same
        // over the stand's upright bake
        var wait = body.Clip(Wait);
        HdGun.Anim? brace;
        // The brace pose comes from the taken bake of the retargeted Die clip.
        if (wait != null && (brace = body.Clip(Taken + PlayerAnimation.Die)) != null)
        {
            body.Data.Anims[WaitArms] = WithArms(body, wait, brace, WaitArms);
            body.Data.Anims[WaitUp] = rig.BakeUpright(body, wait, WaitUp);
            // This builds on the upright stand just stored, so that line must run first.
            body.Data.Anims[WaitUpArms] = WithArms(body, body.Data.Anims[WaitUp], brace, WaitUpArms);
        }
        var flourish = body.Clip(Flourish);
        if (flourish != null)
            body.Data.Anims[FlourishUp] = rig.BakeUpright(body, flourish, FlourishUp);
        // one empty clip per move, filled in by Apply for the chosen set
        var m = new BodyClips { Idle = Idle };
        m.Ragdoll = BodyClips.RagdollOf(DsRetarget.ZeroSuit.Map);
        foreach (var n in new[] { Idle, Forward, Back, Left, Right })
            body.Data.Anims[n] = new HdGun.Anim { Name = n };
        foreach (var a in new[] { PlayerAnimation.Die, PlayerAnimation.Death,
            PlayerAnimation.StandBackwards, PlayerAnimation.Dash, PlayerAnimation.GrapplePullLoop,
            PlayerAnimation.Unknown84 })
            m.Set(a, Idle, true);
        m.Set(PlayerAnimation.MoveForwards, Forward, true);
        m.Set(PlayerAnimation.MoveBackwards, Back, true);
        m.Set(PlayerAnimation.MoveLeft, Left, true);
        m.Set(PlayerAnimation.MoveRight, Right, true);
        // Lean is set only when all three of the other walk retargets exist.
        if (body.Clip(Ds + PlayerAnimation.MoveBackwards) != null
            && body.Clip(Ds + PlayerAnimation.MoveLeft) != null
            && body.Clip(Ds + PlayerAnimation.MoveRight) != null)
            m.Lean = (Forward, Back, Left, Right);
        // Aim is read only here, so changing it later affects only bodies loaded afterwards.
        m.TorsoRoot = Aim == "arm" ? "RShoulderJ" : "BustN";
        m.AimBone = "BodyN";
        m.AfterPose = rig.AfterPose;
        Info = (body.Clip("ual:Jog_Fwd_Loop") != null
            ? "human clips" : "NO human clips (an older body build)") + "; " + rig.Describe();
        // The body gets its move set before it is registered for later switches.
        Apply(body, m, Set);
        lock (_loaded)
            _loaded.Add((new WeakReference<NativeBody>(body), m));
        return m;
    }

    /// <summary>Switches the move set of every loaded body.</summary>
    public static void SetMoves(Moves set)
    {
        // Set is stored first so that bodies loaded after the switch start with the new set.
        Set = set;
        lock (_loaded)
        {
            // Entries whose body has been collected are dropped before the rest are applied.
            _loaded.RemoveAll(e => !e.Body.TryGetTarget(out _));
            foreach (var (wr, m) in _loaded)
                if (wr.TryGetTarget(out var body))
                    Apply(body, m, set);
        }
    }

    /// <summary>Lays the arm chains of one clip over a body clip: each shoulder
    /// takes its world orientation in the arms clip under the body clip's
    /// parents, the rest of the arms keep their keys, and the other bones
    /// play the body clip, looped to fit the arms clip's length.</summary>
    static HdGun.Anim WithArms(NativeBody nb, HdGun.Anim body, HdGun.Anim arms, string name)
    {
        var data = nb.Data;
        int n = data.BoneCount, stride = data.KeyStride;
        var arm = new bool[n];
        // This relies on Order listing each parent before its children. Otherwise a bone's arm
        // flag, and the world rotations below, would read a parent not yet filled in.
        foreach (int i in data.Order)
            arm[i] = Array.IndexOf(Arms, data.Names[i]) >= 0
                || (data.Parent[i] >= 0 && arm[data.Parent[i]]);
        // The arms clip sets the length, and the body clip repeats a whole number of times within
        // it (at least once), stretched to fit. For example, with arms 2.0 s and body 0.9 s, step
        // = round(2.22) = 2 and rate = 0.9·2/2.0 = 0.9, so at f = 2.0 the body time is 1.8 % 0.9 =
        // 0. A zero-length arms clip gives rate 0, so the body is sampled only at its start.
        int step = body.Duration > 0 ? Math.Max(1, (int)MathF.Round(arms.Duration / body.Duration)) : 1;
        float rate = arms.Duration > 0 ? body.Duration * step / arms.Duration : 0;
        var anim = new HdGun.Anim
        {
            Name = name,
            Keys = arms.Keys,
            Tick = arms.Tick,
            Duration = arms.Duration,
            Frames = new float[arms.Keys * n * stride],
        };
        var wa = new Quaternion[n];
        var wb = new Quaternion[n];
        for (int k = 0; k < arms.Keys; k++)
        {
            // Clamps the time in case Keys·Tick runs past Duration.
            float f = Math.Min(arms.Duration, k * arms.Tick);
            float g = body.Duration > 0 ? f * rate % body.Duration : 0;
            // Float modulo can land just short of body.Duration at the end, so the last key is
            // forced to the cycle's start. This keeps the loop seamless.
            if (k == arms.Keys - 1)
                g = 0; // the last key closes the body clip's cycle
            foreach (int i in data.Order)
            {
                data.Sample(arms, f, i, out var rs, out var _);
                data.Sample(body, g, i, out var rh, out var _);
                wa[i] = data.Parent[i] >= 0 ? wa[data.Parent[i]] * rs : rs;
                wb[i] = data.Parent[i] >= 0 ? wb[data.Parent[i]] * rh : rh;
            }
            for (int i = 0; i < n; i++)
            {
                data.Sample(arm[i] ? arms : body, arm[i] ? f : g, i,
                    out var r, out var t, out var s);
                // a shoulder keeps the body clip's offsets and takes the arms
                // clip's world orientation under the body clip's parent
                if (arm[i] && Array.IndexOf(Arms, data.Names[i]) >= 0 && data.Parent[i] >= 0)
                {
                    data.Sample(body, g, i, out _, out t, out s);
                    // This is the local rotation that gives the shoulder the arms clip's world
                    // orientation under the body clip's parent world: inverse(parent world in
                    // body) * shoulder world in arms.
                    r = Quaternion.Invert(wb[data.Parent[i]]) * wa[i];
                    r.Normalize();
                }
                // Keys are laid out key-major, then bone. Each key holds rotation XYZW in slots
                // 0–3 and translation in 4–6, plus scale in 7–9 only when the stride is at least
                // 10.
                int b = (k * n + i) * stride;
                anim.Frames[b] = r.X; anim.Frames[b + 1] = r.Y;
                anim.Frames[b + 2] = r.Z; anim.Frames[b + 3] = r.W;
                anim.Frames[b + 4] = t.X; anim.Frames[b + 5] = t.Y; anim.Frames[b + 6] = t.Z;
                if (stride >= 10)
                {
                    anim.Frames[b + 7] = s.X; anim.Frames[b + 8] = s.Y; anim.Frames[b + 9] = s.Z;
                }
            }
        }
        return anim;
    }

    static void Bake(NativeBody body, HdGun.Anim a, string from)
    {
        body.Data.Anims[a.Name] = a;
        if (body.Speeds.TryGetValue(from, out float speed))
            body.Speeds[a.Name] = speed;
    }

    /// <summary>Fills the body's move clips for this move set and maps the
    /// jumps, landings and hits onto the set's clips where the body has them.</summary>
    static void Apply(NativeBody body, BodyClips m, Moves set)
    {
        // Without the human clips, Human falls through to the "ds:" clips, just like SamusAsIs for
        // the walks. Only the stand differs.
        bool human = set == Moves.Human && body.Clip("ual:Jog_Fwd_Loop") != null;
        string own = set == Moves.Samus ? Taken : Ds;
        // The rig's straight and upright choices apply only to the Samus set, and upright replaces
        // straight only when straight is on.
        string moves = set == Moves.Samus && BrawlZeroSuitRig.Straight ? Straight : own;
        if (moves == Straight && BrawlZeroSuitRig.Upright)
            moves = Upright;
        string hold = BrawlZeroSuitRig.Upright && body.Clip(WaitUpArms) != null
            ? WaitUpArms : WaitArms;
        Stand(body, Idle, set == Moves.SamusAsIs && body.Clip(Ds + PlayerAnimation.Die) != null
            ? Ds + PlayerAnimation.Die : body.Clip(hold) == null ? Wait : hold);
        Stand(body, Forward, human ? "ual:Jog_Fwd_Loop"
            : moves + PlayerAnimation.MoveForwards);
        Stand(body, Back, moves + PlayerAnimation.MoveBackwards);
        Stand(body, Left, moves + PlayerAnimation.MoveLeft);
        Stand(body, Right, moves + PlayerAnimation.MoveRight);
        if (body.Clip(own + PlayerAnimation.Bump) != null)
            m.Set(PlayerAnimation.Bump, own + PlayerAnimation.Bump, true);
        Legs(m, body, PlayerAnimation.StandBackwards, BrawlZeroSuitRig.Upright
            && body.Clip(FlourishUp) != null ? FlourishUp : Flourish, false, true);
        foreach (var a in new[] { PlayerAnimation.JumpMissile, PlayerAnimation.JumpJetpack })
            Legs(m, body, a, own + a, false, true);
        foreach (var a in Jumps)
            Legs(m, body, a, human ? "ual:Jump_Loop" : own + a, human, !human);
        foreach (var a in Lands)
            Legs(m, body, a, human ? "ual:Jump_Land" : own + a, false, true);
        foreach (var a in Hits)
        {
            string clip = human ? Ual + (a == PlayerAnimation.DamageForwards
                ? "Hit_Head" : "Hit_Chest") : own + a;
            Legs(m, body, a, clip, false, true);
            if (body.Clip(clip) != null)
                m.SetTorso(a, clip, false);
        }
    }

    /// <summary>Overwrites a body clip's keys and speed with another's.</summary>
    static void Stand(NativeBody body, string stand, string clip)
    {
        // When either clip is missing, the target keeps whatever a previous set last wrote into
        // it.
        if (body.Clip(clip) is not HdGun.Anim src || body.Clip(stand) is not HdGun.Anim dst)
            return;
        dst.Keys = src.Keys;
        dst.Tick = src.Tick;
        dst.Duration = src.Duration;
        dst.Frames = src.Frames;
        // Drops the speed when the source has none, so a previous set's speed does not linger.
        if (body.Speeds.TryGetValue(clip, out float speed))
            body.Speeds[stand] = speed;
        else
            body.Speeds.Remove(stand);
    }

    static void Legs(BodyClips m, NativeBody body, PlayerAnimation a, string clip, bool loop, bool fit)
    {
        if (body.Clip(clip) == null)
            return;
        m.Set(a, clip, loop);
        // Apply runs again on every switch, so the fit flag has to be cleared as well as set.
        if (fit)
            m.Fit.Add(a);
        else
            m.Fit.Remove(a);
    }
}
