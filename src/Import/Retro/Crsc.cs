namespace MphRecomp.Import.Retro;

//
// A Prime 1 collision-response table, CRSM.  It maps a 4-character class tag to an id;
// "DEFS", "DSFX" and "DDCL" hold the default effect, sound and decal.

public sealed class Crsc {
    public readonly System.Collections.Generic.Dictionary<string, uint> Ids = new(StringComparer.Ordinal);
    public uint DefaultEffect => Ids.TryGetValue("DEFS", out uint v) ? v : 0;
    /// <summary>
    /// Unlike the effect and decal defaults, a missing sound falls back to uint.MaxValue rather
    /// than 0.
    /// </summary>
    public uint DefaultSound => Ids.TryGetValue("DSFX", out uint v) ? v : uint.MaxValue;
    public uint DefaultDecal => Ids.TryGetValue("DDCL", out uint v) ? v : 0;

    public static Crsc Load(byte[] b, bool mp3 = false) {
        if (System.Text.Encoding.Latin1.GetString(b, 0, 4) != "CRSM")
            throw new System.IO.InvalidDataException("not a collision response table (CRSM)");
        var t = new Crsc();
        int o = 4;
        // The scan ends at an "_END" tag or when fewer than 4 bytes remain.
        while (o + 4 <= b.Length) {
            string cls = System.Text.Encoding.Latin1.GetString(b, o, 4); o += 4;
            if (cls == "_END") break;
            string tag = System.Text.Encoding.Latin1.GetString(b, o, 4); o += 4;
            // A "NONE" entry carries no id bytes, so the offset advances past the tag only.
            if (tag == "NONE") continue;
            // These ids are 8 bytes wide and are folded to 32 bits.
            if (mp3) { t.Ids[cls] = Part.Fold(Part.U64(b, o)); o += 8; }
            else { t.Ids[cls] = Be.U32(b, o); o += 4; }
        }
        return t;
    }
}
