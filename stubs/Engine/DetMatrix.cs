// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine's matrices that land the same on every machine; the stand-in runs on one machine and uses the
// maths library's.
using OpenTK.Mathematics;

namespace MphRead;

public static class DetMatrix
{
    public static Matrix4 CreateRotationX(float angle) => Matrix4.CreateRotationX(angle);
    public static Matrix4 CreateRotationY(float angle) => Matrix4.CreateRotationY(angle);
    public static Matrix4 CreateRotationZ(float angle) => Matrix4.CreateRotationZ(angle);
}
