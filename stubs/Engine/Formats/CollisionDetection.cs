// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Collision queries: the stand-in has no collision, so nothing is ever hit.
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRead.Formats;

/// <summary>Where a query hit: the point, the surface's plane, the distance along the query and the entity's
/// collision hit, if any.</summary>
public struct CollisionResult
{
    public Vector3 Position;
    public Vector4 Plane;
    public float Distance;
    public EntityCollision? EntityCollision;
}

public static class CollisionDetection
{
    /// <summary>Whether the segment from start to end hits anything; the result is filled on a hit. Nothing is hit.</summary>
    public static bool CheckBetweenPoints(Vector3 start, Vector3 end, TestFlags flags, Scene scene, ref CollisionResult result)
        => false;
}
