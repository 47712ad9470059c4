/*
 * Labels each vertex of a sculpted mesh with a skeleton bone taken from a converted rigged model,
 * and returns the labels as text lines. Build first maps every skeleton joint to a named ancestor
 * through DsUp. It then matches each sculpt vertex to its nearest model point through Nearest's
 * grid search, and reads that point's bone from part ownership or summed skin weights. It relabels
 * small same-bone islands using the sculpt's triangle adjacency, then run-length encodes bones and
 * soft flags into the returned text. Summary lines go to the caller's log, and Build throws if any
 * sculpt vertex lies too far from the model.
 */
using MphRead;
using MphRecomp.Import.Retro;
using System.Numerics;
using System.Text;

namespace MphRecomp.Import.Hd;

public static class RetroLayout
{
    // Retro's joints are finer than the recompiler's named set (varias triples, a split spine, a split pelvis), so own
    // the coarsest skinning parent instead: up the skeleton to the first of the named set.
    private static readonly HashSet<string> DsBones = new(StringComparer.Ordinal)
    {
        "Pelvis", "Skeleton_Root", "Spine_1", "Spine_2", "Head_1",
        "L_hip", "L_knee", "L_ankle", "R_hip", "R_knee", "R_ankle",
        "L_shoulder", "L_elbow", "L_wrist", "R_shoulder", "R_elbow", "L_varias2_SDK", "R_varias2_SDK",
    };

