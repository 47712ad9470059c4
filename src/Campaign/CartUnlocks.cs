namespace MphRecomp.Campaign;

// What a cart has opened that every file shares: the options block and the hunter license.
public sealed class CartUnlocks
{
    /// <summary>
    /// Bit k stands for arena room 93 + k; null when no options copy checks out.
    /// </summary>
    public int? Arenas { get; init; }
    /// <summary>
    /// Bit k stands for hunter k; null when no options copy checks out.
    /// </summary>
    public int? Hunters { get; init; }
    public bool Ending { get; init; }
    public bool Ending100 { get; init; }
    public bool LicenseBeaten { get; init; }
    public bool LicenseCompleted { get; init; }
    public CartLicense? License { get; init; }
    /// <summary>
    /// What the license audit found wrong; null for a license the game wrote.
    /// </summary>
    public string? LicenseProblem { get; init; }
}
