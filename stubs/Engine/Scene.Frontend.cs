// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A sprite the program hands the HUD.
namespace MphRead;

public partial class Scene
{
    public class HostHudSprite
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public ColorRgba[] Pixels { get; set; } = [];
    }
}
