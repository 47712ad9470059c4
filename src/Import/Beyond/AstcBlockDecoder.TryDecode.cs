namespace MphRecomp.Import.Beyond;

public sealed partial class AstcBlockDecoder {
    /// <summary>
    /// Decodes one block given as its low and high 64 bits: the block mode, the partitions and
    /// their colour endpoint modes, the endpoints and the weight grid, then each texel's colour.
    /// False for a block this decoder cannot give colours for (reserved or invalid modes, HDR).
    /// </summary>
    private bool TryDecode(ulong lo, ulong hi, Span<byte> rgba) {
        int mode = (int)Bits(lo, hi, 0, 11);
        if ((mode & 0x1FF) == 0x1FC) {
            return VoidExtent(lo, hi, rgba);
        }
        ModeInfo m = modes[mode] ??= ModeInfo.Make(mode, BlockWidth, BlockHeight);
        if (!m.Valid) {
            return false;
        }
        int parts = (int)Bits(lo, hi, 11, 2) + 1;
        if (parts == 4 && m.Dual) {
            return false;
        }
        // The weights are read from the top of the block downward, so below them sit the extra
        // endpoint-mode bits of a multi-partition block, then a dual plane's channel selector.
        int below = 128 - m.WeightBits;
        Span<int> cems = stackalloc int[4];
        int colorStart, seed = 0;
        if (parts == 1) {
            cems[0] = (int)Bits(lo, hi, 13, 4);
            colorStart = 17;
        } else {
            seed = (int)Bits(lo, hi, 13, 10);
            int field = (int)Bits(lo, hi, 23, 6);
            colorStart = 29;
            if ((field & 3) == 0) {
                for (int p = 0; p < parts; p++) {
                    cems[p] = field >> 2;
                }
            } else {
                int extra = 3 * parts - 4;
                below -= extra;
                int all = (int)Bits(lo, hi, below, extra) << 6 | field;
                int baseClass = (field & 3) - 1;
                for (int p = 0; p < parts; p++) {
                    int c = (all >> (2 + p)) & 1, mm = (all >> (2 + parts + 2 * p)) & 3;
                    cems[p] = (baseClass + c) << 2 | mm;
                }
            }
        }
        int selector = 0;
        if (m.Dual) {
            below -= 2;
            selector = (int)Bits(lo, hi, below, 2);
        }
        int colorCount = 0;
        for (int p = 0; p < parts; p++) {
            colorCount += ((cems[p] >> 2) + 1) * 2;
        }
        int colorBits = below - colorStart;
        if (colorCount > 18 || colorBits <= 0) {
            return false;
        }
        // The endpoints take the finest range whose encoding fits the bits left.
        int range = ColorRanges.Length - 1;
        while (range >= FirstColorRange && IseBits(colorCount, ColorRanges[range]) > colorBits) {
            range--;
        }
        if (range < FirstColorRange) {
            return false;
        }
        Span<int> values = stackalloc int[18];
        DecodeIse(lo, hi, colorStart, below, colorCount, ColorRanges[range], values);
        Span<int> endpoints = stackalloc int[32];
        for (int p = 0, at = 0; p < parts; p++) {
            int n = ((cems[p] >> 2) + 1) * 2;
            for (int i = 0; i < n; i++) {
                values[at + i] = ColorUnquant[range][values[at + i]];
            }
            if (!Endpoints(cems[p], values.Slice(at, n), endpoints.Slice(p * 8, 8))) {
                return false;
            }
            at += n;
        }
        Span<int> weights = stackalloc int[64];
        DecodeIse(ReverseBits(hi), ReverseBits(lo), 0, m.WeightBits, m.WeightCount, WeightRanges[m.WeightRange], weights);
        for (int i = 0; i < m.WeightCount; i++) {
            weights[i] = WeightUnquant[m.WeightRange][weights[i]];
        }
        int planes = m.Dual ? 2 : 1;
        byte[]? map = parts > 1 ? PartitionMap(parts, seed) : null;
        for (int t = 0; t < texels; t++) {
            int p = map?[t] ?? 0;
            int w0 = Infill(m, weights, t, planes, 0), w1 = m.Dual ? Infill(m, weights, t, planes, 1) : w0;
            for (int ch = 0; ch < 4; ch++) {
                int w = m.Dual && ch == selector ? w1 : w0;
                rgba[t * 4 + ch] = Result8(endpoints[p * 8 + ch], endpoints[p * 8 + 4 + ch], w);
            }
        }
        return true;
    }
}
