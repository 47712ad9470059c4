// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The files a room is built from, under the game's folder: the stand-in's rooms name them after the room,
// unless the room gives its own (an added arena's).
namespace MphRead;

public partial class RoomMetadata
{
    private readonly string? _collisionPath;
    private readonly string? _nodePath;

    public string CollisionPath
    {
        get => _collisionPath ?? $"levels/collision/{Name}_collision.bin";
        init => _collisionPath = value;
    }

    public string NodePath { get => _nodePath ?? $"levels/nodeData/{Name}_node.bin"; init => _nodePath = value; }
}

public static partial class Metadata
{
    /// <summary>Rooms whose capture-the-flag bots read another node file, by room id.</summary>
    public static IReadOnlyDictionary<int, string> CtfNodeDataOverrides { get; } = new Dictionary<int, string>();
}
