using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Hd;

/// <summary>
/// A static ball with veins: the veins are a character of their own, skinned, that sits on the ball only in a
/// clip's pose, and whose colours the game's code sets as it draws them. The recipe's "veins" rebuilds the ball
/// with them: the veins' model posed at the first key of that clip, in the ball's axes and scale, joins the
/// trophy as its own part; its copy of the shell is left to the ball's own model; and the colours the game sets
/// are baked into the textures: the red vein and the vent it feeds keep only their red, the blue veins and the
/// middle only their blue.
/// </summary>
public static class VeinBall
{
    /// <summary>The veins' character (ANCS id and name), the clip that poses it, and its materials by role.</summary>
    public sealed record Spec(uint Ancs, string Char, string Pose, int Shell, int Red, int[] Blue, int Vent, int[] Middle);

    public static void Build(Func<uint, byte[]> res, HdRecipe h, RetroTrophy.Result result, double s, Action<float, string> say)
    {
        Spec v = h.Veins!;
        var (cmdl, cskr, cinf) = Ancs.FindCharacter(res(v.Ancs), v.Char);
        var m = Cmdl.Load(res, cmdl, cskr, 0);
        var set = Ancs.Parse(res(v.Ancs)).Set ?? throw new InvalidDataException($"{v.Ancs:x8}: no animation set found");
        var clip = set.Anims.FirstOrDefault(a => a.Item1 == v.Pose).Item2 ?? throw new InvalidDataException($"{v.Char}: no clip '{v.Pose}'");
        uint anim = Ancs.Prims(clip).FirstOrDefault()?.AnimId ?? throw new InvalidDataException($"{v.Char}: clip '{v.Pose}' plays no animation");
        Pose(m, Cinf.Load(res(cinf)), Retro.Anim.Load(res(anim), echoesEndian: h.Game == "mp2"));

        int[] roles = [v.Shell, v.Red, .. v.Blue, v.Vent, .. v.Middle];
        foreach (int r in roles)
            if (r < 0 || r >= m.Materials.Length) throw new InvalidDataException($"{v.Char}: no material {r} of {m.Materials.Length}");
        // The shell's triangles go: the ball's own model is the shell.
        int[] keep = Enumerable.Range(0, m.TriangleCount).Where(t => m.TriangleMaterial[t] != v.Shell).ToArray();
        m.Triangles = keep.SelectMany(t => m.Triangles[(3 * t)..(3 * t + 3)]).ToArray();
        m.TriangleMaterial = keep.Select(t => m.TriangleMaterial[t]).ToArray();

        foreach (var (mats, channel) in new[] { ([v.Red, v.Vent], 0), (v.Blue.Concat(v.Middle).ToArray(), 2) })
            foreach (int mi in mats)
                foreach (uint tex in m.Materials[mi].TexIds)
                    result.TexFilters[tex] = rgba =>
                    {
                        for (int i = 0; i < rgba.Length; i += 4)
                            for (int c = 0; c < 3; c++)
                                if (c != channel) rgba[i + c] = 0;
                    };

        result.Parts.Add(new RetroTrophy.Part { Model = m, Mats = m.Materials.Select(RetroTrophy.Mat.From).ToArray(),
                                                P = RetroTrophy.ToTrophy(m.Positions, s), N = RetroTrophy.ToTrophy(m.Normals, 1), Tag = "vein_mat" });
        say(0.1f, $"veins {v.Char} posed by '{v.Pose}': {m.TriangleCount} triangles, {result.TexFilters.Count} textures coloured");
    }

