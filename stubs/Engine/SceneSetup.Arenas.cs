// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
namespace MphRead;

public static partial class SceneSetup
{
    /// <summary>The entity layer a room's node layer gives for a mode and a player count; the stand-in's rooms have one
    /// layer, so it is the room's own.</summary>
    public static int GetNodeLayer(GameMode mode, int nodeLayer, int playerCount) => nodeLayer;

    /// <summary>Readies a pickup's model.</summary>
    public static void LoadItem(ItemType type, Scene scene) => scene.LoadModel(Metadata.Items[(int)type]);
}
