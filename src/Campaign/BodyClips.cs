/*
 * Picks animation clips for a native body from per-body tables keyed by PlayerAnimation. For
 * resolves a body's table: registered factories are tried in registration order and the first
 * non-null result wins. Failing that, a body carrying the B_ready_pirate clip gets the built-in
 * pirate table, and any other body gets null. Each table keeps separate leg and torso maps.
 * Choose, ClipFor and Standing read the leg side and fall back to Idle, while TorsoFor reports
 * whether a torso override exists.
 */
using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

/// <summary>
/// Animation clip selection for a native body.
/// </summary>
public sealed class BodyClips
{
    public string Idle = "";
    /// <summary>
    /// Leg clips and whether each loops; a later Set for the same animation replaces the earlier
    /// entry.
    /// </summary>
    private readonly Dictionary<PlayerAnimation, (string Clip, bool Loop)> _legs = new();

    public string WallIn = "", WallLoop = "", WallOut = "";
    public string AimBone = "";
    public float AimPitchSin = 0.70703125f;
    public float WallYawLimit = MathHelper.DegreesToRadians(75f);
    public readonly HashSet<PlayerAnimation> SuitLegs = new();
    public readonly HashSet<PlayerAnimation> Fit = new();
    public readonly Dictionary<string, float> FadeOut = new();
    public string TorsoRoot = "";
    public float Lift;
    public (string A, string B, string T)? WallPin;
    public Action<NativeBody, PlayerEntity>? AfterPose;
    public Vector3? Trail;
    public (string D, string P)[]? Ragdoll;
    public (string R, string P, string Dp, string Q)? Lean;
    public BodyFlourish.Set? FlourishSet;
    public float FlourishWeight;
    /// <summary>
    /// Turns a lean map into ragdoll pairs. Each entry always contributes its first two names. An
    /// entry whose fourth name is "*fwd" and whose third name is non-null also adds the third name
    /// paired with the second after "elbow" becomes "wrist", so ("A","L_elbow","B","*fwd") yields
    /// ("A","L_elbow") and ("B","L_wrist").
    /// </summary>
    public static (string D, string P)[] RagdollOf((string R, string P, string Dp, string Q)[] map)
    {
        var r = new List<(string D, string P)>();
        foreach (var (root, pelvis, dp, q) in map)
        {
            r.Add((root, pelvis));
            if (q == "*fwd" && dp != null) r.Add((dp, pelvis.Replace("elbow", "wrist")));
        }

        return r.ToArray();
    }

    /// <summary>
    /// Torso overrides, kept apart from the leg map; an animation with no entry here makes TorsoFor
    /// return false.
    /// </summary>
    private readonly Dictionary<PlayerAnimation, (string Clip, bool Loop)> _torso = new();

    public void Set(PlayerAnimation a, string clip, bool loop = false)
    {
        _legs[a] = (clip, loop);
    }

    public void SetTorso(PlayerAnimation a, string clip, bool loop = false)
    {
        _torso[a] = (clip, loop);
    }

    public bool TorsoFor(PlayerAnimation a, out (string Clip, bool Loop) c)
    {
        return _torso.TryGetValue(a, out c);
    }

    /// <summary>
    /// Factories consulted by For; Register and For take the same lock, so each factory runs while
    /// that lock is held.
    /// </summary>
    private static readonly List<Func<NativeBody, BodyClips?>> _registered = new();
    public static void Register(Func<NativeBody, BodyClips?> map) { lock (_registered) _registered.Add(map); }

    public static BodyClips? For(NativeBody body)
    {
        lock (_registered)
            foreach (var f in _registered)
            {
                var m = f(body);
                // A registered table keeps its own Ragdoll if it set one; only a null Ragdoll is
                // filled from the standard bone names.
                if (m != null) { m.Ragdoll ??= NamedRagdoll(body); return m; }
            }

        // Pirate
        if (body.Clip("B_ready_pirate") != null)
        {
            // Flourish preparation runs on every call that reaches this branch, before the pirate
            // table is built.
            BodyFlourish.Prepare(body, BodyFlourish.Trooper, "B_ready_pirate", "Spine_1");
            var pi = Pirate();
            pi.Ragdoll = NamedRagdoll(body);
            return pi;
        }

        return null;
    }

    private static readonly string[] _named =
    {
        "Spine_1","Spine_2","Head_1","L_shoulder","L_elbow","L_wrist",
        "R_shoulder","R_elbow","R_wrist","L_hip","L_knee","L_ankle","R_hip","R_knee","R_ankle"
    };
    private static readonly string[] _namedDrivers =
    {
        "Spine_2","Head_1","L_shoulder","L_elbow","R_shoulder","R_elbow",
        "L_hip","L_knee","R_hip","R_knee"
    };
    /// <summary>
    /// Builds a ragdoll map from standard bone names, or returns null when the skeleton lacks them:
    /// L_hip and R_hip must both exist and share one parent, and every driver bone must exist. The
    /// shared hip parent comes first, mapped to Pelvis, followed by each present name from the full
    /// list mapped to itself, skipping that parent so it is not listed twice.
    /// </summary>
    private static (string, string)[]? NamedRagdoll(NativeBody body)
    {
        // pi stays -1 when L_hip is missing, which fails the check below.
        int a = body.Bone("L_hip"), pi = a >= 0 ? body.Data.Parent[a] : -1;
        int b = body.Bone("R_hip");
        if (pi < 0 || pi != (b >= 0 ? body.Data.Parent[b] : -1)) return null;
        foreach (var n in _namedDrivers)
            if (body.Bone(n) < 0) return null;
        var r = new List<(string, string)> { (body.Data.Names[pi], "Pelvis") };
        foreach (var n in _named)
            if (n != body.Data.Names[pi] && body.Bone(n) >= 0) r.Add((n, n));
        return r.ToArray();
    }

