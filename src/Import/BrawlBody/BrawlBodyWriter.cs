using System.Globalization;
using System.Text;
using OpenTK.Mathematics;
using Vec3 = OpenTK.Mathematics.Vector3;

namespace MphRecomp.Import.BrawlBody;

// Writes an imported model in the runtime's own body format (`MPHGUN2`).
public static class BrawlBodyWriter
{
	/// <summary>
	/// Sets both the clip time step and the conversion from per-frame to per-second speed.
	/// </summary>
	public const float Fps = 60f;

	public static Matrix4 Local(Vec3 s, Vec3 rDeg, Vec3 t)
	{
		Func<float, float> r = MathHelper.DegreesToRadians;
		return Matrix4.CreateScale(s) * Matrix4.CreateRotationX(r(rDeg.X))
			* Matrix4.CreateRotationY(r(rDeg.Y)) * Matrix4.CreateRotationZ(r(rDeg.Z))
			* Matrix4.CreateTranslation(t);
	}

	/// <summary>
	/// Orders bones so every parent precedes its children. Each pass adds bones whose parent is
	/// already placed, so parent indices must lie inside the array.
	/// </summary>
	public static int[] Order(int[] parent)
	{
		List<int> order = new();
		bool[] done = new bool[parent.Length];
		while (order.Count < parent.Length)
		{
			for (int i = 0; i < parent.Length; i++)
			{
				if (!done[i] && (parent[i] < 0 || done[parent[i]]))
				{
					done[i] = true;
					order.Add(i);
				}
			}
		}
		return order.ToArray();
	}

	public static Matrix4[] BindWorld(BrawlBodySource src)
	{
		Matrix4[] world = new Matrix4[src.Names.Length];
		foreach (int i in Order(src.Parent))
		{
			Matrix4 local = Local(src.Scale[i], src.Rotation[i], src.Translation[i]);
			world[i] = src.Parent[i] >= 0 ? local * world[src.Parent[i]] : local;
		}
		return world;
	}

	// Locals of `c` at frame `f`. Pinned bones always take their bind transform; with
	// explicit locals every other bone takes its stored matrix, otherwise a tracked
	// bone gets Local(S, R, T) and the rest stay at bind.
	public static void FrameLocals(BrawlBodySource src, BrawlBodyClip c, int f,
		Matrix4[] local)
	{
		// Pinned names that match no bone are ignored.
		HashSet<int> pinned = new(src.Pinned.Select(src.Bone).Where(b => b >= 0));
		for (int j = 0; j < src.Names.Length; j++)
		{
			local[j] = c.Locals != null
				? (pinned.Contains(j) ? Local(src.Scale[j], src.Rotation[j], src.Translation[j])
					: c.Locals[f, j])
				: c.Has[j] && !pinned.Contains(j)
					? Local(c.S[f, j], c.R[f, j], c.T[f, j])
					: Local(src.Scale[j], src.Rotation[j], src.Translation[j]);
		}
	}

	public static void World(int[] parent, int[] order, Matrix4[] local, Matrix4[] world)
	{
		foreach (int j in order)
		{
			world[j] = parent[j] >= 0 ? local[j] * world[parent[j]] : local[j];
		}
	}

	public sealed class Result
	{
		public float Height;
		public float Feet;
		public int Materials;
		public int Vertices;
		public readonly Dictionary<string, float> Speeds = new();
	}

