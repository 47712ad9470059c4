// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Rooms the program adds (imported arenas) with their files, fog, lights and bounds; the pickups' models; the
// enemies' death sounds (the stand-in plays none, so none has one).
using OpenTK.Mathematics;

namespace MphRead;

public partial class RoomMetadata
{
    public RoomMetadata(int id, string name, string inGameName, string archive, string modelPath, string animationPath,
        string collisionPath, string? texturePath, string entityPath, string nodePath, string? roomNodeName,
        int battleTimeLimit, int timeLimit, short pointLimit, short nodeLayer, bool fogEnabled, bool clearFog,
        ColorRgb fogColor, int fogSlope, ushort fogOffset, ColorRgb light1Color, Vector3 light1Vector,
        ColorRgb light2Color, Vector3 light2Vector, int farClip, int killHeight, RoomSize size, Vector3 cameraMin,
        Vector3 cameraMax, Vector3 playerMin, Vector3 playerMax, bool multiplayer, bool firstHunt, bool hybrid,
        string? hostFolder)
        : this(id, name, inGameName, multiplayer)
    {
        (Archive, ModelPath, AnimationPath, CollisionPath, TexturePath, EntityPath, NodePath, RoomNodeName)
            = (archive, modelPath, animationPath, collisionPath, texturePath, entityPath, nodePath, roomNodeName);
        (BattleTimeLimit, TimeLimit, PointLimit, NodeLayer) = (battleTimeLimit, timeLimit, pointLimit, nodeLayer);
        (FogEnabled, ClearFog, FogColor, FogSlope, FogOffset) = (fogEnabled, clearFog, fogColor, fogSlope, fogOffset);
        (Light1Color, Light1Vector, Light2Color, Light2Vector) = (light1Color, light1Vector, light2Color, light2Vector);
        (FarClip, KillHeight, Size) = (Fixed.ToFloat(farClip), Fixed.ToFloat(killHeight), size);
        (CameraMin, CameraMax, PlayerMin, PlayerMax) = (cameraMin, cameraMax, playerMin, playerMax);
        (FirstHunt, Hybrid, HostFolder) = (firstHunt, hybrid, hostFolder);
    }

    public string? Archive { get; }
    public string? ModelPath { get; }
    public string? AnimationPath { get; }
    public string? TexturePath { get; }
    public string? RoomNodeName { get; }
    public int TimeLimit { get; }
    public short PointLimit { get; }
    public int NodeLayer { get; }
    public bool FogEnabled { get; }
    public bool ClearFog { get; }
    public ColorRgb FogColor { get; }
    public int FogSlope { get; }
    public ushort FogOffset { get; }
    public ColorRgb Light1Color { get; }
    public Vector3 Light1Vector { get; }
    public ColorRgb Light2Color { get; }
    public Vector3 Light2Vector { get; }
    public float FarClip { get; }
    public float KillHeight { get; }
    public RoomSize? Size { get; }
    public Vector3 CameraMin { get; }
    public Vector3 CameraMax { get; }
    public Vector3 PlayerMin { get; }
    public Vector3 PlayerMax { get; }
    public bool Hybrid { get; }
    /// <summary>The folder a room the program adds keeps its files in.</summary>
    public string? HostFolder { get; }
}

public static partial class Metadata
{
    /// <summary>Held while the program changes the rooms it adds.</summary>
    public static readonly object HostRoomLock = new();

    private static IReadOnlyList<Model>? _items;

    /// <summary>The pickups' models, by item type.</summary>
    public static IReadOnlyList<Model> Items => _items ??= Enum.GetValues<ItemType>().Where(t => t >= 0).Distinct()
        .Select(t => Read.GetModelInstance(t.ToString()).Model).ToList();

    /// <summary>Each enemy type's death sound, -1 for none.</summary>
    public static readonly IReadOnlyList<int> EnemyDeathSfx = Enumerable.Repeat(-1, 64).ToList();

    /// <summary>Adds a room (or replaces the one of its name).</summary>
    public static void AddHostRoom(RoomMetadata room)
    {
        lock (HostRoomLock)
            _rooms[room.Name] = room;
    }

    public static void RemoveHostRoom(string name)
    {
        lock (HostRoomLock)
            _rooms.Remove(name);
    }
}
