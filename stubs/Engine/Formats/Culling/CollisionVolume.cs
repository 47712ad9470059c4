// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A sphere, or a cylinder standing on its position along its vector.
using OpenTK.Mathematics;

namespace MphRead.Formats.Culling;

public struct CollisionVolume
{
    public Vector3 SpherePosition;
    public float SphereRadius;
    public Vector3 CylinderVector;
    public Vector3 CylinderPosition;
    public float CylinderRadius;
    public float CylinderHeight;
    public bool Cylinder;

    public CollisionVolume(Vector3 position, float radius)
    {
        this = default;
        (SpherePosition, SphereRadius) = (position, radius);
    }

    public CollisionVolume(Vector3 vector, Vector3 position, float radius, float height)
    {
        this = default;
        (CylinderVector, CylinderPosition, CylinderRadius, CylinderHeight, Cylinder) = (vector, position, radius, height, true);
    }

    public readonly Vector3 GetCenter() => Cylinder ? CylinderPosition + CylinderVector * (CylinderHeight / 2) : SpherePosition;

    public static CollisionVolume Transform(CollisionVolume volume, Matrix4 transform)
    {
        volume.SpherePosition = Vector3.TransformPosition(volume.SpherePosition, transform);
        volume.CylinderPosition = Vector3.TransformPosition(volume.CylinderPosition, transform);
        volume.CylinderVector = Vector3.TransformVector(volume.CylinderVector, transform);
        return volume;
    }
}
