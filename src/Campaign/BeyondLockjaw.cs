using System;
using System.Runtime.CompilerServices;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

// Sylux riding the Lockjaw: a model whose own clips drive every part,
// one clip per locomotion state. Size scales the whole thing.
public static class BeyondLockjaw
{
public const string Id = "MP4SyluxLockjaw";
public const string Loop = "lockJaw_loop_sylux";
public const string Forward = "lockJaw_forward_sylux";
public const string Dash = "lockJaw_dash_forward_sylux";
public const string LeanLeft = "lockJaw_leanLeft_45_sylux";
public const string LeanRight = "lockJaw_leanRight_45_sylux";
private const string Main = "lockjaw_main_C0_0_jnt";
private const float MoveMin = 0.6f;
private const float DashMin = 6f;
private const float TurnMin = 2.5f;
private const float MoveHold = 0.12f;

public static string IdFor(string skin)
{
return string.Equals(skin, "MP4Sylux", StringComparison.OrdinalIgnoreCase) ? Id : null;
}
public static bool Is(NativeBody body)
{
return body.Clip(Loop) != null && body.Bone(Main) >= 0;
}

[ModuleInitializer]
internal static void Init()
{
BodyClips.Register(body =>
{
if (!Is(body))
return null;
// Rest and Shape pose the body on the loop's first key. Running them here means Level, when it
// reads them in AfterPose, gets memos and does not re-pose a live body.
Rest(body);
Shape(body);
return new BodyClips
{
Idle = Loop,
AfterPose = (b, _) => Level(b),
};
});
}

private static readonly Matrix4 Flat = Matrix4.CreateRotationX(-MathHelper.PiOver2);
private static readonly ConditionalWeakTable<NativeBody, StrongBox<Matrix4>> _rests = new();
private static readonly ConditionalWeakTable<NativeBody, StrongBox<Matrix4>> _shapes =
new ConditionalWeakTable<NativeBody, StrongBox<Matrix4>>();

// The rigid turn that stands the loop's main bone up.
private static Matrix4 Rest(NativeBody body)
{
// Lookup and Add share one lock because Add throws when the body already has an entry. The weak
// table drops the entry along with the body.
lock (_rests)
{
if (_rests.TryGetValue(body, out var memo))
return memo.Value;
Matrix4 turn = Matrix4.Identity;
int main = body.Bone(Main);
HdGun.Anim loop = body.Clip(Loop);
if (loop != null && main >= 0)
{
body.Pose(loop, 0, null, 0, 0);
Matrix4 core = Flat * body.World[main];
Vector3 x = core.Row1.Xyz.Normalized();
Vector3 axis = Vector3.Cross(x, Vector3.UnitY);
float angle = MathF.Acos(Math.Clamp(Vector3.Dot(x, Vector3.UnitY), -1, 1));
// A zero cross product means the bone already lies along or against up, and no turn is made then.
if (axis.LengthSquared > 1e-10f)
turn = Matrix4.CreateFromAxisAngle(axis.Normalized(), angle);
// If that turn does not bring it upright, turn the other way.
if (axis.LengthSquared > 1e-10f && Vector3.Dot(Vector3.TransformVector(x, turn), Vector3.UnitY) < 0.999f)
turn = Matrix4.CreateFromAxisAngle(axis.Normalized(), -angle);
}
_rests.Add(body, new StrongBox<Matrix4>(turn));
return turn;
}
}

// The rigid map from the mesh's principal axes onto the game's level
// axes, found from the spread of its vertices.
private static Matrix4 Shape(NativeBody body)
{
lock (_shapes)
{
if (_shapes.TryGetValue(body, out var memo))
return memo.Value;
Matrix4 shape = Matrix4.Identity;
HdGun gun = body.Data;
Vector3 centre = Vector3.Zero;
int n = 0;
foreach (HdGun.Material m in gun.Materials)
{
for (int v = 0; v < m.VertexCount; v++)
{
// Each vertex holds 19 floats, with the position first.
int o = v * 19;
centre += new Vector3(m.Vertices[o], m.Vertices[o + 1], m.Vertices[o + 2]);
n++;
}
}
if (n > 2)
{
centre /= n;
// This is the scatter matrix of the centred positions, and its dominant eigenvector is the mesh's
// long axis.
Matrix3 hull = new Matrix3();
foreach (HdGun.Material m in gun.Materials)
{
for (int v = 0; v < m.VertexCount; v++)
{
int o = v * 19;
Vector3 p = new Vector3(m.Vertices[o], m.Vertices[o + 1], m.Vertices[o + 2]) - centre;
hull.Row0 += p.X * p;
hull.Row1 += p.Y * p;
hull.Row2 += p.Z * p;
}
}
Vector3 z = Vector3.UnitZ;
// Power iteration starts from +Z, and the sign is then fixed so the axis points toward +Z.
for (int k = 0; k < 200; k++)
z = (hull * z).Normalized();
if (z.Z < 0)
z = -z;
// Deflate the first axis out before looking for the second.
float zz = Vector3.Dot(z, hull * z);
hull.Row0 -= zz * z.X * z;
hull.Row1 -= zz * z.Y * z;
hull.Row2 -= zz * z.Z * z;
Vector3 x = Vector3.UnitX;
for (int k = 0; k < 200; k++)
x = (hull * x).Normalized();
// The second axis is re-orthogonalised against z because deflation leaves rounding error in it.
x = (x - Vector3.Dot(x, z) * z).Normalized();
if (x.X < 0)
x = -x;
Vector3 y = Vector3.Cross(z, x);
Vector3 fwd = new Vector3(z.X, 0, z.Z);
// A long axis close to vertical has no ground heading, so the shape stays identity.
if (fwd.LengthSquared > 1e-6f)
{
fwd.Normalize();
Vector3 left = Vector3.Cross(Vector3.UnitY, fwd);
if (Vector3.Dot(left, x) < 0)
left = -left;
Vector3 up = Vector3.Cross(fwd, left);
Matrix4 now = new Matrix4(new Vector4(z, 0), new Vector4(x, 0),
new Vector4(y, 0), Vector4.UnitW);
Matrix4 game = new Matrix4(new Vector4(fwd, 0), new Vector4(left, 0),
new Vector4(up, 0), Vector4.UnitW);
// Row-vector product.
shape = Matrix4.Transpose(now) * game;
}
}
_shapes.Add(body, new StrongBox<Matrix4>(shape));
return shape;
}
}

// Puts the Lockjaw's bones upright about the main bone, so a turn
// cannot swing them around the world origin.
private static void Level(NativeBody body)
{
HdGun gun = body.Data;
int main = body.Bone(Main);
if (main < 0)
return;
// With row vectors, each bone first gets the shape fit in its own frame, then its pose, then the
// turn about the main bone's point c. Only bones named lockjaw_ are moved.
Matrix4 fit = Shape(body) * Flat;
Matrix4 turn = Rest(body);
Vector3 c = body.World[main].ExtractTranslation();
Matrix4 rigid = Matrix4.CreateTranslation(-c) * turn * Matrix4.CreateTranslation(c);
for (int b = 0; b < gun.BoneCount; b++)
if (gun.Names[b].StartsWith("lockjaw_", StringComparison.Ordinal))
body.World[b] = fit * body.World[b] * rigid;
}

/// <summary>
/// One multiplier is shared by every Lockjaw body.
/// </summary>
public static float Size = 1;

private static readonly ConditionalWeakTable<NativeBody, StrongBox<Vector3>> _pivots = new();

// Moves the loop's core to the origin before scaling and turning, then
// places it at the centre.
public static Matrix4 ModelMatrix(NativeBody body, Vector3 centre, Matrix4 turn)
{
// Only the rotation of the turn is used; a degenerate one is ignored.
turn.Row3 = new Vector4(0, 0, 0, 1);
turn.Column3 = new Vector4(0, 0, 0, 1);
if (turn.Row0.Xyz.LengthSquared < 1e-6f || turn.Row1.Xyz.LengthSquared < 1e-6f)
turn = Matrix4.Identity;
return Matrix4.CreateTranslation(-Pivot(body)) * Matrix4.CreateScale(body.Scale * Size)
* turn * Matrix4.CreateTranslation(centre);
}

private static Vector3 Pivot(NativeBody body)
{
lock (_pivots)
{
if (_pivots.TryGetValue(body, out var memo))
return memo.Value;
Vector3 pivot = Vector3.Zero;
HdGun.Anim loop = body.Clip(Loop);
if (loop != null)
{
// This poses the body, so the first call replaces whatever pose it held.
body.Pose(loop, 0, null, 0, 0);
pivot = body.World[body.Bone(Main)].ExtractTranslation();
}
_pivots.Add(body, new StrongBox<Vector3>(pivot));
return pivot;
}
}

public static Vector3 Core(NativeBody body, Matrix4 model)
{
return (new Vector4(body.World[body.Bone(Main)].ExtractTranslation(), 1) * model)
.Xyz;
}

// One clip per pose: the loop idles, forward walks, dash_forward at
// speed, the 45 degree leans while turning.
public sealed class Animator
{
public Animator(NativeBody body, BodyClips map)
{
_body = body;
_a = new NativeBodyAnimator(body, map);
}
public NativeBodyAnimator Clips => _a;
public string Playing => _a.Playing;
private readonly NativeBody _body;
private readonly NativeBodyAnimator _a;
private Vector3? _last;
private float? _lastHeading;
private string _play = Loop;
private string _want = Loop;
private float _wantFor;
public void Step(Vector3 position, Vector3 forward, float dt)
{
// The first step or a zero dt reads as standing still, and height change is ignored.
Vector3 v = _last is Vector3 prev && dt > 0 ? (position - prev) / dt : Vector3.Zero;
_last = position;
v.Y = 0;
float heading = MathF.Atan2(forward.X, forward.Z);
float turn = 0;
if (_lastHeading is float prevHeading && dt > 0)
{
// The difference is wrapped into [-π, π], so heading 3.1 then -3.1 is a turn of about +0.08 rad,
// not -6.2.
float d = heading - prevHeading;
while (d > MathF.PI)
d -= MathF.PI * 2;
while (d < -MathF.PI)
d += MathF.PI * 2;
turn = d / dt;
}
_lastHeading = heading;
float speed = v.Length;
// The order sets priority: either lean wins over dash, and a missing clip falls through to the
// next choice.
string want = speed < MoveMin ? Loop
: turn > TurnMin && _body.Clip(LeanLeft) != null ? LeanLeft
: turn < -2.5f && _body.Clip(LeanRight) != null ? LeanRight
: speed >= DashMin && _body.Clip(Dash) != null ? Dash
: _body.Clip(Forward) != null ? Forward
: Loop;
if (want != _want)
{
_want = want;
_wantFor = 0;
}
// At 60 frames a second a new choice plays after 8 frames (8 × 1/60 ≈ 0.133 ≥ 0.12). Any flicker
// to another choice restarts the count.
_wantFor += dt;
// A change has to survive the hold before it plays.
if (_want != _play && _wantFor >= MoveHold)
_play = _want;
_a.Step(new BodyClips.Choice(_play, _play, true, 1, false, null, false), dt);
}
}
}
