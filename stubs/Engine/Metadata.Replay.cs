// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The files a room is built from, under the game's folder: the stand-in's rooms name them after the room.
namespace MphRead;

public partial class RoomMetadata
{
    public string CollisionPath => $"levels/collision/{Name}_collision.bin";
    public string NodePath => $"levels/nodeData/{Name}_node.bin";
    public bool Hybrid => false;
}

public static partial class Metadata
{
    /// <summary>Rooms whose capture-the-flag bots read another node file, by room id.</summary>
    public static IReadOnlyDictionary<int, string> CtfNodeDataOverrides { get; } = new Dictionary<int, string>();
}