	public static Result Write(BrawlBodySource src, string outDir, IEnumerable<string> extraCfg = null)
	{
		Directory.CreateDirectory(outDir);
		int nb = src.Names.Length;
		int[] order = Order(src.Parent);
		Matrix4[] bind = BindWorld(src);
		Result r = new();

		// Height: max y minus min y over all corners.
		float lo = float.MaxValue, hi = float.MinValue;
		foreach (BrawlBodyPart p in src.Parts)
		{
			foreach (BrawlBodyCorner c in p.Corners)
			{
				lo = Math.Min(lo, c.Position.Y);
				hi = Math.Max(hi, c.Position.Y);
			}
		}
		r.Height = hi - lo;
		r.Feet = lo;
		using BinaryWriter w = new(File.Create(Path.Combine(outDir, "body.bin")));
		// Layout:
		// `MPHGUN2\0`, bone count, then per bone: i32 parent, 16 floats of
		// inverse bind (row by row), u8 length, Latin-1 name.
		// Then i32 group count; per group its bone count, that many i32 bone indices,
		// corner count, then per corner position, normal, uv, red, green, blue with
		// alpha folded in, four bone slots and four normalized weights. Then i32 clip
		// count; per clip its name, length, time step, frame count (i32) and per frame
		// per bone the local rotation, translation and a unit scale.
		w.Write(Encoding.ASCII.GetBytes("MPHGUN2\0"));
		w.Write(nb);
		for (int i = 0; i < nb; i++)
		{
			w.Write(src.Parent[i]);
			// Each bone stores the inverse of its bind world matrix, which takes a bind-pose
			// vertex into that bone's space.
			Matrix4 inv = bind[i].Inverted();
			foreach (Vector4 row in new[] { inv.Row0, inv.Row1, inv.Row2, inv.Row3 })
			{
				w.Write(row.X); w.Write(row.Y); w.Write(row.Z); w.Write(row.W);
			}
			byte[] name = Encoding.Latin1.GetBytes(src.Names[i]);
			// The length prefix is one byte, so it can describe names of at most 255 Latin-1
			// bytes.
			w.Write((byte)name.Length);
			w.Write(name);
		}
		List<(string Material, List<BrawlBodyCorner> Corners)> groups = new();
		foreach (BrawlBodyPart part in src.Parts)
		{
			HashSet<int> bonesOfGroup = new();
			List<BrawlBodyCorner> cur = new();
			// A group splits at whole-triangle boundaries once a triangle would take
			// it past 32 bones.
			for (int i = 0; i + 2 < part.Corners.Count; i += 3)
			{
				HashSet<int> tri = new(part.Corners.Skip(i).Take(3)
					.SelectMany(c => c.Skin.Select(s => s.Bone)));
				// The check on cur.Count keeps a first triangle in its group even if that triangle
				// alone exceeds 32 bones. The check below then rejects it.
				if (cur.Count > 0 && bonesOfGroup.Union(tri).Count() > 32)
				{
					groups.Add((part.Material, cur));
					cur = new();
					bonesOfGroup.Clear();
				}
				bonesOfGroup.UnionWith(tri);
				cur.AddRange(part.Corners.Skip(i).Take(3));
			}
			if (cur.Count > 0)
			{
				groups.Add((part.Material, cur));
			}
		}
		w.Write(groups.Count);
		foreach ((string material, List<BrawlBodyCorner> corners) in groups)
		{
			// Bones are sorted ascending. Corners store their slot in this list, not the global
			// bone index.
			List<int> used = corners.SelectMany(c => c.Skin.Select(s => s.Bone))
				.Distinct().OrderBy(b => b).ToList();
			if (used.Count > 32)
			{
				throw new InvalidDataException($"a triangle uses {used.Count} bones");
			}
			Dictionary<int, int> slot = new();
			for (int i = 0; i < used.Count; i++)
			{
				slot[used[i]] = i;
			}
			w.Write(used.Count);
			foreach (int b in used)
			{
				w.Write(b);
			}
			w.Write(corners.Count);
			foreach (BrawlBodyCorner c in corners)
			{
				w.Write(c.Position.X); w.Write(c.Position.Y); w.Write(c.Position.Z);
				w.Write(c.Normal.X); w.Write(c.Normal.Y); w.Write(c.Normal.Z);
				w.Write(c.Uv.X); w.Write(c.Uv.Y);
				w.Write(Math.Clamp(c.Color.X, 0f, 1f));
				w.Write(Math.Clamp(c.Color.Y, 0f, 1f));
				// Blue as a whole byte value with alpha folded into the fraction.
				w.Write(MathF.Round(Math.Clamp(c.Color.Z, 0f, 1f) * 255f)
					+ Math.Clamp(c.Color.W, 0f, 1f) * 0.999f);
				(int Bone, float Weight)[] infl = c.Skin.OrderByDescending(s => s.Weight).Take(4).ToArray();
				float total = infl.Sum(s => s.Weight);
				for (int i = 0; i < 4; i++)
				{
					w.Write(i < infl.Length ? slot[infl[i].Bone] : 0f);
				}
				for (int i = 0; i < 4; i++)
				{
					w.Write(i < infl.Length && total > 0f ? infl[i].Weight / total : 0f);
				}
				r.Vertices++;
			}
		}
		r.Materials = groups.Count;
		w.Write(src.Clips.Count);
		Matrix4[] local = new Matrix4[nb];
		foreach (BrawlBodyClip clip in src.Clips)
		{
			// A looping clip whose last key differs from its first gets the first key
			// again as an explicit wrap frame.
			int frames = !clip.Loop || Same(clip, 0, clip.Frames - 1) ? clip.Frames : clip.Frames + 1;
			byte[] name = Encoding.Latin1.GetBytes(clip.Name);
			w.Write((byte)name.Length);
			w.Write(name);
			// Example: 31 frames give (31 - 1) / 60 = 0.5 seconds.
			w.Write((frames - 1) / Fps);
			w.Write(1f / Fps);
			w.Write(frames);
			for (int f = 0; f < frames; f++)
			{
				FrameLocals(src, clip, f % clip.Frames, local);
				for (int i = 0; i < nb; i++)
				{
					// Rotation is written as a quaternion X, Y, Z, W. Scale in the locals is never
					// written; unit scale always follows.
					w.Write(local[i].ExtractRotation().X);
					w.Write(local[i].ExtractRotation().Y);
					w.Write(local[i].ExtractRotation().Z);
					w.Write(local[i].ExtractRotation().W);
					w.Write(local[i].ExtractTranslation().X);
					w.Write(local[i].ExtractTranslation().Y);
					w.Write(local[i].ExtractTranslation().Z);
					w.Write(1f);
					w.Write(1f);
					w.Write(1f);
				}
			}
			if (Speed(src, clip, order) is float sp && sp > 0f)
			{
				r.Speeds[clip.Name] = sp;
			}
		}
		List<string> cfg = new()
		{
			"height " + F(r.Height),
			"feet " + F(r.Feet),
			"root " + src.Pelvis,
			"game ssbb",
		};
		foreach (KeyValuePair<string, float> s in r.Speeds)
		{
			cfg.Add("speed " + s.Key + " " + F(s.Value));
		}
		for (int i = 0; i < groups.Count; i++)
		{
			cfg.Add($"material {i} {groups[i].Material}");
		}
		if (extraCfg != null)
		{
			cfg.AddRange(extraCfg);
		}
		File.WriteAllLines(Path.Combine(outDir, "body.cfg"), cfg);
		return r;
	}

