using System.Text;
using MphRead;
using OpenTK.Mathematics;

namespace MphRecomp.Anim;

/// <summary>
/// A trophy's rigs: the hunter's DS skeleton fitted onto the trophy's own vertices, one rig per variant, each cached
/// beside the DAE. The fit stands the skeleton's idle pose in the trophy (its feet on the trophy's floor, its height
/// the trophy's) and skins each vertex to the bones nearest it: the rigid variant wholly to the nearest, the retro
/// (articulated) variant to the two nearest, by how near. The cache, little-endian: "MPHRIG1\0", the variant's key, the
/// trophy-to-rig matrix, each node's bind matrix, then each vertex (trophy space) with four bones and four weights.
/// </summary>
public static class TrophyRigIO
{
    public sealed record Variant(string Key, int Influences);

    public static readonly IReadOnlyList<Variant> Variants = [new("rigid", 1), new("retro", 2)];

    private const int IdleAnimation = 8;

    public static string PathFor(string daePath, Variant v) => Path.ChangeExtension(daePath, $".{v.Key}.rig");

    /// <summary>Where the variant's layout (the gear and the ring pieces on the rig) is kept.</summary>
    public static string LayoutPathFor(string daePath, Variant v) => Path.ChangeExtension(daePath, $".{v.Key}.layout.txt");

    /// <summary>
    /// The variant's rig: its cache, unless asked to fit afresh or the cache is missing or unreadable; a fit is cached.
    /// Null when the fit yields nothing (no vertices, or no height to stand in).
    /// </summary>
    public static TrophyRig? LoadOrFitVariant(string daePath, Model skeleton, List<Vector3> read, Variant v, bool refit,
        Action<string>? log = null)
    {
        string path = PathFor(daePath, v);
        if (!refit && File.Exists(path))
        {
            try
            {
                return Load(path);
            }
            catch (Exception e) when (e is IOException or InvalidDataException)
            {
                log?.Invoke($"{Path.GetFileName(path)}: {e.Message}; fitting it again");
            }
        }
        TrophyRig? rig = Fit(skeleton, read, v);
        if (rig == null)
            return null;
        Save(path, rig);
        log?.Invoke($"{v.Key} rig: {rig.Vertices.Length} vertices on {rig.BindWorld.Length} bones");
        return rig;
    }

