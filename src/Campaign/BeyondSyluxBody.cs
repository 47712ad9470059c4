using System;
using System.Collections.Generic;
using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

// The Sylux body driven by retargeted DS clips. Where the body lacks the
// bones or clips this needs, the game's own clips stay.
public static class BeyondSyluxBody
{
public const string Idle = "idle_sylux";
// Prefix of the retargeted clips, followed by the animation's name.
public const string Ds = "ds:";
private const string SpineRoot = "spine_C0_hip_jnt";

private static readonly DsRetarget.Spec Spec = new DsRetarget.Spec(Hunter.Sylux,
new[]
{
("hip_C0_0_jnt", "Pelvis", "", ""),
(SpineRoot, "Spine_1", "", ""),
("spine_C0_1_jnt", "Spine_2", "", ""),
("neck_C0_head_jnt", "Head_1", "", ""),

("arm_L0_upper_jnt", "L_shoulder", "arm_L0_forearm_jnt", "L_elbow"),
("arm_L0_forearm_jnt", "L_elbow", "arm_L0_wrist_jnt", "L_wrist"),
("arm_L0_wrist_jnt", "L_wrist", null, null),

("arm_R0_upper_jnt", "R_shoulder", "arm_R0_forearm_jnt", "R_elbow"),
("arm_R0_forearm_jnt", "R_elbow", "arm_R0_wrist_jnt", "*fwd"),

("leg_and_foot_L0_hip_jnt", "L_hip", "leg_and_foot_L0_knee_jnt", "L_knee"),
("leg_and_foot_L0_knee_jnt", "L_knee", "leg_and_foot_L0_ankle_jnt", "L_ankle"),
("leg_and_foot_L0_ankle_jnt", "L_ankle", null, null),

("leg_and_foot_R0_hip_jnt", "R_hip", "leg_and_foot_R0_knee_jnt", "R_knee"),
("leg_and_foot_R0_knee_jnt", "R_knee", "leg_and_foot_R0_ankle_jnt", "R_ankle"),
("leg_and_foot_R0_ankle_jnt", "R_ankle", null, null),
},
new[] { ("hip_C0_0_jnt", "Pelvis"), (SpineRoot, "Spine_1") },
("leg_and_foot_L0_hip_jnt", "leg_and_foot_L0_knee_jnt", "leg_and_foot_L0_ankle_jnt"),
Ds,
Idle,
new[] { "leg_and_foot_L0_ankle_jnt", "leg_and_foot_R0_ankle_jnt" });

[System.Runtime.CompilerServices.ModuleInitializer]
internal static void Init()
{
BodyClips.Register(For);
}

// Walks and the aim idle loop; the rest play through and stop.
private static bool Loops(PlayerAnimation a)
{
return a == PlayerAnimation.WalkForward || a == PlayerAnimation.WalkBackward
|| a == PlayerAnimation.WalkLeft || a == PlayerAnimation.WalkRight
|| a == PlayerAnimation.ArmedPitchIdle;
}

private static readonly PlayerAnimation[] Walks =
{
PlayerAnimation.WalkForward, PlayerAnimation.WalkBackward,
PlayerAnimation.WalkLeft, PlayerAnimation.WalkRight,
};
private static readonly PlayerAnimation[] Jumps =
{
PlayerAnimation.JumpStart, PlayerAnimation.InAir, PlayerAnimation.JumpHigh,
PlayerAnimation.WallJump, PlayerAnimation.GrappleJump,
};
private static readonly PlayerAnimation[] Lands =
{
PlayerAnimation.LandHeavy, PlayerAnimation.LandLight, PlayerAnimation.LandCrouch,
};
private static readonly PlayerAnimation[] Hits =
{
PlayerAnimation.HitDownward, PlayerAnimation.HitFlinch,
PlayerAnimation.HitStunStart, PlayerAnimation.HitStunLoop,
};
// The aim clips, the ones that replace the torso.
private static readonly PlayerAnimation[] Torso =
{
PlayerAnimation.ArmedPitch, PlayerAnimation.ArmedPitchIdle,
PlayerAnimation.ArmedPitchStop,
};

private static readonly (string hip, string knee, string foot)[] Legs =
{
("leg_and_foot_L0_hip_jnt", "leg_and_foot_L0_knee_jnt", "leg_and_foot_L0_ankle_jnt"),
("leg_and_foot_R0_hip_jnt", "leg_and_foot_R0_knee_jnt", "leg_and_foot_R0_ankle_jnt"),
};

private static BodyClips For(NativeBody body)
{
// Only mp4 bodies with the idle clip and both the hip and spine root bones are taken, and null
// declines the body.
if (body.Game != "mp4" || body.Clip(Idle) == null ||
body.Bone(SpineRoot) < 0 || body.Bone("hip_C0_0_jnt") < 0)
return null;
var names = new List<PlayerAnimation>
{
PlayerAnimation.Spawn, PlayerAnimation.AlgaeHit, PlayerAnimation.ParasiteHit,
};
names.AddRange(Walks);
names.AddRange(Jumps);
names.AddRange(Lands);
names.AddRange(Hits);
names.AddRange(Torso);
DsRetarget.AddClips(body, Spec, names, Loops);
// This uses the planted idle when it can be built, and otherwise the clip as it comes.
string idle = Planted(body, Idle) ?? Idle;
var result = new BodyClips
{
Idle = idle,
FlourishSet = BodyFlourish.Prepare(body, BodyFlourish.Beyond, idle, SpineRoot),
};
result.Ragdoll = BodyClips.RagdollOf(Spec.Map);
// These, including the aim clips, play idle on the whole body, and the aim clips then replace only
// the torso further down.
foreach (var a in new[]
{
PlayerAnimation.ShieldIdle, PlayerAnimation.Idle, PlayerAnimation.Reload,
PlayerAnimation.ArmedPitchIdle, PlayerAnimation.ArmedPitch, PlayerAnimation.ArmedPitchStop,
})
result.Set(a, idle, true);
// Aim clips are kept off the whole body so the legs carry on with idle beneath them.
foreach (var a in names)
if (Array.IndexOf(Torso, a) < 0 && body.Clip(Ds + a) != null)
result.Set(a, Ds + a, Loops(a));
// The lean set only when every walk clip is there.
if (Array.TrueForAll(Walks, w => body.Clip(Ds + w) != null))
result.Lean = (Ds + PlayerAnimation.WalkForward, Ds + PlayerAnimation.WalkBackward,
Ds + PlayerAnimation.WalkLeft, Ds + PlayerAnimation.WalkRight);
result.TorsoRoot = SpineRoot;
result.AimBone = SpineRoot;
foreach (var a in Torso)
if (body.Clip(Ds + a) != null)
result.SetTorso(a, Ds + a, Loops(a));
// Hit clips play both on the whole body and on the torso, and never loop on the torso.
foreach (var h in Hits)
if (body.Clip(Ds + h) != null)
result.SetTorso(h, Ds +  h, false);
return result;
}

// Keeps each foot where it stands on the clip's first key, bending hip
// and knee to reach it. The result is stored under a new name, so an
// unchanged clip is built once.
private static string Planted(NativeBody body, string clip)
{
// Turns a bone's world about its own origin.
Matrix4 TurnAbout(Matrix4 world, Quaternion by)
{
Vector3 p = world.ExtractTranslation();
// With row vectors this moves the bone's origin to zero, rotates, then moves it back, so the bone
// turns in place in world space.
return world * Matrix4.CreateTranslation(-p) * Matrix4.CreateFromQuaternion(by)
* Matrix4.CreateTranslation(p);
}
// The shortest rotation from one direction onto another.
Quaternion Arc(Vector3 from, Vector3 to)
{
from.Normalize();
to.Normalize();
Vector3 axis = Vector3.Cross(from, to);
float along = Math.Clamp(Vector3.Dot(from, to), -1f, 1f);
// Parallel or opposite directions give no turn.
if (axis.LengthSquared < 1e-12f)
return Quaternion.Identity;
return Quaternion.FromAxisAngle(axis.Normalized(), MathF.Acos(along));
}
HdGun gun = body.Data;
// The result is stored on the body's data under this key, so later calls return it without
// rebuilding.
string key = clip + "|planted";
if (body.Clip(key) != null)
return key;
HdGun.Anim anim = body.Clip(clip);
if (anim == null || anim.Keys < 2)
return null;
var wheels = new (int hip, int knee, int foot)[Legs.Length];
for (int i = 0; i < Legs.Length; i++)
{
wheels[i] = (body.Bone(Legs[i].hip), body.Bone(Legs[i].knee), body.Bone(Legs[i].foot));
// Each leg must form a hip, knee, foot parent chain, or nothing is planted.
if (wheels[i].hip < 0 || wheels[i].knee < 0 || wheels[i].foot < 0
|| gun.Parent[wheels[i].foot] != wheels[i].knee
|| gun.Parent[wheels[i].knee] != wheels[i].hip)
return null;
}
int n = gun.BoneCount;
int st = gun.KeyStride;
// The edits go to a copy, so the source clip keeps its keys.
var frames = (float[])anim.Frames.Clone();
var world = new Matrix4[n];
Matrix4 Local(int k, int b)
{
// For key k and bone b, rotation x, y, z, w and then translation sit at offsets 0 to 6 of a block
// of KeyStride floats.
int o = (k * n + b) * st;
return Matrix4.CreateFromQuaternion(new Quaternion(frames[o], frames[o + 1], frames[o + 2], frames[o + 3]))
* Matrix4.CreateTranslation(frames[o + 4], frames[o + 5], frames[o + 6]);
}
void World(int k)
{
// Order must list every parent before its children.
foreach (int b in gun.Order)
world[b] = gun.Parent[b] >= 0 ? Local(k, b) * world[gun.Parent[b]] : Local(k, b);
}
// Writes the local rotation that gives a bone the asked world; its
// local translation is kept.
void SetRot(int k, int b, Matrix4 target)
{
int p = gun.Parent[b];
Matrix4 local = target * (p >= 0 ? world[p].Inverted() : Matrix4.Identity);
Quaternion q = local.ExtractRotation(true).Normalized();
int o = (k * n + b) * st;
frames[o] = q.X;
frames[o + 1] = q.Y;
frames[o + 2] = q.Z;
frames[o + 3] = q.W;
// Only this bone's world is updated, so its children stay stale until the leg code rebuilds them
// after each SetRot.
world[b] = target;
}
World(0);
// The targets are the feet's worlds on key 0, both position and attitude, and key 0 itself is
// never changed.
var chase = new Matrix4[wheels.Length];
for (int l = 0; l < wheels.Length; l++)
chase[l] = world[wheels[l].foot];
for (int k = 1; k < anim.Keys; k++)
{
World(k);
for (int i = 0; i < wheels.Length; i++)
{
var (lhip, lknee, lfoot) = wheels[i];
Vector3 h = world[lhip].ExtractTranslation();
Vector3 m = world[lknee].ExtractTranslation();
Vector3 f = world[lfoot].ExtractTranslation();
Vector3 dest = chase[i].ExtractTranslation();
// Outside the leg's reach the target is pulled back to the
// nearest distance it can reach.
float upper = (m - h).Length;
float lower = (f - m).Length;
Vector3 toward = dest - h;
// With upper 0.5 and lower 0.4, reach is held within 0.1001 to 0.8999, so the triangle always
// closes.
float reach = Math.Clamp(toward.Length, MathF.Abs(upper - lower) + 1e-4f, upper + lower - 1e-4f);
Vector3 a = toward.Normalized();
// The knee's offset from the hip-to-target line keeps the leg bending the way it already bends.
Vector3 kraw = m - h - Vector3.Dot(m - h, a) * a;
if (kraw.LengthSquared < 1e-10f)
continue; // hip, knee and target in line: no bend plane
kraw.Normalize();
// Law of cosines along the axis, the knee out in the bend plane.
float alongHip = (upper * upper - lower * lower + reach * reach) / (2.0f * reach);
// For example, upper 0.5, lower 0.4 and reach 0.6 place the knee 0.375 along the axis and about
// 0.331 out from it.
Vector3 kneeTo = h + a * alongHip + kraw * MathF.Sqrt(MathF.Max(upper * upper - alongHip * alongHip, 0f));
SetRot(k, lhip, TurnAbout(world[lhip], Arc(m - h, kneeTo - h)));
// The hip's SetRot left the knee and foot worlds stale, so they are rebuilt from their locals.
world[lknee] = Local(k, lknee) * world[lhip];
world[lfoot] = Local(k, lfoot) * world[lknee];
f = world[lfoot].ExtractTranslation();
// The knee now sits at kneeTo, and turning it swings the foot onto dest.
SetRot(k, lknee, TurnAbout(world[lknee], Arc(f - kneeTo, dest - kneeTo)));
world[lfoot] = Local(k, lfoot) * world[lknee];
// The foot keeps the attitude it had on the first key.
Matrix4 ring = chase[i].ClearTranslation() * Matrix4.CreateTranslation(world[lfoot].ExtractTranslation());
SetRot(k, lfoot, ring);
}
}
// Duration, tick and key count are kept, and only the leg rotations differ from the source.
body.Data.Anims[key] = new HdGun.Anim
{
Name = key,
Duration = anim.Duration,
Tick = anim.Tick,
Keys = anim.Keys,
Frames = frames,
};
return key;
}
}
