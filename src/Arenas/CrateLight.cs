using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

// per-crate tint: an ambient plus up to four light directions with their colours
public sealed record CrateLight(Vector3 Ambient, Vector3[] Dirs, Vector3[] Colors);