    /// <summary>Clip set for bodies with the pirate skeleton; aim bone Spine_1.</summary>
    private static BodyClips Pirate()
    {
        var m = new BodyClips()
        {
            Idle = "B_ready_pirate", WallIn = "B_intowallhang_pirate",
            WallLoop = "B_wallhang_pirate", WallOut = "B_outofwallhang_pirate",
            FlourishSet = BodyFlourish.Trooper,
        };
        // Writes the leg map directly, with the same effect as Set.
        void L(PlayerAnimation a, string clip, bool loop) => m._legs[a] = (clip, loop);
        // StrafeRight reuses the idle loop, while StrafeRight2 gets the strafe clip.
        foreach (var a in new[]
                 {
                     PlayerAnimation.Stand, PlayerAnimation.StrafeRight, PlayerAnimation.Scan,
                     PlayerAnimation.ClaspUnclaspHandsStand,
                     PlayerAnimation.ClaspUnclaspHandsStrafeRight,
                     PlayerAnimation.HologramPlayerStand, PlayerAnimation.HologramPlayerStrafeRight,
                     PlayerAnimation.HologramSelectAlt, PlayerAnimation.HologramSelectAlt2
                 }) L(a, "B_ready_pirate", true);
        L(PlayerAnimation.Run, "B_runloop_pirate", true);
        L(PlayerAnimation.Backward, "B_backward_pirate", true);
        L(PlayerAnimation.StrafeLeft, "B_strafleft_pirate", true);
        L(PlayerAnimation.StrafeRight2, "B_strafright_pirate", true);
        foreach (var a in new[]
                 {
                     PlayerAnimation.AirHover, PlayerAnimation.AirJumpForward1,
                     PlayerAnimation.AirJumpForward2,
                     PlayerAnimation.AirJumpBackward1, PlayerAnimation.AirJumpBackward2
                 }) L(a, "B_jumpairloop_pirate", true);
        // Jump take-off and landing share the non-looping out-of-jump clip.
        foreach (var a in new[]
                 {
                     PlayerAnimation.AirJumpForward, PlayerAnimation.AirJumpBackward,
                     PlayerAnimation.Land
                 }) L(a, "B_outofjump_pirate", false);
        L(PlayerAnimation.LightF, "R_lightf_pirate", false);
        L(PlayerAnimation.LightB, "R_lightb_pirate", false);
        L(PlayerAnimation.LightL, "R_lightl_pirate", false);
        L(PlayerAnimation.LightR, "R_lightr_pirate", false);
        m.TorsoRoot = "Spine_1";
        m.AimBone = "Spine_1";
        m.WallPin = ("L_shoulder", "L_elbow", "L_wrist");
        // Torso overrides for hologram stances and hit reactions; front and left hits share one
        // flinch clip, back and right hits the other.
        m.SetTorso(PlayerAnimation.HologramPlayerStand, "A_standshot_pirate", true);
        m.SetTorso(PlayerAnimation.HologramPlayerStrafeRight, "A_standshot_pirate", true);
        m.SetTorso(PlayerAnimation.ClaspUnclaspHandsStrafeRight, "A_gunloop_pirate", true);
        m.SetTorso(PlayerAnimation.LightF, "R_flinch1_pirate", false);
        m.SetTorso(PlayerAnimation.LightB, "R_flinch2_pirate", false);
        m.SetTorso(PlayerAnimation.LightL, "R_flinch1_pirate", false);
        m.SetTorso(PlayerAnimation.LightR, "R_flinch2_pirate", false);
        return m;
    }

    /// <summary>
    /// Returns only the clip name; an unmapped animation yields Idle with no loop information.
    /// </summary>
    public string ClipFor(PlayerAnimation a) => _legs.TryGetValue(a, out var c) ? c.Clip : Idle;

    /// <summary>
    /// Choose fills Key and Clip with the same name; Walk marks a walk cycle.
    /// </summary>
    public readonly record struct Choice(string Key, string Clip, bool Loop, float Rate = 1f,
        bool Walk = false, string? Then = null, bool Snap = false);

    /// <summary>
    /// Leg clip for the player's current animation; run, backward and strafe clips are walk cycles.
    /// </summary>
    public Choice Choose(PlayerEntity p)
    {
        // The animation is the first index of the host biped model's animation info, reinterpreted
        // as a signed byte.
        var k = (PlayerAnimation)(sbyte)p.HostBipedModel1.AnimInfo.Index[0];
        // Unmapped animations play Idle looped.
        if (!_legs.TryGetValue(k, out var c)) c = (Idle, true);
        return new Choice(c.Clip, c.Clip, c.Loop, 1f, k is PlayerAnimation.Run or PlayerAnimation.Backward
                                                     or PlayerAnimation.StrafeLeft or PlayerAnimation.StrafeRight2);
    }

    /// <summary>
    /// Looping idle choice that ignores player state.
    /// </summary>
    public Choice Standing() => new(Idle, Idle, true);
}
