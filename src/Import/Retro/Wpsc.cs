/*
 * Parses a weapon shot buffer into a map from tag to property value. Load checks the magic, then
 * reads tags with one shared Reader until "_END", and each tag picks how its value is read. The
 * indexer, Flag and AssetId then query that map. Tags not listed are kept through Any in mp3 or
 * echoes mode and throw otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MphRecomp.Import.Retro;

// Weapon shot: a tagged property list of shot assets (APSM/SWHC/CRSC), vectors, numbers and
// beam properties for the beam part.
public sealed class Wpsc
{
    public const uint Magic = 0x5750534D; // WPSM

    public readonly Dictionary<string, Part.Elem> Props = new(StringComparer.Ordinal);

    public Part.Elem? this[string tag] => Props.TryGetValue(tag, out var e) ? e : null;
    public bool Flag(string tag) => this[tag]?.B == true;
    /// <summary>
    /// A missing tag and an id of uint.MaxValue both give 0.
    /// </summary>
    public uint AssetId(string tag) => this[tag] is { Id: var id } && id != uint.MaxValue ? id : 0;

    public static Wpsc Load(byte[] b, bool mp3 = false, bool echoes = false)
    {
        var r = new Part.Reader(b) { Mp3 = mp3, Echoes = echoes };
        if (r.U32() != Magic) throw new InvalidDataException("not a weapon shot (WPSM)");
        var w = new Wpsc();
        for (;;)
        {
            string tag = r.Tag();
            if (tag == "_END") break;
            // A repeated tag overwrites the earlier value. Each when guard covers its whole
            // or-pattern, so without echoes those beam tags go to the default arm, while B1TX is
            // read in every mode.
            w.Props[tag] = tag switch
            {
                "APSM" or "APS2" => r.Asset("PART"),
                "ASW2" or "ASW1" or "ASW3" => r.Asset("SWHC"),
                "COLR" => r.Asset("CRSC"),
                "IVEC" or "IORN" or "IOFS" => r.Vector(),
                "PSLT" => r.Int(),
                "PSVM" => r.Mod(),
                "FADS" or "B1RT" or "TRAT" or "FADD" => r.Real(),
                // beam parts (Echoes)
                "B1TX" => r.Texture(),
                "B2TX" when echoes => r.Texture(),
                "B1CL" or "B2CL" when echoes => r.Color(),
                "B1SE" or "B2SE" or "RNGE" or "FOFF" when echoes => r.Real(),
                "PJFX" when echoes => r.Int(),
                _ => mp3 || echoes ? r.Any(tag) : throw new InvalidDataException(
                    $"weapon property {tag} at {r.O - 4:x} is not known"),
            };
        }
        return w;
    }
}
