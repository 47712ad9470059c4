namespace MphRecomp.Import.Beyond;

/// <summary>A named model's meshes, read out of the game's files.</summary>
public interface IBeyondModelSource
{
    string Name { get; }
    IReadOnlyList<BeyondMesh> Meshes { get; }
}
