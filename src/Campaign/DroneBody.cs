using System;
using System.Runtime.CompilerServices;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

public static class DroneBody
{
	// What the game animates forever; everything else is a one-shot over it.
	public const string Ready = "B_ready_drone";

	// The drone is drawn at the same reduced scale as the ball form.
	public const float Scale = 0.3f;

	// Pitch limit: the sine of the steepest aim the body follows, up or down.
	private const float PitchSin = 0.70703125f;

	private const int UnfoldFrames = 32;
	private const int FoldFrames = 24;
	private const int LaserFrames = 134;

	public const string LaserClip = "A_cuttinglaser_drone";

	// Speed below which the drone counts as standing, and how long a new
	// movement clip must be wanted before it replaces the current one.
	private const float MoveMin = 0.9f;
	private const float MoveHold = 0.12f;

	private const string BodyImporterRoot = "Skeleton_Root";

	[ModuleInitializer]
	internal static void Init()
	{
		BodyClips.Register(For);
	}

	private static BodyClips? For(NativeBody body)
	{
		if (!Is(body)) return null;

		Pivot(body);
		return new BodyClips { Idle = Ready };
	}

	public static bool Is(NativeBody body)
		=> body.Clip(Ready) != null && body.Clip("B_floatloopf_drone") != null;

	public static string IdFor(string skin)
	{
		return "MP1AlphaDrone";
	}

	private static Vector3 Pivot(NativeBody body)
	{
		lock (_pivots)
		{
			if (_pivots.TryGetValue(body, out var found))
			{
				return found.Value;
			}

			var pivot = Vector3.Zero;
			int root = body.Bone(BodyImporterRoot);
			if (root >= 0 && body.Clip(Ready) is { } ready)
			{
				body.Pose(ready, 0);
				// The pivot is the root bone in frame 0 of Ready, or zero when the bone or clip is
				// absent.
				pivot = body.World[root].ExtractTranslation();
			}

			_pivots.Add(body, new StrongBox<Vector3>(pivot));
			return pivot;
		}
	}

	// The body turned to face along the ground, pitched towards the aim within
	// the limit, scaled about its root and placed at the center.
	public static Matrix4 ModelMatrix(NativeBody body, Vector3 center, Vector3 facing, Vector3 aim)
	{
		var flat = new Vector3(facing.X, 0f, facing.Z);
		flat = flat.LengthSquared > 1e-12f ? flat.Normalized() : Vector3.UnitZ;
		float pitch = aim.LengthSquared > 1e-12f ? Math.Clamp(aim.Normalized().Y, -PitchSin, PitchSin) : 0f;
		// With pitch at most 0.707, cos stays at least 0.707 and forward stays unit length.
		float cos = MathF.Sqrt(1f - pitch * pitch);
		var forward = flat * cos + Vector3.UnitY * pitch;
		var right = Vector3.Cross(Vector3.UnitY, flat).Normalized();
		var up = Vector3.Cross(forward, right);
		var rot = Matrix4.Identity;
		rot.Row0.Xyz = right;
		rot.Row1.Xyz = up;
		rot.Row2.Xyz = forward;
		// Applied left to right: pivot to origin, scale, rotate, then move to center.
		return Matrix4.CreateTranslation(-Pivot(body)) * Matrix4.CreateScale(Scale) * rot * Matrix4.CreateTranslation(center);
	}

	private static readonly ConditionalWeakTable<NativeBody, StrongBox<Vector3>> _pivots = new();

	public sealed class Animator
	{
		private readonly NativeBody _body;
		private readonly NativeBodyAnimator _a;

		public Animator(NativeBody body, BodyClips map)
		{
			_body = body;
			_a = new NativeBodyAnimator(body, map);
		}

		public NativeBodyAnimator Clips => _a;

		public string Playing => _a.Playing;

