// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. What a replay reads of a player (its snapshot and camera), and the events from a network match's other seats
// it hands on. The stand-in fires no shots and deals no damage, so hits and shot events change nothing.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial class PlayerEntity
{
    /// <summary>The 3-D map of the room the player is in; the stand-in draws no map.</summary>
    private object? _mapRoom3D;

    public CameraInfo CameraInfo { get; } = new();
    /// <summary>A remote seat's compass aim direction, 0 for none.</summary>
    public ushort HostTrueAim { get; set; }

    /// <summary>A player enters the room where it spawns (the stand-in has no spawn points: at the origin), with
    /// nothing carried over from an earlier match.</summary>
    public override void Initialize(Scene scene)
    {
        base.Initialize(scene);
        Position = default;
        Speed = default;
        HostTrueAim = 0;
        NetShotEventsDriven = false;
    }

    /// <summary>A remote seat's shot events (31 bytes each), as its own machine fired them.</summary>
    public void NetTakeShotEvents(bool driven, ReadOnlySpan<byte> events) => NetShotEventsDriven = driven;
}

/// <summary>Where a player's camera is and looks.</summary>
public sealed class CameraInfo
{
    public Vector3 Position { get; set; }
    public Vector3 Target { get; set; }
    public Vector3 UpVector { get; set; } = Vector3.UnitY;
    public Vector3 Facing { get; set; }
    /// <summary>Degrees.</summary>
    public float Fov { get; set; } = 78;
    public float Shake { get; private set; }

    public void SetShake(float amount) => Shake = MathF.Max(Shake, amount);
}
