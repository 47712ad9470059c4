/*
 * Holds an imported skeletal body: parallel per-bone arrays of names, parent indices and bind
 * scale, rotation (in degrees) and translation; material parts made of skinned corners; and clips
 * whose frames hold either full local matrices or per-bone S, R and T keys flagged by Has.
 */
using OpenTK.Mathematics;

namespace MphRecomp.Import.BrawlBody;

public sealed class BrawlBodySource
{
	public string[] Names = Array.Empty<string>();
	public int[] Parent = Array.Empty<int>();
	public Vector3[] Scale = Array.Empty<Vector3>();
	public Vector3[] Rotation = Array.Empty<Vector3>();
	public Vector3[] Translation = Array.Empty<Vector3>();
	public readonly List<BrawlBodyPart> Parts = new();
	public readonly List<BrawlBodyClip> Clips = new();
	public string Pelvis = "HipN";
	public string[] Pinned = { "TopN", "TransN" };
	public string[] Feet = { "LFootJ", "RFootJ" };
	public string Source = "";

	/// <summary>
	/// Gives an index into the parallel bone arrays, or -1 when no bone has that name.
	/// </summary>
	public int Bone(string name) => Array.IndexOf(Names, name);
}

public sealed class BrawlBodyPart
{
	public string Material = "";
	public readonly List<BrawlBodyCorner> Corners = new();
}

public sealed class BrawlBodyClip
{
	public int Frames;
	public bool Loop;
	public Matrix4[,] Locals;
	public string Name = "";
	public Vector3[,] S = new Vector3[0, 0];
	public Vector3[,] R = new Vector3[0, 0];
	public Vector3[,] T = new Vector3[0, 0];
	public bool[] Has = Array.Empty<bool>();
}
