using OpenTK.Mathematics;

namespace MphRecomp.Import.BrawlBody;

/// <summary>
/// One corner of a part's triangles: where it is in the bind pose, its normal, texture coordinate and colour
/// (alpha in W), and the bones that move it with their weights.
/// </summary>
public sealed class BrawlBodyCorner
{
	public Vector3 Position;
	public Vector3 Normal;
	public Vector2 Uv;
	public Vector4 Color;
	public (int Bone, float Weight)[] Skin = Array.Empty<(int, float)>();
}
