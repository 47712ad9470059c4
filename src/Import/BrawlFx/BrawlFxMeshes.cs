/*
 * Turns one frame of an effect model into vertex lists for drawing. Collect walks the mesh's draw
 * steps and skips any step whose object, bone or position array cannot be found. For each
 * remaining step it folds the material's first TEV stage into a texture, an additive flag and two
 * colours, and computes the bone's world matrix. It then appends the transformed triangle corners
 * to a shared draw bucket. Bone matrices are cached per call in Scene.world, so a parent shared by
 * several steps is evaluated once.
 */
using System.Collections.Generic;
using System.Numerics;
using MphRecomp.Assets;
using MphRecomp.Import.Brawl;

namespace MphRecomp.Import.BrawlFx;

public static class BrawlFxMeshes
{
	/// <summary>
	/// Per-call state threaded by ref through World; world maps bone number to final matrix and
	/// only fills during one Collect call.
	/// </summary>
	private struct Scene
	{
		public Dictionary<int, Matrix4x4> world;
		public BrawlFxModel model;
		public float frame;
		public BrawlMesh mesh;
		public Matrix4x4 transform;
	}

	private struct Reg
	{
		public GxMaterial m;
		public Vector4 ras;
	}

	public static void Collect(BrawlFxModel model, float frame, Matrix4x4 transform,
		Vector3 camPos, List<BrawlFxDraw> draws, float alpha = 1f)
	{
		Scene cur = new()
		{
			model = model, frame = frame, mesh = model.Mesh,
			transform = transform, world = new Dictionary<int, Matrix4x4>()
		};
		// False sorts before true, so opaque steps come first, then each group by ascending
		// priority.
		foreach (BrawlDrawStep step in cur.mesh.DrawSteps.OrderBy(s => s.SeeThrough).ThenBy(s => s.Priority))
		{
			BrawlMeshObject obj = cur.mesh.ObjectByNumber(step.Object);
			if (obj == null)
			{
				continue;
			}
			BrawlBone bone = cur.mesh.BoneByNumber(step.Bone);
			if (bone == null)
			{
				continue;
			}
			BrawlVertexArray pos = cur.mesh.PositionArrayByNumber(obj.PositionArray);
			BrawlVertexArray tex = obj.Tex0Array < 0 ? null
				: cur.mesh.TexCoordArrayByNumber(obj.Tex0Array);
			if (pos == null)
			{
				continue;
			}
			// A missing material leaves null, which Fold turns into untextured opaque white.
			model.Materials.TryGetValue(step.MaterialName, out GxMaterial material);
			(string tex0, bool add, Vector4 primary, Vector3 secondary)
				= Fold(material);
			primary.W *= alpha;
			Matrix4x4 matrix = World(bone, ref cur);
			// Mode 6 keeps the bone's Y axis and origin but points the X row perpendicular to both
			// that axis and the camera direction, rescaled to the old X length.
			if (bone.FacingMode == 6)
			{
				// Face the camera about the bone origin while keeping the bone's scale.
				Vector3 origin = matrix.Translation;
				Vector3 axis = new(matrix.M21, matrix.M22, matrix.M23);
				Vector3 scale = new(matrix.M11, matrix.M12, matrix.M13);
				float length = scale.Length();
				Vector3 x = Vector3.Cross(axis, camPos - origin);
				// With the camera on the axis line the cross product vanishes, so the matrix is
				// left as is.
				if (x.LengthSquared() > 1e-10f)
				{
					x = Vector3.Normalize(x) * length;
					matrix.M11 = x.X; matrix.M12 = x.Y; matrix.M13 = x.Z;
				}
			}
			BrawlFxDraw draw = BrawlFxSystem.DrawFor(draws, tex0, add);
			foreach ((BrawlMeshVertex a, BrawlMeshVertex b, BrawlMeshVertex c) in obj.Triangles)
			{
				foreach (BrawlMeshVertex v in new[] { a, b, c })
				{
					Vector2 uv = tex != null && v.Tex0 >= 0
						? new Vector2(tex.Values[v.Tex0].X, tex.Values[v.Tex0].Y) : Vector2.Zero;
					draw.Verts.Add(new BrawlFxVertex
					{
						Pos = Vector3.Transform(pos.Values[v.Position], matrix),
						Uv = uv, Primary = primary, Secondary = secondary,
					});
				}
			}
		}
	}

