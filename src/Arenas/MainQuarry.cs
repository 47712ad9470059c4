using OpenTK.Mathematics;
using static MphRecomp.Import.Retro.Scly1;

namespace MphRecomp.Arenas;

/// <summary>The quarry rooms' pieces: the crane's booth console and the crates stacked on one another.</summary>
internal static class MainQuarry
{
    /// <summary>
    /// The booth console that swings the crane, as the import keeps it in the room's own (source) coordinates: its
    /// triangles and middle are taken into room coordinates.
    /// </summary>
    public static void BoothConsole(MainQuarryCrane.CraneSpot spot, Func<float, float, float, Vector3> to)
    {
        float[] Map(float[] v)
        {
            var r = new float[v.Length - v.Length % 3];
            for (int i = 0; i + 2 < v.Length; i += 3)
            {
                Vector3 p = to(v[i], v[i + 1], v[i + 2]);
                (r[i], r[i + 1], r[i + 2]) = (p.X, p.Y, p.Z);
            }
            return r;
        }
        spot.PanelTris = Map(spot.PanelTris);
        spot.PanelCenter = Map(spot.PanelCenter);
    }

    /// <summary>
    /// Links the crates that stand on one another: a crate whose bottom sits within 0.3 of another's top, with its
    /// middle over that one's footprint, is listed above it. Returns the note that says how many stand on others.
    /// </summary>
    public static string Stacks(List<Obj> objs, List<MiningPlazaCrates.CrateSpot> crates, string name)
    {
        int stacked = 0;
        foreach (MiningPlazaCrates.CrateSpot under in crates)
        {
            Vector3 u = MiningPlazaCrates.V(under.Center);
            uint[] above = crates.Where(c => !ReferenceEquals(c, under)).Where(c =>
            {
                Vector3 v = MiningPlazaCrates.V(c.Center);
                // The crate's bottom lies as far below its middle as its top lies above it.
                float bottom = 2 * v.Y - c.Top;
                return MathF.Abs(bottom - under.Top) < 0.3f && (v.Xz - u.Xz).Length < under.Radius;
            }).Select(c => c.Id).ToArray();
            under.Above = above.Length > 0 ? above : null;
            stacked += above.Length;
        }
        return $"{name}: {stacked} of {crates.Count} crates stand on others";
    }
}
