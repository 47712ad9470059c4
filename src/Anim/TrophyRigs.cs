using MphRead;

namespace MphRecomp.Anim;

/// <summary>Which hunter's DS skeleton an HD character is rigged on.</summary>
public static class TrophyRigs
{
    /// <summary>
    /// The hunter a character's name names ("SyluxHd" rigs on Sylux), else Samus for one of her suits ("VariaSuit");
    /// false when the name maps to no hunter.
    /// </summary>
    public static bool TryHunterFor(string name, out Hunter hunter)
    {
        foreach (Hunter h in Enum.GetValues<Hunter>())
        {
            if (name.Contains(h.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                hunter = h;
                return true;
            }
        }
        hunter = Hunter.Samus;
        return name.Contains("Suit", StringComparison.OrdinalIgnoreCase);
    }
}
