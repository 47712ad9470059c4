/*
 * Expands a big-endian table of groups of (index, weight) pairs into a flat list, placing each
 * group's array once per share count.
 */
namespace MphRecomp.Import.Retro;

// cskr: groups of weighted indices, each group repeated "shares" times:
//   int count; int n; { uint idx; float w }[n]; int shares;
public static class Cskr
{
    public static List<(uint Idx, float W)[]> Load(byte[] s)
    {
        var c = new List<(uint Idx, float W)[]>();
        int o = 0, n = checked((int)Be.U32(s, o)); o += 4;
        // Each group needs at least eight bytes, so a group count above the remaining bytes
        // divided by eight is rejected before anything is allocated.
        if (n > (s.Length - o) / 8) throw new System.IO.InvalidDataException($"cskr: {n} groups in {s.Length} bytes");
        for (int i = 0; i < n; i++)
        {
            int k = checked((int)Be.U32(s, o)); o += 4;
            if (k > (s.Length - o) / 8) throw new System.IO.InvalidDataException($"cskr: group {i} has {k} entries at {o - 4}");
            var buf = new (uint Idx, float W)[k];
            for (int j = 0; j < k; j++) buf[j] = (Be.U32(s, o + 8 * j), Be.F32(s, o + 8 * j + 4));
            o += 8 * k;
            int shares = checked((int)Be.U32(s, o)); o += 4;
            // The same array instance is added each time, so every share aliases one buffer; zero
            // shares drops the group.
            for (int j = 0; j < shares; j++) c.Add(buf);
        }
        return c;
    }
}
