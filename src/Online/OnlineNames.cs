namespace MphRecomp.Online;

/// <summary>Online player names: cleaned of what can't be shown, and shown with their tag.</summary>
public static class OnlineNames
{
    /// <summary>Keeps printable characters only, trimmed.</summary>
    public static string Clean(string? name) => new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();

    public static string Display(string name, int tag) => $"{Clean(name)}#{tag}";
}
