namespace MphRecomp.Import.Beyond;

/// <summary>
/// A character file's skeleton: its nodes by name, their parents, rest poses and bind poses, and
/// the world matrices (row-major 4x4, as <see cref="ChprMath"/> works) they compose to.
/// </summary>
public sealed class ChprSkeleton
{
    public string[] Names = Array.Empty<string>();
    public int[] Parent = Array.Empty<int>();
    /// <summary>Each name's node; a name spelled twice keeps its first node.</summary>
    public readonly Dictionary<string, int> Index = new(StringComparer.Ordinal);
    /// <summary>The rest rotations (w, x, y, z) and translations, relative to the parent.</summary>
    public double[][] RestRot = Array.Empty<double[]>(), RestTrans = Array.Empty<double[]>();
    /// <summary>Each node's rest pose composed over its parents'.</summary>
    public double[][] RestWorld = Array.Empty<double[]>();
    /// <summary>The bind world matrices the file gives, by node.</summary>
    public Dictionary<int, double[]> BindWorld = new();

    public static ChprSkeleton Build(Chpr chpr)
    {
        var n = chpr.AbsNodes;
        var sk = new ChprSkeleton
        {
            Names = n.Names, Parent = n.Parent, RestRot = n.Rot, RestTrans = n.Trans, BindWorld = chpr.Binds,
        };
        for (int i = 0; i < sk.Names.Length; i++)
            sk.Index.TryAdd(sk.Names[i], i);
        sk.RestWorld = sk.Compose(j => ChprMath.Trs(sk.RestRot[j], sk.RestTrans[j]));
        return sk;
    }

    /// <summary>A joint's rest rotation (w, x, y, z) and translation; identity for a name the skeleton lacks.</summary>
    public (double[] Rot, double[] Trans) RestLocal(string name) =>
        Index.TryGetValue(name, out int j)
            ? ((double[])RestRot[j].Clone(), (double[])RestTrans[j].Clone())
            : (new double[] { 1, 0, 0, 0 }, new double[3]);

    /// <summary>
    /// Every node's world matrix, by name, with the given local matrices in place of the rest pose
    /// for the nodes they name.
    /// </summary>
    public Dictionary<string, double[]> Worlds(Dictionary<string, double[]> locals)
    {
        double[][] worlds = Compose(j => locals.TryGetValue(Names[j], out var m) ? m : ChprMath.Trs(RestRot[j], RestTrans[j]));
        var byName = new Dictionary<string, double[]>(StringComparer.Ordinal);
        for (int j = 0; j < Names.Length; j++)
            byName.TryAdd(Names[j], worlds[j]);
        return byName;
    }

    /// <summary>Each node's local matrix composed over its parents'; a node met again on its own parent chain is taken as a root.</summary>
    private double[][] Compose(Func<int, double[]> local)
    {
        var worlds = new double[Names.Length][];
        var busy = new bool[Names.Length];
        double[] World(int j)
        {
            if (worlds[j] != null)
                return worlds[j];
            busy[j] = true;
            int p = Parent[j];
            double[] m = p >= 0 && !busy[p] ? ChprMath.MatMul(World(p), local(j)) : local(j);
            busy[j] = false;
            return worlds[j] = m;
        }
        for (int j = 0; j < Names.Length; j++)
            World(j);
        return worlds;
    }
}
