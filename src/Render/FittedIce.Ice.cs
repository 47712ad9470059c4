/*
 * Builds an ice-shell model that fits an arbitrary body model by taking the triangle shell of a
 * stock ice model and reshaping it onto that body. A module initializer hooks model loading, so
 * names with either prefix are built here and all other names go to the earlier hook. Fit compares
 * each node's vertex cloud on a reference body with the target's cloud by mean, covariance and
 * principal axes, then moves every shell corner through its node's map. Snap then moves each
 * corner so that its signed distance to the target surface matches the distance the same corner
 * had to the reference surface. Build packs the result into a one-mesh model with a generated
 * display list, while ReferenceOf, ShellOnSkeleton and ShellOnModel give the same fit to callers
 * that supply their own bone clouds and surfaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using MphRead;
using OpenTK.Mathematics;

namespace MphRecomp.Render;

public static class FittedIce
{
    /// <summary>
    /// Names starting with this prefix build a fitted shell with per-corner normals; see Init.
    /// </summary>
    public const string Prefix = "FittedIce/";
    /// <summary>
    /// Names with this prefix build the same shell, but with one face normal per triangle wherever
    /// all three corners share a node.
    /// </summary>
    public const string FacetsPrefix = "FittedIceFacets/";

    /// <summary>
    /// A node cloud with fewer points gives no statistics, so that node borrows its parent's map or
    /// the fallback in Fit.
    /// </summary>
    private const int MinPoints = 8;

    // -------- models --------

    private const float ClampLo = 0.6f;
    /// <summary>
    /// Per-axis scale factors in Fit stay between ClampLo and ClampHi times the median scale, so
    /// one badly matched node cannot stretch or crush its part of the shell. With a median of 1.2
    /// the range is 0.72 to 1.92.
    /// </summary>
    private const float ClampHi = 1.6f;

    /// <summary>
    /// Largest distance a corner may move while snapping, as a share of body height; for a body 1.8
    /// tall this is 0.45.
    /// </summary>
    private const float SnapCapOfHeight = 0.25f;

    /// <summary>
    /// Cache of posed reference models and their posed triangle surfaces, keyed by reference name
    /// and guarded by locking on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, (Model model, List<Vector3[]> shell)> _posedRefs = new();

    /// <summary>
    /// Gives the name that the hook installed in Init turns into a fitted shell for body: the
    /// facets prefix plus the body name when facets is true, otherwise the plain prefix plus the
    /// body name.
    /// </summary>
    public static string NameFor(string body, bool facets)
    {
        return (facets ? FacetsPrefix : Prefix) + body;
    }

    /// <summary>
    /// Runs when the assembly loads, so the hook is in place before the first lookup. The earlier
    /// hook is kept and called for names this class does not handle, so other handlers chained the
    /// same way keep working.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var previous = Read.HostBuildModel;
        Read.HostBuildModel = name =>
        {
            if (name.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return BuildNamed(name, Prefix.Length, false);
            }
            if (name.StartsWith(FacetsPrefix, StringComparison.Ordinal))
            {
                return BuildNamed(name, FacetsPrefix.Length, true);
            }
            return previous?.Invoke(name);
        };
    }

    private static Model? BuildNamed(string name, int skip, bool facets)
    {
        // Whatever follows the prefix is the name of the body model to fit onto.
        string body = name.Substring(skip, name.Length - skip);
        Model src = Read.GetModelInstance(body, false, MetaDir.Models, false).Model;
        // The ice model is chosen from the body name, and the reference is the body chosen for
        // that ice, so Fit can compare reference and target node by node.
        string iceName = IceFor(body);
        Model ice = Read.GetModelInstance(iceName, false, MetaDir.Models, false).Model;
        string refName = ReferenceFor(iceName);
        Model reference = Read.GetModelInstance(refName, false, MetaDir.Models, false).Model;
        // Build and Snap index the source's nodes with the ice model's node numbers, so a source
        // with fewer nodes than the ice cannot carry the shell.
        if (src.Nodes.Count < ice.Nodes.Count)
        {
            return null;
        }
        // Fitting the reference onto itself skips posed snapping; each node is then mapped using
        // the same clouds on both sides.
        if (body == refName)
        {
            return Build(name, src, ice, reference, facets);
        }

        long start = Stopwatch.GetTimestamp();
        // The posed body, its height and the cached posed reference are gathered first; the time
        // taken to reach copied is logged as the body copy time, next to the total.
        ModelInstance inst = Read.GetModelInstance(body, false, MetaDir.Models, true);
        float height = BindHeight(inst.Model);
        Model posedSrc = Posed(inst);
        var (posedRef, refSurface) = PosedReference(refName);
        long copied = Stopwatch.GetTimestamp();

        // Passes the posed reference, the posed body and the height so Build can snap in posed
        // space; the reference surface comes from the cache instead of being rebuilt for every
        // body.
        Model built = Build(name, src, ice, reference, facets, (posedRef, posedSrc, height), refSurface);
        Console.WriteLine($"MPHIce: {name} built in {Stopwatch.GetElapsedTime(start).TotalMilliseconds:0} ms "
            + $"(body copy {Stopwatch.GetElapsedTime(start, copied).TotalMilliseconds:0} ms)");
        return built;
    }

    /// <summary>The posed reference model and its posed surface, built once per name.</summary>
    private static (Model model, List<Vector3[]> shell) PosedReference(string refName)
    {
        // Because the lock is held while posing, concurrent requests for the same reference wait
        // for one build instead of each posing it.
        lock (_posedRefs)
        {
            if (!_posedRefs.TryGetValue(refName, out var posed))
            {
                var model = Posed(refName);

                posed = (model, SurfaceOf(model));
                _posedRefs[refName] = posed;
            }

            return posed;
        }
    }

    /// <summary>
    /// Bodies whose names start with Nox or Trace use nox_ice and every other body uses samus_ice;
    /// the match is case-sensitive.
    /// </summary>
    public static string IceFor(string body)
    {
        if (body.StartsWith("Nox", StringComparison.Ordinal) || body.StartsWith("Trace", StringComparison.Ordinal))
        {
            return "nox_ice";
        }
        return "samus_ice";
    }

    /// <summary>
    /// Any ice name other than nox_ice maps to Samus_lod0.
    /// </summary>
    public static string ReferenceFor(string ice)
    {
        return ice == "nox_ice" ? "Nox_lod0" : "Samus_lod0";
    }

    public static float BindHeight(string body)
    {
        return BindHeight(Read.GetModelInstance(body, false, MetaDir.Models, true).Model);
    }

    /// <summary>
    /// Computes node matrices for frame 0, then measures the vertical extent of all decoded
    /// vertices, each moved by its node's Transform and scaled by the model's X scale. Decoded
    /// vertices are 13 floats each, with the position in the first three and the node matrix slot
    /// in the last. With no vertices, or with all of them at one height, there is no positive span
    /// and 1.8 is returned.
    /// </summary>
    private static float BindHeight(Model m)
    {
        m.ComputeNodeMatrices(0);
        float lo = float.MaxValue;
        float hi = float.MinValue;
        foreach (Mesh mesh in m.Meshes)
        {
            float[] verts = DsDisplayList.Decode(m, mesh, false, false);
            for (int v = 0; v + 13 <= verts.Length; v += 13)
            {
                Matrix4 transform = m.Nodes[m.NodeMatrixIds[(int)verts[v + 12]]].Transform;
                float y = Vector3.TransformPosition(new Vector3(verts[v], verts[v + 1], verts[v + 2]), transform).Y * m.Scale.X;
                lo = MathF.Min(lo, y);
                hi = MathF.Max(hi, y);
            }
        }
        return hi > lo ? hi - lo : 1.8f;
    }

    /// <summary>
    /// Reads the ice model's triangles in the node-local space they decode in, keeping the node,
    /// position and normal of each corner. Only whole triangles are kept: a mesh that decodes to 14
    /// vertices yields 12 corners. Consecutive triples of the result form triangles, and Build
    /// relies on that order.
    /// </summary>
    public static IceCorner[] ShellOf(Model ice)
    {
        var corners = new List<IceCorner>();
        foreach (Mesh mesh in ice.Meshes)
        {
            float[] verts = DsDisplayList.Decode(ice, mesh, false, false);
            int count = verts.Length / 13 / 3 * 3;
            for (int v = 0; v < count; v++)
            {
                int o = v * 13;
                corners.Add(new IceCorner
                {
                    Node = ice.NodeMatrixIds[(int)verts[o + 12]],
                    Pos = new Vector3(verts[o], verts[o + 1], verts[o + 2]),
                    Normal = new Vector3(verts[o + 3], verts[o + 4], verts[o + 5]),
                });
            }
        }
        return corners.ToArray();
    }

    /// <summary>
    /// Groups the decoded, undeformed vertex positions into one list per node. Meshes whose
    /// material is translucent with alpha below 31, or whose alpha is 0, are skipped, so only
    /// opaque geometry shapes the statistics.
    /// </summary>
    public static List<Vector3>[] CloudsOf(Model m)
    {
        var clouds = new List<Vector3>[m.Nodes.Count];
        for (int i = 0; i < clouds.Length; i++)
        {
            clouds[i] = new List<Vector3>();
        }
        foreach (Mesh mesh in m.Meshes)
        {
            Material material = m.Materials[mesh.MaterialId];
            if (material.RenderMode == RenderMode.Translucent && material.Alpha < 31)
            {
                continue;
            }
            if (material.Alpha == 0)
            {
                continue;
            }
            float[] verts = DsDisplayList.Decode(m, mesh, false, false);
            for (int v = 0; v + 13 <= verts.Length; v += 13)
            {
                int node = m.NodeMatrixIds[(int)verts[v + 12]];
                // The unsigned cast rejects negative node numbers as well as those past the end.
                if ((uint)node < (uint)clouds.Length)
                {
                    clouds[node].Add(new Vector3(verts[v], verts[v + 1], verts[v + 2]));
                }
            }
        }
        return clouds;
    }

    public static int[] ParentsOf(Model m)
    {
        return m.Nodes.Select(n => n.ParentIndex).ToArray();
    }

    /// <summary>
    /// Treats the matrix as rows: each output component is the dot product of one row with v.
    /// </summary>
    private static Vector3 Mul(Matrix3 m, Vector3 v)
    {
        return new Vector3(Vector3.Dot(m.Row0, v), Vector3.Dot(m.Row1, v), Vector3.Dot(m.Row2, v));
    }

    /// <summary>
    /// Variance of a cloud along a unit axis, computed as axis · Cov · axis.
    /// </summary>
    private static float Var(Matrix3 cov, Vector3 axis)
    {
        return Vector3.Dot(axis, Mul(cov, axis));
    }

    /// <summary>
    /// Finds the dominant axis of a covariance matrix by power iteration, starting from a vector
    /// that leans toward Y. It then removes that axis's share (c minus major times axis·axisᵀ) and
    /// iterates again from a vector perpendicular to the first axis. Returns the first axis, its
    /// variance and the variance along the second axis, which Fit compares to detect elongated
    /// nodes.
    /// </summary>
    private static (Vector3 axis, float major, float minor) Principal(Matrix3 c)
    {
        Vector3 axis = Top(c, new Vector3(0.3f, 1f, 0.2f).Normalized());
        float major = Var(c, axis);
        var deflated = new Matrix3(c.Row0 - axis * (axis.X * major), c.Row1 - axis * (axis.Y * major), c.Row2 - axis * (axis.Z * major));
        Vector3 second = Top(deflated, Vector3.Cross(axis, MathF.Abs(axis.X) < 0.9f ? Vector3.UnitX : Vector3.UnitZ).Normalized());
        return (axis, major, Var(deflated, second));
    }

    /// <summary>
    /// Power iteration: 64 rounds of multiplying and normalizing move v toward the eigenvector with
    /// the largest eigenvalue. If the matrix sends v to nearly zero, the last unit vector is
    /// returned unchanged.
    /// </summary>
    private static Vector3 Top(Matrix3 c, Vector3 v)
    {
        for (int i = 0; i < 64; i++)
        {
            Vector3 next = Mul(c, v);
            if (next.LengthSquared < 1e-24f)
            {
                break;
            }
            v = next.Normalized();
        }
        return v;
    }

    /// <summary>
    /// Rotation about the Y axis by angle, laid out as rows in the form Mul expects.
    /// </summary>
    private static Matrix3 RotY(float angle)
    {
        float cos = MathF.Cos(angle);
        float sin = MathF.Sin(angle);
        return new Matrix3(new Vector3(cos, 0f, sin), Vector3.UnitY, new Vector3(-sin, 0f, cos));
    }

    /// <summary>
    /// Builds the rotation that turns unit vector a onto unit vector b with Rodrigues' form I + K +
    /// K²(1 − cos)/sin², where K is the cross-product matrix of a × b.
    /// </summary>
    private static Matrix3 RotationBetween(Vector3 a, Vector3 b)
    {
        Vector3 cross = Vector3.Cross(a, b);
        float sinSq = cross.LengthSquared;
        float cos = Vector3.Dot(a, b);
        if (sinSq < 1e-12f)
        {
            if (cos > 0f)
            {
                return Matrix3.Identity;
            }
            Vector3 perp = Vector3.Cross(a, MathF.Abs(a.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY).Normalized();
            return new Matrix3(2f * perp * perp.X - Vector3.UnitX, 2f * perp * perp.Y - Vector3.UnitY, 2f * perp * perp.Z - Vector3.UnitZ);
        }
        var skew = new Matrix3(new Vector3(0f, -cross.Z, cross.Y), new Vector3(cross.Z, 0f, -cross.X), new Vector3(-cross.Y, cross.X, 0f));
        Matrix3 skewSq = skew * skew;
        float k = (1f - cos) / sinSq;
        return new Matrix3(Vector3.UnitX + skew.Row0 + skewSq.Row0 * k, Vector3.UnitY + skew.Row1 + skewSq.Row1 * k, Vector3.UnitZ + skew.Row2 + skewSq.Row2 * k);
    }

    /// <summary>
    /// Moves every shell corner from the reference body onto the target by giving each node a map
    /// built from its two point clouds. The overall scale is the median over nodes of sqrt(target
    /// trace / reference trace); for example, ratios of 0.9, 1.1 and 1.3 give 1.1. In model mode
    /// the target may also be turned about Y to line up the hips, and elongated nodes have their
    /// long axis rotated onto the target's.
    /// </summary>
    public static IceCorner[] Fit(IceCorner[] shell, List<Vector3>[] reference, List<Vector3>[] target, int[] parents, bool model = false, int hipL = -1, int hipR = -1)
    {
        // Only nodes present in both cloud arrays get statistics; higher node numbers use the
        // fallback map.
        int n = Math.Min(reference.Length, target.Length);
        var rs = new Stats[n];
        var ts = new Stats[n];
        var ratios = new List<float>();
        for (int i = 0; i < n; i++)
        {
            rs[i] = Stats.Of(reference[i]);
            ts[i] = Stats.Of(target[i]);
            if (rs[i] != null && ts[i] != null && rs[i].Trace > 1e-12f)
            {
                ratios.Add(MathF.Sqrt(ts[i].Trace / rs[i].Trace));
            }
        }
        ratios.Sort();
        // With an even count this picks the upper of the two middle values; with no usable node
        // the scale stays 1.
        float median = ratios.Count > 0 ? ratios[ratios.Count / 2] : 1f;

        Matrix3 turn = Matrix3.Identity;
        // The hip turn needs both hip nodes in range with statistics on both sides; otherwise no
        // turn is applied.
        if (model && (uint)hipL < (uint)n && (uint)hipR < (uint)n && rs[hipL] != null && rs[hipR] != null && ts[hipL] != null && ts[hipR] != null)
        {
            Vector3 refAcross = rs[hipL].Mean - rs[hipR].Mean;
            Vector3 tgtAcross = ts[hipL].Mean - ts[hipR].Mean;
            // Only the horizontal part of each left-to-right hip vector is compared, so the turn
            // is purely about Y.
            refAcross.Y = tgtAcross.Y = 0f;
            if (refAcross.LengthSquared > 1e-12f && tgtAcross.LengthSquared > 1e-12f)
            {
                // Acos gives the size of the angle but not its sign, so both directions are tried
                // and the one that lines the turned reference vector up better with the target is
                // kept. The clamp stops rounding from pushing the dot product just outside [-1,
                // 1], where Acos would return NaN.
                float angle = MathF.Acos(Math.Clamp(Vector3.Dot(refAcross.Normalized(), tgtAcross.Normalized()), -1f, 1f));
                Matrix3 plus = RotY(angle);
                Matrix3 minus = RotY(-angle);
                turn = Vector3.Dot(Mul(plus, refAcross), tgtAcross) >= Vector3.Dot(Mul(minus, refAcross), tgtAcross) ? plus : minus;
            }
        }

        var maps = new NodeMap[n];
        // Used for nodes that are out of range or past the depth limit: the hip turn plus a
        // uniform median scale about the origin, since RefMean and Mean stay zero.
        var fallback = new NodeMap { Rot = turn, Scale = new Vector3(median) };

        // Returns the map for node u, building it once and storing it in maps. The depth limit
        // stops the parent walk on cyclic or very deep parent chains.
        NodeMap MapOf(int u, int depth)
        {
            if ((uint)u >= (uint)n || depth > 64)
            {
                return fallback;
            }
            if (maps[u] != null)
            {
                return maps[u];
            }
            Stats refStats = rs[u];
            Stats tgtStats = ts[u];
            if (refStats == null || tgtStats == null)
            {
                // When statistics are missing, model mode takes the parent's map if the parent
                // index is in range and is not the node itself; otherwise the node gets the
                // fallback. The result is stored, so later corners on this node skip the walk.
                return maps[u] = model && (uint)parents[u] < (uint)n && parents[u] != u ? MapOf(parents[u], depth + 1) : fallback;
            }

            var map = new NodeMap { RefMean = refStats.Mean, Mean = tgtStats.Mean, Rot = turn };
            bool elongated = false;
            if (model)
            {
                // The reference covariance is first rotated by the hip turn so both principal axes
                // are compared in the target's frame.
                var (refAxis, refMajor, refMinor) = Principal(turn * refStats.Cov * Matrix3.Transpose(turn));
                var (tgtAxis, tgtMajor, tgtMinor) = Principal(tgtStats.Cov);
                // A node counts as elongated only when both clouds have a main variance more than
                // 2.5 times the second: 0.30 against 0.10 qualifies, 0.20 against 0.10 does not.
                elongated = refMajor > 2.5f * refMinor && tgtMajor > 2.5f * tgtMinor;
                if (elongated)
                {
                    int parent = parents[u];
                    // Principal axes have no sign, so each one is flipped to point away from its
                    // parent's mean; the rotation then turns the far end of a node toward the
                    // matching far end rather than toward its root.
                    if ((uint)parent < (uint)n && rs[parent] != null && Vector3.Dot(refAxis, Mul(turn, refStats.Mean - rs[parent].Mean)) < 0f)
                    {
                        refAxis = -refAxis;
                    }
                    if ((uint)parent < (uint)n && ts[parent] != null && Vector3.Dot(tgtAxis, tgtStats.Mean - ts[parent].Mean) < 0f)
                    {
                        tgtAxis = -tgtAxis;
                    }
                    // Applies the hip turn first, then swings the reference long axis onto the
                    // target's.
                    map.Rot = RotationBetween(refAxis, tgtAxis) * turn;
                    // Axes becomes an orthonormal frame whose first row is the target long axis,
                    // so scaling can act along and across the node.
                    Vector3 side = Vector3.Cross(tgtAxis, MathF.Abs(tgtAxis.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX).Normalized();
                    map.Axes = new Matrix3(tgtAxis, side, Vector3.Cross(tgtAxis, side));
                }
            }

            // Reference covariance after the node's rotation, so its variances can be compared
            // with the target's along the same axes.
            Matrix3 rcov = map.Rot * refStats.Cov * Matrix3.Transpose(map.Rot);

            // The scale along one axis is the ratio of standard deviations, sqrt(tgtVar / refVar),
            // kept inside the clamp band around the median; a reference with no spread falls back
            // to the median. For example, refVar 0.04 and tgtVar 0.09 give 1.5, which stays within
            // 0.72 to 1.92 for a median of 1.2.
            float S(Vector3 axis)
            {
                float refVar = Var(rcov, axis);
                float tgtVar = Var(tgtStats.Cov, axis);
                return Math.Clamp(refVar > 1e-12f ? MathF.Sqrt(tgtVar / refVar) : median, ClampLo * median, ClampHi * median);
            }

            if (elongated)
            {
                // Both side axes of an elongated node share the geometric mean of their scales, so
                // the cross-section scales evenly whatever side axis was picked: 1.0 and 1.44 give
                // 1.2.
                float across = MathF.Sqrt(S(map.Axes.Row1) * S(map.Axes.Row2));
                map.Scale = new Vector3(S(map.Axes.Row0), across, across);
            }
            else
            {
                // Without elongation, Axes is the identity, so scaling acts along world X, Y and Z
                // after rotation.
                map.Scale = new Vector3(S(map.Axes.Row0), S(map.Axes.Row1), S(map.Axes.Row2));
            }
            return maps[u] = map;
        }

        var fitted = new IceCorner[shell.Length];
        for (int i = 0; i < shell.Length; i++)
        {
            IceCorner corner = shell[i];
            // Each corner is mapped by its own node; normals go through the same map so shading
            // follows the stretch.
            NodeMap map = MapOf(corner.Node, 0);
            fitted[i] = new IceCorner { Node = corner.Node, Pos = map.Pos(corner.Pos), Normal = map.Normal(corner.Normal) };
        }
        return fitted;
    }

    // -------- surface snap --------

    public static Vector3[] Snap(Vector3[] refCorners, List<Vector3[]> refSurface, Vector3[] fitCorners, List<Vector3[]> tgtSurface, float cap, float gapScale = 1f)
    {
        // For each corner, measures how far the reference corner sat from the reference surface,
        // then places the fitted corner that same distance (times gapScale) from its nearest point
        // on the target surface. The move is limited to cap: a move of length 0.6 with a cap of
        // 0.45 is cut to 0.45 in the same direction. refCorners is read at every index of
        // fitCorners.
        var snapped = new Vector3[fitCorners.Length];
        SurfaceTri[] refTris = Prepared(refSurface);
        SurfaceTri[] tgtTris = Prepared(tgtSurface);
        for (int i = 0; i < fitCorners.Length; i++)
        {
            var (refPoint, refNormal) = Nearest(refCorners[i], refTris);
            Vector3 refOffset = refCorners[i] - refPoint;
            // The gap is positive when the offset points along the nearest triangle's normal and
            // negative when it points against it; a corner lying exactly on the surface gets a gap
            // of 0.
            float gap = Vector3.Dot(refOffset, refNormal) >= 0f ? refOffset.Length : -refOffset.Length;

            Vector3 corner = fitCorners[i];
            var (tgtPoint, tgtNormal) = Nearest(corner, tgtTris);
            Vector3 offset = corner - tgtPoint;
            // Outward is the unit direction from the surface point to the corner, flipped to the
            // normal side when the corner lies behind the surface; a corner already on the surface
            // uses the triangle normal.
            Vector3 outward = offset.LengthSquared > 1e-10f
                ? (Vector3.Dot(offset, tgtNormal) >= 0f ? offset.Normalized() : -offset.Normalized())
                : tgtNormal;
            Vector3 move = tgtPoint + outward * gap * gapScale - corner;
            float length = move.Length;
            snapped[i] = length > cap ? corner + move * (cap / length) : corner + move;
        }
        return snapped;
    }

    /// <summary>
    /// Turns raw triangles into SurfaceTri entries with unit normals and bounding boxes, dropping
    /// degenerate triangles whose cross product is nearly zero.
    /// </summary>
    private static SurfaceTri[] Prepared(List<Vector3[]> surface)
    {
        var tris = new List<SurfaceTri>(surface.Count);
        foreach (Vector3[] tri in surface)
        {
            Vector3 normal = Vector3.Cross(tri[1] - tri[0], tri[2] - tri[0]);
            if (normal.LengthSquared >= 1e-14f)
            {
                tris.Add(new SurfaceTri(tri, normal.Normalized()));
            }
        }
        return tris.ToArray();
    }

    /// <summary>
    /// Brute-force search for the nearest point on any triangle. Each triangle's bounding box gives
    /// a lower bound on its distance, so a box already farther away than the best match is skipped
    /// without the exact test. With no triangles, p itself and an up normal are returned.
    /// </summary>
    private static (Vector3 point, Vector3 normal) Nearest(Vector3 p, SurfaceTri[] surface)
    {
        float best = float.MaxValue;
        Vector3 point = p;
        Vector3 normal = Vector3.UnitY;
        for (int i = 0; i < surface.Length; i++)
        {
            ref readonly SurfaceTri tri = ref surface[i];
            // Per-axis distance from p to the box, zero on each axis where p lies within the box's
            // range.
            Vector3 outside = Vector3.ComponentMax(Vector3.ComponentMax(tri.Lo - p, p - tri.Hi), Vector3.Zero);
            if (outside.LengthSquared >= best)
            {
                continue;
            }
            Vector3 closest = Closest(p, tri.A, tri.B, tri.C);
            float distSq = (p - closest).LengthSquared;
            if (distSq >= best)
            {
                continue;
            }
            best = distSq;
            point = closest;
            normal = tri.Normal;
        }
        return (point, normal);
    }

    /// <summary>
    /// Finds the point on triangle abc nearest to p by testing which region p projects into: one of
    /// the three corners, one of the three edges, or the interior. The dot products d1 to d6
    /// compare p's offsets from each corner with the two edge directions, and va, vb and vc are
    /// unnormalized barycentric weights used both for the edge tests and for the interior point.
    /// </summary>
    private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a;
        Vector3 ac = c - a;
        Vector3 ap = p - a;
        float d1 = Vector3.Dot(ab, ap);
        float d2 = Vector3.Dot(ac, ap);
        // p lies behind a along both edges, so corner a is nearest.
        if (d1 <= 0f && d2 <= 0f)
        {
            return a;
        }
        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp);
        float d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3)
        {
            return b;
        }
        float vc = d1 * d4 - d3 * d2;
        // p projects onto edge ab.
        if (vc <= 0f && d1 >= 0f && d3 <= 0f)
        {
            return a + ab * (d1 / (d1 - d3));
        }
        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp);
        float d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6)
        {
            return c;
        }
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f)
        {
            return a + ac * (d2 / (d2 - d6));
        }
        float va = d3 * d6 - d5 * d4;
        // p projects onto edge bc.
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
        {
            return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
        }
        // Inside the triangle: the normalized barycentric weights give the point on the face.
        float denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    public static Model Posed(string body)
    {
        return Posed(Read.GetModelInstance(body, false, MetaDir.Models, true));
    }

    /// <summary>
    /// Sets the model to frame 0 of its first node animation when it has one, then computes node
    /// and animation matrices so each node's Animation matrix holds the posed transform that
    /// SurfaceOf and Build read. The model is changed in place and returned.
    /// </summary>
    private static Model Posed(ModelInstance inst)
    {
        Model model = inst.Model;
        if (model.AnimationGroups.Node.Count > 0)
        {
            inst.SetAnimation(0, 0, SetFlags.Node, AnimFlags.None);
            inst.AnimInfo.Frame[0] = 0;
        }
        model.ComputeNodeMatrices(0);
        model.AnimateNodes(0, false, Matrix4.Identity, model.Scale, inst.AnimInfo);
        return model;
    }

    /// <summary>
    /// Collects the model's triangles in posed space, moving each decoded corner by its node's
    /// Animation matrix, which Posed must fill first. The same material filter as CloudsOf applies.
    /// Vertices are read as consecutive triples of 13 floats, and a trailing partial triangle is
    /// ignored.
    /// </summary>
    public static List<Vector3[]> SurfaceOf(Model posed)
    {
        var tris = new List<Vector3[]>();
        int stride = 13;
        foreach (Mesh mesh in posed.Meshes)
        {
            Material material = posed.Materials[mesh.MaterialId];
            if (material.RenderMode == RenderMode.Translucent && material.Alpha < 31)
            {
                continue;
            }
            if (material.Alpha == 0)
            {
                continue;
            }
            float[] verts = DsDisplayList.Decode(posed, mesh, false, false);
            for (int v = 0; v + 3 * stride <= verts.Length; v += 3 * stride)
            {
                var tri = new Vector3[3];
                for (int k = 0; k < 3; k++)
                {
                    int o = v + k * stride;
                    tri[k] = Vector3.TransformPosition(new Vector3(verts[o], verts[o + 1], verts[o + 2]),
                        posed.Nodes[posed.NodeMatrixIds[(int)verts[o + 12]]].Animation);
                }
                tris.Add(tri);
            }
        }
        return tris;
    }

    /// <summary>
    /// Gathers what is needed to fit the ice shell onto another rig: the ice model's node names,
    /// parents and hip indices, its shell in node-local and posed reference space, and the
    /// reference body's clouds and surface. Node numbers of the ice model are used directly as node
    /// numbers of the posed reference.
    /// </summary>
    public static IceReference ReferenceOf(string rig)
    {
        string iceName = IceFor(rig);
        Model ice = Read.GetModelInstance(iceName, false, MetaDir.Models, false).Model;
        var (posed, surface) = PosedReference(ReferenceFor(iceName));

        // Ice node numbers beyond the posed reference's node count fall back to the identity.
        Matrix4 NodeMatrix(int node)
        {
            return (uint)node >= (uint)posed.Nodes.Count ? Matrix4.Identity : posed.Nodes[node].Animation;
        }

        var reference = new IceReference
        {
            Ice = iceName,
            Names = ice.Nodes.Select(n => n.Name).ToArray(),
            Parents = ParentsOf(ice),
            HipL = ice.Nodes.ToList().FindIndex(n => n.Name == "L_hip"),
            HipR = ice.Nodes.ToList().FindIndex(n => n.Name == "R_hip"),
            Shell = ShellOf(ice),
            Local = CloudsOf(posed),
            Surface = surface,
        };
        reference.ShellPosed = reference.Shell.Select(c => new IceCorner
        {
            Node = c.Node,
            Pos = Vector3.TransformPosition(c.Pos, NodeMatrix(c.Node)),
            Normal = Vector3.TransformVector(c.Normal, NodeMatrix(c.Node)).Normalized(),
        }).ToArray();
        // Holds one cloud per ice node name: the reference cloud with that node number moved into
        // posed space, or an empty list for nodes beyond the reference's clouds.
        reference.Posed = new List<Vector3>[reference.Names.Length];
        for (int i = 0; i < reference.Posed.Length; i++)
        {
            reference.Posed[i] = i < reference.Local.Length
                ? reference.Local[i].Select(v => Vector3.TransformPosition(v, NodeMatrix(i))).ToList()
                : new List<Vector3>();
        }
        return reference;
    }

    /// <summary>
    /// Fits the shell onto another skeleton whose nodes are matched by name. Returns null when
    /// fewer than half of the reference names are found; with 15 names, 7 matches are enough
    /// because of integer division. The fit runs in node-local space, then each corner moves into
    /// bind space with the world matrix of its matched node or nearest matched ancestor, and is
    /// finally snapped to the bind surface.
    /// </summary>
    public static IceCorner[]? ShellOnSkeleton(IceReference r, string[] names, List<Vector3>[] clouds, Matrix4[] bindWorld, List<Vector3[]> bindSurface)
    {
        int[] map = r.Names.Select(n => Array.IndexOf(names, n)).ToArray();
        if (map.Count(i => i >= 0) < map.Length / 2)
        {
            return null;
        }

        var mapped = new List<Vector3>[map.Length];
        for (int i = 0; i < map.Length; i++)
        {
            mapped[i] = map[i] >= 0 && map[i] < clouds.Length ? clouds[map[i]] : new List<Vector3>();
        }
        IceCorner[] fit = Fit(r.Shell, r.Local, mapped, r.Parents);

        // Walks up the reference parents until a node with a name match is found, for at most 64
        // hops; when none is found, node 0 of the target is used.
        int MappedNode(int node)
        {
            for (int hops = 0; hops < 64 && (uint)node < (uint)map.Length; hops++)
            {
                if (map[node] >= 0)
                {
                    return map[node];
                }
                node = r.Parents[node];
            }
            return 0;
        }

        for (int i = 0; i < fit.Length; i++)
        {
            int node = MappedNode(fit[i].Node);
            // Matched node numbers beyond bindWorld use the identity.
            Matrix4 world = node < bindWorld.Length ? bindWorld[node] : Matrix4.Identity;
            fit[i] = new IceCorner
            {
                Node = node,
                Pos = Vector3.TransformPosition(fit[i].Pos, world),
                Normal = Vector3.TransformVector(fit[i].Normal, world).Normalized(),
            };
        }
        return Snapped(r, fit, bindSurface);
    }

    /// <summary>
    /// Fits the posed reference shell straight onto posed-space clouds of a target model, with hip
    /// alignment and elongated-node handling, then snaps it to the target surface.
    /// </summary>
    public static IceCorner[] ShellOnModel(IceReference r, List<Vector3>[] clouds, List<Vector3[]> bindSurface)
    {
        return Snapped(r, Fit(r.ShellPosed, r.Posed, clouds, r.Parents, true, r.HipL, r.HipR), bindSurface);
    }

    /// <summary>
    /// Snaps the fitted corners against the reference's posed shell and surface. The ratio of
    /// bounding-box diagonals scales the result: a target twice the reference size doubles both the
    /// allowed move (25% of reference height times ratio) and the gap kept from the surface.
    /// Positions in fit are overwritten in place and normals are kept.
    /// </summary>
    private static IceCorner[] Snapped(IceReference r, IceCorner[] fit, List<Vector3[]> bindSurface)
    {
        List<Vector3[]> outward = Outward(bindSurface);
        float refSize = SizeOf(r.Surface);
        float ratio = refSize > 1e-06f ? SizeOf(outward) / refSize : 1f;
        Vector3[] snapped = Snap(r.ShellPosed.Select(c => c.Pos).ToArray(), r.Surface,
            fit.Select(c => c.Pos).ToArray(), outward, SnapCapOfHeight * HeightOf(r.Surface) * ratio, ratio);
        for (int i = 0; i < fit.Length; i++)
        {
            fit[i].Pos = snapped[i];
        }
        return fit;
    }

    /// <summary>
    /// Makes triangle winding face outward. The sum of signed tetrahedron volumes measured from the
    /// centroid is positive when the faces mostly point away from it, and a negative or NaN sum
    /// flips every triangle by swapping its last two corners. An empty list is returned unchanged.
    /// </summary>
    private static List<Vector3[]> Outward(List<Vector3[]> tris)
    {
        Vector3 center = Vector3.Zero;
        int count = 0;
        foreach (Vector3[] tri in tris)
        {
            center += tri[0] + tri[1] + tri[2];
            count += 3;
        }
        if (count == 0)
        {
            return tris;
        }
        center /= count;
        double volume = 0d;
        foreach (Vector3[] tri in tris)
        {
            volume += Vector3.Dot(tri[0] - center, Vector3.Cross(tri[1] - center, tri[2] - center));
        }
        if (!(volume >= 0d))
        {
            return tris.Select(t => new[] { t[0], t[2], t[1] }).ToList();
        }
        return tris;
    }

    /// <summary>
    /// Length of the bounding-box diagonal; 0 when the surface is empty or the box has no extent on
    /// X.
    /// </summary>
    private static float SizeOf(List<Vector3[]> surface)
    {
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        foreach (Vector3[] tri in surface)
        {
            foreach (Vector3 v in tri)
            {
                lo = Vector3.ComponentMin(lo, v);
                hi = Vector3.ComponentMax(hi, v);
            }
        }
        return hi.X > lo.X ? (hi - lo).Length : 0f;
    }

    /// <summary>
    /// Vertical extent of the surface; 0 when it is empty or flat.
    /// </summary>
    public static float HeightOf(List<Vector3[]> surface)
    {
        float lo = float.MaxValue;
        float hi = float.MinValue;
        foreach (Vector3[] tri in surface)
        {
            foreach (Vector3 v in tri)
            {
                lo = MathF.Min(lo, v.Y);
                hi = MathF.Max(hi, v.Y);
            }
        }
        return hi > lo ? hi - lo : 0f;
    }

    /// <summary>
    /// Builds the finished model: fits the ice shell in bind space, optionally snaps it in posed
    /// space, then emits one mesh with the ice's first material, texture data and display list
    /// header, attached to src's nodes. posed carries the posed reference, the posed source and the
    /// body height; refSurface, when given, spares extracting the reference surface again.
    /// </summary>
    public static Model Build(string name, Model src, Model ice, Model reference, bool facets, (Model, Model, float)? posed = null, List<Vector3[]>? refSurface = null)
    {
        IceCorner[] shell = ShellOf(ice);
        // Non-model fit: no hip turn and no elongated-node handling, just per-node means and
        // per-axis scales.
        IceCorner[] fit = Fit(shell, CloudsOf(reference), CloudsOf(src), ParentsOf(src));

        if (posed.HasValue && posed.Value.Item1 != null && posed.Value.Item2 != null)
        {
            var (posedRef, posedSrc, height) = posed.Value;
            // Corners move into posed space with node matrices looked up by ice node number on
            // both posed models.
            Vector3[] refCorners = shell.Select(c => Vector3.TransformPosition(c.Pos, posedRef.Nodes[c.Node].Animation)).ToArray();
            Vector3[] fitCorners = fit.Select(c => Vector3.TransformPosition(c.Pos, posedSrc.Nodes[c.Node].Animation)).ToArray();
            Vector3[] snapped = Snap(refCorners, refSurface ?? SurfaceOf(posedRef), fitCorners, SurfaceOf(posedSrc), SnapCapOfHeight * height, 1f);
            for (int i = 0; i < fit.Length; i++)
            {
                // The snapped position returns to node-local space through the inverse of the same
                // posed matrix, so the vertex lands where it was snapped once the node is
                // animated.
                fit[i].Pos = Vector3.TransformPosition(snapped[i], posedSrc.Nodes[fit[i].Node].Animation.Inverted());
            }
        }

        // Working copy of the source's matrix slots; new nodes may be appended, and it becomes the
        // new model's slot list.
        List<int> ids = src.NodeMatrixIds.ToList();

        // Gives the matrix slot for a node: its existing slot, or a new slot appended while fewer
        // than 31 exist. Once the list is full, the node's ancestors are tried in turn for an
        // existing slot; after 64 hops or an out-of-range parent it falls back to slot 0.
        int MatrixFor(int node)
        {
            for (int hops = 0; hops < 64 && (uint)node < (uint)src.Nodes.Count; node = src.Nodes[node].ParentIndex, hops++)
            {
                int index = ids.IndexOf(node);
                if (index >= 0)
                {
                    return index;
                }
                if (ids.Count < 31)
                {
                    ids.Add(node);
                    return ids.Count - 1;
                }
            }
            return 0;
        }

        var corners = new List<Corner>(fit.Length);
        // Corners are taken three at a time as triangles, in ShellOf's order.
        for (int i = 0; i + 2 < fit.Length; i += 3)
        {
            IceCorner a = fit[i];
            IceCorner b = fit[i + 1];
            IceCorner c = fit[i + 2];
            Vector3 faceNormal = Vector3.Cross(b.Pos - a.Pos, c.Pos - a.Pos);
            // A face normal is only used when all three corners follow the same node and the
            // triangle has area.
            bool flat = a.Node == b.Node && b.Node == c.Node && faceNormal.LengthSquared > 1e-12f;
            if (flat)
            {
                faceNormal.Normalize();
            }
            foreach (IceCorner corner in new[] { a, b, c })
            {
                // Facet mode uses the face normal when there is one; otherwise the corner's own
                // normal, then the face normal, then zero as a last resort.
                Vector3 normal = facets && flat
                    ? faceNormal
                    : corner.Normal.LengthSquared > 1e-06f ? corner.Normal.Normalized() : flat ? faceNormal : Vector3.Zero;
                corners.Add(new Corner { Matrix = MatrixFor(corner.Node), Pos = corner.Pos, Normal = normal });
            }
        }

        Material material = ice.Materials[0];
        var instructions = new List<IReadOnlyList<RenderInstruction>> { DisplayListFor(corners) };
        var dlists = new List<DisplayList> { ice.DisplayLists[ice.Meshes[0].DlistId] };
        var meshes = new List<RawMesh> { MeshRaw(0, 0) };
        // Copies the source header and overwrites 16-bit fields at the given byte offsets with the
        // slot count, the value 1 twice, and the texture, palette and texture-matrix counts from
        // the ice's first recolor.
        Header header = Patch(src.Header,
            (28, (ushort)ids.Count),
            (72, 1),
            (96, 1),
            (40, (ushort)ice.Recolors[0].Textures.Count),
            (48, (ushort)ice.Recolors[0].Palettes.Count),
            (98, (ushort)ice.TextureMatrices.Count));
        List<RawNode> nodes = src.RawNodes.ToList();
        bool placed = false;
        // Only the first node that has meshes gets 1 at offset 76; every node that has meshes gets
        // 0 at offset 78, and the other nodes are left untouched.
        for (int i = 0; i < nodes.Count; i++)
        {
            if (nodes[i].MeshCount != 0)
            {
                nodes[i] = Patch(nodes[i], (76, (ushort)(placed ? 0 : 1)), (78, 0));
                placed = true;
            }
        }
        var materials = new List<RawMaterial> { MaterialRaw(material) };

        // The single mesh points at material 0 and display list 0, the only ones supplied.
        return new Model(name, false, header, nodes, meshes, materials, dlists, instructions, new AnimationResults(),
            ice.TextureMatrices, ice.Recolors, ids, src.NodePos, src.NodeInitPos, src.NodePosCounts, src.NodePosScales);
    }

    /// <summary>
    /// Emits one vertex block in which the matrix-slot and normal commands are sent only when they
    /// change from the previous corner, followed by a 16-bit vertex command for each corner.
    /// </summary>
    private static List<RenderInstruction> DisplayListFor(List<Corner> corners)
    {
        var list = new List<RenderInstruction>(corners.Count * 3 + 4);
        int matrix = -1;
        uint normal = uint.MaxValue;
        list.Add(new RenderInstruction(InstructionCode.BEGIN_VTXS, new uint[1]));
        foreach (Corner corner in corners)
        {
            if (corner.Matrix != matrix)
            {
                list.Add(new RenderInstruction(InstructionCode.MTX_RESTORE, new[] { (uint)corner.Matrix }));
                matrix = corner.Matrix;
            }
            // The normal's components fill bits 0–9, 10–19 and 20–29.
            uint packed = Ten(corner.Normal.X) | Ten(corner.Normal.Y) << 10 | Ten(corner.Normal.Z) << 20;
            if (packed != normal)
            {
                list.Add(new RenderInstruction(InstructionCode.NORMAL, new[] { packed }));
                normal = packed;
            }
            // X fills the low half of the first word and Y the high half; Z goes alone in the
            // second word.
            list.Add(new RenderInstruction(InstructionCode.VTX_16, new[] { Fx(corner.Pos.X) | Fx(corner.Pos.Y) << 16, Fx(corner.Pos.Z) }));
        }
        list.Add(new RenderInstruction(InstructionCode.END_VTXS, Array.Empty<uint>()));
        return list;
    }

    /// <summary>
    /// Signed 10-bit value with 9 fractional bits in two's complement: 0.5 gives 256, 1.0 is
    /// clamped to 511, and -1.0 gives -512, stored as 512 after masking.
    /// </summary>
    private static uint Ten(float v)
    {
        return (uint)(Math.Clamp((int)MathF.Round(v * 512f), -512, 511) & 1023);
    }

    /// <summary>
    /// Signed 16-bit fixed point with 12 fractional bits: 0.5 gives 2048, and anything beyond about
    /// ±8 is clamped. The ushort cast keeps a negative value within the low 16 bits so it does not
    /// spill into Y when packed.
    /// </summary>
    private static uint Fx(float v)
    {
        return (ushort)(short)Math.Clamp((int)MathF.Round(v * 4096f), -32768, 32767);
    }

    /// <summary>
    /// Writes the material field by field into a byte layout and reads it back as a RawMaterial.
    /// The name is cut to 63 characters so the 64-byte field keeps a trailing zero. Texture scale
    /// and translation become fixed point with 12 fractional bits (1.5 becomes 6144), and rotation
    /// becomes 65536 units per full turn (π/2 becomes 16384).
    /// </summary>
    private static RawMaterial MaterialRaw(Material m)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        var nameBytes = new byte[64];
        Encoding.ASCII.GetBytes(m.Name, 0, Math.Min(m.Name.Length, 63), nameBytes, 0);
        writer.Write(nameBytes);
        writer.Write(m.InitLighting);
        writer.Write((byte)m.Culling);
        writer.Write(m.Alpha);
        writer.Write(m.Wireframe);
        writer.Write((short)m.PaletteId);
        writer.Write((short)m.TextureId);
        writer.Write((byte)m.XRepeat);
        writer.Write((byte)m.YRepeat);
        foreach (ColorRgb color in new[] { m.Diffuse, m.Ambient, m.Specular })
        {
            writer.Write(color.Red);
            writer.Write(color.Green);
            writer.Write(color.Blue);
        }
        writer.Write((byte)0);
        writer.Write((uint)m.PolygonMode);
        writer.Write((byte)m.RenderMode);
        writer.Write((byte)m.AnimationFlags);
        writer.Write((ushort)0);
        writer.Write((uint)m.TexgenMode);
        writer.Write((ushort)0);
        writer.Write((ushort)0);
        writer.Write(m.MatrixId);
        writer.Write((int)MathF.Round(m.ScaleS * 4096f));
        writer.Write((int)MathF.Round(m.ScaleT * 4096f));
        writer.Write((ushort)MathF.Round(m.RotateZ / MathF.Tau * 65536f));
        writer.Write((ushort)0);
        writer.Write((int)MathF.Round(m.TranslateS * 4096f));
        writer.Write((int)MathF.Round(m.TranslateT * 4096f));
        writer.Write((ushort)0);
        writer.Write((ushort)0);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((ushort)0);
        return Read.ReadStruct<RawMaterial>(stream.ToArray());
    }

    /// <summary>
    /// Four bytes: the material index, then the display list index, each 16 bits.
    /// </summary>
    private static RawMesh MeshRaw(int material, int dlist)
    {
        var bytes = new byte[4];
        BitConverter.TryWriteBytes(bytes.AsSpan(0), (ushort)material);
        BitConverter.TryWriteBytes(bytes.AsSpan(2), (ushort)dlist);
        return Read.ReadStruct<RawMesh>(bytes);
    }

    /// <summary>
    /// Copies a struct to bytes through unmanaged memory, writes each 16-bit value at its byte
    /// offset, and reads the bytes back as a new struct, leaving the passed value unchanged.
    /// </summary>
    private static T Patch<T>(T value, params (int offset, ushort value)[] fields) where T : struct
    {
        int size = Marshal.SizeOf<T>();
        var bytes = new byte[size];
        nint ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(value, ptr, false);
            Marshal.Copy(ptr, bytes, 0, size);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
        foreach (var (offset, field) in fields)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(offset), field);
        }
        return Read.ReadStruct<T>(bytes);
    }

    /// <summary>
    /// Mean and population covariance (sums divided by the point count) of one node's cloud.
    /// </summary>
    private sealed class Stats
    {
        public Vector3 Mean;
        public Matrix3 Cov;

        /// <summary>
        /// Sum of the per-axis variances, the total spread used for the median scale.
        /// </summary>
        public float Trace => Cov.M11 + Cov.M22 + Cov.M33;

        public static Stats Of(List<Vector3> pts)
        {
            // Fewer than MinPoints points give null instead of statistics.
            if (pts.Count < MinPoints)
            {
                return null;
            }
            Vector3 mean = Vector3.Zero;
            foreach (Vector3 p in pts)
            {
                mean += p;
            }
            mean /= pts.Count;
            Vector3 row0 = Vector3.Zero;
            Vector3 row1 = Vector3.Zero;
            Vector3 row2 = Vector3.Zero;
            foreach (Vector3 p in pts)
            {
                Vector3 d = p - mean;
                row0 += d * d.X;
                row1 += d * d.Y;
                row2 += d * d.Z;
            }
            return new Stats { Mean = mean, Cov = new Matrix3(row0 / pts.Count, row1 / pts.Count, row2 / pts.Count) };
        }
    }

    /// <summary>
    /// Affine map for one node: subtract RefMean, rotate by Rot, scale per axis in the Axes frame,
    /// then add Mean.
    /// </summary>
    private sealed class NodeMap
    {
        public Vector3 RefMean;
        public Vector3 Mean;
        public Matrix3 Rot = Matrix3.Identity;
        public Matrix3 Axes = Matrix3.Identity;
        public Vector3 Scale = Vector3.One;

        /// <summary>
        /// Turns coordinates in the Axes frame back into world coordinates; since the rows of Axes
        /// are orthonormal, this is the transpose.
        /// </summary>
        private Vector3 Back(Vector3 v)
        {
            return v.X * Axes.Row0 + v.Y * Axes.Row1 + v.Z * Axes.Row2;
        }

        public Vector3 Pos(Vector3 p)
        {
            return Mean + Back(Mul(Axes, Mul(Rot, p - RefMean)) * Scale);
        }

        /// <summary>
        /// Normals are divided by the scale instead of multiplied, which keeps them perpendicular
        /// to the stretched surface; if the result vanishes, the input normal is returned.
        /// </summary>
        public Vector3 Normal(Vector3 n)
        {
            Vector3 mapped = Back(Mul(Axes, Mul(Rot, n)) / Scale);
            return mapped.LengthSquared > 1e-12f ? mapped.Normalized() : n;
        }
    }

    /// <summary>
    /// Triangle with its unit normal and bounding box, kept so Nearest can skip far triangles
    /// cheaply.
    /// </summary>
    private readonly struct SurfaceTri
    {
        public readonly Vector3 A;
        public readonly Vector3 B;
        public readonly Vector3 C;
        public readonly Vector3 Normal;
        public readonly Vector3 Lo;
        public readonly Vector3 Hi;

        public SurfaceTri(Vector3[] t, Vector3 normal)
        {
            A = t[0];
            B = t[1];
            C = t[2];
            Normal = normal;
            Lo = Vector3.ComponentMin(Vector3.ComponentMin(A, B), C);
            Hi = Vector3.ComponentMax(Vector3.ComponentMax(A, B), C);
        }
    }

    /// <summary>
    /// Everything ReferenceOf gathers for one ice model and its posed reference body.
    /// </summary>
    public sealed class IceReference
    {
        public string Ice = "";
        public string[] Names = Array.Empty<string>();
        public int[] Parents = Array.Empty<int>();
        public int HipL = -1;
        public int HipR = -1;
        public IceCorner[] Shell = Array.Empty<IceCorner>();
        public IceCorner[] ShellPosed = Array.Empty<IceCorner>();
        public List<Vector3>[] Local = Array.Empty<List<Vector3>>();
        public List<Vector3>[] Posed = Array.Empty<List<Vector3>>();
        public List<Vector3[]> Surface = new();
    }

    /// <summary>
    /// One output vertex: a matrix slot index from MatrixFor, plus position and normal.
    /// </summary>
    private struct Corner
    {
        public int Matrix;
        public Vector3 Pos;
        public Vector3 Normal;
    }

    /// <summary>
    /// Shell corner: the node it follows, and its position and normal in whatever space the caller
    /// is working in.
    /// </summary>
    public struct IceCorner
    {
        public int Node;
        public Vector3 Pos;
        public Vector3 Normal;
    }
}
