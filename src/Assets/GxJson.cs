using System.Numerics;
using System.Text.Json;

namespace MphRecomp.Assets;

/// <summary>
/// Reads a .gx.json's materials: each one's TEV stages (colour and alpha inputs and ops, texture, coordinates,
/// raster and konst selections), its four konst colours, whether it is lit, its texture layers (name, texture map,
/// coordinate set, whether it is an environment map, scroll and UV matrix), its blend, depth and alpha-test settings
/// and its cull mode.
/// </summary>
public static class GxJson
{
    public static List<GxMaterial> Read(string path)
    {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
        var list = new List<GxMaterial>();
        foreach (JsonElement m in doc.RootElement.GetProperty("materials").EnumerateArray())
            list.Add(Material(m));
        return list;
    }

    private static int Int(JsonElement e, string name, int fallback = 0) => e.TryGetProperty(name, out JsonElement v) ? v.GetInt32() : fallback;

    private static bool Bool(JsonElement e, string name, bool fallback = false) => e.TryGetProperty(name, out JsonElement v) ? v.GetBoolean() : fallback;

    private static float[] Floats(JsonElement e) => e.EnumerateArray().Select(x => x.GetSingle()).ToArray();

    private static GxMaterial Material(JsonElement m)
    {
        var g = new GxMaterial
        {
            Name = m.TryGetProperty("name", out JsonElement name) ? name.GetString() ?? "" : "",
            ColorControl = Bool(m, "lit") ? 2u : 0u,
            BlendEnable = Bool(m, "blend"),
            BlendSrc = Int(m, "blendSrc", 4),
            BlendDst = Int(m, "blendDst", 5),
            DepthWrite = Bool(m, "depthWrite", true),
            AlphaTest = Bool(m, "alphaTest"),
            CullMode = Int(m, "cull"),
        };
        if (m.TryGetProperty("stages", out JsonElement stages))
            g.Stages = stages.EnumerateArray().Select(s =>
            {
                int[] c = s.GetProperty("c").EnumerateArray().Select(x => x.GetInt32()).ToArray();
                int[] a = s.GetProperty("a").EnumerateArray().Select(x => x.GetInt32()).ToArray();
                return new GxTevStage
                {
                    Ca = c[0], Cb = c[1], Cc = c[2], Cd = c[3],
                    Cop = Int(s, "cop"), Cbias = Int(s, "cbias"), Cscale = Int(s, "cscale"), Cclamp = Int(s, "cclamp", 1), Cdest = Int(s, "cdest"),
                    Aa = a[0], Ab = a[1], Ac = a[2], Ad = a[3],
                    Aop = Int(s, "aop"), Abias = Int(s, "abias"), Ascale = Int(s, "ascale"), Aclamp = Int(s, "aclamp", 1), Adest = Int(s, "adest"),
                    TexMap = Int(s, "texmap", -1), TexCoord = Int(s, "texcoord"), RasChan = Int(s, "ras"),
                    KcSel = Int(s, "kc", 0xff), KaSel = Int(s, "ka", 0xff),
                };
            }).ToArray();
        g.NumTevStage = g.Stages.Length;
        if (m.TryGetProperty("konst", out JsonElement konst))
        {
            int k = 0;
            foreach (JsonElement e in konst.EnumerateArray().Take(4))
            {
                float[] v = Floats(e);
                g.Konst[k++] = new Vector4(v.ElementAtOrDefault(0), v.ElementAtOrDefault(1), v.ElementAtOrDefault(2), v.Length > 3 ? v[3] : 1);
            }
        }
        if (m.TryGetProperty("layers", out JsonElement layers))
            foreach (JsonElement l in layers.EnumerateArray())
            {
                int coord = Int(l, "texcoord");
                if (coord is < 0 or >= 8)
                    continue;
                var layer = new GxLayer
                {
                    Name = l.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? "" : "",
                    TexMapId = Int(l, "texmap", -1),
                    MapMode = Bool(l, "env") ? 1 : 0,
                };
                if (l.TryGetProperty("scroll", out JsonElement scroll) && Floats(scroll) is { Length: >= 2 } sc)
                    layer.ScrollPerSec = new Vector2(sc[0], sc[1]);
                // Row-major 2x3 (u' = a u + b v + c, v' = d u + e v + f), kept column by column as a 3x3.
                if (l.TryGetProperty("mtx", out JsonElement mtx) && Floats(mtx) is { Length: >= 6 } x)
                    layer.UvMtx = [x[0], x[3], 0, x[1], x[4], 0, x[2], x[5], 1];
                g.Layers[coord] = layer;
                if (layer.TexMapId is >= 0 and < 8)
                    g.TexNames[layer.TexMapId] = layer.Name;
            }
        return g;
    }
}