		public void Step(PlayerEntity p, float dt)
		{
			var now = p.DroneDrawCenter;

			// Velocity as a finite difference of the drawn position.
			var v = _last is { } l && dt > 0 ? (now - l) / dt : Vector3.Zero;
			_last = now;

			// A drop in the time since damage is a new hit.
			var t = p.DroneTimeSinceDamage;
			// ushort.MaxValue is the starting value, so the first real reading also counts as a
			// hit.
			if (t < _sinceHit) _hits++;
			_sinceHit = t;

			// The laser wins over recoil and firing.
			var laser = p.DroneLaserFrame;
			if (laser >= 0 && _body.Clip(LaserClip) is { } z)
			{
				// A new laser run starts when none was playing or the frame count went backwards;
				// bumping the counter changes the choice key, so the clip restarts.
				if (_laserFrame < 0 || laser < _laserFrame)
				{
					_laser++;
				}

				_laserFrame = laser;
				// 134 held frames of the 2.2333333 s file.
				float rate = z.Duration > 0f ? z.Duration / (LaserFrames / 60f) : 1f;
				_a.Step(new BodyClips.Choice($"laser{_laser}", LaserClip, false, rate, false), dt);
				return;
			}

			// Cleared so the next laser counts as a new run.
			_laserFrame = -1;

			// ushort.MaxValue means no damage. The time is in 60 Hz frames, so recoil lasts as
			// long as the clip.
			if (_body.Clip("R_hitf_drone") is { } r && t != ushort.MaxValue
				&& t / 60f < r.Duration)
			{
				_a.Step(new BodyClips.Choice("hit" + _hits, r.Name, false, 1, false), dt);
				return;
			}

			var fire = p.DroneFireState;
			if (fire != 0)
			{
				if (fire != _state)
				{
					// Only entering state 1 starts a new burst, so the loop and fold keep the key
					// number of their opening.
					_burst += fire == 1 ? 1 : 0;
				}

				_state = fire;
				var (name, frames) = fire switch
				{
					1 => ("A_intoshootloop_drone", UnfoldFrames),
					2 => ("A_shootloop_drone", 0),
					_ => ("A_outofshootloop_drone", FoldFrames),
				};

				// Opening and closing are fitted to their frame counts; the loop
				// plays at its own rate.
				_a.Step(new BodyClips.Choice($"burst{_burst}:{fire}", name, fire == 2,
					frames > 0 && _body.Clip(name) is { } c && c.Duration > 0f
						? c.Duration / (frames / 60f)
						: 1f,
					false), dt);
				return;
			}

			// Cleared so the next firing counts as a change of state.
			_state = 0;

			var move = MoveClip(p.DroneDrawFacing, v);
			if (move != _want)
			{
				_want = move;
				_wantFor = 0;
			}

			_wantFor += dt;
			// Leaving Ready is immediate; any other switch waits until the new clip has been
			// wanted for 0.12 s.
			if (move != _move && (_wantFor >= MoveHold || _move == Ready))
			{
				_move = move;
			}

			_a.Step(new BodyClips.Choice(_move, _move, true, 1, false), dt);
		}

		private Vector3? _last;

		private string _move = Ready;
		private string _want = Ready;
		private float _wantFor;
		private int _state;
		private int _burst;
		private int _hits;
		private int _laser;
		private ushort _sinceHit = ushort.MaxValue;
		private int _laserFrame = -1;

		private string MoveClip(Vector3 facing, Vector3 v)
		{
			var right = Vector3.Cross(Vector3.UnitY, facing);
			var f = Vector3.Dot(v, facing);
			var side = Vector3.Dot(v, right);
			var up = v.Y;
			var fa = MathF.Abs(f);
			var sa = MathF.Abs(side);
			var ua = MathF.Abs(up);

			if (MathF.Max(fa, MathF.Max(sa, ua)) < MoveMin)
			{
				return Ready;
			}

			if (ua > fa && ua > sa)
			{
				return up > 0 ? "B_floatup_drone" : "B_floatdown_drone";
			}

			// Ties between forward and side go to forward or back.
			if (fa >= sa)
			{
				return f > 0 ? "B_floatloopf_drone" : "B_floatloopb_drone";
			}

			return side > 0 ? "B_floatleft_drone" : "B_floatright_drone";
		}
	}

	public static readonly string[] Clips =
	{
		Ready,
		"B_floatloopf_drone",
		"B_floatloopb_drone",
		"B_floatleft_drone",
		"B_floatright_drone",
		"B_floatup_drone",
		"B_floatdown_drone",
		"A_intoshootloop_drone",
		"A_shootloop_drone",
		"A_outofshootloop_drone",
		"R_hitf_drone",
		LaserClip,
	};
}
