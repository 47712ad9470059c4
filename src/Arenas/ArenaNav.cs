/*
 * Builds a directed waypoint graph for bot routing from a raycastable room, then packs it into
 * bytes. Build runs BuildScan once, or in human mode three times in sequence: a fine scan, a Thin
 * pass and a rescan. BuildScan samples floor points on a grid and links pairs whose straight line
 * passes the body walk tests (Walkable, FloorAt, SlideAt, TakeOff). It then adds jump-pad and
 * forced edges, keeps the strongly connected part holding the anchors, compacts it and precomputes
 * a first-move table with Hops. BuildSets merges several such graphs with one table per set, and
 * Write serialises the result. The thread-static _human flag is set around each build and changes
 * thresholds throughout the walk tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

/// <summary>
/// Waypoint graph over a room's floor for the bots' long-range choice of where to go. The floor is
/// sampled on a grid and waypoints are linked with the straight lines a body can walk or jump;
/// the kill plane discards waypoints below it, and the jump-pad landings recorded in the room join
/// the graph, so a bot can route through a pad. The result is written as a room's RATN route-node
/// resource, whose first-move table the goal choice uses.
/// </summary>
public static class ArenaNav
{
    /// <summary>
    /// Grid spacing recorded in the RATN header; 4.5 is what RATN resources use.
    /// </summary>
    public const float Spacing = 4.5f;

    /// <summary>
    /// Body height: the head offset in ArcClear, and the extra clearance above a landing in
    /// TakeOff.
    /// </summary>
    private const float Height = 1.6f;
    /// <summary>
    /// Largest rise walked without a jump. It also sets probe depths below surfaces and the height
    /// step between ArcClear arcs.
    /// </summary>
    private const float StepUp = 0.6f;
    /// <summary>
    /// Largest drop for an ordinary edge. Longer drops are only linked by the separate long-drop
    /// pass.
    /// </summary>
    private const float MaxDrop = 4f;
    /// <summary>
    /// Horizontal distance between the body positions Walkable tests along a line.
    /// </summary>
    private const float Sample = 0.5f;
    /// <summary>
    /// Drop allowed in the long-drop and detour passes, where a body walks off a ledge.
    /// </summary>
    private const float LongDrop = 40f;
    /// <summary>
    /// Height an ordinary jump reaches. Walkable also uses it as the rise for gap edges.
    /// </summary>
    private const float JumpRise = 1.9f;
    /// <summary>
    /// Extra weight added to a jump edge on top of its length.
    /// </summary>
    private const float JumpCost = 3f;
    /// <summary>
    /// Rise allowed for a double jump in bot mode. Human mode uses HumanDoubleRise instead.
    /// </summary>
    private const float DoubleRise = 3.6f;
    private const float GapMax = 4.5f;
    /// <summary>
    /// Highest a gap landing may sit above the take-off point.
    /// </summary>
    private const float GapRise = 1.5f;
    /// <summary>
    /// Drop allowed below a gap take-off when searching for the landing in bot mode.
    /// </summary>
    private const float GapDrop = 3f;
    /// <summary>
    /// Rise allowed when leaving water with the boost.
    /// </summary>
    private const float BoostRise = 7f;
    /// <summary>
    /// Extra weight for double-jump, boost, gap and bridge edges, making them costlier than a jump
    /// (3).
    /// </summary>
    private const float MoveCost = 6f;
    /// <summary>
    /// Horizontal radius around a pad take-off that other edges may not start in or pass through.
    /// </summary>
    private const float PadKeepOut = 2f;
    /// <summary>
    /// Vertical tolerance in Thin. A fine node only counts as covered by a placed waypoint when
    /// their heights differ by less than this.
    /// </summary>
    private const float TakeOffBack = 1.2f;
    /// <summary>
    /// Edge taken with an ordinary jump.
    /// </summary>
    public const int LinkJump = 1;
    /// <summary>
    /// Edge that needs the higher double jump.
    /// </summary>
    public const int LinkDouble = 2;
    /// <summary>
    /// Edge that jumps across a gap.
    /// </summary>
    public const int LinkGap = 3;
    /// <summary>
    /// Edge that rises out of water with the boost.
    /// </summary>
    public const int LinkBoost = 4;

    /// <summary>
    /// Selects human thresholds during a build. Being thread-static, builds on different threads do
    /// not see each other's setting; Build and WalkableProbe restore the previous value in finally.
    /// </summary>
    [ThreadStatic]
    private static bool _human;
    /// <summary>
    /// Double-jump rise in human mode, and the largest rise a near bridge may climb in Bridges.
    /// </summary>
    private const float HumanDoubleRise = 4.75f;
    /// <summary>
    /// Step height walked without jumping in human mode.
    /// </summary>
    private const float HumanStepUp = 0.9f;
    /// <summary>
    /// Grid spacing for the first, fine scan of a human build.
    /// </summary>
    private const float FineSpacing = 1.5f;

    /// <summary>
    /// Least surface normal Y that counts as standable. For a unit normal, 0.7 allows slopes up to
    /// about 45.6 degrees and 0.51 up to about 59.3 degrees.
    /// </summary>
    private static float Stand => _human ? 0.51f : 0.7f;

    /// <summary>
    /// Thin keeps at most this many lightest edges for each ordered pair of walk components.
    /// </summary>
    private const int WaysPerPair = 2;
    /// <summary>
    /// Bridges keeps at most this many lightest candidates for each component pair, kept apart for
    /// near and far.
    /// </summary>
    private const int BridgesPerPair = 4;

    /// <summary>
    /// Largest horizontal span of a far bridge, and with LongDetour the distance limit of the
    /// OnFoot search.
    /// </summary>
    private const float LongReach = 15f;
    /// <summary>
    /// Largest rise a far bridge may climb.
    /// </summary>
    private const float LongRise = 1.5f;
    /// <summary>
    /// Multiplier on distance. A far bridge is only added when the walk around is longer than the
    /// span times this. In BuildScan it scales reach (6.75 × 2.5 = 16.875) for detour links.
    /// </summary>
    private const float LongDetour = 2.5f;

    /// <summary>
    /// Optional sink for Walkable's failure messages, each naming the position where the walk
    /// stopped.
    /// </summary>
    public static Action<string>? Trace;

    public const int Version = 3;

    /// <summary>
    /// Per-room nav version. This dictionary is also the lock object guarding _links.
    /// </summary>
    private static readonly Dictionary<int, int> _versions = new Dictionary<int, int>();
    /// <summary>
    /// Per-room link kinds keyed by (from, to) node indices.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<(int, int), int>> _links = new Dictionary<int, Dictionary<(int, int), int>>();

    /// <summary>
    /// Records the room's nav version and link table, or removes both when info is null. Link
    /// entries shorter than three ints are skipped. Duplicate (from, to) pairs make ToDictionary
    /// throw, after _versions has already been updated.
    /// </summary>
    internal static void SetRoom(int roomId, EchoesArena.Info? info)
    {
        lock (_versions)
        {
            if (info == null)
            {
                _versions.Remove(roomId);
            }
            else
            {
                _versions[roomId] = info.NavVersion;
            }
            List<int[]>? links = info?.NavLinks;
            if (links != null && links.Count > 0)
            {
                _links[roomId] = links.Where(l => l.Length >= 3).ToDictionary(l => (l[0], l[1]), l => l[2]);
                return;
            }
            _links.Remove(roomId);
        }
    }

    /// <summary>
    /// True only when a version of 2 or more was recorded for the room; false for unknown rooms.
    /// </summary>
    public static bool Unstick(int roomId)
    {
        lock (_versions)
        {
            return _versions.TryGetValue(roomId, out int version) && version >= 2;
        }
    }

    /// <summary>
    /// Returns the stored dictionary itself, or null when the room has no links.
    /// </summary>
    public static IReadOnlyDictionary<(int, int), int>? Links(int roomId)
    {
        lock (_versions)
        {
            return _links.TryGetValue(roomId, out Dictionary<(int, int), int>? links) ? links : null;
        }
    }

    /// <summary>
    /// Bot mode does one full scan. Human mode does three steps in sequence. First comes a fine
    /// scan at min(spacing, 1.5) without a first-move table. Thin then downsamples it with radius
    /// spacing/1.5 (4.5/1.5 = 3 at the default). A last scan places only the thinned waypoints and
    /// adds the kept cross-component edges.
    /// </summary>
    public static ArenaNav.Graph Build(ArenaRaycaster ray, IReadOnlyList<Vector3> anchors, float killHeight,
        IReadOnlyList<(Vector3, Vector3)>? jumps = null, IReadOnlyList<(Vector3, Vector3)>? water = null,
        Vector2? gridOrigin = null, bool echoesMoves = true, float padReach = 0f, int heavyFrom = int.MaxValue,
        bool carrier = false, IReadOnlyList<(Vector3, Vector3)>? noBots = null, float spacing = Spacing,
        bool keepAll = false, bool human = false)
    {
        // Saves the caller's flag so it can be restored in finally, even if a scan throws.
        bool saved = _human;
        _human = human;
        try
        {
            if (!human)
            {
                return BuildScan(ray, anchors, killHeight, jumps, water, gridOrigin, echoesMoves, padReach, heavyFrom,
                    carrier, noBots, spacing, keepAll, true, null, null);
            }
            // The fine pass runs with hops false; only its nodes, edges and Links feed Thin.
            var (given, forced) = Thin(BuildScan(ray, anchors, killHeight, jumps, water, gridOrigin, echoesMoves,
                padReach, heavyFrom, carrier, noBots, MathF.Min(spacing, FineSpacing), keepAll, false, null, null),
                jumps, spacing / FineSpacing);
            return BuildScan(ray, anchors, killHeight, jumps, water, gridOrigin, echoesMoves, padReach, heavyFrom,
                carrier, noBots, spacing, keepAll, true, given, forced);
        }
        finally
        {
            _human = saved;
        }
    }

    private static ArenaNav.Graph BuildScan(ArenaRaycaster ray, IReadOnlyList<Vector3> anchors, float killHeight,
        IReadOnlyList<(Vector3, Vector3)>? jumps, IReadOnlyList<(Vector3, Vector3)>? water, Vector2? gridOrigin,
        bool echoesMoves, float padReach, int heavyFrom, bool carrier, IReadOnlyList<(Vector3, Vector3)>? noBots,
        float spacing, bool keepAll, bool hops = true, IReadOnlyList<Vector3>? given = null,
        IReadOnlyList<(Vector3, Vector3, int)>? forced = null)
    {
        var g = new ArenaNav.Graph();
        // With a grid origin, the first column is the smallest origin-aligned X not below
        // ray.Min.X. For example, origin 1, spacing 4.5 and Min.X −10 give ceil(−11/4.5) = −2, so
        // the start is 1 − 9 = −8. Without an origin, columns start half a spacing inside the
        // bounds.
        float startX = gridOrigin is Vector2 originX
            ? originX.X + MathF.Ceiling((ray.Min.X - originX.X) / spacing) * spacing
            : ray.Min.X + spacing / 2f;
        float startZ = gridOrigin is Vector2 originZ
            ? originZ.Y + MathF.Ceiling((ray.Min.Z - originZ.Y) / spacing) * spacing
            : ray.Min.Z + spacing / 2f;
        // Given waypoints replace the grid scan; the loop condition below skips sampling entirely.
        if (given != null)
        {
            g.Nodes.AddRange(given);
        }
        for (float x = startX; given == null && x < ray.Max.X; x += spacing)
        {
            for (float z = startZ; z < ray.Max.Z; z += spacing)
            {
                // Each column is scanned from above the bounds downward. After each hit the next
                // cast starts 0.05 below it, so floors under overhangs are found too. Each cast
                // treats Item1 as the hit fraction and Item2 as the surface normal.
                float top = ray.Max.Y + 1f;
                while (top > ray.Min.Y)
                {
                    var hit = ray.Cast(new Vector3(x, top, z), new Vector3(x, ray.Min.Y - 1f, z));
                    if (hit == null)
                    {
                        break;
                    }
                    float y = top - (top - (ray.Min.Y - 1f)) * hit.Value.Item1;
                    Vector3 p = new(x, y, z);
                    // A hit becomes a node only if all of these hold: the surface is standable; it
                    // lies more than 0.5 above the kill plane; a 1.9 column above it is clear; it
                    // is outside every no-bot box (counted from 0.5 below a box's bottom); and in
                    // human mode it has Footing.
                    if (hit.Value.Item2.Y >= Stand && y > killHeight + 0.5f
                        && ray.Cast(p + Vector3.UnitY * 0.05f, p + Vector3.UnitY * 1.9000001f) == null
                        && (noBots == null || !noBots.Any(b => x >= b.Item1.X && x <= b.Item2.X && z >= b.Item1.Z
                            && z <= b.Item2.Z && y >= b.Item1.Y - 0.5f && y <= b.Item2.Y))
                        && (!_human || Footing(ray, p)))
                    {
                        g.Nodes.Add(p);
                    }
                    top = y - 0.05f;
                }
            }
        }

        var pads = new List<(int, int)>();
        var blocked = new List<(int, int)>();
        int heavy = 0;
        // Each jump appends its take-off and landing as two new nodes, so pad pairs sit after the
        // grid nodes.
        foreach (var (from, to) in jumps ?? Array.Empty<(Vector3, Vector3)>())
        {
            g.Nodes.Add(from);
            g.Nodes.Add(to);
            // In a carrier build, the first heavyFrom jumps stay usable pads and later ones go to
            // blocked. With heavyFrom 2, jumps 0 and 1 are pads and 2 onward are blocked.
            // Otherwise the short-circuit leaves heavy unchanged and all jumps are pads.
            List<(int, int)> list = !carrier || heavy++ < heavyFrom ? pads : blocked;
            list.Add((g.Nodes.Count - 2, g.Nodes.Count - 1));
        }
        // n fixes the node count, pad nodes included; all later edge lists index 0..n-1.
        int n = g.Nodes.Count;
        for (int i = 0; i < n; i++)
        {
            g.Edges.Add(new List<(int to, float w)>());
        }
        // Horizontal link radius, 6.75: one and a half of the default 4.5 spacing.
        float reach = 6.75f;
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                if (i == j)
                {
                    continue;
                }
                Vector3 a = g.Nodes[i];
                Vector3 b = g.Nodes[j];
                // Cheap prefilter before the raycasts: pairs beyond reach horizontally, rising
                // more than reach, or dropping more than MaxDrop are skipped.
                if ((a.Xz - b.Xz).LengthSquared > reach * reach || b.Y - a.Y > reach || a.Y - b.Y > MaxDrop)
                {
                    continue;
                }
                // Tests run from cheapest to costliest and the first success wins. A walk (false)
                // or ordinary jump (true) comes first, then double jump, boost and gap. Walk edges
                // weigh their length, jump edges length + 3, the others length + 6.
                if (Walkable(ray, a, b, MaxDrop, JumpRise, false) is bool jumped)
                {
                    g.Edges[i].Add((j, (b - a).Length + (jumped ? JumpCost : 0f)));
                    if (jumped)
                    {
                        g.Kinds[(i, j)] = LinkJump;
                    }
                    continue;
                }
                // Only a result that needed a jump counts here; the test differs from the first
                // only in its larger rise.
                if (echoesMoves && Walkable(ray, a, b, MaxDrop, _human ? HumanDoubleRise : DoubleRise, false) == true)
                {
                    g.Edges[i].Add((j, (b - a).Length + MoveCost));
                    g.Kinds[(i, j)] = LinkDouble;
                    continue;
                }
                // Boost edges may only start from a node inside a water box.
                if (echoesMoves && InWater(a) && Walkable(ray, a, b, MaxDrop, BoostRise, false) == true)
                {
                    g.Edges[i].Add((j, (b - a).Length + MoveCost));
                    g.Kinds[(i, j)] = LinkBoost;
                    continue;
                }
                if (Walkable(ray, a, b, MaxDrop, JumpRise, true) == true)
                {
                    g.Edges[i].Add((j, (b - a).Length + MoveCost));
                    g.Kinds[(i, j)] = LinkGap;
                }
            }
        }
        // Forced links are matched to nodes by exact position. TryAdd keeps the first index when
        // two nodes share a position. A link is skipped if either end is missing or the edge
        // already exists.
        if (forced != null)
        {
            var index = new Dictionary<Vector3, int>();
            for (int i = 0; i < n; i++)
            {
                index.TryAdd(g.Nodes[i], i);
            }
            foreach (var (from, to, kind) in forced)
            {
                if (index.TryGetValue(from, out int fi) && index.TryGetValue(to, out int ti)
                    && !g.Edges[fi].Any(e => e.to == ti))
                {
                    // Weight follows the link kind: +3 for an ordinary jump, +6 for any other
                    // non-zero kind, nothing for a plain walk (0), which gets no Kinds entry.
                    g.Edges[fi].Add((ti, (to - from).Length + (kind == LinkJump ? JumpCost : kind != 0 ? MoveCost : 0f)));
                    if (kind != 0)
                    {
                        g.Kinds[(fi, ti)] = kind;
                    }
                }
            }
        }
        // Drops longer than an ordinary step, walked off a ledge.
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                if (i == j)
                {
                    continue;
                }
                Vector3 a = g.Nodes[i];
                Vector3 b = g.Nodes[j];
                // Only drops deeper than MaxDrop are tried; shallower ones were handled above.
                if ((a.Xz - b.Xz).LengthSquared > reach * reach || a.Y - b.Y <= MaxDrop)
                {
                    continue;
                }
                // Only a plain walk-off (false) counts, with the drop limit raised to LongDrop.
                if (Walkable(ray, a, b, LongDrop, JumpRise, false) == false)
                {
                    g.Edges[i].Add((j, (b - a).Length));
                }
            }
        }
        foreach (var (pad, landing) in pads)
        {
            // A pad take-off leaves only by its pad. Its walk edges are dropped and replaced by
            // one edge to the landing at half the straight length, so pad routes look cheap to
            // Hops.
            g.Edges[pad].Clear();
            g.Edges[pad].Add((landing, (g.Nodes[landing] - g.Nodes[pad]).Length * 0.5f));
        }
        // Edges from every non-pad node are filtered through Blocked; pad take-offs keep only
        // their pad edge.
        for (int i = 0; i < n; i++)
        {
            if (!pads.Any(q => q.Item1 == i))
            {
                g.Edges[i].RemoveAll(e => Blocked(i, e.to));
            }
        }
        // Nodes below a pad top by more than JumpRise and at most padReach, within Spacing (4.5)
        // horizontally, get a jump edge onto the pad. This requires a clear horizontal line at 0.8
        // above the node toward the pad, and the node must not already link to it.
        if (padReach > 0f)
        {
            foreach (var (pad, _) in pads)
            {
                Vector3 top = g.Nodes[pad];
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = g.Nodes[i];
                    float rise = top.Y - p.Y;
                    if (rise <= JumpRise || rise > padReach || (p.Xz - top.Xz).Length > Spacing
                        || pads.Any(q => q.Item1 == i) || g.Edges[i].Any(e => e.to == pad))
                    {
                        continue;
                    }
                    if (ray.Cast(p + Vector3.UnitY * 0.8f, new Vector3(top.X, p.Y + 0.8f, top.Z)) == null)
                    {
                        g.Edges[i].Add((pad, (top - p).Length + JumpCost));
                        g.Kinds[(i, pad)] = LinkJump;
                    }
                }
            }
        }
        // Bridges run only in a human scan without given waypoints, which is the fine pass.
        if (_human && given == null)
        {
            Bridges(ray, g, n, reach, pads.Select(q => q.Item1).ToHashSet(), echoesMoves);
        }

        // Each anchor maps to its nearest node. Indices of −1 (no nodes at all) are dropped, and
        // anchors sharing a node count once.
        List<int> starts = anchors.Select(p => Nearest(g.Nodes, p)).Where(k => k >= 0).Distinct().ToList();
        bool[] keep = keepAll ? Enumerable.Repeat(true, n).ToArray() : StrongComponentOf(g, starts);
        // When nodes fall outside the kept component, pairs with at least one end outside get a
        // second chance. The horizontal span must lie between reach and reach × LongDetour (6.75
        // to 16.875). Pad take-offs and blocked pairs are skipped.
        if (!keepAll && keep.Contains(false))
        {
            float far = reach * LongDetour;
            bool added = false;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    if (i == j || (keep[i] && keep[j]))
                    {
                        continue;
                    }
                    if (pads.Any(q => q.Item1 == i) || Blocked(i, j))
                    {
                        continue;
                    }
                    Vector3 a = g.Nodes[i];
                    Vector3 b = g.Nodes[j];
                    float d2 = (a.Xz - b.Xz).LengthSquared;
                    if (d2 <= reach * reach || d2 > far * far)
                    {
                        continue;
                    }
                    // Drops of StepUp or more may walk off with the LongDrop limit; near-level
                    // pairs must walk within MaxDrop. Only plain walks (false) are linked, and the
                    // component is recomputed once if anything was added.
                    if (a.Y - b.Y >= StepUp && Walkable(ray, a, b, LongDrop, JumpRise, false) == false)
                    {
                        g.Edges[i].Add((j, (b - a).Length));
                        added = true;
                        continue;
                    }
                    if (MathF.Abs(a.Y - b.Y) < StepUp && Walkable(ray, a, b, MaxDrop, JumpRise, false) == false)
                    {
                        g.Edges[i].Add((j, (b - a).Length));
                        added = true;
                    }
                }
            }
            if (added)
            {
                keep = StrongComponentOf(g, starts);
            }
        }
        // Compact renumbers nodes, so Links is in the new indices while Kinds keeps the
        // pre-compaction ones.
        Compact(g, keep);
        // A keepAll graph, or a scan with hops false, keeps the empty 0×0 first-move table.
        if (!keepAll && hops)
        {
            g.Next = Hops(g.Nodes.Count, g.Edges);
        }
        return g;

        // Inside a water box: within its XZ bounds, from 0.5 below its bottom up to 0.5 below its
        // top.
        bool InWater(Vector3 p) => water != null && water.Any(w => p.X >= w.Item1.X && p.X <= w.Item2.X
            && p.Z >= w.Item1.Z && p.Z <= w.Item2.Z && p.Y >= w.Item1.Y - 0.5f && p.Y + 0.5f < w.Item2.Y);

        // Near a pad: within PadKeepOut (2) horizontally, and from 0.5 below to 1.5 above the
        // take-off height.
        bool NearPad(Vector3 p, int pad) => (p.Xz - g.Nodes[pad].Xz).Length < PadKeepOut
            && p.Y > g.Nodes[pad].Y - 0.5f && p.Y < g.Nodes[pad].Y + 1.5f;

        // Finds the closest point to the pad along the segment in XZ, clamped to the segment, then
        // tests it with height interpolated between a and b. For a = (0,0,0), b = (4,2,0) and a
        // pad at (2,·,1), t = 0.5 and the test point is (2,1,0).
        bool PassesPad(Vector3 a, Vector3 b, int pad)
        {
            Vector2 ab = b.Xz - a.Xz;
            float t = ab.LengthSquared > 0f
                ? Math.Clamp(Vector2.Dot(g.Nodes[pad].Xz - a.Xz, ab) / ab.LengthSquared, 0f, 1f)
                : 0f;
            return NearPad(Vector3.Lerp(a, b, t), pad);
        }

        // For usable pads, an edge is rejected if it starts at a pad, starts near one or passes
        // one, unless it leads to that pad. For blocked pads, any edge into the take-off is
        // rejected, as is an edge starting near or passing one unless it starts there.
        bool Blocked(int i, int j) =>
            pads.Any(q => q.Item1 != j && (q.Item1 == i || NearPad(g.Nodes[i], q.Item1)
                || PassesPad(g.Nodes[i], g.Nodes[j], q.Item1)))
            || blocked.Any(q => q.Item1 == j || (q.Item1 != i && (NearPad(g.Nodes[i], q.Item1)
                || PassesPad(g.Nodes[i], g.Nodes[j], q.Item1))));
    }

    /// <summary>
    /// Probes 0.35 away along ±X and ±Z, each cast from 0.35 above down 0.7. At least 3 of the 4
    /// must hit standable ground, so a point hanging over an edge on one side still passes.
    /// </summary>
    private static bool Footing(ArenaRaycaster ray, Vector3 p)
    {
        int v = 0;
        foreach (var (dx, dz) in new[] { (0.35f, 0f), (-0.35f, 0f), (0f, 0.35f), (0f, -0.35f) })
        {
            Vector3 s = new(p.X + dx, p.Y + 0.35f, p.Z + dz);
            var surf = ray.Cast(s, s - Vector3.UnitY * 0.7f);
            if (surf != null && surf.Value.Item2.Y >= Stand)
            {
                v++;
            }
        }
        return v >= 3;
    }

    /// <summary>
    /// Downsample a fine graph into its walking spine: the shortest edges between walk components
    /// are kept as forced links with their end waypoints, and the remaining fine waypoints are thinned
    /// to the given radius. Jump ends are left to the jumps themselves.
    /// </summary>
    private static (List<Vector3>, List<(Vector3, Vector3, int)>) Thin(ArenaNav.Graph fine,
        IReadOnlyList<(Vector3 from, Vector3 to)>? jumps, float radius)
    {
        // fine.Links holds compacted indices, matching fine.Nodes and fine.Edges.
        int n = fine.Nodes.Count;
        var kind = new Dictionary<(int, int), int>();
        foreach (int[] l in fine.Links)
        {
            kind[(l[0], l[1])] = l[2];
        }

        // Components over plain walking edges only.
        var plain = new List<List<(int to, float w)>>();
        for (int i = 0; i < n; i++)
        {
            plain.Add(fine.Edges[i].Where(e => !kind.ContainsKey((i, e.to))).ToList());
        }
        int[] comp = Components(n, plain, out int parts);
        // Jump ends are left out because BuildScan appends them again from the jumps list.
        var jskip = new HashSet<Vector3>((jumps ?? Array.Empty<(Vector3, Vector3)>())
            .SelectMany(q => new[] { q.from, q.to }));
        var upper = new Dictionary<(int, int), List<(float, int, int)>>();
        for (int i = 0; i < n; i++)
        {
            foreach (var (j, w) in fine.Edges[i])
            {
                // Keeps only edges that cross components, whatever their kind. Edges touching a
                // jump end are dropped.
                if (comp[i] == comp[j] && !kind.ContainsKey((i, j)))
                {
                    continue;
                }
                if (jskip.Contains(fine.Nodes[i]) || jskip.Contains(fine.Nodes[j]) || comp[i] == comp[j])
                {
                    continue;
                }
                var key = (comp[i], comp[j]);
                if (!upper.TryGetValue(key, out List<(float, int, int)>? ways))
                {
                    upper[key] = ways = new List<(float, int, int)>();
                }
                ways.Add((w, i, j));
            }
        }
        var byPair = new List<(Vector3, Vector3, int)>();
        var waypoints = new List<Vector3>();
        var placed = new bool[n];
        void Place(int i)
        {
            if (!placed[i])
            {
                placed[i] = true;
                waypoints.Add(fine.Nodes[i]);
            }
        }
        foreach (List<(float w, int a, int b)> ways in upper.Values)
        {
            // For each ordered component pair, the two lightest crossing edges become forced
            // links, with kind 0 for a plain walk. Both ends are placed as waypoints.
            foreach (var (w, a, b) in ways.OrderBy(e => e.w).Take(WaysPerPair))
            {
                byPair.Add((fine.Nodes[a], fine.Nodes[b], kind.TryGetValue((a, b), out int lk) ? lk : 0));
                Place(a);
                Place(b);
            }
        }
        // The remaining fine nodes are thinned greedily in index order. A node is placed unless an
        // earlier waypoint lies within radius horizontally and TakeOffBack (1.2) vertically, so
        // the result depends on node order.
        for (int i = 0; i < n; i++)
        {
            Vector3 p = fine.Nodes[i];
            if (!placed[i] && !jskip.Contains(p) && !waypoints.Any(t =>
                (t.Xz - p.Xz).LengthSquared < radius * radius && MathF.Abs(t.Y - p.Y) < TakeOffBack))
            {
                Place(i);
            }
        }
        return (waypoints, byPair);
    }

    /// <summary>
    /// Walking distances from one node over plain and ordinary-jump edges, up to a limit.
    /// </summary>
    private static float[] OnFoot(ArenaNav.Graph g, int n, int i, float limit)
    {
        // Dijkstra from i that follows plain edges and ordinary-jump edges only. It skips any
        // other kind and targets at or above n, and stops growing a path once it would exceed
        // limit. Unreached nodes stay at infinity.
        var dist = new float[n];
        Array.Fill(dist, float.PositiveInfinity);
        dist[i] = 0;
        var queue = new PriorityQueue<int, float>();
        queue.Enqueue(i, 0f);
        while (queue.TryDequeue(out int u, out float du))
        {
            if (du > dist[u])
            {
                continue;
            }
            foreach (var (v, w) in g.Edges[u])
            {
                if (v >= n || (g.Kinds.TryGetValue((u, v), out int lk) && lk != LinkJump))
                {
                    continue;
                }
                float nd = du + w;
                if (nd < dist[v] && nd <= limit)
                {
                    dist[v] = nd;
                    queue.Enqueue(v, nd);
                }
            }
        }
        return dist;
    }

    /// <summary>
    /// Adds jump links between walk components that cannot yet reach each other, within a body's
    /// reach, and longer ones where the walk around is much longer than the gap.
    /// </summary>
    private static void Bridges(ArenaRaycaster ray, ArenaNav.Graph g, int n, float reach, HashSet<int> pads, bool echoesMoves)
    {
        // Reachability between components is computed once before any bridge is added, so all
        // candidates are judged against the graph as it was on entry. reaches[c][c] is true.
        int[] comp = Components(n, g.Edges, out int parts);
        var next = new HashSet<int>[parts];
        for (int i = 0; i < parts; i++)
        {
            next[i] = new HashSet<int>();
        }
        for (int i = 0; i < n; i++)
        {
            foreach (var (j, _) in g.Edges[i])
            {
                if (comp[i] != comp[j])
                {
                    next[comp[i]].Add(comp[j]);
                }
            }
        }
        var reaches = new bool[parts][];
        for (int c = 0; c < parts; c++)
        {
            reaches[c] = Flood(parts, new List<int> { c }, k => next[k]);
        }
        var upper = new Dictionary<(int, int), List<(float w, int a, int b)>>();
        float[]? axis = null;
        int axisSrc = -1;
        for (int i = 0; i < n; i++)
        {
            // Pad take-offs never start a bridge, keeping their single pad edge.
            if (pads.Contains(i))
            {
                continue;
            }
            for (int j = 0; j < n; j++)
            {
                if (comp[i] == comp[j])
                {
                    continue;
                }
                Vector3 a = g.Nodes[i];
                Vector3 b = g.Nodes[j];
                float d = (a.Xz - b.Xz).Length;
                bool far = d > reach;
                // Near pairs are skipped when component j is already reachable from i. Far pairs
                // are only tried with echoesMoves and up to LongReach (15); for them, reachability
                // does not matter.
                if (far ? !echoesMoves || d > LongReach : reaches[comp[i]][comp[j]])
                {
                    continue;
                }
                // Near bridges may rise up to HumanDoubleRise, far ones up to LongRise; both may
                // drop at most MaxDrop.
                if (b.Y - a.Y > (far ? LongRise : HumanDoubleRise) || a.Y - b.Y > MaxDrop)
                {
                    continue;
                }
                // A far bridge is only worth adding when walking there costs more than the span ×
                // 2.5. OnFoot results are cached while i stays the same, since the inner loop runs
                // over j.
                if (far)
                {
                    if (axisSrc != i)
                    {
                        axis = OnFoot(g, n, i, LongReach * LongDetour);
                        axisSrc = i;
                    }
                    if (axis![j] <= d * LongDetour)
                    {
                        continue;
                    }
                }
                // Offsetting far targets by parts keeps near and far candidates for the same
                // component pair in separate lists.
                var key = (comp[i], comp[j] + (far ? parts : 0));
                // Rises are penalised twice. A 5 span climbing 1 weighs 5 + 2 × 1 = 7, and drops
                // add nothing.
                float w = d + 2f * MathF.Max(0f, b.Y - a.Y);
                // Once a list is full, a candidate no lighter than its heaviest entry is dropped
                // before the costly ArcClear raycasts.
                if (upper.TryGetValue(key, out List<(float w, int a, int b)>? ways)
                    && ways.Count >= BridgesPerPair && w >= ways[^1].w)
                {
                    continue;
                }
                if (ArcClear(ray, a, b))
                {
                    (ways ??= new List<(float w, int a, int b)>()).Add((w, i, j));
                    ways.Sort((x, y) => x.w.CompareTo(y.w));
                    if (ways.Count > BridgesPerPair)
                    {
                        ways.RemoveAt(ways.Count - 1);
                    }
                    upper[key] = ways;
                }
            }
        }
        foreach (List<(float w, int a, int b)> ways in upper.Values)
        {
            foreach (var (_, a, b) in ways)
            {
                // Every kept candidate becomes a double-jump edge weighing its 3D length + 6.
                g.Edges[a].Add((b, (g.Nodes[b] - g.Nodes[a]).Length + MoveCost));
                g.Kinds[(a, b)] = LinkDouble;
            }
        }
    }

    /// <summary>
    /// Is there a jump arc over the straight line between two waypoints that keeps a body's
    /// shoulder, torso and head clear?
    /// </summary>
    private static bool ArcClear(ArenaRaycaster ray, Vector3 a, Vector3 b)
    {
        // Tries arcs peaking 0.4, 1.0 and 1.6 above the higher endpoint, giving up above 5.15 over
        // a. For a.Y 0 and b.Y 2 the peaks are 2.4, 3.0 and 3.6. The first peak where all three
        // body heights clear the up, across and down segments succeeds.
        float floor = MathF.Max(a.Y, b.Y);
        for (float head = 0.4f; head <= Height; head += StepUp)
        {
            float height = floor + head;
            if (height - a.Y > 5.15f)
            {
                break;
            }
            bool clear = true;
            foreach (float y in new[] { 0.3f, 0.8f, Height }) // shoulder, torso, head
            {
                Vector3 from = a + Vector3.UnitY * y;
                Vector3 to = b + Vector3.UnitY * y;
                Vector3 rise = new(a.X, height + y, a.Z);
                Vector3 over = new(b.X, height + y, b.Z);
                if (ray.Cast(from, rise) is null && ray.Cast(rise, over) is null && ray.Cast(over, to) is null)
                {
                    continue;
                }
                clear = false;
                break;
            }
            if (clear)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Strongly connected components of a directed graph.
    /// </summary>
    private static int[] Components(int n, List<List<(int to, float w)>> edges, out int parts)
    {
        // Kosaraju's method, kept iterative. The first pass records nodes in DFS finish order
        // using an explicit (node, next edge) stack. The second floods the reversed graph in
        // decreasing finish order. Components are numbered from 0, and parts is their count.
        var order = new List<int>(n);
        var seen = new bool[n];
        for (int s = 0; s < n; s++)
        {
            if (seen[s])
            {
                continue;
            }
            var stack = new Stack<(int node, int idx)>();
            stack.Push((s, 0));
            seen[s] = true;
            while (stack.Count > 0)
            {
                var (u, i) = stack.Pop();
                if (i < edges[u].Count)
                {
                    stack.Push((u, i + 1));
                    int v = edges[u][i].to;
                    if (!seen[v])
                    {
                        seen[v] = true;
                        stack.Push((v, 0));
                    }
                }
                else
                {
                    order.Add(u);
                }
            }
        }
        var rev = new List<int>[n];
        for (int i = 0; i < n; i++)
        {
            rev[i] = new List<int>();
        }
        for (int i = 0; i < n; i++)
        {
            foreach (var (j, _) in edges[i])
            {
                rev[j].Add(i);
            }
        }
        var comp = new int[n];
        Array.Fill(comp, -1);
        parts = 0;
        for (int k = n - 1; k >= 0; k--)
        {
            int s = order[k];
            if (comp[s] >= 0)
            {
                continue;
            }
            var stack = new Stack<int>();
            stack.Push(s);
            comp[s] = parts;
            while (stack.Count > 0)
            {
                int u = stack.Pop();
                foreach (int v in rev[u])
                {
                    if (comp[v] < 0)
                    {
                        comp[v] = parts;
                        stack.Push(v);
                    }
                }
            }
            parts++;
        }
        return comp;
    }

    /// <summary>
    /// Each node's successor toward every other - Dijkstra from each target over the reversed
    /// edges, then per node the neighbour with the least edge plus remaining distance.
    /// </summary>
    private static int[,] Hops(int n, List<List<(int to, float w)>> edges)
    {
        // Runs one Dijkstra per target over reversed edges, giving every node's distance to that
        // target, and uses n × n ints of memory. A node with no route, or the target itself, gets
        // itself as its hop. Ties keep the first edge in list order.
        var table = new int[n, n];
        var rev = new List<List<(int to, float w)>>();
        for (int i = 0; i < n; i++)
        {
            rev.Add(new List<(int, float)>());
        }
        for (int u = 0; u < n; u++)
        {
            foreach (var (v, w) in edges[u])
            {
                rev[v].Add((u, w));
            }
        }
        var dist = new float[n];
        for (int target = 0; target < n; target++)
        {
            Array.Fill(dist, float.MaxValue);
            dist[target] = 0f;
            var queue = new PriorityQueue<int, float>();
            queue.Enqueue(target, 0f);
            while (queue.TryDequeue(out int u, out float du))
            {
                if (du > dist[u])
                {
                    continue;
                }
                foreach (var (v, w) in rev[u])
                {
                    float nd = du + w;
                    if (nd < dist[v])
                    {
                        dist[v] = nd;
                        queue.Enqueue(v, nd);
                    }
                }
            }
            for (int node = 0; node < n; node++)
            {
                int hop = node;
                if (node != target && dist[node] < float.MaxValue)
                {
                    float best = float.MaxValue;
                    foreach (var (to, w) in edges[node])
                    {
                        if (dist[to] < float.MaxValue && w + dist[to] < best)
                        {
                            best = w + dist[to];
                            hop = to;
                        }
                    }
                }
                table[node, target] = hop;
            }
        }
        return table;
    }

    /// <summary>
    /// Builds one graph per raycaster (and, when some jumps are for heavy bots only, a carrier
    /// variant of each) and merges their nodes, keeping one first-move table per set. Nodes a set
    /// lacks route through that set's nearest node.
    /// </summary>
    public static ArenaNav.Graph BuildSets(IReadOnlyList<ArenaRaycaster> rays, IReadOnlyList<Vector3> anchors,
        float killHeight, IReadOnlyList<(Vector3, Vector3)>? jumps = null,
        IReadOnlyList<(Vector3, Vector3)>? water = null, int heavyFrom = int.MaxValue)
    {
        // Carrier holds only when some jump index reaches heavyFrom. Light builds treat every jump
        // as a pad; heavy builds use heavyFrom.
        bool carrier = jumps != null && heavyFrom < jumps.Count;
        IEnumerable<ArenaNav.Graph> light = rays.Select(r => Build(r, anchors, killHeight, jumps, water, null, true,
            0f, int.MaxValue, false, null, Spacing, false, false));
        IEnumerable<ArenaNav.Graph> heavy = carrier
            ? rays.Select(r => Build(r, anchors, killHeight, jumps, water, null, true, 0f, heavyFrom, true, null,
                Spacing, false, false))
            : Enumerable.Empty<ArenaNav.Graph>();
        // Set order is all light graphs, then all heavy ones in ray order; Write flags the last
        // index table entry of a carrier graph.
        ArenaNav.Graph[] graphs = light.Concat(heavy).ToArray();
        var merged = new ArenaNav.Graph { Carrier = carrier };
        var maps = new List<int[]>();
        foreach (ArenaNav.Graph sub in graphs)
        {
            var map = new int[sub.Nodes.Count];
            for (int k = 0; k < sub.Nodes.Count; k++)
            {
                // Nodes within 0.1 of an already merged node (squared distance under 0.01) share
                // its index; the first match wins.
                int at = merged.Nodes.FindIndex(p => (p - sub.Nodes[k]).LengthSquared < 0.01f);
                if (at < 0)
                {
                    at = merged.Nodes.Count;
                    merged.Nodes.Add(sub.Nodes[k]);
                }
                map[k] = at;
            }
            maps.Add(map);
        }
        int n = merged.Nodes.Count;
        merged.Sets = new List<int[,]>();
        for (int s = 0; s < graphs.Length; s++)
        {
            ArenaNav.Graph sub = graphs[s];
            int[] map = maps[s];
            var inSet = new bool[n];
            foreach (int x in map)
            {
                inSet[x] = true;
            }
            var edges = new List<List<(int to, float w)>>();
            for (int i = 0; i < n; i++)
            {
                edges.Add(new List<(int to, float w)>());
            }
            for (int i = 0; i < sub.Nodes.Count; i++)
            {
                foreach (var (to, w) in sub.Edges[i])
                {
                    edges[map[i]].Add((map[to], w));
                }
            }
            foreach (int[] l in sub.Links)
            {
                // TryAdd keeps the kind from the first set that names a merged pair.
                merged.Kinds.TryAdd((map[l[0]], map[l[1]]), l[2]);
            }
            // Hops runs over all merged nodes. Nodes outside this set have no edges, so they are
            // unreachable in its table.
            int[,] next = Hops(n, edges);
            // A node outside the set maps to the closest member by straight-line distance; members
            // map to themselves.
            var nearest = new int[n];
            for (int i = 0; i < n; i++)
            {
                nearest[i] = i;
                if (inSet[i])
                {
                    continue;
                }
                float best = float.MaxValue;
                for (int k = 0; k < n; k++)
                {
                    float d = (merged.Nodes[k] - merged.Nodes[i]).LengthSquared;
                    if (inSet[k] && d < best)
                    {
                        best = d;
                        nearest[i] = k;
                    }
                }
            }
            // Patches the table for nodes outside the set. A start outside first steps to its
            // nearest member. A target outside routes toward its nearest member, and a start
            // already at that member stays put.
            for (int from = 0; from < n; from++)
            {
                for (int to = 0; to < n; to++)
                {
                    if (from == to)
                    {
                        next[from, to] = from;
                    }
                    else if (!inSet[from])
                    {
                        next[from, to] = nearest[from];
                    }
                    else if (!inSet[to])
                    {
                        next[from, to] = nearest[to] == from ? from : next[from, nearest[to]];
                    }
                }
            }
            merged.Sets.Add(next);
        }
        merged.Next = merged.Sets[0];
        // The merged graph keeps no edges of its own; routing uses Sets, and Next is the first
        // set's table.
        merged.Edges = Enumerable.Range(0, n).Select(_ => new List<(int to, float w)>()).ToList();
        merged.Links = merged.Kinds.Select(kv => new[] { kv.Key.Item1, kv.Key.Item2, kv.Value }).ToList();
        return merged;
    }

    /// <summary>
    /// Public entry to a single walk test with the human flag set for the call only and the drop
    /// limit fixed at MaxDrop.
    /// </summary>
    public static bool? WalkableProbe(ArenaRaycaster ray, Vector3 a, Vector3 b, float rise, bool gap, bool human = false)
    {
        bool saved = _human;
        _human = human;
        try
        {
            return Walkable(ray, a, b, MaxDrop, rise, gap);
        }
        finally
        {
            _human = saved;
        }
    }

    /// <summary>
    /// Walks a body along the straight line from a to b. Null if it can't get there; otherwise
    /// whether it had to jump on the way.
    /// </summary>
    private static bool? Walkable(ArenaRaycaster ray, Vector3 a, Vector3 b, float maxDrop = MaxDrop,
        float rise = JumpRise, bool gap = false)
    {
        int steps = Math.Max(1, (int)MathF.Ceiling((b.Xz - a.Xz).Length / Sample));
        Vector3 prev = a;
        var trail = new List<Vector3> { a };
        bool jumped = false;
        bool onLip = false;
        Vector3 chest = Vector3.UnitY * 0.8f;
        for (int s = 1; s <= steps; s++)
        {
            Vector3 p = Vector3.Lerp(a, b, (float)s / steps);
            // Gap mode triggers where there is neither floor within a step nor a slide. It
            // searches ahead up to 5 horizontally from the last position for a standable floor no
            // more than GapRise higher.
            if (gap && !jumped && FloorAt(ray, p, prev.Y + StepUp, maxDrop) == null
                && SlideAt(ray, p, prev.Y, maxDrop) == null)
            {
                int land = -1;
                Vector3 landing = default;
                for (int k = s + 1; k <= steps; k++)
                {
                    Vector3 q = Vector3.Lerp(a, b, (float)k / steps);
                    if ((q.Xz - prev.Xz).Length > 5f)
                    {
                        break;
                    }
                    if (FloorAt(ray, q, prev.Y + GapRise, _human ? MaxDrop : GapDrop) is { } far
                        && !far.Item2 && far.Item1.Y - prev.Y <= GapRise)
                    {
                        land = k;
                        landing = far.Item1;
                        break;
                    }
                }
                Vector3 head = Vector3.UnitY * 2.6f;
                // The gap needs clear lines at chest (0.8) and 2.6 from take-off to landing, and a
                // clear column from chest to 2.6 at take-off. The walk then resumes from the
                // landing sample.
                if (land < 0 || ray.Cast(prev + chest, landing + chest) != null
                    || ray.Cast(prev + head, landing + head) != null || ray.Cast(prev + chest, prev + head) != null)
                {
                    Trace?.Invoke($"fail 1 at {prev}");
                    return null;
                }
                jumped = true;
                prev = landing;
                s = land;
                continue;
            }

            float step = _human ? HumanStepUp : StepUp;
            var floor = FloorAt(ray, p, prev.Y + step, maxDrop);
            Vector3 next = default;
            bool moved = false;
            // In human mode, when the end lies more than StepUp above the current height and a
            // standable surface near b's height (within 0.3) is reachable within the rise, the
            // walk tries to jump onto it. The jump is not taken when plain stepping reaches within
            // StepUp of it with a clear chest line.
            if (_human && !jumped && !onLip && !gap && b.Y - prev.Y > StepUp
                && FloorAt(ray, p, prev.Y + rise, MaxDrop) is { } climb && !climb.Item2
                && climb.Item1.Y - prev.Y > step && climb.Item1.Y - b.Y < 0.3f)
            {
                bool stepsUp = floor is { } under && climb.Item1.Y - under.Item1.Y <= StepUp
                    && ray.Cast(prev + chest, under.Item1 + chest) == null;
                if (!stepsUp && TakeOff(ray, trail, p, climb.Item1, rise))
                {
                    jumped = true;
                    next = climb.Item1;
                    moved = true;
                }
            }
            // An ordinary step is a floor no higher than the step height. A lip may be stepped
            // onto only from a non-lip and never on the last sample, so a walk cannot end on a
            // lip.
            if (!moved && floor is { } ground && ground.Item1.Y - prev.Y <= step
                && (!ground.Item2 || (!onLip && s != steps)))
            {
                next = ground.Item1;
                onLip = ground.Item2;
                // Drops beyond MaxDrop occur only with a larger maxDrop. They need a clear
                // L-shaped chest path: across at the old height to above the landing, then down.
                if (prev.Y - next.Y > MaxDrop)
                {
                    Vector3 corner = new(next.X, prev.Y, next.Z);
                    if (ray.Cast(prev + chest, corner + chest) != null || ray.Cast(corner + chest, next + chest) != null)
                    {
                        Trace?.Invoke($"fail 2 at {prev}");
                        return null;
                    }
                }
                else if (ray.Cast(prev + chest, next + chest) != null)
                {
                    Trace?.Invoke($"fail 3 at {prev}");
                    return null;
                }
                moved = true;
            }
            // Sliding down a steep slope is allowed only before any jump on this line.
            if (!moved && !jumped && SlideAt(ray, p, prev.Y, maxDrop) is Vector3 slide)
            {
                next = slide;
                onLip = false;
                if (ray.Cast(prev + chest, next + chest) != null)
                {
                    Trace?.Invoke($"fail 4 at {prev}");
                    return null;
                }
                moved = true;
            }
            // An ordinary jump up needs a standable top more than StepUp higher and within the
            // rise, and TakeOff must find a launch point on the trail; not from a lip or in gap
            // mode.
            if (!moved && !jumped && !onLip && !gap && FloorAt(ray, p, prev.Y + rise, MaxDrop) is { } up
                && !up.Item2 && up.Item1.Y - prev.Y > StepUp && TakeOff(ray, trail, p, up.Item1, rise))
            {
                jumped = true;
                next = up.Item1;
                moved = true;
            }
            // Human mode also tries a jump onto a top a few samples ahead; the loop then resumes
            // after that sample.
            if (!moved && _human && !jumped && !onLip && !gap
                && JumpOver(ray, a, b, s, steps, prev, trail, rise) is { } over)
            {
                jumped = true;
                s = over.Item1;
                next = over.Item2;
                moved = true;
            }
            if (!moved)
            {
                Trace?.Invoke($"fail 5 at {prev} -> {p}: step {floor?.Item1.Y}{(floor?.Item2 == true ? " lip" : "")}, up {FloorAt(ray, p, prev.Y + rise, MaxDrop)?.Item1.Y}{(FloorAt(ray, p, prev.Y + rise, MaxDrop)?.Item2 == true ? " lip" : "")}, jumped {jumped}");
                return null;
            }
            prev = next;
            trail.Add(next);
        }
        // The walk must end within 0.3 of b's height; otherwise it reached a different level.
        if (MathF.Abs(prev.Y - b.Y) >= 0.3f)
        {
            Trace?.Invoke($"ends at {prev}");
            return null;
        }
        return jumped;
    }

    private static (int, Vector3)? JumpOver(ArenaRaycaster ray, Vector3 a, Vector3 b, int s, int steps, Vector3 prev,
        List<Vector3> trail, float rise)
    {
        // Scans samples after s while they stay within 1.21 horizontally of sample s, returning
        // the first that offers a standable top reachable by TakeOff.
        Vector3 from = Vector3.Lerp(a, b, (float)s / steps);
        for (int k = s + 1; k <= steps; k++)
        {
            Vector3 p = Vector3.Lerp(a, b, (float)k / steps);
            if ((p.Xz - from.Xz).Length > 1.21f)
            {
                break;
            }
            if (FloorAt(ray, p, prev.Y + rise, MaxDrop) is { } top && !top.Item2 && top.Item1.Y - prev.Y > StepUp
                && TakeOff(ray, trail, p, top.Item1, rise))
            {
                return (k, top.Item1);
            }
        }
        return null;
    }

    /// <summary>
    /// Can the body jump up to top from one of the last trail points near p?
    /// </summary>
    private static bool TakeOff(ArenaRaycaster ray, List<Vector3> trail, Vector3 p, Vector3 top, float rise)
    {
        Vector3 chest = Vector3.UnitY * 0.8f;
        // Searches the trail backwards and stops at the first point more than 1.7 away
        // horizontally. A point qualifies if the rise to top fits, a column above it is clear to
        // 0.3 over head height on top, and a chest-height line at top's height reaches top.
        for (int i = trail.Count - 1; i >= 0; i--)
        {
            Vector3 c = trail[i];
            if ((c.Xz - p.Xz).Length > 1.7f)
            {
                break;
            }
            if (top.Y - c.Y <= rise
                && ray.Cast(c + chest, new Vector3(c.X, top.Y + Height + 0.3f, c.Z)) == null
                && ray.Cast(new Vector3(c.X, top.Y, c.Z) + chest, top + chest) == null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The floor below top at p, and whether it is only a lip (steep but with nothing under it).
    /// </summary>
    private static (Vector3, bool)? FloorAt(ArenaRaycaster ray, Vector3 p, float top, float maxDrop = MaxDrop)
    {
        // Casts from just above top down to top − StepUp − maxDrop − 0.1. With a previous height
        // of 2, step 0.6 and maxDrop 4, that runs from 2.65 down to −2.1.
        float from = top + 0.05f;
        float to = top - StepUp - maxDrop - 0.1f;
        if (ray.Cast(new Vector3(p.X, from, p.Z), new Vector3(p.X, to, p.Z)) is not { } hit)
        {
            return null;
        }
        float y = from - (from - to) * hit.Item1;
        if (hit.Item2.Y >= Stand)
        {
            return (new Vector3(p.X, y, p.Z), false);
        }
        // Nearly vertical hits (normal Y under 0.25) are walls. A steep hit is a lip only when
        // nothing lies within StepUp beneath it; with ground under it, the steep face yields no
        // floor at all.
        if (hit.Item2.Y < 0.25f
            || ray.Cast(new Vector3(p.X, y - 0.02f, p.Z), new Vector3(p.X, y - StepUp, p.Z)) != null)
        {
            return null;
        }
        return (new Vector3(p.X, y, p.Z), true);
    }

    /// <summary>
    /// A slope too steep to stand on that the body slides down, below the current height.
    /// </summary>
    private static Vector3? SlideAt(ArenaRaycaster ray, Vector3 p, float y, float maxDrop)
    {
        // Returns a point only on a steep, non-wall slope (0.25 ≤ normal Y < Stand) at least 0.1
        // below the current height.
        float from = y + StepUp + 0.05f;
        float to = y - StepUp - maxDrop - 0.1f;
        if (ray.Cast(new Vector3(p.X, from, p.Z), new Vector3(p.X, to, p.Z)) is not { } hit
            || hit.Item2.Y < 0.25f || hit.Item2.Y >= Stand)
        {
            return null;
        }
        float floor = from - (from - to) * hit.Item1;
        return floor < y - 0.1f ? new Vector3(p.X, floor, p.Z) : null;
    }

    /// <summary>
    /// Returns −1 for an empty list; on equal distance the earlier node wins.
    /// </summary>
    private static int Nearest(List<Vector3> nodes, Vector3 p)
    {
        int best = -1;
        float bestDist = float.MaxValue;
        for (int i = 0; i < nodes.Count; i++)
        {
            float d = (nodes[i] - p).LengthSquared;
            if (d < bestDist)
            {
                bestDist = d;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// The strongly connected component holding the most anchors (then the most nodes): nodes on
    /// both the forward and reverse closures of an anchor.
    /// </summary>
    private static bool[] StrongComponentOf(ArenaNav.Graph g, List<int> anchors)
    {
        int n = g.Nodes.Count;
        var comp = new bool[n];
        var rev = new List<int>[n];
        for (int i = 0; i < n; i++)
        {
            rev[i] = new List<int>();
        }
        for (int i = 0; i < n; i++)
        {
            foreach (var (j, _) in g.Edges[i])
            {
                rev[j].Add(i);
            }
        }
        // Anchors already inside a found component are skipped. Strict comparison keeps the
        // earlier component on a tie. With no anchors every entry stays false, so Compact then
        // removes all nodes.
        int best = 0;
        int bestSize = 0;
        var used = new bool[n];
        foreach (int a in anchors)
        {
            if (used[a])
            {
                continue;
            }
            bool[] fwd = Flood(n, new List<int> { a }, i => g.Edges[i].Select(e => e.to));
            bool[] rev2 = Flood(n, new List<int> { a }, i => rev[i]);
            var c = new bool[n];
            int size = 0;
            for (int i = 0; i < n; i++)
            {
                // A node belongs to the anchor's component when it is reachable from the anchor
                // and can reach it back.
                if (c[i] = fwd[i] && rev2[i])
                {
                    size++;
                    used[i] = true;
                }
            }
            int rooms = anchors.Count(k => c[k]);
            if (rooms > best || (rooms == best && size > bestSize))
            {
                best = rooms;
                bestSize = size;
                comp = c;
            }
        }
        return comp;
    }

    /// <summary>
    /// Iterative depth-first flood; start nodes are marked reached, and next supplies each node's
    /// successors.
    /// </summary>
    private static bool[] Flood(int n, List<int> start, Func<int, IEnumerable<int>> next)
    {
        var reach = new bool[n];
        var stack = new Stack<int>(start);
        foreach (int s in start)
        {
            reach[s] = true;
        }
        while (stack.Count > 0)
        {
            foreach (int m in next(stack.Pop()))
            {
                if (!reach[m])
                {
                    reach[m] = true;
                    stack.Push(m);
                }
            }
        }
        return reach;
    }

    /// <summary>
    /// Dropped nodes map to −1, and edges into them are removed. Links is rebuilt from Kinds for
    /// surviving edges in the new numbering; Kinds itself is left unchanged.
    /// </summary>
    private static void Compact(ArenaNav.Graph g, bool[] keep)
    {
        var map = new int[g.Nodes.Count];
        var nodes = new List<Vector3>();
        for (int i = 0; i < g.Nodes.Count; i++)
        {
            map[i] = keep[i] ? nodes.Count : -1;
            if (keep[i])
            {
                nodes.Add(g.Nodes[i]);
            }
        }
        var edges = new List<List<(int to, float w)>>();
        var links = new List<int[]>();
        for (int i = 0; i < g.Nodes.Count; i++)
        {
            if (!keep[i])
            {
                continue;
            }
            edges.Add(g.Edges[i].Where(e => keep[e.to]).Select(e => (map[e.to], e.w)).ToList());
            foreach (var (j, _) in g.Edges[i])
            {
                if (keep[j] && g.Kinds.TryGetValue((i, j), out int lk))
                {
                    links.Add(new[] { map[i], map[j], lk });
                }
            }
        }
        g.Nodes = nodes;
        g.Edges = edges;
        g.Links = links;
    }

    /// <summary>
    /// Write as a RATN route-node resource: a header, one index table entry per set, a node list per
    /// set, and each node's first-move table run-length packed as (count, target) pairs.
    /// </summary>
    public static byte[] Write(ArenaNav.Graph g, float maxDistance = 1.2f)
    {
        int n = g.Nodes.Count;
        // A single build has no Sets, so its one first-move table is written as the only set.
        var sets = g.Sets ?? new List<int[,]> { g.Next };
        int count = sets.Count;
        int index = 0;
        // index is the number of bits that can number the sets: ceil(log2(count)), so 3 sets give
        // 2 and one set gives 0.
        while (1 << index < count)
        {
            index++;
        }

        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // At least one index table slot is reserved. The 14-byte header is followed by these
        // ushort slots, then 8-byte entries per set, then 8-byte node list entries, then 36-byte
        // node records. With 2 sets of 10 nodes: indices 16, lists 32, records 48, runs from 768.
        int tables = Math.Max(1, index);
        int indices = 14 + 2 * tables;
        int listsOff = indices + 8 * count;
        int payloadOff = listsOff + 8 * count;
        w.Write((ushort)6);
        w.Write((ushort)count);
        w.Write((uint)14);
        w.Write((uint)indices);
        w.Write((ushort)index);
        // With index 0 no table entries are written in the loop, so one zero ushort fills the
        // reserved slot.
        if (index == 0)
        {
            w.Write((ushort)0);
        }
        for (int k = 0; k < index; k++)
        {
            // In a carrier graph the last table entry gets its top bit set.
            w.Write((ushort)(g.Carrier && k == index - 1 ? 0x8000 | k : k));
        }
        for (int i = 0; i < count; i++)
        {
            w.Write((uint)(listsOff + 8 * i));
            w.Write((ushort)1);
            w.Write((ushort)0x5c);
        }
        for (int i = 0; i < count; i++)
        {
            w.Write((uint)(payloadOff + 36 * n * i));
            w.Write((ushort)n);
            w.Write((ushort)0x5c);
        }
        var packed = new List<List<(ushort count, ushort target)>>();
        foreach (int[,] s in sets)
        {
            for (int from = 0; from < n; from++)
            {
                var runs = new List<(ushort count, ushort target)>();
                int j = 0;
                // Runs of equal next hops are packed as (count, target). The row 3,3,3,7,7 becomes
                // (3,3),(2,7). The ushort casts limit node counts, indices and run lengths to
                // 65535.
                while (j < n)
                {
                    int v = s[from, j];
                    int run = 1;
                    while (j + run < n && s[from, j + run] == v)
                    {
                        run++;
                    }
                    runs.Add(((ushort)run, (ushort)v));
                    j += run;
                }
                packed.Add(runs);
            }
        }
        // Run data follows all node records. Each record stores where its own runs start,
        // advancing by 4 bytes per run.
        int lastPayload = payloadOff + 36 * n * count;
        for (int s = 0; s < count; s++)
        {
            for (int i = 0; i < n; i++)
            {
                Vector3 p = g.Nodes[i];
                w.Write((ushort)0);
                w.Write((ushort)i);
                w.Write((ushort)0);
                w.Write((ushort)0);
                w.Write(Fx(p.X));
                w.Write(Fx(p.Y));
                w.Write(Fx(p.Z));
                w.Write(Fx(maxDistance));
                w.Write((uint)lastPayload);
                w.Write((uint)lastPayload);
                w.Write((uint)0);
                lastPayload += 4 * packed[s * n + i].Count;
            }
        }
        foreach (List<(ushort count, ushort target)> runs in packed)
        {
            foreach (var (rc, tg) in runs)
            {
                w.Write(rc);
                w.Write(tg);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Fixed point with 12 fraction bits: Fx(1.2) = round(4915.2) = 4915.
    /// </summary>
    private static int Fx(float v) => (int)MathF.Round(v * 4096);

    /// <summary>
    /// Built graph: node positions, weighted directed edges, the first-move table and link kinds.
    /// </summary>
    public sealed class Graph
    {
        /// <summary>
        /// One first-move table per merged set; null for a single build.
        /// </summary>
        public List<int[,]>? Sets;
        /// <summary>
        /// Set on merged graphs where some sets treat later jumps as heavy-only.
        /// </summary>
        public bool Carrier;
        public List<Vector3> Nodes = new List<Vector3>();
        /// <summary>
        /// Per-node outgoing edges as (target index, weight), indexed like Nodes.
        /// </summary>
        public List<List<(int to, float w)>> Edges = new List<List<(int to, float w)>>();
        /// <summary>
        /// Next[from, to] is the neighbour to step to from 'from' toward 'to', or 'from' itself
        /// when at the target or without a route.
        /// </summary>
        public int[,] Next = new int[0, 0];
        /// <summary>
        /// Triples (from, to, kind) in the same numbering as Nodes.
        /// </summary>
        public List<int[]> Links = new List<int[]>();
        /// <summary>
        /// Kind of each non-plain edge keyed by (from, to); during a scan it uses pre-compaction
        /// indices.
        /// </summary>
        internal Dictionary<(int, int), int> Kinds = new Dictionary<(int, int), int>();
    }
}
