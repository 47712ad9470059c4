// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Engine types the program only names, as what a replay's snapshot of the simulation leaves out (drawing,
// sound, rumble, the HUD's pictures, decoders and caches); the stand-in draws, plays and decodes nothing, so they hold
// nothing.
namespace MphRead
{
    public class RenderItem;
    public class VxDecoder;
    public class AiPersonalityData1;
    public class FirstHuntHud;
    public class MusicPlayer;
    public class ArenaMusic;
    public class LayerInfo;
    public static class Rumble;
}

namespace MphRead.Hud
{
    public class HudObjectInstance;
}

namespace MphRead.Text
{
    public class Font;
}

namespace MphRead.Entities.FirstHunt
{
    /// <summary>A First Hunt enemy.</summary>
    public abstract class FhEnemyEntity(EntityType type) : EntityBase(type);
}
