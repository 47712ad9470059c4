using MphRead.Formats.Collision;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

/// <summary>
/// The polygons a map draws: points, the point indices each polygon runs over, and the polygons. Map models give
/// triangles; a room's collision gives its surfaces, each with its stored normal and the creases worth outlining.
/// </summary>
public sealed class MapGeometry
{
    /// <summary>A polygon's run of Indices, its material in the map model, its normal, and whether it faces up.</summary>
    public readonly record struct Poly(int Start, int Count, int Material, Vector3 Normal, bool Top);

    public List<Vector3> Points { get; } = [];
    public List<int> Indices { get; } = [];
    public List<Poly> Polys { get; } = [];
    public bool IsCollision { get; private init; }
    /// <summary>Collision edges as point pairs and the polygon they outline.</summary>
    public List<(int P1, int P2, int Face)> Creases { get; } = [];

    /// <summary>A polygon whose normal's Y is above this faces up.</summary>
    private const float TopY = 0.7f;

    /// <summary>Adds a triangle of a map model's material.</summary>
    public void AddTriangle(Vector3 a, Vector3 b, Vector3 c, int material)
    {
        Vector3 n = Vector3.Cross(b - a, c - a);
        n = n.LengthSquared > 1e-12f ? n.Normalized() : Vector3.Zero;
        Polys.Add(new Poly(Indices.Count, 3, material, n, n.Y > TopY));
        foreach (Vector3 p in new[] { a, b, c })
        {
            Indices.Add(Points.Count);
            Points.Add(p);
        }
    }

    /// <summary>
    /// A room's collision surfaces moved by the offset. An edge is a crease unless another surface shares it and faces
    /// within about 8° of the same way, so a flat floor cut into several surfaces outlines as one.
    /// </summary>
    public static MapGeometry Collision(MphCollisionInfo info, Vector3 offset)
    {
        var g = new MapGeometry { IsCollision = true };
        g.Points.AddRange(info.Points.Select(p => p + offset));
        g.Indices.AddRange(info.PointIndices);
        foreach (CollisionData data in info.Data)
        {
            Vector3 n = info.Planes[data.PlaneIndex].Xyz;
            g.Polys.Add(new Poly(data.PointStartIndex, data.PointIndexCount, 0, n, n.Y > TopY));
        }
        var faces = new Dictionary<(long, long), List<int>>();
        IEnumerable<(int P1, int P2, int Face)> Edges() => g.Polys.SelectMany((poly, face) => Enumerable.Range(0, poly.Count)
            .Select(k => (g.Indices[poly.Start + k], g.Indices[poly.Start + (k + 1) % poly.Count], face)));
        foreach ((int p1, int p2, int face) in Edges())
        {
            (long, long) key = PrimeMap.Edge(g.Points[p1], g.Points[p2]);
            if (!faces.TryGetValue(key, out List<int>? list))
                faces[key] = list = [];
            list.Add(face);
        }
        g.Creases.AddRange(Edges().Where(e => !faces[PrimeMap.Edge(g.Points[e.P1], g.Points[e.P2])]
            .Any(q => q != e.Face && Vector3.Dot(g.Polys[q].Normal, g.Polys[e.Face].Normal) > 0.99f)));
        return g;
    }
}
