using System.Text.RegularExpressions;
using MphRead;
using MphRead.Formats.Collision;
using MphRecomp.Render;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

/// <summary>
/// One half of a planet's level map: the area map model UNITn_AREA_MAP.bin (the second half UNITn_AREA_MAP_2.bin)
/// under the game's files. Each child of the model's root is a part: a room, named as the room is, or a connector
/// between rooms, named Con and its number. A part's navigation geometry is the triangles of its node's meshes, its
/// box bounds them, and its origin is where the room's own space starts in the map.
/// </summary>
public sealed class AreaMapModel
{
    public sealed class Part
    {
        public string Name { get; init; } = "";
        public bool IsConnector { get; init; }
        public int ConnectorNumber { get; init; }
        /// <summary>The room's id; -1 for connectors and rooms the metadata doesn't know.</summary>
        public int RoomId { get; init; } = -1;
        public Vector3 Min { get; init; }
        public Vector3 Max { get; init; }
        /// <summary>The mean of the navigation points, or the origin for a part without.</summary>
        public Vector3 Centre { get; init; }
        public Vector3 Origin { get; init; }
        public MapGeometry Nav { get; init; } = new();
        /// <summary>The room's collision surfaces in the map, once LoadDetail found any.</summary>
        public MapGeometry? Detail { get; internal set; }
    }

    /// <summary>
    /// Where a half's parts are placed in its level, by the unit's connector word pair plus the half less one. The
    /// second halves' files are laid out in their level's space, so no half is moved.
    /// </summary>
    public static readonly Vector3[] HalfOffsets = new Vector3[10];

    private AreaMapModel(string file, Model model, List<Part> parts) => (File, Model, Parts) = (file, model, parts);

    public string File { get; }
    public Model Model { get; }
    public List<Part> Parts { get; }
    public bool DetailLoaded { get; private set; }

    private static readonly Regex FileName = new(@"^UNIT(\d+)_AREA_MAP(_2)?$", RegexOptions.IgnoreCase);
    private static readonly Regex ConnectorName = new(@"^Con(\d+)$", RegexOptions.IgnoreCase);

    /// <summary>The area map files under the game's files, in name order.</summary>
    public static IEnumerable<string> FindFiles(string root)
        => Directory.Exists(root)
            ? Directory.EnumerateFiles(root, "*.bin", SearchOption.AllDirectories)
                .Where(f => FileName.IsMatch(Path.GetFileNameWithoutExtension(f))).Order(StringComparer.OrdinalIgnoreCase)
            : [];

    /// <summary>A map file's unit (its planet, from 1) and half (1 or 2); (0, 0) for another file.</summary>
    public static (int Unit, int Half) UnitHalf(string file)
    {
        Match match = FileName.Match(Path.GetFileNameWithoutExtension(file));
        return match.Success ? (int.Parse(match.Groups[1].Value), match.Groups[2].Success ? 2 : 1) : (0, 0);
    }

    /// <summary>The first map holding the room as a part; null when none does.</summary>
    public static AreaMapModel? ForRoom(string root, string room)
        => FindFiles(root).Select(Load).FirstOrDefault(m => m.Parts.Any(p => !p.IsConnector && p.Name.Equals(room, StringComparison.OrdinalIgnoreCase)));

    public static AreaMapModel Load(string file)
    {
        Model model = Read.ReadModelFile(Path.GetFileNameWithoutExtension(file), file, null, false);
        model.ComputeNodeMatrices(0);
        var parts = new List<Part>();
        int root = model.Nodes.ToList().FindIndex(n => n.ParentIndex == -1);
        for (int i = root < 0 ? -1 : model.Nodes[root].ChildIndex; i != -1; i = model.Nodes[i].NextIndex)
            parts.Add(PartOf(model, i));
        return new AreaMapModel(file, model, parts);
    }

    // The part's triangles in the order CorridorMap.PolyPieces counts them: the descendants depth first, each node's
    // meshes before its children's, then the part's own meshes.
    private static Part PartOf(Model model, int index)
    {
        Node node = model.Nodes[index];
        var nav = new MapGeometry();
        Vector3 At(float[] v, int at, int n)
            => Vector3.TransformPosition(new Vector3(v[at], v[at + 1], v[at + 2]), model.Nodes[n].Transform) * model.Scale;
        void Own(int n)
        {
            foreach (int meshId in model.Nodes[n].GetMeshIds())
            {
                Mesh mesh = model.Meshes[meshId];
                float[] v = DsDisplayList.Decode(model, mesh, false, false);
                for (int t = 0; t + 39 <= v.Length; t += 39)
                    nav.AddTriangle(At(v, t, n), At(v, t + 13, n), At(v, t + 26, n), mesh.MaterialId);
            }
        }
        void Siblings(int first)
        {
            for (int n = first; n != -1; n = model.Nodes[n].NextIndex)
            {
                Own(n);
                Siblings(model.Nodes[n].ChildIndex);
            }
        }
        Siblings(node.ChildIndex);
        Own(index);
        Vector3 origin = node.Transform.Row3.Xyz * model.Scale;
        Match con = ConnectorName.Match(node.Name);
        (RoomMetadata? meta, int roomId) = con.Success ? (null, -1) : Metadata.GetRoomByName(node.Name.ToUpperInvariant());
        bool any = nav.Points.Count > 0;
        return new Part
        {
            Name = node.Name,
            IsConnector = con.Success,
            ConnectorNumber = con.Success ? int.Parse(con.Groups[1].Value) : 0,
            RoomId = meta == null ? -1 : roomId,
            Min = any ? nav.Points.Aggregate(Vector3.ComponentMin) : origin,
            Max = any ? nav.Points.Aggregate(Vector3.ComponentMax) : origin,
            Centre = any ? nav.Points.Aggregate((a, b) => a + b) / nav.Points.Count : origin,
            Origin = origin,
            Nav = nav,
        };
    }

    /// <summary>Reads each room's collision (every layer) as its detail geometry.</summary>
    public void LoadDetail(Action<string>? log)
    {
        DetailLoaded = true;
        foreach (Part part in Parts.Where(p => p.RoomId >= 0))
        {
            try
            {
                if (Collision.GetCollision(Metadata.GetRoomById(part.RoomId)!, -1).Info is MphCollisionInfo info && info.Data.Count > 0)
                    part.Detail = MapGeometry.Collision(info, part.Origin);
            }
            catch (Exception e)
            {
                log?.Invoke($"area map: no detail for {part.Name}: {e.Message}");
            }
        }
    }
}
