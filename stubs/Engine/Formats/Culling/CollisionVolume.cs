// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls.
using OpenTK.Mathematics;

namespace MphRead.Formats.Culling;

/// <summary>An entity's collision sphere.</summary>
public readonly record struct CollisionVolume(Vector3 SpherePosition, float SphereRadius);
