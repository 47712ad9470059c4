/*
 * Recognizes a Prime 1 AREA by its magic and version, finds the script-layer SCLY chunk, and walks
 * its layers into Obj records holding connections and raw property bytes. ReadScripts first checks
 * the file with IsPrime1Area and ScriptSectionOffset and throws if either fails. FindPatterned
 * then scans one returned object's properties, trying each byte offset, for a patterned header.
 */
namespace MphRecomp.Import.Retro;

//
// Prime 1's AREA script section.

public static class Scly1 {
    public const uint Prime1Version = 15;   // AREA version

    public static bool IsPrime1Area(byte[] raw) =>
        raw.Length > 96 && Be.U32(raw, 0) == 0xDEADBEEF && Be.U32(raw, 4) == Prime1Version;

    public sealed class Obj {
        public byte Type;
        public uint Id;
        public int Layer;
        public string Name = "";
        public readonly List<(uint Target, uint Msg, uint State)> Connections = new();
        public int PropCount;
        public byte[] Props = Array.Empty<byte>();
    }

    // offset of the script-layer SCLY chunk, or -1.
    public static int ScriptSectionOffset(byte[] raw) {
        // The section count is at 60 and the script-section index at 68; an index outside
        // 0..count-1 gives -1.
        int scdo = (int)Be.U32(raw, 60);
        int scIdx = Be.I32(raw, 68);
        if (scIdx < 0 || scIdx >= scdo) return -1;
        // A table of 4-byte section sizes starts at 96, and section data begins at the next
        // multiple of 32 after it; e.g. with 10 sections, 96+40=136 rounds up to 160.
        int pos = (96 + 4 * scdo + 31) & ~31;
        // Adding the sizes of all sections before the script section gives its start.
        for (int i = 0; i < scIdx; i++) pos += (int)Be.U32(raw, 96 + 4 * i);
        if (pos + 4 > raw.Length || Be.U32(raw, pos) != 0x53434C59u) return -1;   // "SCLY"
        return pos;
    }

    public static List<Obj> ReadScripts(byte[] raw) {
        if (!IsPrime1Area(raw)) throw new InvalidDataException("not a Prime 1 MREA");
        int scly = ScriptSectionOffset(raw);
        if (scly < 0) throw new InvalidDataException("Prime 1 MREA: no SCLY at its script section");
        var list = new List<Obj>();
        // The layer count is at scly+8 and is followed by one size per layer; layer data begins
        // right after that size table.
        int layerCount = (int)Be.U32(raw, scly + 8);
        int layerOff = scly + 12 + 4 * layerCount;
        for (int layer = 0; layer < layerCount; layer++) {
            int next = layerOff + (int)Be.U32(raw, scly + 12 + 4 * layer);
            // The object count is read one byte into the layer, and objects start at +5.
            int nObj = (int)Be.U32(raw, layerOff + 1);
            int o = layerOff + 5;
            for (int i = 0; i < nObj; i++) {
                // Each object is a type byte and a size counted from just after the size field, so
                // end = q+size.
                int size = (int)Be.U32(raw, o + 1);
                int q = o + 5, end = q + size;
                if (end > next) throw new InvalidDataException($"SCLY layer {layer}: object {i} runs past its layer");
                var ob = new Obj { Type = raw[o], Id = Be.U32(raw, q), Layer = layer };
                int n = (int)Be.U32(raw, q + 4);
                int c = q + 8;
                // Each connection is three big-endian u32s, 12 bytes.
                for (int j = 0; j < n; j++) { ob.Connections.Add((Be.U32(raw, c), Be.U32(raw, c + 4), Be.U32(raw, c + 8))); c += 12; }
                ob.PropCount = (int)Be.U32(raw, c); c += 4;
                // Props keeps every byte from after the property count to the object's end, and
                // Name is its leading C string.
                ob.Props = Be.Slice(raw, c, end - c);
                ob.Name = Be.CString(ob.Props, 0, out _);
                list.Add(ob);
                o = end;
            }
            // Any bytes left between the last object and next are skipped, because layerOff jumps
            // to next.
            if (o > next) throw new InvalidDataException($"SCLY layer {layer}: objects overrun the layer");
            layerOff = next;
        }
        return list;
    }

    // DamageVulnerability's 9 weapon entries, in order.
    public static readonly string[] VulnWeapons =
        { "Power", "Ice", "Wave", "Plasma", "Bomb", "PowerBomb", "Missile", "BoostBall", "Phazon" };

    public enum Vuln { Weak, Normal, Deflect, Immune, PassThrough, DirectWeak, DirectNormal, DirectImmune }

    public sealed record Patterned(int Offset, int PropCount, float Mass, float Speed,
        float DetectionRange, float Health, float KnockbackResist, uint ContactWeapon,
        float ContactDamage, float ContactRadius, Vuln[] Vulns);

    // The patterned header of a body object, found by shape: a property count of 35..38,
    // sane mass and health, and a vulnerability list of at least 9 entries, each 0..7.
    public static Patterned FindPatterned(Obj o) {
        byte[] p = o.Props;
        // Scanning starts one byte past the position CString reports for the name.
        Be.CString(p, 0, out int pos); pos += 1;
        // A candidate needs 132 bytes from c for the fields read below.
        for (int c = pos; c + 132 <= p.Length; c++) {
            uint type = Be.U32(p, c);
            if (type < 35 || type > 38) continue;
            int q = c + 4;
            int fh = q + 52;
            // With q=c+4, the markers 4 and 2 are checked at c+56 and c+80.
            int v = fh + 20 + 4;
            if (Be.U32(p, fh) != 4 || Be.U32(p, v) != 2) continue;
            float health = Be.F32(p, v + 4), mass = Be.F32(p, c + 4);
            if (!(health >= 0 && health < 1e7 && mass >= 0 && mass < 1e6)) continue;
            int cnt = (int)Be.U32(p, v + 12);
            // Accepts counts 9..40 and needs room for 9 entries; only the first 9 are read.
            if (cnt < VulnWeapons.Length || cnt > 40 || v + 12 + 4 + 4 * VulnWeapons.Length > p.Length) continue;
            var vulns = new Vuln[VulnWeapons.Length];
            bool ok = true;
            for (int w = 0; w < vulns.Length && ok; w++) {
                uint vv = Be.U32(p, v + 16 + 4 * w);
                ok = vv <= 7; vulns[w] = (Vuln)vv;
            }
            if (!ok) continue;
            return new Patterned(
                Offset: c, PropCount: (int)type,
                Mass: mass, Speed: Be.F32(p, c + 8),
                DetectionRange: Be.F32(p, c + 16), Health: health,
                KnockbackResist: Be.F32(p, v + 8),
                ContactWeapon: Be.U32(p, fh + 4), ContactDamage: Be.F32(p, fh + 8),
                ContactRadius: Be.F32(p, fh + 12),
                Vulns: vulns);
        }
        // Null when no offset passes every check.
        return null;
    }
}
