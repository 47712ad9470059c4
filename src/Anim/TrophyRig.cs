using OpenTK.Mathematics;

namespace MphRecomp.Anim;

/// <summary>
/// Per-scan rig: bind matrices, skinning data, and the attachments, hidden vertices and cut
/// triangles that decide which parts of the mesh are drawn.
/// </summary>
public sealed class TrophyRig
{
    public string Rig = "";

    public float[] Lengths = [];

    /// <summary>Null where a node has no offset.</summary>
    public Vector3?[] Offsets = [];

    /// <summary>Per-node bind matrix and its inverse.</summary>
    public Matrix4[] BindWorld = [];
    public Matrix4[] InvBind = [];

    public Vector3[] Vertices = [];
    public int[] Bones = [];
    public float[] Weights = [];
    public string RefPose = "";
    public string Deviations = "";

    public Vector3[] FittedDs = [];
    public int[] FittedDsNode = [];

    // Trophy space to rig space.
    public Matrix4 TrophyToRig;

    public float ChamferStart;
    public float ChamferGlobal;
    public float ChamferFinal;

    public Vector3[]? BindPos;
    public Quaternion[]? BindRot;

    /// <summary>
    /// Shallow copy: arrays, attachments, CutTris and the position index stay shared with the
    /// original.
    /// </summary>
    public TrophyRig Copy() => (TrophyRig)MemberwiseClone();

    /// <summary>A vertex's total weight on nodes whose attachment hides the mesh.</summary>
    public float ReplacedWeight(int v)
    {
        float d = 0;
        // Four influences per vertex, at stride 4 in Bones and Weights.
        for (int s = 0; s < 4; s++)
            foreach (var a in Attachments)
                if (a.HidesOwnMesh && Bones[v * 4 + s] == a.Node)
                    d += Weights[v * 4 + s];
        return d;
    }

    /// <summary>
    /// Three compare-swaps sort ascending, so any winding gives one key, e.g. (5,2,9) and (9,5,2)
    /// both give (2,5,9).
    /// </summary>
    public static (int, int, int) TriKey(int a, int b, int c)
    {
        if (a > b) (a, b) = (b, a);
        if (b > c) (b, c) = (c, b);
        if (a > b) (a, b) = (b, a);
        return (a, b, c);
    }

    /// <summary>
    /// Is this triangle hidden? It is when any of its vertices is hidden, when it is a recorded
    /// cut triangle, or when its vertices' replaced weight adds up to at least 1.5.
    /// </summary>
    public bool HidesTriangle(int a, int b, int c)
    {
        // An empty Hidden means no vertex is hidden; otherwise it must cover every index passed
        // in.
        if (Hidden.Length != 0 && (Hidden[a] || Hidden[b] || Hidden[c])) return true;
        if (CutTris.Count != 0 && CutTris.Contains(TriKey(a, b, c))) return true;
        // For example, one fully replaced vertex gives 1.0 and the triangle stays, two give 2.0
        // and it hides, and 0.5 on each vertex reaches 1.5 and hides.
        return Attachments.Length != 0 && ReplacedWeight(a) + ReplacedWeight(b) + ReplacedWeight(c) >= 1.5f;
    }

    /// <summary>A vertex's index by exact position (-1 if none).</summary>
    public int IndexOf(System.Numerics.Vector3 p) => _index.TryGetValue((p.X, p.Y, p.Z), out int i) ? i : -1;

    /// <summary>
    /// Must run again after Vertices changes, or IndexOf answers for the old positions.
    /// </summary>
    internal void BuildIndex()
    {
        _index.Clear();
        for (int i = 0; i < Vertices.Length; i++)
            _index[(Vertices[i].X, Vertices[i].Y, Vertices[i].Z)] = i;
    }

    private readonly Dictionary<(float, float, float), int> _index = [];
    public readonly HashSet<(int, int, int)> CutTris = [];

    /// <summary>A device parented to a node.</summary>
    public sealed class Attachment
    {
        public int Node;
        public float Scale = 1;

        public Vector3? Anchor;
        public float Cut;

        /// <summary>Triangles carrying weight on this node count as replaced.</summary>
        public bool HidesOwnMesh;
    }

    public Attachment[] Attachments = [];

    /// <summary>Per-vertex: hidden.</summary>
    public bool[] Hidden = [];
}
