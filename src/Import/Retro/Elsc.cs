/*
 * Loads an effect by checking the ELSM magic and then reading tag/value pairs through Part.Reader
 * until "_END", choosing the value reader by tag. Dependencies then reports the texture and asset
 * ids found among the stored values.
 */
namespace MphRecomp.Import.Retro;

// electric effects (ELSM): a tagged property list ending in "_END".
public sealed class Elsc
{
    public const uint Magic = 0x454C_534D; // "ELSM"

    public readonly Dictionary<string, Part.Elem> Props = new(StringComparer.Ordinal);
    public Part.Elem? this[string tag] => Props.TryGetValue(tag, out var e) ? e : null;
    /// <summary>
    /// False both when the tag is absent and when its B is not true.
    /// </summary>
    public bool Flag(string tag) => this[tag]?.B == true;
    /// <summary>
    /// Yields 0 when TEXR is missing or has no id.
    /// </summary>
    public uint Texture => this["TEXR"]?.Id ?? 0;

    public static Elsc Load(byte[] b, bool mp3 = false)
    {
        var r = new Part.Reader(b) { Mp3 = mp3 };
        if (r.U32() != Magic) throw new System.IO.InvalidDataException("not an electric effect (ELSM)");
        var e = new Elsc();
        for (;;)
        {
            string tag = r.Tag();
            if (tag == "_END") break;
            // A repeated tag overwrites the earlier value.
            e.Props[tag] = tag switch
            {
                "LIFE" or "SLIF" or "SCNT" or "SSEG" or "BLDM" => r.Int(),
                "LWD1" or "LWD2" or "LWD3" or "GRAT" or "AMPL" or "AMPD" => r.Real(),
                "COLR" or "LCL1" or "LCL2" or "LCL3" => r.Color(),
                "IEMT" or "FEMT" => r.Emitter(),
                "ZERY" => r.Bool(),
                "TEXR" => r.Texture(),
                "SSWH" => r.Asset("SWHC"),
                "GPSM" or "EPSM" => r.Asset("PART"),
                _ when mp3 => r.Any(tag),
                _ => throw new System.IO.InvalidDataException($"electric property {tag} at {r.O - 4:x} is not known"),
            };
        }
        return e;
    }

    public IEnumerable<(string Tag, uint Id)> Dependencies()
    {
        foreach (var (_, v) in Props)
        {
            // Missing values and ids of 0 or 0xFFFFFFFF are left out as no reference.
            if (v is null || v.Id == 0 || v.Id == 0xFFFF_FFFF) continue;
            // Textures are reported under TXTR; other assets under the Kind their Asset read gave
            // them, such as SWHC or PART.
            if (v.Cat == Part.Cat.Texture) yield return ("TXTR", v.Id);
            else if (v.Cat == Part.Cat.Asset) yield return (v.Kind, v.Id);
        }
    }
}
