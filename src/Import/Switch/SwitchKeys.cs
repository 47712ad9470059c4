namespace MphRecomp.Import.Switch;

// The user's own keys, from the prod.keys text dumped from their Switch: one `name = hex` line each.
// Title keys (title.keys lines: `rights id = title key`) may be given in the same text.
public sealed class SwitchKeys
{
    // The system version that brought each key revision (master key 00, 01, ...).
    private static readonly string[] Firmwares =
    [
        "1.0.0", "3.0.0", "3.0.1", "4.0.0", "5.0.0", "6.0.0", "6.2.0", "7.0.0", "8.1.0", "9.0.0",
        "9.1.0", "12.1.0", "13.0.0", "14.0.0", "15.0.0", "16.0.0", "17.0.0", "18.0.0", "19.0.0", "20.0.0",
    ];

    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.OrdinalIgnoreCase);

    public static SwitchKeys FromFile(string path) => FromText(File.ReadAllText(path));

    public static SwitchKeys FromText(string text)
    {
        var keys = new SwitchKeys();
        foreach (var line in text.Split('\n'))
        {
            var eq = line.IndexOf('=');
            if (eq < 0) continue;
            var name = line[..eq].Trim();
            try { keys._keys[name] = Convert.FromHexString(line[(eq + 1)..].Trim()); }
            catch (FormatException) { throw new InvalidDataException($"{name}: not a hex key"); }
        }
        return keys;
    }

    public byte[]? Get(string name) => _keys.GetValueOrDefault(name);

    // Key generations 0 and 1 both use revision 0.
    public static int Revision(int keyGeneration) => Math.Max(keyGeneration - 1, 0);

    public byte[] HeaderKey => Get("header_key") ?? throw new SwitchKeyRequiredException("your keys have no header_key");

    public byte[] KeyAreaKey(int index, int revision)
    {
        var kind = index switch
        {
            0 => "application",
            1 => "ocean",
            2 => "system",
            _ => throw new InvalidDataException($"NCA: key area index {index}"),
        };
        return Need($"key_area_key_{kind}_{revision:x2}", revision);
    }

    public byte[] TitleKek(int revision) => Need($"titlekek_{revision:x2}", revision);

    public byte[]? TitleKeyFor(byte[] rightsId) => Get(Convert.ToHexString(rightsId));

    private byte[] Need(string name, int revision) => Get(name)
        ?? throw new SwitchKeyRequiredException($"your keys have no {name}", revision < Firmwares.Length ? Firmwares[revision] : "");
}