    /// <summary>
    /// Walks up parentOf from j and returns the first mapped name found in DsBones. The seen set
    /// stops a parent cycle; an empty joint, a cycle or a chain with no named ancestor all fall
    /// back to Spine_2.
    /// </summary>
    private static string DsUp(string j, Dictionary<string, string> parentOf)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (!string.IsNullOrEmpty(j) && seen.Add(j))
        {
            string b = RetroTrophy.Ds(j);
            if (DsBones.Contains(b))
            {
                return b;
            }
            // A joint missing from parentOf, or one whose parent is null, ends the walk.
            j = parentOf.TryGetValue(j, out string p) ? p : null;
        }
        return "Spine_2";
    }

    // Retro's own skin laid onto the sculpt: every rig vertex takes the named bone of its nearest model point,
    // islands of at most four vertices join their neighbours' most common bone, and the result is written as
    // one "run" line per maximal run of equal bones and one "soft" line per maximal run of equal soft flags.
    public static string Build(RetroTrophy.Result conv, HdRecipe h, IReadOnlyList<Vector3> sculpt,
        IReadOnlyList<(int, int, int)> tris, List<string> log)
    {
        Cinf skel = conv.Skeleton ?? throw new InvalidOperationException(
            $"{h.Name}: a static model has no rig layout");
        var m = conv.Parts[0].Model;
        // Only the first part's model carries weights; single reads them only for points of part
        // 0.
        List<(uint b, float w)[]> skin = m.Skin ?? throw new InvalidOperationException(
            $"{h.Name}: the model has no skin");
        // Sorting the bone ids fixes one index order shared by bix, bn and parentOf. A bone with
        // no name becomes "", and a later bone with the same name replaces the earlier parentOf
        // entry.
        List<uint> roster = skel.Bones.Keys.OrderBy(x => x).ToList();
        var bix = new Dictionary<uint, int>();
        for (int i = 0; i < roster.Count; i++)
        {
            bix[roster[i]] = i;
        }
        string[] bn = roster.Select(b => skel.Bones[b].Name ?? "").ToArray();
        var parentOf = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < roster.Count; i++)
        {
            // A parent id that is not in the skeleton gives null, so DsUp treats this bone as a
            // root.
            parentOf[bn[i]] = bix.TryGetValue(skel.Bones[roster[i]].Parent, out int p) ? bn[p] : null;
        }
        var dsb = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string b in bn)
        {
            dsb[b] = DsUp(b, parentOf);
        }
        // dsn is the index space for the summed weights in single; being ordinally sorted, an
        // equal-weight tie resolves to the alphabetically first name.
        string[] dsn = dsb.Values.Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();

        // Nearest model point per rig vertex, by a uniform grid over the part positions (exact by the ring search's
        // guarantee: once the best distance is inside the searched cube's radius, nothing outside it can beat it).
        var pts = new List<(double x, double y, double z, int part, int ix)>();
        for (int pi = 0; pi < conv.Parts.Count; pi++)
        {
            double[] P = conv.Parts[pi].P;
            // The k + 2 bound drops a trailing incomplete triple, and ix is the vertex index,
            // which lines up with the skin list for part 0.
            for (int k = 0; k + 2 < P.Length; k += 3)
            {
                pts.Add((P[k], P[k + 1], P[k + 2], pi, k / 3));
            }
        }
        // Min throws on an empty point list, so a model with no positions fails here.
        double minY = pts.Min(p => p.y), maxY = pts.Max(p => p.y);
        int[] near = Nearest(pts, sculpt, out double worst, out List<int>[] tied);
        // The test is negated so that NaN or infinity, which occur when no point was found, also
        // throw. For example, a model 2.0 tall needs every match under 0.002; a model with zero
        // height always throws.
        if (!(worst < 0.001 * (maxY - minY)))
        {
            throw new InvalidOperationException($"{h.Name}: rig vertex not on the model: {worst}");
        }

        // The z extent of the first model's positions scales the head-band radius below.
        double rzMin = double.PositiveInfinity, rzMax = double.NegativeInfinity;
        for (int i = 2; i < m.Positions.Length; i += 3)
        {
            rzMin = Math.Min(rzMin, m.Positions[i]);
            rzMax = Math.Max(rzMax, m.Positions[i]);
        }
        // If no bone is named Head_1, head is null and the band rule is skipped.
        Cinf.Bone head = skel.Bones.Values.LastOrDefault(b => b.Name == "Head_1");
        var bandSet = new HashSet<string>(StringComparer.Ordinal) { "Head_1", "Neck_1", "Collar" };

        // The bone of a model point: its part's owner, or the named bone with the largest summed weight, soft when
        // that weight is under 0.9 of the total. A helmet/collar band point near the head is a solid Head_1 point.
        (string bone, bool soft, bool band) single(int v)
        {
            (double x, double y, double z, int part, int ix) sp = pts[v];
            // Points of later parts belong rigidly to their part's owner and are never soft.
            if (sp.part > 0)
            {
                return (conv.Parts[sp.part].Owner ?? "", false, false);
            }
            var ww = new double[dsn.Length];
            if (sp.ix < skin.Count)
            {
                (uint b, float w)[] inf = skin[sp.ix];
                // Only the first four influences count, and bone ids that are not in the skeleton
                // are skipped.
                for (int j = 0; j < inf.Length && j < 4; j++)
                {
                    if (bix.TryGetValue(inf[j].b, out int bi))
                    {
                        ww[Array.IndexOf(dsn, dsb[bn[bi]])] += inf[j].w;
                    }
                }
            }
            // For example, mapped weights Head_1 0.85 and Spine_2 0.15 pick Head_1 and mark it
            // soft, since 0.85 / 1.0 is under 0.9.
            int b0 = 0;
            double wsum = 0;
            for (int i = 0; i < ww.Length; i++)
            {
                if (ww[i] > ww[b0])
                {
                    b0 = i;
                }
                wsum += ww[i];
            }
            if (h.RigidHeadBand && sp.ix < skin.Count && head != null)
            {
                // The band test uses raw joint names whose weight exceeds 0.01, not the mapped
                // names.
                var set = new HashSet<string>(StringComparer.Ordinal);
                for (int j = 0; j < skin[sp.ix].Length && j < 4; j++)
                {
                    if (bix.TryGetValue(skin[sp.ix][j].b, out int bi) && skin[sp.ix][j].w > 0.01)
                    {
                        set.Add(bn[bi]);
                    }
                }
                int r = 3 * sp.ix;
                double dx = m.Positions[r] - head.X, dy = m.Positions[r + 1] - head.Y, dz = m.Positions[r + 2] - head.Z;
                // For example, a point weighted to Head_1 and Neck_1, lying within 0.12 of the z
                // extent from the Head_1 position, is labelled solid Head_1.
                if (set.Count > 1
                    && set.Contains("Head_1")
                    && set.IsSubsetOf(bandSet)
                    && Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz)) < 0.12 * (rzMax - rzMin))
                {
                    return ("Head_1", false, true);
                }
            }
            // All-zero weights leave b0 at 0 and give a ratio of 0, so such a point takes dsn's
            // first name and is soft.
            return (dsn[b0], ww[b0] / Math.Max(wsum, 1e-9) < 0.9, false);
        }

        int bands = 0;
        string[] run = new string[sculpt.Count];
        bool[] soft = new bool[sculpt.Count];
        var fixedCoincident = new List<string>();
        for (int i = 0; i < sculpt.Count; i++)
        {
            (string bone, bool isSoft, bool inBand) = single(near[i]);
            run[i] = bone;
            soft[i] = isSoft;
            if (inBand)
            {
                bands++;
            }
            // Nearest has already picked the lowest-index point among equidistant ones;
            // disagreement is only logged.
            if (tied[i] != null)
            {
                string[] owners = tied[i].Select(p => single(p).bone).Distinct(StringComparer.Ordinal)
                    .OrderBy(x => x, StringComparer.Ordinal).ToArray();
                if (owners.Length > 1)
                {
                    fixedCoincident.Add($"{i} {string.Join("/", owners)}");
                }
            }
        }
        if (fixedCoincident.Count > 0)
        {
            log.Add($"{fixedCoincident.Count} rig vertices on coincident model points of different bones (lowest index taken): {string.Join(", ", fixedCoincident)}");
        }

        var nb = new List<int>[sculpt.Count];
        for (int i = 0; i < nb.Length; i++)
        {
            nb[i] = new List<int>();
        }
        // link skips duplicates, so each neighbour appears once; every triangle index must be
        // below sculpt.Count.
        void link(int from, int to)
        {
            if (!nb[from].Contains(to))
            {
                nb[from].Add(to);
            }
        }
        foreach ((int v0, int v1, int v2) in tris)
        {
            link(v0, v1);
            link(v0, v2);
            link(v1, v0);
            link(v1, v2);
            link(v2, v0);
            link(v2, v1);
        }

        // Islands of at most four equal-bone vertices take their neighbours' most common bone.
        var seen = new bool[sculpt.Count];
        var moved = new Dictionary<(string, string), int>();
        int ties = 0;
        // Flood fill over equal labels. The result depends on order: vertices relabeled earlier
        // stay seen, and later islands read their new labels when counting neighbours.
        for (int s = 0; s < sculpt.Count; s++)
        {
            if (seen[s])
            {
                continue;
            }
            var island = new List<int> { s };
            var stack = new Stack<int>();
            stack.Push(s);
            seen[s] = true;
            while (stack.Count > 0)
            {
                int v = stack.Pop();
                foreach (int w in nb[v])
                {
                    if (!seen[w] && run[w] == run[s])
                    {
                        seen[w] = true;
                        island.Add(w);
                        stack.Push(w);
                    }
                }
            }
            if (island.Count > 4)
            {
                continue;
            }
            var around = new List<string>();
            foreach (int v in island)
            {
                foreach (int w in nb[v])
                {
                    // A neighbour adjacent to several island vertices is counted once per
                    // adjacency, which weights the vote.
                    if (run[w] != run[s])
                    {
                        around.Add(run[w]);
                    }
                }
            }
            if (around.Count == 0)
            {
                continue;
            }
            // GroupBy keeps first-seen order, so on a tie First picks the label met first, and the
            // tie is counted for the log. For example, three L_wrist vertices bordered by five
            // R_elbow edges and two Spine_2 edges become R_elbow.
            List<(string bone, int count)> counts = around.GroupBy(x => x).Select(g => (g.Key, g.Count())).ToList();
            int top = counts.Max(c => c.count);
            if (counts.Count(c => c.count == top) > 1)
            {
                ties++;
            }
            string to = counts.First(c => c.count == top).bone;
            string from = run[s];
            foreach (int v in island)
            {
                run[v] = to;
                // Merged vertices become solid, whatever their own weights said.
                soft[v] = false;
            }
            moved[(from, to)] = moved.GetValueOrDefault((from, to)) + island.Count;
        }
        if (moved.Count > 0)
        {
            log.Add($"{moved.Values.Sum()} stray points joined their neighbours' bone: "
                + string.Join(", ", moved.OrderByDescending(x => x.Value).Select(x => $"{x.Key.Item1}->{x.Key.Item2} {x.Value}"))
                + (ties <= 0 ? "" : $" ({ties} ties)"));
        }

        var sb = new StringBuilder();
        // Run-length encodes seq; for example, Pelvis, Pelvis, Spine_1 writes "run Pelvis 2" and
        // "run Spine_1 1". An empty sequence writes nothing.
        void runs(string tag, IReadOnlyList<string> seq)
        {
            int a = 0;
            while (a < seq.Count)
            {
                int b = a;
                while (b < seq.Count && seq[b] == seq[a])
                {
                    b++;
                }
                sb.Append(tag).Append(' ').Append(seq[a]).Append(' ').Append(b - a).Append('\n');
                a = b;
            }
        }
        sb.Append($"# Retro's own skin of {h.Char} (the owner's Prime disc -- study only), exactly: the mesh IS Retro's\n");
        // Header lines come first, then every run line, then every soft line, each group in vertex
        // order.
        sb.Append("exact\n").Append($"vertices {sculpt.Count}\n");
        sb.Append("seam Spine_2 blend 0.06\nseam Spine_1 blend 0.06\nseam Pelvis blend 0.04\n");
        runs("run", run);
        runs("soft", soft.Select(x => x ? "1" : "0").ToList());
        if (bands > 0)
        {
            log.Add($"{bands} helmet/collar band points made solid on the helmet");
        }
        log.Add($"{h.Stem}.retro.txt: {sculpt.Count} vertices, {soft.Count(x => x)} soft");
        return sb.ToString();
    }

    private static (long, long, long) CellOf(double x, double y, double z, ref double minX, ref double minY, ref double minZ, ref double cell)
    {
        // Floor rather than a cast keeps query points below the minimum in negative cells instead
        // of folding them into cell 0.
        return ((long)Math.Floor((x - minX) / cell), (long)Math.Floor((y - minY) / cell), (long)Math.Floor((z - minZ) / cell));
    }

    private static int[] Nearest(List<(double x, double y, double z, int part, int ix)> pts, IReadOnlyList<Vector3> q,
        out double worst, out List<int>[] tied)
    {
        double minX = pts.Min(p => p.x), minY = pts.Min(p => p.y), minZ = pts.Min(p => p.z);
        // The largest extent is split into 128 cells; the 1e-9 floor avoids dividing by zero when
        // every point coincides.
        double cell = Math.Max(Math.Max(pts.Max(p => p.x) - minX, Math.Max(pts.Max(p => p.y) - minY, pts.Max(p => p.z) - minZ)) / 128.0, 1e-9);
        var grid = new Dictionary<(long, long, long), List<int>>();
        for (int i = 0; i < pts.Count; i++)
        {
            var (cx, cy, cz) = CellOf(pts[i].x, pts[i].y, pts[i].z, ref minX, ref minY, ref minZ, ref cell);
            if (!grid.TryGetValue((cx, cy, cz), out List<int> g))
            {
                grid[(cx, cy, cz)] = g = new List<int>();
            }
            g.Add(i);
        }
        var outp = new int[q.Count];
        tied = new List<int>[q.Count];
        worst = 0;
        var full = new List<int>();
        for (int i = 0; i < q.Count; i++)
        {
            double qx = q[i].X, qy = q[i].Y, qz = q[i].Z;
            var (cx, cy, cz) = CellOf(qx, qy, qz, ref minX, ref minY, ref minZ, ref cell);
            int bi = -1;
            double bd = double.PositiveInfinity;
            full.Clear();
            for (int r = 0; ; r++)
            {
                for (long ox = cx - r; ox <= cx + r; ox++)
                {
                    for (long oy = cy - r; oy <= cy + r; oy++)
                    {
                        for (long oz = cz - r; oz <= cz + r; oz++)
                        {
                            // Only cells on the shell at Chebyshev distance r are scanned, because
                            // the inner rings were done on earlier passes.
                            if (Math.Max(Math.Abs(ox - cx), Math.Max(Math.Abs(oy - cy), Math.Abs(oz - cz))) != r || !grid.TryGetValue((ox, oy, oz), out List<int> g))
                            { continue; }
                            foreach (int p in g)
                            {
                                double dx = pts[p].x - qx, dy = pts[p].y - qy, dz = pts[p].z - qz;
                                double d = dx * dx + dy * dy + dz * dz;
                                // full holds every point at exactly the best distance so far; a
                                // strictly closer point resets it.
                                if (d < bd)
                                {
                                    full.Clear();
                                }
                                if (d <= bd)
                                {
                                    full.Add(p);
                                }
                                // On an exact tie the lower index wins, which makes the match
                                // deterministic.
                                if (d < bd || (d == bd && p < bi))
                                {
                                    bd = d;
                                    bi = p;
                                }
                            }
                        }
                    }
                }
                // Any point in a cell at ring r + 1 or beyond is at least r × cell away, so
                // stopping here is exact. For example, with cell 0.01 and best 0.008, the search
                // stops at r = 1, while a best of 0.015 goes on to r = 2. Past ring 256 the search
                // gives up.
                if ((bi >= 0 && Math.Sqrt(bd) <= r * cell) || r > 256)
                {
                    break;
                }
            }
            // bi stays -1 when no point was found; bd is then infinite, which makes worst infinite
            // and Build throws.
            outp[i] = bi;
            if (full.Count > 1)
            {
                tied[i] = new List<int>(full);
            }
            worst = Math.Max(worst, Math.Sqrt(bd));
        }
        return outp;
    }
}
