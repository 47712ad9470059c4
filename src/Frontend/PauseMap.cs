using MphRead;
using MphRecomp.Render;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

/// <summary>What the star map and the minimap share: which parts touch, where doors and markers go, and the small
/// models they draw.</summary>
public static class PauseMap
{
    /// <summary>Whether two parts' boxes meet, within the 1.5 units AreaMapIndex.Seed allows a connector and a room.</summary>
    public static bool Touches(AreaMapModel.Part a, AreaMapModel.Part b)
        => a.Min.X <= b.Max.X + 1.5f && a.Max.X >= b.Min.X - 1.5f
            && a.Min.Y <= b.Max.Y + 1.5f && a.Max.Y >= b.Min.Y - 1.5f
            && a.Min.Z <= b.Max.Z + 1.5f && a.Max.Z >= b.Min.Z - 1.5f;

    /// <summary>Where a door's marker sits in its room: at the door.</summary>
    public static Vector3 DoorPoint(Entity door, DoorEntityData data, string room) => door.Position;

    /// <summary>The turn that takes a model's +Z to the facing and its +Y toward up, as rows for row vectors.</summary>
    public static Matrix3 Basis(Vector3 facing, Vector3 up)
    {
        Vector3 z = facing.Normalized();
        Vector3 x = Vector3.Cross(up, z).Normalized();
        return new Matrix3(x, Vector3.Cross(z, x), z);
    }

    /// <summary>A small model flattened to triangles: three corners each, with each triangle's material and colour.</summary>
    public sealed class SmallModel
    {
        private SmallModel(Model model) => Model = model;

        public Model Model { get; }
        public List<Vector3> Corners { get; } = [];
        public List<int> Materials { get; } = [];
        public List<Vector3> Colours { get; } = [];

        /// <summary>The model under the game's files, or null (told to the log) when it can't be read or holds no
        /// triangles.</summary>
        public static SmallModel? Load(string path, Action<string>? log)
        {
            try
            {
                Model model = Read.ReadModelFile(Path.GetFileNameWithoutExtension(path), path, null, false);
                model.ComputeNodeMatrices(0);
                var small = new SmallModel(model);
                for (int n = 0; n < model.Nodes.Count; n++)
                {
                    foreach (int meshId in model.Nodes[n].GetMeshIds())
                    {
                        Mesh mesh = model.Meshes[meshId];
                        float[] v = DsDisplayList.Decode(model, mesh, false, false);
                        for (int t = 0; t + 39 <= v.Length; t += 39)
                        {
                            Vector3 colour = Vector3.Zero;
                            for (int at = t; at < t + 39; at += 13)
                            {
                                small.Corners.Add(Vector3.TransformPosition(new Vector3(v[at], v[at + 1], v[at + 2]), model.Nodes[n].Transform) * model.Scale);
                                // a colour mode of 2 takes the material's colour
                                colour += v[at + 9] == 2 ? model.Materials[mesh.MaterialId].Diffuse / 31f : new Vector3(v[at + 6], v[at + 7], v[at + 8]);
                            }
                            small.Materials.Add(mesh.MaterialId);
                            small.Colours.Add(colour / 3);
                        }
                    }
                }
                if (small.Corners.Count > 0)
                    return small;
                log?.Invoke($"pause map: {path} has no triangles");
            }
            catch (Exception e)
            {
                log?.Invoke($"pause map: {path}: {e.Message}");
            }
            return null;
        }
    }

    /// <summary>What the map shows of the player and the story: where the player is, what the save holds.</summary>
    public sealed class Info
    {
        public string Room = "";
        /// <summary>The room's title for the player's own room; empty for the metadata's name.</summary>
        public string Title = "";
        /// <summary>Room-relative.</summary>
        public Vector3 Position;
        public Vector3 Facing = -Vector3.UnitZ;
        public Vector3 Up = Vector3.UnitY;
        /// <summary>A bit per beam weapon held, as the story save has them.</summary>
        public int Weapons;
        /// <summary>Bit 2p for each planet p found.</summary>
        public int Areas;
        /// <summary>Two bits per area; -1 when unknown.</summary>
        public int BossFlags = -1;
        /// <summary>The connectors passed through, as AreaMapIndex keeps them.</summary>
        public uint[] Connectors = [];
        /// <summary>Three bits per area, one per artifact found.</summary>
        public uint Artifacts;
        /// <summary>A bit per area whose octolith is found, and one per area whose octolith is lost.</summary>
        public int FoundOctoliths;
        public uint LostOctoliths;
        public Func<int, bool> Visited = _ => false;
        /// <summary>A room's state of an entity; -1 for none.</summary>
        public Func<int, int, int> RoomState = (_, _) => -1;
    }
}
