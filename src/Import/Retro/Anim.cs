namespace MphRecomp.Import.Retro;

// A Prime 1 or 2 bone animation (ANIM), as per-bone keys: rotations as (x, y, z, w) and
// translations from the parent, Keys keys Tick seconds apart.
//   version 0, plain: float duration; u32; float tick; u32; u32 key count; u32; u32 bone count,
//     u8 channel per bone id (0xFF none); u32 count, u8 rotation channel per channel; u32 count,
//     u8 translation channel per channel; [Echoes: u32 count, u8 scale channel per channel;
//     u32 scale key count, float[3] scales]; u32 rotation key count, float[4] (w, x, y, z) key by
//     key; u32 translation key count, float[3] key by key.
//   version 2, compressed: u32 size; [Prime 1: u32 EVNT; u32 | Echoes: u16]; float duration;
//     float tick; u32; u32; u32 rotation divisor; float translation multiplier; [Echoes: float
//     scale multiplier]; u32 channel count; u32; u32 key count; a bit per key (present or not)
//     in 32-bit words; [Prime 1: u32; u32 | Echoes: u32]; per channel the bone id [Prime 1:
//     u32 | Echoes: u8], then for rotation, translation [and Echoes' scale] u16 key count and,
//     when not 0, three (s16 first value, u8 bits); then a bit stream, low bit first in 32-bit
//     words: for each present key after the first, per channel, a rotation's w sign bit and
//     three deltas, a translation's three deltas (and a scale's). Keys not present are
//     interpolated. The first rotation's w sign is the top bit of its key count.
public sealed class Anim
{
    public double Duration, Tick;
    public int Keys;
    public readonly Dictionary<uint, List<double[]>> Rot = new(), Trans = new();

    public static Anim Load(byte[] b, bool echoesEndian = false)
    {
        if (b.Length < 0x40) throw new InvalidDataException($"animation: {b.Length} bytes");
        return Be.U32(b, 0) switch
        {
            0 => Plain(b, echoesEndian),
            2 => Compressed(b, echoesEndian),
            var v => throw new InvalidDataException($"animation version {v} is not Prime 1 or 2's"),
        };
    }

    private static Anim Plain(byte[] b, bool echoes)
    {
        var a = new Anim { Duration = Be.F32(b, 4), Tick = Be.F32(b, 12), Keys = Be.I32(b, 20) };
        int o = 28;
        byte[] List() { int n = Be.I32(b, o); o += 4 + n; return Be.Slice(b, o - n, n); }
        byte[] bones = List(), rot = List(), trans = List();
        if (echoes) { List(); o += 4 + 12 * Be.I32(b, o); }
        int rotKeys = Be.I32(b, o), nRot = a.Keys == 0 ? 0 : rotKeys / a.Keys;
        int transAt = o + 4 + 16 * rotKeys, nTrans = a.Keys == 0 ? 0 : Be.I32(b, transAt) / a.Keys;
        if (transAt + 4 + 12L * nTrans * a.Keys > b.Length) throw new InvalidDataException("animation: its keys run past the file");
        for (int id = 0, ch = 0; id < bones.Length; id++)
        {
            if (bones[id] == 0xFF) continue;
            int r = ch < rot.Length ? rot[ch] : 0xFF, t = ch < trans.Length ? trans[ch] : 0xFF;
            ch++;
            if (r < nRot)
                a.Rot[(uint)id] = Enumerable.Range(0, a.Keys).Select(k => o + 4 + 16 * (k * nRot + r))
                    .Select(p => new double[] { Be.F32(b, p + 4), Be.F32(b, p + 8), Be.F32(b, p + 12), Be.F32(b, p) }).ToList();
            if (t < nTrans)
                a.Trans[(uint)id] = Enumerable.Range(0, a.Keys).Select(k => transAt + 4 + 12 * (k * nTrans + t))
                    .Select(p => new double[] { Be.F32(b, p), Be.F32(b, p + 4), Be.F32(b, p + 8) }).ToList();
        }
        return a;
    }