    /// <summary>
    /// Moves the model's positions and normals from the bind pose to the clip's first key: each bone's pose is
    /// its parent's turned by the clip's rotation and moved by its translation (a bone the clip leaves out keeps
    /// its bind offset and no turn), and each position follows its bones by their weights.
    /// </summary>
    private static void Pose(Cmdl m, Cinf skel, Retro.Anim a)
    {
        var skin = m.Skin ?? throw new InvalidDataException("the veins' model has no skin");
        a.Sample(0, out var rot, out var trans);
        var world = new Dictionary<uint, (double[] R, double[] P)>();
        (double[] R, double[] P) World(uint id)
        {
            if (world.TryGetValue(id, out var w)) return w;
            var b = skel.Bones[id];
            bool root = b.Parent == id || !skel.Bones.ContainsKey(b.Parent);
            var (pr, pp) = root ? ([0, 0, 0, 1], [0, 0, 0]) : World(b.Parent);
            var bind = root ? new double[] { b.X, b.Y, b.Z } : [b.X - skel.Bones[b.Parent].X, b.Y - skel.Bones[b.Parent].Y, b.Z - skel.Bones[b.Parent].Z];
            double[] t = Turn(pr, trans.GetValueOrDefault(id, bind));
            return world[id] = (Mul(pr, rot.GetValueOrDefault(id, [0, 0, 0, 1])), [pp[0] + t[0], pp[1] + t[1], pp[2] + t[2]]);
        }
        (double[] R, double[] P, Cinf.Bone B, double W)[] Bones(int p) => (p < skin.Count ? skin[p] : []).Select(bw =>
            skel.Bones.TryGetValue(bw.Bone, out var b) ? (World(bw.Bone).R, World(bw.Bone).P, b, (double)bw.Weight)
                : throw new InvalidDataException($"the veins' skin names bone {bw.Bone}, which the skeleton lacks")).ToArray();

        float[] pos = (float[])m.Positions.Clone();
        for (int p = 0; p < m.PositionCount; p++)
        {
            double x = 0, y = 0, z = 0, sum = 0;
            foreach (var (r, at, b, w) in Bones(p))
            {
                double[] q = Turn(r, [m.Positions[3 * p] - b.X, m.Positions[3 * p + 1] - b.Y, m.Positions[3 * p + 2] - b.Z]);
                x += w * (at[0] + q[0]); y += w * (at[1] + q[1]); z += w * (at[2] + q[2]);
                sum += w;
            }
            if (sum > 0) (pos[3 * p], pos[3 * p + 1], pos[3 * p + 2]) = ((float)(x / sum), (float)(y / sum), (float)(z / sum));
        }
        // A normal turns with the bones of a position it is used with.
        float[] nrm = (float[])m.Normals.Clone();
        foreach (var c in m.Triangles.Where(c => c.N >= 0))
        {
            double x = 0, y = 0, z = 0;
            foreach (var (r, _, _, w) in Bones(c.P))
            {
                double[] q = Turn(r, [m.Normals[3 * c.N], m.Normals[3 * c.N + 1], m.Normals[3 * c.N + 2]]);
                x += w * q[0]; y += w * q[1]; z += w * q[2];
            }
            double n = Math.Sqrt(x * x + y * y + z * z);
            if (n > 0) (nrm[3 * c.N], nrm[3 * c.N + 1], nrm[3 * c.N + 2]) = ((float)(x / n), (float)(y / n), (float)(z / n));
        }
        m.Positions = pos;
        m.Normals = nrm;
    }

    /// <summary>Quaternion product a b, (x, y, z, w).</summary>
    internal static double[] Mul(double[] a, double[] b) =>
    [
        a[3] * b[0] + a[0] * b[3] + a[1] * b[2] - a[2] * b[1],
        a[3] * b[1] - a[0] * b[2] + a[1] * b[3] + a[2] * b[0],
        a[3] * b[2] + a[0] * b[1] - a[1] * b[0] + a[2] * b[3],
        a[3] * b[3] - a[0] * b[0] - a[1] * b[1] - a[2] * b[2],
    ];

    /// <summary>v turned by the quaternion q.</summary>
    internal static double[] Turn(double[] q, double[] v)
    {
        double[] r = Mul(Mul(q, [v[0], v[1], v[2], 0]), [-q[0], -q[1], -q[2], q[3]]);
        return [r[0], r[1], r[2]];
    }
}
