namespace MphRecomp.Import;

public sealed partial class ImportContext
{
    /// <summary>A Retro pak of the game's files, read once a run.</summary>
    public Retro.Pak Pak(string path) => Shared("pak:" + path, () => new Retro.Pak(File(path), path));
}