	/// <summary>
	/// Only stage 0 is read; a null material or one with no stages yields no texture, no blending
	/// and white.
	/// </summary>
	private static (string, bool, Vector4, Vector3) Fold(GxMaterial m)
	{
		if (m == null || m.NumTevStage < 1)
		{
			return (null, false, Vector4.One, Vector3.One);
		}
		GxTevStage t = m.Stages[0];
		const int ras = 10;
		Reg reg = new() { m = m, ras = new(m.MatColor, m.MatColorA) };
		string texture = t.TexMap >= 0 ? m.TexNames[t.TexMap] : null;
		Vector3 color, secondary;
		// Here a and b stay apart as secondary and primary colours for use with the texture;
		// otherwise the stage is evaluated to one colour and the texture is dropped.
		if (t.Cc == 8 && texture != null)
		{
			secondary = Value(t.Ca, reg);
			color = Value(t.Cb, reg);
		}
		else
		{
			// GX evaluates d + a(1 - c) + bc.
			Vector3 mix = Value(t.Cc, reg);
			color = Value(t.Ca, reg) * (Vector3.One - mix) + Value(t.Cb, reg) * mix
				+ Value(t.Cd, reg);
			secondary = color;
			texture = null;
		}
		float Alpha(int input) => input switch
		{
			1 => m.Reg[1].W,
			2 => m.Reg[2].W,
			3 => m.Reg[3].W,
			5 => reg.ras.W,
			4 => 1f,
			_ => 0f,
		};
		float a = Alpha(t.Aa), b = Alpha(t.Ab), c = Alpha(t.Ac), d = Alpha(t.Ad);
		// For example, a=0.2, b=0.8, c=0.5, d=0 gives 0.1+0.4=0.5, then clamped to 0..1.
		float alpha = Math.Clamp(a * (1f - c) + b * c + d, 0f, 1f);
		bool add = m.BlendEnable && m.BlendDst == 1;
		// Without blending the draw is always fully opaque, whatever the stage's alpha.
		if (!m.BlendEnable)
		{
			alpha = 1f;
		}
		return (texture, add, new Vector4(color, alpha), secondary);

		Vector3 Value(int input, Reg r) => input switch
		{
			0 => new(r.m.Reg[0].X, r.m.Reg[0].Y, r.m.Reg[0].Z),
			2 => new(r.m.Reg[1].X, r.m.Reg[1].Y, r.m.Reg[1].Z),
			4 => new(r.m.Reg[2].X, r.m.Reg[2].Y, r.m.Reg[2].Z),
			6 => new(r.m.Reg[3].X, r.m.Reg[3].Y, r.m.Reg[3].Z),
			ras => new(r.ras.X, r.ras.Y, r.ras.Z),
			12 => Vector3.One,
			13 => new(0.5f),
			8 => Vector3.One,
			_ => Vector3.Zero,
		};
	}

	/// <summary>
	/// Parents are resolved first by recursion; a root bone is multiplied by the caller's
	/// transform.
	/// </summary>
	private static Matrix4x4 World(BrawlBone b, ref Scene cur)
	{
		if (cur.world.TryGetValue(b.Number, out Matrix4x4 existing))
		{
			return existing;
		}
		// Looping clips wrap by modulo, others clamp: frame 40 of a 30-frame clip reads frame 29.
		// A missing animation or bone pose falls back to the bind values.
		BrawlBonePose? animated = cur.model.Animation?.Evaluate(b.Name,
			cur.model.Animation.Loops && cur.model.Animation.FrameCount > 0
				? cur.frame % cur.model.Animation.FrameCount
				: Math.Min(cur.frame, Math.Max(0, cur.model.Animation.FrameCount - 1)));
		BrawlBonePose p = animated
			?? new BrawlBonePose(b.Scale, b.Rotation, b.Translation);
		Matrix4x4 local = Matrix4x4.CreateScale(p.Scale)
			* Matrix4x4.CreateRotationX(p.Rotation.X * MathF.PI / 180f)
			* Matrix4x4.CreateRotationY(p.Rotation.Y * MathF.PI / 180f)
			* Matrix4x4.CreateRotationZ(p.Rotation.Z * MathF.PI / 180f)
			* Matrix4x4.CreateTranslation(p.Translation);
		BrawlBone parent = b.Parent >= 0 ? cur.mesh.BoneByNumber(b.Parent) : null;
		local = parent != null ? local * World(parent, ref cur) : local * cur.transform;
		return cur.world[b.Number] = local;
	}
}
