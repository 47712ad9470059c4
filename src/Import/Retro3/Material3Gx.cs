using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Retro3;

// A Corruption material's passes as a GX program: one texture a pass with a texture, its
// texcoord generated from its source through its animation's matrix; the base colour pass (or,
// without one, the first) lit by the vertex light, and an incandescence pass added on top. The
// colours become konst colours; an opacity below 255 blends by source alpha.
public static class Material3Gx
{
    public static GxMaterial3 ToGx(Material3 m)
    {
        var passes = m.Passes.Where(static p => p.Texture != ulong.MaxValue).ToList();
        int opacity = m.Ints.Where(static i => i.Kind == "OPAC").Select(static i => i.Value).DefaultIfEmpty(255).First();
        var g = new GxMaterial3
        {
            Flags = m.Flags,
            TexIds = passes.Select(static p => p.Texture).ToArray(),
            TexGens = passes.Select((p, i) => new Cmdl.TexGen { Src = 4 + p.Source, Mtx = p.Anim != null ? 3 * i : 30 }).ToArray(),
            UvAnims = passes.Select(static p => p.Anim).ToArray(),
            Konst = m.Colors.Select(static c => c.Rgba.Select(static x => (int)x).ToArray()).ToArray(),
            Channels = [1],
            BlendSrc = opacity < 255 ? 4 : 1,
            BlendDst = opacity < 255 ? 5 : 0,
        };
        var stages = new List<Cmdl.TevStage>();
        int baseAt = Math.Max(passes.FindIndex(static p => p.Kind == "CLR "), 0);
        if (passes.Count > 0)
            // out = texture x raster colour (GX: d + lerp(a, b, c) with a zero, b texture, c raster).
            stages.Add(Stage(baseAt, [15, 8, 10, 15], [7, 4, 5, 7]));
        int inca = passes.FindIndex(static p => p.Kind == "INCA");
        if (inca >= 0 && inca != baseAt)
            // out = previous + texture
            stages.Add(Stage(inca, [8, 15, 15, 0], [7, 7, 7, 0]));
        g.Stages = [.. stages];
        return g;
    }

    private static Cmdl.TevStage Stage(int tex, int[] c, int[] a) => new()
    {
        ColorIn = c, AlphaIn = a, Tex = tex, TexCoord = tex, Ras = 4, KColor = 0x0C, KAlpha = 0x1C,
        ColorOp = new Cmdl.TevOp { Clamp = 1 }, AlphaOp = new Cmdl.TevOp { Clamp = 1 },
    };
}