	private static bool Same(BrawlBodyClip c, int a, int b)
	{
		if (c.Locals != null)
		{
			for (int i = 0; i < c.Locals.GetLength(1); i++)
			{
				Matrix4 d = c.Locals[a, i] - c.Locals[b, i];
				// Rotation and scale rows are tested as a sum against 1e-3, and translation alone
				// against 1e-4.
				if (d.Row0.Length + d.Row1.Length + d.Row2.Length > 1e-3f || d.Row3.Xyz.Length > 1e-4f)
				{
					return false;
				}
			}
			return true;
		}
		for (int i = 0; i < c.Has.Length; i++)
		{
			// Only tracked bones are compared, rotations in degrees within 1e-2 and translations
			// within 1e-4. Scale is not compared.
			if (c.Has[i] && ((c.R[a, i] - c.R[b, i]).Length > 1e-2f
				|| (c.T[a, i] - c.T[b, i]).Length > 1e-4f))
			{
				return false;
			}
		}
		return true;
	}

	// The clip's speed, in units a second: the lower foot's average planar travel
	// per frame, over the frames in which the same foot stays the lower one.
	public static float? Speed(BrawlBodySource src, BrawlBodyClip c, int[] order)
	{
		int lf = src.Bone(src.Feet[0]), rf = src.Bone(src.Feet[1]);
		if (lf < 0 || rf < 0 || c.Frames < 3)
		{
			return null;
		}
		int nb = src.Names.Length;
		Matrix4[] local = new Matrix4[nb];
		Matrix4[] world = new Matrix4[nb];
		(Vec3 l, Vec3 r)[] pos = new (Vec3, Vec3)[c.Frames];
		for (int f = 0; f < c.Frames; f++)
		{
			FrameLocals(src, c, f, local);
			World(src.Parent, order, local, world);
			pos[f] = (world[lf].ExtractTranslation(), world[rf].ExtractTranslation());
		}
		double dist = 0;
		int strides = 0;
		for (int f = 1; f < c.Frames; f++)
		{
			// The lower foot is the one with the smaller Y. A frame where the lower foot switches
			// adds no distance and no stride.
			bool now = pos[f].l.Y < pos[f].r.Y;
			bool was = pos[f - 1].l.Y < pos[f - 1].r.Y;
			if (now == was)
			{
				Vec3 a = now ? pos[f - 1].l : pos[f - 1].r;
				Vec3 b = now ? pos[f].l : pos[f].r;
				dist += new Vector2(b.X - a.X, b.Z - a.Z).Length;
				strides++;
			}
		}
		if (strides == 0)
		{
			return null;
		}
		// Example: 3 units over 20 strides is 0.15 per frame, times 60 gives 9 units per second.
		// Results of 0.5 or less count as no speed.
		float speed = (float)(dist / strides * Fps);
		return speed > 0.5f ? speed : null;
	}

	/// <summary>
	/// Invariant culture keeps a dot as the decimal separator in the settings file, with up to five
	/// decimals.
	/// </summary>
	private static string F(float v) => v.ToString("0.#####", CultureInfo.InvariantCulture);
}
