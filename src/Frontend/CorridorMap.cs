/*
 * Keeps a fixed table of named boxes ("pieces") per room and answers which piece a map part,
 * position or navigation polygon belongs to, and whether that piece has been discovered. Lookups
 * by room go through Of, which returns nothing while Off is set, so At and PolyPieces then find no
 * pieces. Discovery lives in one shared key set that MarkSeen grows, Adopt rebuilds on load and
 * ForSave exports. Version is bumped on every view or discovery change so callers can tell when to
 * repaint. PolyPieces caches each part's polygon-to-piece array, except while Off is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRecomp.Render;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

// Hand-built region list for corridor rooms: each piece is a named box the area map reveals
// on its own once discovered.
public static class CorridorMap
{
    // ---- the region list ----------------------------------------------------------------------

    // A clip box for the polygons of the listed nodes.
    public sealed record Cut(
        string[] Nodes,
        Vector3 Min, Vector3 Max);

    /// <summary>
    /// A piece is an axis-aligned box (Min..Max) in map space, tagged with the map parts (Parts)
    /// and model nodes (Nodes) it covers, or with a Cut box that splits shared nodes by polygon
    /// centre; Sub pieces only claim a part when the position is inside their box, as At shows.
    /// </summary>
    public sealed record Piece(
        string   Room,
        string   Name,
        string[] Parts,
        string[] Nodes,
        Cut      Cut,
        Vector3  Min,
        Vector3  Max,
        bool     Sub,
        int[]    OwnDoors,
        string[] Connectors)
    {
        /// <summary>
        /// Only the room is upper-cased, so differently cased spellings of one room give one key,
        /// e.g. "Unit2_C6" and "Chamber F" give "UNIT2_C6|Chamber F"; keys are what the save
        /// stores.
        /// </summary>
        public string Key => Room.ToUpperInvariant() + "|" + Name;
    }

    /// <summary>
    /// Order matters: a piece's position among its room's entries here is the index PolyPieces and
    /// CutPiece write into their sbyte results.
    /// </summary>
    public static readonly IReadOnlyList<Piece> Pieces = new[]
    {
        new Piece("Unit1_C0", "Corridor A",
            new[] { "rmC0C" },
            new[] { "pCube55", "polySurface1447" },
            null,
            new Vector3(-62.73f, 1.54f, 0.63f), new Vector3(-28.79f, 11.40f, 21.59f),
            false, new[]{1}, new[]{"Con02"}),

        new Piece("UNIT2_LAND", "Corridor A",
            new[] { "rmConnect" },
            new[] { "pCube55" },
            null,
            new Vector3(-4.01f, 3.15f, -1.8f), new Vector3(8.40f, 6.4f, 13.88f),
            false, new[]{9}, new[]{"Con01"}),

        new Piece("UNIT2_C0", "Corridor B",
            new[] { "rmjump" },
            new[] { "pCube58", "pCube59", "pCube61" },
            null,
            new Vector3(-41.01f, 0.99f, -56.31f), new Vector3(-25.91f, 11.49f, -37.55f),
            false, new[]{2}, System.Array.Empty<string>()),

        new Piece("UNIT2_C0", "Chamber A",
            new[] { "rmbugs" },
            new[] { "pCube60" },
            null,
            new Vector3(-54.84f, 1.67f, -71.30f), new Vector3(-33.34f, 17.82f, -47.57f),
            false, new[]{1,2}, new[]{"Con02"}),

        new Piece("UNIT2_C4", "Chamber B",
            new[] { "rmRory" },
            System.Array.Empty<string>(),
            new Cut(new[]{"pCube76"}, new Vector3(-8.66f, 44.19f, 41.41f), new Vector3(11.35f, 56.47f, 62.29f)),
            new Vector3(-8.16f, 45.69f, 41.91f), new Vector3(10.85f, 54.97f, 61.79f),
            false, new[]{4}, System.Array.Empty<string>()),

        new Piece("UNIT2_C4", "Chamber C",
            new[] { "rmEnd" },
            System.Array.Empty<string>(),
            new Cut(new[]{"pCube76"}, new Vector3(7.21f, 46.33f, 29.20f), new Vector3(21.50f, 54.33f, 48.01f)),
            new Vector3(7.71f, 47.83f, 29.70f), new Vector3(21.00f, 52.83f, 47.51f),
            false, new[]{4}, System.Array.Empty<string>()),

        new Piece("UNIT2_C4", "Chamber D",
            new[] { "rmTele" },
            new[] { "polySurface60" },
            null,
            new Vector3(-32.80f, 51.76f, 20.76f), new Vector3(-21.27f, 61.96f, 32.92f),
            false, System.Array.Empty<int>(), System.Array.Empty<string>()),

        new Piece("UNIT2_RM3", "Chamber E",
            new[] { "rmLinkS" },
            new[] { "pCube72", "pCylinder31" },
            null,
            new Vector3(-28.85f, 35.60f, 20.16f), new Vector3(-25.08f, 41.66f, 25.55f),
            false, System.Array.Empty<int>(), System.Array.Empty<string>()),

        new Piece("Unit2_C6", "Corridor C",
            new[] { "rmtele" },
            new[] { "polySurface506" },
            null,
            new Vector3(-47.17f, 0.09f, -3.68f), new Vector3(-36.54f, 3.34f, 6.95f),
            true, new[]{2}, System.Array.Empty<string>()),

        new Piece("Unit2_C6", "Chamber F",
            new[] { "rmtele" },
            new[] { "polySurface55792668" },
            null,
            new Vector3(-36.55f, 0.00f, 1.32f), new Vector3(-29.55f, 3.50f, 8.82f),
            true, new[]{2}, System.Array.Empty<string>()),

        new Piece("Unit2_C7", "Corridor D",
            new[] { "rmEntrance" },
            new[] { "pTorus15" },
            null,
            new Vector3(18.81f, -5.09f, 25.09f), new Vector3(50.53f, 8.66f, 56.77f),
            false, new[]{16}, System.Array.Empty<string>()),

        new Piece("Unit2_C7", "Corridor E",
            new[] { "rmhall" },
            new[] { "Poly1" },
            null,
            new Vector3(40.96f, -0.69f, 6.40f), new Vector3(46.40f, 4.00f, 25.74f),
        false, new[]{15,16}, new[]{"Con09"}),

        new Piece("Unit2_C7", "Chamber G",
            new[] { "rmUgly" },
            new[] { "polySurface55792669" },
            null,
            new Vector3(-61.57f, 21.44f, 2.81f), new Vector3(-52.97f, 28.88f, 11.37f),
            false, System.Array.Empty<int>(), System.Array.Empty<string>()),
    };

    /// <summary>
    /// GroupBy keeps the order of Pieces within each room, so the arrays handed out by Of line up
    /// with those indices; lookups ignore case.
    /// </summary>
    private static readonly Dictionary<string, Piece[]> _byRoom = Pieces
        .GroupBy(p => p.Room.ToUpperInvariant())
        .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Discovered piece keys, shared by Seen, MarkSeen, ForSave and Adopt.
    /// </summary>
    private static readonly HashSet<string> _seen = new HashSet<string>();

    /// <summary>
    /// Rises on every real change to Off, All or the seen set; it is never reset here.
    /// </summary>
    public static int Version { get; private set; }
    public static bool Off { get; private set; }
    public static bool All { get; private set; }

    // A setting CHANGE reveals/hides without a scan (All turns on = every piece drawn), so
    // anything caching from Seen() must repaint on change — Version is its signal.
    public static void SetView(bool off, bool all)
    {
        // No bump when nothing changes, so callers do not repaint needlessly.
        if (Off == off && All == all)
            return;
        Off = off;
        All = all;
        ++Version;
    }

    public static Piece[] Of(string room)
    {
        // Off = the classic whole-layout draw, by definition no regions
        return Off || !_byRoom.TryGetValue(room, out Piece[] list)
            ? System.Array.Empty<Piece>()
            : list;
    }

    // Which piece a part/position is in. Pieces can OVERLAP; the smallest containing box
    // wins, as the most specific piece. Sub pieces count only once the position is inside
    // their box... unless nothing else claims the part.
    public static Piece At(string room, string part, Vector3 mapPosition)
    {
        // An empty list covers both Off and a room with no pieces; either way no piece is found.
        Piece[] list = Of(room);
        if (list.Length == 0)
            return null;
        Piece best = null;
        float bestVolume = float.MaxValue;
        foreach (Piece p in list)
        {
            bool inside = Inside(p, mapPosition);
            // With a part name, the piece must list that part, and a Sub piece must also contain
            // the position; without a part, containment alone decides.
            if (part != null
                ? !p.Parts.Contains(part, System.StringComparer.OrdinalIgnoreCase) || (p.Sub && !inside)
                : !inside)
                continue;
            Vector3 size = p.Max - p.Min;
            // Adding 1 per side keeps flat boxes from scoring zero volume, e.g. a 10 x 0 x 5 box
            // scores 11*1*6 = 66 rather than 0; the strict < lets the earlier piece win ties.
            float volume = (size.X + 1) * (size.Y + 1) * (size.Z + 1);
            if (volume < bestVolume)
            {
                bestVolume = volume;
                best = p;
            }
        }
        // Only reached when a part was given and no piece matched, which happens when its only
        // carriers are Sub pieces and the position lies outside all of them.
        if (best == null && part != null)
        {
            // a sub's carrier can sit OUTSIDE its box; then the sub piece carrying the
            // part that lies NEAREST to the position wins.
            best = list.Where(p => p.Sub && p.Parts.Contains(part, System.StringComparer.OrdinalIgnoreCase))
                .OrderBy(p => Vector3.Distance(Vector3.Clamp(mapPosition, p.Min, p.Max), mapPosition))
                .FirstOrDefault();
        }
        return best;
    }

    /// <summary>
    /// Boxes are padded by 0.5 units horizontally and 1.5 units vertically before testing.
    /// </summary>
    private static bool Inside(Piece p, Vector3 v) =>
        v.X >= p.Min.X - 0.5f && v.X <= p.Max.X + 0.5f
     && v.Z >= p.Min.Z - 0.5f && v.Z <= p.Max.Z + 0.5f
     && v.Y >= p.Min.Y - 1.5f && v.Y <= p.Max.Y + 1.5f;

    // ---- discovery ----------------------------------------------------------------------------

    // a piece is drawn only once discovered, unless Off or All is set.
    public static bool Seen(Piece piece) => Off || All || _seen.Contains(piece.Key);

    public static void MarkSeen(Piece piece)
    {
        if (_seen.Add(piece.Key))
            ++Version;
    }

    /// <summary>
    /// Ordinal sorting makes the saved list the same for the same set, whatever order pieces were
    /// found in.
    /// </summary>
    public static string[] ForSave() => _seen.OrderBy(k => k, StringComparer.Ordinal).ToArray();

    // `keys` come from the save when it has them. Saves without them reveal every piece whose
    // room was visited. Any LOAD wipes first, so a save with keys replaces, never accumulates.
    public static void Adopt(string[] keys, StorySave story)
    {
        // Clearing before filling means a load never merges with the previous session's
        // discoveries.
        _seen.Clear();
        if (keys != null)
        {
            foreach (string k in keys)
                _seen.Add(k);
        }
        else if (story != null)
        {
            foreach (Piece p in Pieces)
            {
                (RoomMetadata roomData, int roomId) = Metadata.GetRoomByName(p.Room.ToUpperInvariant());
                if (roomData != null && story.CheckVisitedRoom(roomId))
                    _seen.Add(p.Key);
            }
        }
        // Bumped on every load, even when the set ends up unchanged.
        ++Version;
    }

    // Assigns each nav poly of a part the index of the piece its node belongs to (-1 = none),
    // walking the part's subroom nodes in mesh order. Polys of cut nodes go to the cut box
    // holding their centre. Cached per part.
    private static readonly Dictionary<AreaMapModel.Part, sbyte[]> _polyPiece = new Dictionary<AreaMapModel.Part, sbyte[]>();

    /// <summary>
    /// Returned indices refer to Of(part.Name), so the part's name doubles as the room name; -1
    /// marks polygons no piece claims.
    /// </summary>
    public static sbyte[] PolyPieces(AreaMapModel model, AreaMapModel.Part part)
    {
        if (_polyPiece.TryGetValue(part, out sbyte[] cached))
            return cached;
        var result = new sbyte[part.Nav.Polys.Count];
        System.Array.Fill(result, (sbyte) -1);
        Piece[] list = Of(part.Name);
        if (list.Length > 0)
        {
            Model m = model.Model;
            // The subroom is the root's child named like the part; without it every entry stays
            // -1.
            int root = m.Nodes.ToList().FindIndex(n => n.ParentIndex == -1);
            int sub = root < 0 ? -1 : m.Nodes.ToList()
                .FindIndex(n => n.ParentIndex == root && n.Name == part.Name);
            if (sub >= 0)
            {
                // If several pieces list a node, the last one in the list wins.
                void Visit(Node node, ref int poly)
                {
                    // nodes under a cut are split per poly by CutPiece
                    sbyte pieceIdx = -1;
                    bool isCut = false;
                    for (int i = 0; i < list.Length; i++)
                    {
                        if (list[i].Nodes.Contains(node.Name))
                            pieceIdx = (sbyte) i;
                        if (list[i].Cut?.Nodes.Contains(node.Name) == true)
                            isCut = true;
                    }
                    foreach (int meshId in node.GetMeshIds())
                    {
                        // The polygon count comes from the decoded display list; polygons are
                        // paired with nav polys by running position, and the length check stops
                        // writes past the nav poly count.
                        int polyCount = DsDisplayList.Decode(m, m.Meshes[meshId], false, false).Length / 39;
                        for (int i = 0; i < polyCount && poly < result.Length; i++)
                        {
                            result[poly] = isCut
                                ? CutPiece(list, node.Name, part.Nav, part.Nav.Polys[poly])
                                : pieceIdx;
                            poly++;
                        }
                    }
                }
                // Walks depth-first, each node before its children and then its next sibling; this
                // order must match the nav poly order or polygons get the wrong piece.
                void VisitSibling(int first, ref int poly)
                {
                    for (int n = first; n != -1; n = m.Nodes[n].NextIndex)
                    {
                        Visit(m.Nodes[n], ref poly);
                        VisitSibling(m.Nodes[n].ChildIndex, ref poly);
                    }
                }
                int poly = 0;
                // Children of the subroom node are walked first and the subroom node's own meshes
                // last.
                VisitSibling(m.Nodes[sub].ChildIndex, ref poly);
                Visit(m.Nodes[sub], ref poly);
            }
        }
        // While Off, Of gave no pieces and the array is all -1, so it is not cached; otherwise it
        // would stay stale once Off is cleared.
        if (!Off)
            _polyPiece[part] = result;
        return result;
    }

    /// <summary>
    /// The polygon's centre is the mean of its points; among pieces whose Cut lists the node and
    /// holds that centre, the smallest cut volume wins. For centre (10, 50, 45) in UNIT2_C4, both
    /// Chamber B (about 20.0*12.3*20.9 ≈ 5131) and Chamber C (about 14.3*8.0*18.8 ≈ 2150) qualify,
    /// so Chamber C's index 1 is returned.
    /// </summary>
    private static sbyte CutPiece(Piece[] list, string node, MapGeometry g, MapGeometry.Poly p)
    {
        var c = Vector3.Zero;
        for (int i = 0; i < p.Count; i++)
            c += g.Points[g.Indices[p.Start + i]];
        c /= p.Count;
        sbyte best = -1;
        float bestVol = float.MaxValue;
        for (int i = 0; i < list.Length; i++)
        {
            Cut cut = list[i].Cut;
            // Unlike Inside, cut boxes get no padding.
            if (cut == null || !cut.Nodes.Contains(node)
                || c.X < cut.Min.X || c.X > cut.Max.X
                || c.Y < cut.Min.Y || c.Y > cut.Max.Y
                || c.Z < cut.Min.Z || c.Z > cut.Max.Z)
                continue;
            Vector3 s = cut.Max - cut.Min;
            if (s.X * s.Y * s.Z < bestVol)
            {
                bestVol = s.X * s.Y * s.Z;
                best = (sbyte) i;
            }
        }
        return best;
    }
}
