// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The stand-in has no collision geometry, so nothing lies between two points.
using OpenTK.Mathematics;

namespace MphRead.Formats;

public struct CollisionResult
{
}

public static class CollisionDetection
{
    public static bool CheckBetweenPoints(Vector3 point1, Vector3 point2, TestFlags flags, Scene scene, ref CollisionResult result) => false;
}
