// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. What a recorded match reads of the scene: how wide the bots see, and whether the simulation runs free of
// what is drawn.
namespace MphRead;

public partial class Scene
{
    /// <summary>The aspect ratio bots see the arena through; a recording holds it, since it changes what they do.</summary>
    public static float HostAiAspect = 4 / 3f;

    /// <summary>Set when nothing the simulation does may depend on what is drawn (the stand-in draws nothing).</summary>
    public bool HostDrawFreeSim { get; set; }
}
