using System.Numerics;

namespace MphRecomp.Sim;

/// <summary>A model placed in the world by a mod; Id is given when the world takes it.</summary>
public sealed class KinematicEntity
{
    public int Id { get; internal set; }
    public string ModelName { get; set; } = "";
    public Vector3 Position { get; set; }
}
