using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace MphRecomp.Online;

// a 128 bit seed written out for a human: 26 characters of Crockford base32 plus two of check,
// in groups of four.

public static class BackupCodes
{
    // Crockford's base32, no I L O U: every character reads back the same way whoever reads it
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    // 26 characters carry 128 bits, the last two the ten check bits between them
    private const int SeedChars = 26, Chars = SeedChars + 2;

    public static string Encode(ReadOnlySpan<byte> seed)
    {
        if (seed.Length != 16)
            throw new ArgumentException("seed size", nameof(seed));
        BigInteger value = new(seed, isUnsigned: true, isBigEndian: true);
        char[] chars = new char[Chars];
        // 26 characters hold 130 bits, so for a 16-byte seed the first one is always 0 to 3.
        for (int i = SeedChars - 1; i >= 0; i--)
        {
            chars[i] = Alphabet[(int)(value % 32)];
            value /= 32;
        }
        int check = Check(seed);
        // The ten check bits split into a high five and a low five.
        chars[SeedChars] = Alphabet[check >> 5];
        chars[Chars - 1] = Alphabet[check & 31];
        // dashes for a human's eyes only: TryDecode skips them
        var sb = new StringBuilder();
        for (int i = 0; i < Chars; i++)
        {
            // 28 characters in seven groups of four, with six dashes, make 34 in all.
            if (i > 0 && i % 4 == 0)
                sb.Append('-');
            sb.Append(chars[i]);
        }
        return sb.ToString();
    }

    public static bool TryDecode(string text, out byte[] seed)
    {
        // On any false, seed is an empty array, not null.
        seed = [];
        if (text == null)
            return false;
        // O reads as 0, I and L as 1: the alphabet has none of them
        var digits = new StringBuilder();
        foreach (char c in text.ToUpperInvariant())
        {
            char d = c switch { 'O' => '0', 'I' or 'L' => '1', _ => c };
            if (d is '-' or ' ')
                continue;
            if (Alphabet.IndexOf(d) < 0)
                return false;
            digits.Append(d);
        }
        if (digits.Length != Chars)
            return false;
        BigInteger value = 0;
        for (int i = 0; i < SeedChars; i++)
            value = value * 32 + Alphabet.IndexOf(digits[i]);
        if (value >> 128 != 0) // 26 characters can spell past 128 bits
            return false;
        byte[] fromBytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        byte[] result = new byte[16];
        // ToByteArray drops leading zero bytes, so the bytes go at the right-hand end of the 16.
        fromBytes.CopyTo(result, result.Length - fromBytes.Length);
        int forCheck = (Alphabet.IndexOf(digits[SeedChars]) << 5) | Alphabet.IndexOf(digits[Chars - 1]);
        if (forCheck != Check(result))
            return false;
        seed = result;
        return true;
    }

    // ten bits off the top of the seed's hash: a mistyped code gets through about one time in 1024
    private static int Check(ReadOnlySpan<byte> seed)
    {
        byte[] hash = SHA256.HashData(seed);
        // For example, hash bytes 0xAB and 0xC0 give 0x2AC | 3 = 687.
        return ((hash[0] << 2) | (hash[1] >> 6)) & 0x3FF;
    }
}
