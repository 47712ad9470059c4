namespace MphRecomp.Import.Retro3;

/// <summary>Several Corruption archives searched in order: the first that holds an id supplies it.</summary>
public sealed class Pak3Set
{
    public readonly Pak3[] Paks;

    public Pak3Set(IEnumerable<Pak3> paks) => Paks = paks.ToArray();

    public byte[] Get(ulong id) =>
        (Paks.FirstOrDefault(p => p.Resources.ContainsKey(id)) ?? throw new KeyNotFoundException($"{id:x16} is in none of the paks")).Get(id);

    /// <summary>The resource's type, or null when no archive holds it.</summary>
    public string? TypeOf(ulong id) => Paks.Select(p => p.Resources.GetValueOrDefault(id)?.Type).FirstOrDefault(t => t != null);
}
