using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Retro3;

// A Corruption skin: "SKIN"; u32 version; then weight groups as in Prime 1's CSKR (see Cskr),
// one entry a position in the model's skin order. Every position a triangle uses must have one.
public static class Skin3
{
    public static List<(uint Bone, float Weight)[]> Load(byte[] b, int positions, int[] order, int[] trianglePositions)
    {
        if (b.Length < 8 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "SKIN")
            throw new InvalidDataException("not a Corruption skin (SKIN)");
        var groups = Cskr.Load(b[8..]);
        var skin = Enumerable.Repeat(Array.Empty<(uint Bone, float Weight)>(), positions).ToList();
        for (int i = 0; i < order.Length && i < groups.Count; i++) skin[order[i]] = groups[i];
        foreach (int p in trianglePositions)
            if (skin[p].Length == 0) throw new InvalidDataException($"SKIN: position {p} has no weights");
        return skin;
    }
}
