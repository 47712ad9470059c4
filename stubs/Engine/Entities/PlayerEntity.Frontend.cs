// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The map hooks the program sets: the engine's HUD paints the minimap panel and the player marker through
// them, warms a room's map ahead of its first paint, and reports the room piece the player passes through; the
// stand-in draws no HUD, so it calls none of them. And the float pose a posed model can take.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial class PlayerEntity
{
    public delegate bool PrimeMapPaint(string room, string roomPart, Vector3 position, Vector3 facing, float time,
        bool paint, ColorRgba[] pixels, int size, out Vector2 player, out bool gliding);
    public delegate bool PrimeMapWarmStep(string room, ref int step);
    public delegate bool PrimeMarkerPaint(ColorRgba[] pixels, int size, out float share);

    /// <summary>Paints the room's minimap into a size × size panel (or only places the player on it): false when the
    /// room has no map.</summary>
    public static PrimeMapPaint? HostPrimeMap;
    /// <summary>The room, the room part and the room-relative position the player is at.</summary>
    public static Action<string, string, Vector3>? HostMapPieceSeen;
    /// <summary>One step of preparing a room's map; true once there is nothing left to do.</summary>
    public static PrimeMapWarmStep? HostPrimeMapWarm;
    /// <summary>Paints the player marker into a size × size panel and gives the share of the panel it fills.</summary>
    public static PrimeMarkerPaint? HostPrimeMarker;

    /// <summary>Lays the float pose over a posed model; the stand-in has no float clip, so the model keeps the pose it
    /// has.</summary>
    public static void ApplyHostFloatPose(Model model, float weight, int frame, Vector4 offset, int seat)
    {
    }
}
