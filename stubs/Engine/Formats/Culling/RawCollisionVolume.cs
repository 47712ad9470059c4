// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A cylinder volume as entity data carries it: its axis, position, radius and height.
using System.Runtime.InteropServices;

namespace MphRead;

[StructLayout(LayoutKind.Sequential)]
public readonly struct RawCollisionVolume
{
    public RawCollisionVolume(Vector3Fx vector, Vector3Fx position, Fixed radius, Fixed height)
        => (Vector, Position, Radius, Height) = (vector, position, radius, height);

    public readonly Vector3Fx Vector;
    public readonly Vector3Fx Position;
    public readonly Fixed Radius;
    public readonly Fixed Height;
}