    internal static Anim Compressed(byte[] b, bool echoes)
    {
        int o = echoes ? 10 : 16;
        var a = new Anim { Duration = Be.F32(b, o), Tick = Be.F32(b, o + 4) };
        o += 16;
        double half = Math.PI / 2 / Be.U32(b, o), move = Be.F32(b, o + 4);
        o += echoes ? 12 : 8;
        int channels = Be.I32(b, o);
        a.Keys = Be.I32(b, o + 8);
        o += 12;
        if (channels < 0 || a.Keys < 1 || o + (a.Keys + 31) / 32 * 4L + channels * 5L > b.Length)
            throw new InvalidDataException($"animation: {channels} channels, {a.Keys} keys in {b.Length} bytes");
        var present = Enumerable.Range(0, a.Keys).Select(k => k == 0 || (Be.U32(b, o + k / 32 * 4) >> k % 32 & 1) != 0).ToArray();
        o += (a.Keys + 31) / 32 * 4 + (echoes ? 4 : 8);
        // Per channel: the bone, then for rotation, translation and scale the key count, the
        // running values and the delta widths.
        var ch = new (uint Bone, (int Count, int[] Value, int[] Bits)[] Parts)[channels];
        for (int c = 0; c < channels; c++)
        {
            uint bone = echoes ? b[o++] : Be.U32(b, (o += 4) - 4);
            var parts = new (int, int[], int[])[echoes ? 3 : 2];
            for (int p = 0; p < parts.Length; p++)
            {
                int count = Be.U16(b, o);
                o += 2;
                parts[p] = (count, new int[3], new int[3]);
                if (count == 0) continue;
                for (int i = 0; i < 3; i++, o += 3) (parts[p].Item2[i], parts[p].Item3[i]) = (Be.I16(b, o), b[o + 2]);
            }
            ch[c] = (bone, parts);
        }
        long bit = 0;
        int Bits(int n)
        {
            int v = 0;
            for (int i = 0; i < n; i++, bit++)
                v |= (int)(Be.U32(b, o + (int)(bit / 32 * 4)) >> (int)(bit % 32) & 1) << i;
            return n > 0 && n < 32 ? v << 32 - n >> 32 - n : v;   // sign-extended
        }
        double[] Rotation(int[] v, bool negative)
        {
            double x = Math.Sin(v[0] * half), y = Math.Sin(v[1] * half), z = Math.Sin(v[2] * half);
            double w = Math.Sqrt(Math.Max(1 - x * x - y * y - z * z, 0));
            return [x, y, z, negative ? -w : w];
        }
        foreach (var (bone, parts) in ch)
        {
            if (parts[0].Count != 0) a.Rot[bone] = [Rotation(parts[0].Value, (parts[0].Count & 0x8000) != 0)];
            if (parts[1].Count != 0) a.Trans[bone] = [[parts[1].Value[0] * move, parts[1].Value[1] * move, parts[1].Value[2] * move]];
        }
        for (int k = 1; k < a.Keys; k++)
            foreach (var (bone, parts) in ch)
            {
                bool negative = false;
                for (int p = 0; p < parts.Length; p++)
                {
                    if (parts[p].Count == 0) continue;
                    if (present[k])
                    {
                        if (p == 0) negative = Bits(1) != 0;
                        for (int i = 0; i < 3; i++) parts[p].Value[i] += Bits(parts[p].Bits[i]);
                    }
                    var v = parts[p].Value;
                    if (p == 0) a.Rot[bone].Add(Rotation(v, negative));
                    else if (p == 1) a.Trans[bone].Add([v[0] * move, v[1] * move, v[2] * move]);
                }
            }
        // A key not present lies between the present keys around it.
        for (int k = 1, last = 0; k < a.Keys; k++)
        {
            if (!present[k]) continue;
            for (int m = last + 1; m < k; m++)
            {
                double u = (double)(m - last) / (k - last);
                foreach (var r in a.Rot.Values) r[m] = Nlerp(r[last], r[k], u);
                foreach (var t in a.Trans.Values) t[m] = Lerp(t[last], t[k], u);
            }
            last = k;
        }
        return a;
    }

    /// <summary>The pose at time t: each bone's rotation and translation, between the two keys
    /// around t.</summary>
    public void Sample(double t, out Dictionary<uint, double[]> rot, out Dictionary<uint, double[]> trans)
    {
        double f = Tick > 0 ? Math.Clamp(t / Tick, 0, Math.Max(Keys - 1, 0)) : 0;
        int k = (int)f;
        double u = f - k;
        rot = Rot.ToDictionary(e => e.Key, e => Nlerp(e.Value[Math.Min(k, e.Value.Count - 1)], e.Value[Math.Min(k + 1, e.Value.Count - 1)], u));
        trans = Trans.ToDictionary(e => e.Key, e => Lerp(e.Value[Math.Min(k, e.Value.Count - 1)], e.Value[Math.Min(k + 1, e.Value.Count - 1)], u));
    }

    private static double[] Lerp(double[] a, double[] b, double u) => [a[0] + (b[0] - a[0]) * u, a[1] + (b[1] - a[1]) * u, a[2] + (b[2] - a[2]) * u];

    /// <summary>Between two rotations along the shorter way, normalised.</summary>
    private static double[] Nlerp(double[] a, double[] b, double u)
    {
        double s = a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3] < 0 ? -1 : 1;
        var q = new double[4];
        for (int i = 0; i < 4; i++) q[i] = a[i] + (s * b[i] - a[i]) * u;
        double n = Math.Sqrt(q.Sum(x => x * x));
        return n < 1e-12 ? a : q.Select(x => x / n).ToArray();
    }
}
