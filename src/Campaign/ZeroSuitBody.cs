using System.Runtime.CompilerServices;
using MphRead;
using MphRead.Entities;

namespace MphRecomp.Campaign;

// the zero-suit body's clip palette: the civilian idle on most states, the run and walk clips for movement,
// or one fixed pose on every state when it is set and the body has it

public static class ZeroSuitBody
{
    const string Idle = "b_stand_idle_c_malecivilian";
    const string Run = "b_run_c_femalecivilian";
    const string Walk = "b_walk_c_femalecivilian";

    // a clip held on every state, when the body has it
    public static string Pose; // e.g. "z_mph_idle_m_0"

    /// <summary>
    /// This runs when the module loads, so the provider is registered without any explicit call.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() => BodyClips.Register(For);

    static BodyClips For(NativeBody body)
    {
        // a body without the run clip or the bind clip keeps the native clips
        if (body.Clip(Run) == null || body.Clip("bind") == null) return null;
        // Pose is read on every call, so a change reaches bodies resolved afterwards. A body
        // lacking the pose clip falls back to the civilian palette.
        if (Pose != null && body.Clip(Pose) != null)
        {
            var posed = new BodyClips { Idle = Pose };
            // Every enum value gets the pose, including any state the civilian palette leaves
            // unset.
            foreach (PlayerAnimation state in Enum.GetValues<PlayerAnimation>()) posed.Set(state, Pose, true);
            return posed;
        }

        // States not set below are left to BodyClips as it stands.
        var clips = new BodyClips { Idle = Idle };
        foreach (PlayerAnimation state in new[]
        {
            PlayerAnimation.Forward, PlayerAnimation.Backward, PlayerAnimation.Crouch, PlayerAnimation.UnCrouch,
            PlayerAnimation.Idle, PlayerAnimation.Turn180, PlayerAnimation.LedgeLeft, PlayerAnimation.LedgeRight,
            PlayerAnimation.Pivot, PlayerAnimation.Backstep, PlayerAnimation.RollForward, PlayerAnimation.RollLeft, PlayerAnimation.RollRight
        }) clips.Set(state, Idle, true);
        clips.Set(PlayerAnimation.StartRun, Run, true);
        clips.Set(PlayerAnimation.Walk, Walk, true);
        clips.Set(PlayerAnimation.StepLeft, "b_strafe_left_strooper", true); // no civilian strafes
        clips.Set(PlayerAnimation.StepRight, "b_strafe_right_strooper", true);
        foreach (PlayerAnimation state in new[] { PlayerAnimation.CrouchForward, PlayerAnimation.CrouchBackward, PlayerAnimation.CrouchLeft, PlayerAnimation.CrouchRight })
            clips.Set(state, Run, true); // crouch-move has no source clip either — it plays the run clip
        // the torso and the aim both turn from the same spine bone
        clips.TorsoRoot = "Spine_1";
        clips.AimBone = "Spine_1";
        // the dark body's hold, when the armature has its bones
        if (DarkSamusBody.Hold.For(body, "bind", 0, "R_middle_1") is { } hold)
            clips.AfterPose = hold.Apply;
        return clips;
    }
}
