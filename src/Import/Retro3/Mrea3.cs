using System.Text;
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Retro3;

// Metroid Prime 3 MREA: version 30, a FourCC-numbered section container whose
// section data is packed into chunks, each either stored raw or compressed in
// the segmented format the paks use (we reuse that decoder).
public sealed class Mrea3 {
    public const uint Version = 30;

    public float[] Transform = new float[12];
    public byte[][] Sections = [];
    public Dictionary<string, int> SectionNumbers = new();
    public int MeshCount;
    public int LayerCount;

    public static bool IsCorruptionArea(byte[] raw) =>
        raw.Length >= 96 && Be.U32(raw, 0) == 0xDEADBEEFu && Be.U32(raw, 4) == Version;

    public static Mrea3 Read(byte[] raw) {
        if (!IsCorruptionArea(raw)) throw new InvalidOperationException($"not a Corruption MREA ({Be.U32(raw,0):x8} v{Be.U32(raw,4):x})");
        var area = new Mrea3();
        for (int i = 0; i < 12; i++) area.Transform[i] = Be.F32(raw, 8 + 4 * i);
        area.MeshCount = (int)Be.U32(raw, 56);
        area.LayerCount = (int)Be.U32(raw, 60);
        int nSections = (int)Be.U32(raw, 64);
        int nOffsets = (int)Be.U32(raw, 68);
        int nNumbers = (int)Be.U32(raw, 72);
        int o = 96;
        var sizes = new int[nSections];
        for (int i = 0; i < nSections; i++) sizes[i] = (int)Be.U32(raw, o + 4 * i);
        o = Align32(o + 4 * nSections);
        int chunksHeader = o;
        o = Align32(o + 16 * nOffsets);
        // A repeated FourCC keeps the last index.
        for (int i = 0; i < nNumbers; i++)
            area.SectionNumbers[Encoding.ASCII.GetString(raw, o + 8 * i, 4)] = (int)Be.U32(raw, o + 8 * i + 4);
        o = Align32(o + 8 * nNumbers);

        // The chunk area: each chunk is either raw (in-file size 0, copy the
        // decompressed length) or compressed (in-file size = compressed length,
        // aligned up to 32 first, decoded to the decompressed length). Chunk
        // headers give (decompressedLength, inFileLength).
        var data = new List<byte>();
        for (int i = 0; i < nOffsets; i++) {
            int decLen = (int)Be.U32(raw, chunksHeader + 16 * i + 4);
            int inFile = (int)Be.U32(raw, chunksHeader + 16 * i + 8);
            if (inFile == 0) {
                data.AddRange(Be.Slice(raw, o, decLen));
                o += decLen;
            } else {
                // Compressed chunks are preceded by padding that brings their length up to a
                // multiple of 32, so 100 bytes of data start 28 bytes further on.
                if (inFile % 32 != 0) o += 32 - inFile % 32;
                data.AddRange(Pak.Segmented(Be.Slice(raw, o, inFile), 0, decLen));
                o += inFile;
            }
        }
        // Section sizes ignore chunk boundaries, so every chunk is joined into one buffer before
        // slicing.
        var flat = data.ToArray();
        area.Sections = new byte[nSections][];
        int at = 0;
        for (int i = 0; i < nSections; i++) {
            // Sections are cut back to back from that buffer; a size sum past its end throws
            // rather than returning a short slice.
            if (at + sizes[i] > flat.Length) throw new InvalidOperationException($"section {i} runs past the data ({at + sizes[i]} > {flat.Length})");
            area.Sections[i] = Be.Slice(flat, at, sizes[i]);
            at += sizes[i];
        }
        return area;
    }

    /// <summary>
    /// Rounds up to a multiple of 32: 100 becomes 128, and 128 stays 128.
    /// </summary>
    private static int Align32(int v) => (v + 31) & ~31;

    /// Section index for a FourCC ("SOBJ", "SGEN"...), or -1.
    public int Section(string fourCC) => SectionNumbers.TryGetValue(fourCC, out int n) ? n : -1;

    /// <summary>Reads each script layer (consecutive sections starting at SOBJ)
    /// into MREA-shaped script objects, so the same joiners run on both games.</summary>
    public List<MphRecomp.Import.Retro.Mrea.ScriptObject> ReadScripts(bool includeGenerated = false) {
        var result = new List<MphRecomp.Import.Retro.Mrea.ScriptObject>();
        int scly = Section("SOBJ");
        if (scly < 0) return result;
        // Layer l is section SOBJ + l, so the layers must be consecutive sections.
        for (int l = 0; l < LayerCount; l++)
            MphRecomp.Import.Retro.Mrea.ReadLayer(Sections[scly + l], result);
        // The generated layer (SGEN) is read too when asked for and non-trivial.
        int generated = Section("SGEN");
        // An SGEN section shorter than 10 bytes is treated as empty.
        if (includeGenerated && generated >= 0 && Sections[generated].Length >= 10)
            MphRecomp.Import.Retro.Mrea.ReadLayer(Sections[generated], result);
        return result;
    }
}
