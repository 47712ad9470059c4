using System.Text;
using System.Text.RegularExpressions;

namespace MphRecomp.Import.Disc;

// The user's own Wii common keys, from the key file they dumped (none is shipped): 16 bytes a key, by the index a
// partition's ticket names (0 the common key, 1 the Korean one).
public sealed class WiiCommonKeys
{
    private readonly byte[] _keys;

    private WiiCommonKeys(byte[] keys) => _keys = keys;

    // The stored key file, as ParseKeyFile gave it.
    public static WiiCommonKeys FromBytes(byte[] bytes) =>
        bytes.Length > 0 && bytes.Length % 16 == 0 ? new(bytes) : throw new InvalidDataException("a wii key file holds 16 bytes a key");

    // A picked key file as the keys' bytes: a 16-byte binary key, or text with each key as 32 hex digits.
    public static byte[] ParseKeyFile(byte[] file)
    {
        if (file.Length == 16)
        {
            return file;
        }
        var keys = Regex.Matches(Encoding.ASCII.GetString(file), @"(?<![0-9A-Fa-f])[0-9A-Fa-f]{32}(?![0-9A-Fa-f])");
        return keys.Count > 0
            ? keys.SelectMany(k => Convert.FromHexString(k.Value)).ToArray()
            : throw new InvalidDataException("it holds neither a 16-byte key nor one as 32 hex digits");
    }

    // The key of that index, or null when the file has none.
    internal byte[]? Key(int index) => (index + 1) * 16 <= _keys.Length ? _keys[(index * 16)..((index + 1) * 16)] : null;
}
