using System.Globalization;
using MphRecomp.Import.Retro;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

public sealed class RetroParticles
{
    public bool RetroRules;
    public bool Prime1Rules;

    /// <summary>
    /// A later Add with the same id replaces the earlier part.
    /// </summary>
    private readonly Dictionary<uint, Part> _parts = new Dictionary<uint, Part>();
    private readonly Dictionary<uint, (int W, int H)> _texSize = new Dictionary<uint, (int W, int H)>();

    public Part? Get(uint id)
    {
        return _parts.TryGetValue(id, out var p) ? p : null;
    }

    public int Count => _parts.Count;

    public void Add(uint id, Part p) => _parts[id] = p;

    // texture sizes by id, as read from the dumped PNGs
    public void SetTextureSize(uint id, int w, int h) => _texSize[id] = (w, h);
    public (int W, int H)? TextureSize(uint id)
        => _texSize.TryGetValue(id, out var s) ? s : null;

    public static RetroParticles Load(string dir, bool mp3 = false, bool echoes = false)
    {
        RetroParticles r = new RetroParticles();
        // A missing folder yields an empty set rather than an error.
        if (!Directory.Exists(dir)) return r;
        foreach (string f in Directory.GetFiles(dir, "*.part"))
        {
            // Only files named by a hex id are loaded; any other name is skipped.
            if (uint.TryParse(Path.GetFileNameWithoutExtension(f), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out uint id))
            {
                r.Add(id, Part.Load(File.ReadAllBytes(f), mp3, echoes));
            }
        }
        // a PNG's width and height sit at bytes 16 and 20 of its IHDR; read 24 bytes rather than
        // decode it
        foreach (string f in Directory.GetFiles(dir, "*.png"))
        {
            if (uint.TryParse(Path.GetFileNameWithoutExtension(f), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out uint id))
            {
                byte[] head = new byte[24];
                using var s = File.OpenRead(f);
                // There is no signature check. A single Read returning fewer than 24 bytes leaves
                // that id without a size.
                if (s.Read(head, 0, 24) == 24)
                    r.SetTextureSize(id,
                        System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)),
                        System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)));
            }
        }
        return r;
    }
}

// One drawn billboard. Mode is the blend to draw it with: Blend when it is set, otherwise
//  Additive chooses between additive and alpha blending
public struct RetroBillboard
{
    public Vector3 Position;
    public float Size;
    public float Rotation;
    public Vector4 Color;
    public uint Texture;
    public Vector4 Uv;
    public bool Additive;
    public RetroBlend Blend;
    public float Glow;
    public bool DepthWrite;
    public Vector3 Fore;
    public float Width;
    public Vector3 LineEnd;
    public float LineWidthPx;
    public byte AlphaFrom;
    public bool Sorted;

    /// <summary>
    /// A Blend equal to the enum's default value counts as unset. In that case Additive picks Add
    /// or Alpha.
    /// </summary>
    public readonly RetroBlend Mode => Blend == default ? Additive ? RetroBlend.Add : RetroBlend.Alpha : Blend;
}
