namespace MphRecomp.Import.Switch;

// A key the game file needs is not in the user's prod.keys (or the keys given don't decrypt it).
public sealed class SwitchKeyRequiredException : Exception
{
    /// <summary>
    /// The Switch system version whose keys the file needs ("" if not known); null when the keys
    /// are not simply too old.
    /// </summary>
    public string? Firmware { get; }

    public SwitchKeyRequiredException(string message, string? firmware = null) : base(message) => Firmware = firmware;
}
