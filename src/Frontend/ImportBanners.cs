using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using MphRecomp.Import;
using MphRecomp.Import.Disc;

namespace MphRecomp.Frontend;

// menu card pictures: each import's opening.bnr banner, decoded to RGBA and cached as a PNG
// under <root>/import/, keyed by the picked token. a banner that can't be had is remembered
// with an empty .none marker so it isn't read again.
public static class ImportBanners
{
    public const int Width = 96; // RGB5A3 in 4x4 tiles
    public const int Height = 32;

    /// <summary>
    /// Token to cached PNG path; an empty string means the token is known to have no picture.
    /// </summary>
    static readonly ConcurrentDictionary<string, string> s_known = new();
    /// <summary>
    /// Used as a set: the tokens with a background read running.
    /// </summary>
    static readonly ConcurrentDictionary<string, bool> s_reading = new();

    // the cached PNG's path, or null while it is being read or when there is none
    public static string? For(string? root, ImportPicked pick)
    {
        if (root == null || pick == null)
        {
            return null;
        }
        if (s_known.TryGetValue(pick.Token, out string? cached))
        {
            return cached.Length == 0 ? null : cached;
        }
        string png = CachePath(root, pick.Token, ".png");
        string none = CachePath(root, pick.Token, ".none");
        if (File.Exists(png))
        {
            s_known[pick.Token] = png;
            return png;
        }
        if (File.Exists(none))
        {
            s_known[pick.Token] = "";
            return null;
        }
        // one background read per token at a time; callers ask again until an answer is known
        if (s_reading.TryAdd(pick.Token, true))
        {
            _ = Task.Run(() =>
            {
                // s_known is set before the read mark is removed, so a caller never finds neither.
                // An exception Read doesn't catch leaves no entry, and the next call starts
                // another read.
                try { s_known[pick.Token] = Read(pick, png, none) ? png : ""; }
                finally { s_reading.TryRemove(pick.Token, out _); }
            });
        }
        return null;
    }

    // the file name is the first 8 bytes of the token's SHA-1, in hex
    static string CachePath(string root, string token, string ext)
    {
        // SHA-1 only gives a stable name here; 8 bytes make 16 lowercase hex digits after banner_.
        byte[] name = SHA1.HashData(Encoding.UTF8.GetBytes(token));
        return Path.Combine(root, "import", "banner_" + Convert.ToHexString(name, 0, 8).ToLowerInvariant() + ext);
    }

    static bool Read(ImportPicked pick, string png, string none)
    {
        byte[]? rgba = null;
        try
        {
            using Stream? stream = ImportHost.Open(pick.Token);
            if (stream == null)
            {
                // No stream is handled like an unreadable image, and no marker is written.
                return false;
            }
            using IFileSource reader = DiscImage.Open(stream, null, true);
            if (reader.Contains(BannerPath))
            {
                rgba = Decode(reader.ReadFile(BannerPath));
            }
        }
        // without the console key the image is cached as having no picture
        catch (WiiKeyRequiredException)
        {
        }
        catch (Exception e) when (e is IOException or InvalidDataException
            or UnauthorizedAccessException or NotSupportedException)
        {
            Console.Error.WriteLine($"import banner: {pick.Name} unreadable ({e.Message})");
            // No .none marker is written. This process remembers the token as having no picture,
            // but a later run tries it again.
            return false;
        }
        try
        {
            // Created here so that both the marker and the PNG have a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(png)!);
            if (rgba == null)
            {
                File.WriteAllBytes(none, Array.Empty<byte>());
                return false;
            }
            PngOut.Write(png, rgba, Width, Height);
            return true;
        }
        // not cached; the banner is read again next time
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"import banner: not cached ({e.Message})");
            return false;
        }
    }

    // the banner's file name inside a disc image
    const string BannerPath = "opening.bnr";

    // -> 96x32 RGBA8, or null for a file that isn't a BNR1/BNR2 banner. the image follows the
    // 32-byte header as RGB5A3 texels in 4x4 tiles, tiles row-major, each tile row-major.
    public static byte[]? Decode(byte[] bnr)
    {
        // the header plus a whole 96x32 16-bit image
        if (bnr.Length < 6176)
        {
            return null;
        }
        string magic = Encoding.ASCII.GetString(bnr, 0, 4);
        if (magic is not ("BNR1" or "BNR2"))
        {
            return null;
        }
        // 96*32 texels of 2 bytes each take 6144 bytes, so they end at 6176, the length checked
        // above.
        const int offset = 32;
        byte[] rgba = new byte[Width * Height * 4];
        int source = offset;
        // Both sizes are multiples of 4, so the tiles cover the picture exactly. source only moves
        // forward, 2 bytes per texel in tile order, while dest is placed by x and y.
        for (int ty = 0; ty < Height; ty += 4)
        {
            for (int tx = 0; tx < Width; tx += 4)
            {
                for (int y = ty; y < ty + 4; y++)
                {
                    for (int x = tx; x < tx + 4; x++, source += 2)
                    {
                        // Texels are big-endian.
                        int value = (bnr[source] << 8) | bnr[source + 1];
                        int dest = ((y * Width) + x) * 4;
                        if ((value & 0x8000) != 0) // RGB5A3's top bit picks the opaque RGB5 mode
                        {
                            rgba[dest] = Five(value >> 10);
                            rgba[dest + 1] = Five(value >> 5);
                            rgba[dest + 2] = Five(value);
                            rgba[dest + 3] = 0xFF;
                        }
                        else // 3-bit alpha and 4-bit color fields
                        {
                            int alpha = (value >> 12) & 7;
                            // Times 17 stretches 0..15 onto 0..255, so 15 gives 255.
                            rgba[dest] = (byte)(((value >> 8) & 0xF) * 17);
                            rgba[dest + 1] = (byte)(((value >> 4) & 0xF) * 17);
                            rgba[dest + 2] = (byte)((value & 0xF) * 17);
                            // Repeats the 3 alpha bits across 8, so 7 gives 255 and 4 gives 146.
                            rgba[dest + 3] = (byte)((alpha << 5) | (alpha << 2) | (alpha >> 1));
                        }
                    }
                }
            }
        }
        return rgba;
    }

    static byte Five(int v)
    {
        v &= 31;
        // Repeats the top bits into the low ones, so 31 becomes 255 and 16 becomes 132.
        return (byte)((v << 3) | (v >> 2));
    }
}
