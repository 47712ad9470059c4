using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

/// <summary>
/// Segment casts and floor searches over a room's triangles. The triangles are binned on a grid over the ground
/// plane, so a cast tests only those whose cells its path's box touches; casts may run from several threads.
/// </summary>
public sealed class ArenaRaycaster
{
    private readonly (Vector3 A, Vector3 E1, Vector3 E2, Vector3 N)[] _tris;
    private readonly List<int>[] _cells;
    private readonly int _nx, _nz;
    private readonly float _cell;

    /// <summary>The corners of the triangles' box.</summary>
    public Vector3 Min { get; }
    public Vector3 Max { get; }

    public ArenaRaycaster(IEnumerable<(Vector3, Vector3, Vector3)> tris)
    {
        _tris = tris.Select(t => (t.Item1, t.Item2 - t.Item1, t.Item3 - t.Item1,
            Vector3.Cross(t.Item2 - t.Item1, t.Item3 - t.Item1).Normalized())).ToArray();
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (var (a, e1, e2, _) in _tris)
            foreach (Vector3 p in new[] { a, a + e1, a + e2 })
                (min, max) = (Vector3.ComponentMin(min, p), Vector3.ComponentMax(max, p));
        if (_tris.Length == 0)
            min = max = Vector3.Zero;
        (Min, Max) = (min, max);
        // About 64 cells a side, and none under 2 units.
        _cell = MathF.Max(2f, MathF.Max(max.X - min.X, max.Z - min.Z) / 64f);
        _nx = (int)((max.X - min.X) / _cell) + 1;
        _nz = (int)((max.Z - min.Z) / _cell) + 1;
        _cells = new List<int>[_nx * _nz];
        for (int i = 0; i < _tris.Length; i++)
        {
            var (a, e1, e2, _) = _tris[i];
            Vector3 lo = Vector3.ComponentMin(a, Vector3.ComponentMin(a + e1, a + e2));
            Vector3 hi = Vector3.ComponentMax(a, Vector3.ComponentMax(a + e1, a + e2));
            foreach (int c in Cells(lo, hi))
                (_cells[c] ??= new()).Add(i);
        }
    }

    private IEnumerable<int> Cells(Vector3 lo, Vector3 hi)
    {
        int x0 = Math.Clamp((int)((lo.X - Min.X) / _cell), 0, _nx - 1), x1 = Math.Clamp((int)((hi.X - Min.X) / _cell), 0, _nx - 1);
        int z0 = Math.Clamp((int)((lo.Z - Min.Z) / _cell), 0, _nz - 1), z1 = Math.Clamp((int)((hi.Z - Min.Z) / _cell), 0, _nz - 1);
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
                yield return z * _nx + x;
    }

    /// <summary>
    /// The first triangle the segment from one point to the other crosses: how far along it (0 at the start, 1 at
    /// the end) and the triangle's normal, turned to face the segment's start. Null when it crosses none.
    /// </summary>
    public (float, Vector3)? Cast(Vector3 from, Vector3 to)
    {
        Vector3 d = to - from;
        float best = float.MaxValue;
        Vector3 normal = default;
        foreach (int c in Cells(Vector3.ComponentMin(from, to), Vector3.ComponentMax(from, to)))
        {
            if (_cells[c] is not { } list)
                continue;
            foreach (int i in list)
            {
                var (a, e1, e2, n) = _tris[i];
                // Moller-Trumbore; both faces count.
                Vector3 pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (MathF.Abs(det) < 1e-12f)
                    continue;
                float inv = 1 / det;
                Vector3 tv = from - a;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0 || u > 1)
                    continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float v = Vector3.Dot(d, qv) * inv;
                if (v < 0 || u + v > 1)
                    continue;
                float t = Vector3.Dot(e2, qv) * inv;
                if (t >= 0 && t <= 1 && t < best)
                    (best, normal) = (t, Vector3.Dot(n, d) > 0 ? -n : n);
            }
        }
        return best == float.MaxValue ? null : (best, normal);
    }

    /// <summary>The first floor (a surface facing up by at least minUp) within depth straight below a point.</summary>
    public Vector3? FloorBelow(Vector3 p, float depth, float minUp = 0.7f)
        => Cast(p, p - Vector3.UnitY * depth) is ({ } t, var n) && n.Y >= minUp ? p - Vector3.UnitY * (depth * t) : null;
}