    public static TrophyRig? Fit(Model skeleton, List<Vector3> read, Variant v)
    {
        var s = new DsSkeleton(skeleton);
        var pose = new SkeletonPose(s.Count);
        var world = new Matrix4[s.Count];
        DsSkeleton.Sample(skeleton, IdleAnimation, 0, pose);
        s.Fk(pose, world);
        Vector3[] joints = world.Select(m => m.Row3.Xyz).ToArray();
        Vector3[] vertices = read.Distinct().ToArray();
        if (joints.Length == 0 || vertices.Length == 0)
            return null;
        (Vector3 jointLow, Vector3 jointHigh) = Bounds(joints);
        (Vector3 low, Vector3 high) = Bounds(vertices);
        if (jointHigh.Y - jointLow.Y <= 0 || high.Y - low.Y <= 0)
            return null;
        Matrix4 toRig = Matrix4.CreateTranslation(-Floor(low, high)) * Matrix4.CreateScale((jointHigh.Y - jointLow.Y) / (high.Y - low.Y))
            * Matrix4.CreateTranslation(Floor(jointLow, jointHigh));
        var rig = new TrophyRig
        {
            Rig = v.Key, TrophyToRig = toRig, BindWorld = world, InvBind = world.Select(m => m.Inverted()).ToArray(),
            Vertices = vertices, Bones = new int[vertices.Length * 4], Weights = new float[vertices.Length * 4],
        };
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 at = Vector3.TransformPosition(vertices[i], toRig);
            var nearest = Enumerable.Range(0, joints.Length).Select(b => (Bone: b, Distance: Distance(s, joints, b, at)))
                .OrderBy(b => b.Distance).Take(v.Influences).ToArray();
            float total = nearest.Sum(b => 1 / (b.Distance + 1e-4f));
            for (int k = 0; k < nearest.Length; k++)
            {
                rig.Bones[i * 4 + k] = nearest[k].Bone;
                rig.Weights[i * 4 + k] = 1 / (nearest[k].Distance + 1e-4f) / total;
            }
        }
        rig.BuildIndex();
        return rig;
    }

    // a bone's reach: the segments to its children, or its joint when it has none
    private static float Distance(DsSkeleton s, Vector3[] joints, int bone, Vector3 p)
    {
        float best = (p - joints[bone]).Length;
        for (int c = 0; c < s.Count; c++)
        {
            if (s.Parent[c] != bone)
                continue;
            Vector3 d = joints[c] - joints[bone];
            float t = d.LengthSquared > 0 ? Math.Clamp(Vector3.Dot(p - joints[bone], d) / d.LengthSquared, 0, 1) : 0;
            best = MathF.Min(best, (p - (joints[bone] + d * t)).Length);
        }
        return best;
    }

    private static (Vector3 Low, Vector3 High) Bounds(IEnumerable<Vector3> points)
        => points.Aggregate((Low: new Vector3(float.MaxValue), High: new Vector3(float.MinValue)),
            (b, p) => (Vector3.ComponentMin(b.Low, p), Vector3.ComponentMax(b.High, p)));

    // the middle of the bounds' floor
    private static Vector3 Floor(Vector3 low, Vector3 high) => new((low.X + high.X) / 2, low.Y, (low.Z + high.Z) / 2);

    public static void Save(string path, TrophyRig rig)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("MPHRIG1\0"));
        w.Write(rig.Rig);
        Write(w, rig.TrophyToRig);
        w.Write(rig.BindWorld.Length);
        foreach (Matrix4 m in rig.BindWorld)
            Write(w, m);
        w.Write(rig.Vertices.Length);
        for (int i = 0; i < rig.Vertices.Length; i++)
        {
            w.Write(rig.Vertices[i].X); w.Write(rig.Vertices[i].Y); w.Write(rig.Vertices[i].Z);
            for (int k = 0; k < 4; k++) w.Write(rig.Bones[i * 4 + k]);
            for (int k = 0; k < 4; k++) w.Write(rig.Weights[i * 4 + k]);
        }
    }

    /// <summary>Throws InvalidDataException for what is not a rig cache, EndOfStreamException for one cut short.</summary>
    public static TrophyRig Load(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "MPHRIG1\0")
            throw new InvalidDataException($"{path}: not a rig");
        var rig = new TrophyRig { Rig = r.ReadString(), TrophyToRig = Read(r) };
        rig.BindWorld = Enumerable.Range(0, r.ReadInt32()).Select(_ => Read(r)).ToArray();
        rig.InvBind = rig.BindWorld.Select(m => m.Inverted()).ToArray();
        int n = r.ReadInt32();
        (rig.Vertices, rig.Bones, rig.Weights) = (new Vector3[n], new int[n * 4], new float[n * 4]);
        for (int i = 0; i < n; i++)
        {
            rig.Vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int k = 0; k < 4; k++) rig.Bones[i * 4 + k] = r.ReadInt32();
            for (int k = 0; k < 4; k++) rig.Weights[i * 4 + k] = r.ReadSingle();
        }
        rig.BuildIndex();
        return rig;
    }

    private static void Write(BinaryWriter w, Matrix4 m)
    {
        for (int i = 0; i < 16; i++)
            w.Write(m[i / 4, i % 4]);
    }

    private static Matrix4 Read(BinaryReader r)
    {
        var m = new Matrix4();
        for (int i = 0; i < 16; i++)
            m[i / 4, i % 4] = r.ReadSingle();
        return m;
    }
}
