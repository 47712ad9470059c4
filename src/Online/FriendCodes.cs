using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MphRecomp.Online;

// the way a player says who they are out loud: twelve digits, eleven out of a hash of their public
// key and a Luhn check digit last so a misheard digit is caught right away (the dashes between the
// digits are decoration and are dropped before looking)

public static class FriendCodes
{
    public const int Length = 12;

    // the first eight bytes of the key's hash cut to eleven digits, then the check digit
    public static string FromKey(ReadOnlySpan<byte> publicKey)
    {
        // Eight bytes are read big-endian, then reduced to the remainder below 10^11. D11 pads
        // with zeros, so 42 becomes "00000000042".
        ulong number = BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(publicKey)) % 100_000_000_000UL;
        string body = number.ToString("D11");
        return body + CheckDigit(body);
    }

    /// <summary>
    /// "123456789012" shows as "1234-5678-9012"; any other length comes back unchanged.
    /// </summary>
    public static string Format(string code) =>
        code.Length == Length ? $"{code[..4]}-{code[4..8]}-{code[8..]}" : code;

    /// <summary>Twelve digits back out of a code of anyone's spelling, decorations included, or null.</summary>
    public static string? Parse(string? text)
    {
        if (text == null)
            return null;
        // anything that isn't a digit or the decoration answers no: a stray letter will not read
        // as the digits around it
        if (text.Any(c => !char.IsAsciiDigit(c) && c != '-' && c != ' '))
            return null;
        string digits = new string(text.Where(char.IsAsciiDigit).ToArray());
        return IsValid(digits) ? digits : null;
    }

    public static bool IsValid(string code) =>
        code != null && code.Length == Length && code.All(char.IsAsciiDigit)
        && CheckDigit(code[..^1]) == code[^1];

    // the Luhn check digit for eleven digits: doubling runs from the digit next to the check
    private static char CheckDigit(string body)
    {
        int sum = 0;
        for (int i = body.Length - 1, n = 0; i >= 0; i--, n++)
        {
            int d = body[i] - '0';
            // n is 0 at the body's last digit, so that one is doubled, as Luhn does once the check
            // digit is appended.
            if (n % 2 == 0)
            {
                d *= 2;
                if (d > 9)
                    d -= 9;
            }
            sum += d;
        }
        // The outer % 10 turns a sum already on ten into 0. Body "00000000001" sums to 2 and gets
        // 8.
        return (char)('0' + (10 - sum % 10) % 10);
    }
}
