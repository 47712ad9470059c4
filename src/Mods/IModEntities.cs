namespace MphRecomp.Mods;

/// <summary>The running room's enemies as the mod API's entity table sees them, by handle.</summary>
public interface IModEntities
{
    IReadOnlyList<int> Enemies();
    ModEntityInfo? Get(int handle);
}
