using System.Numerics;

namespace MphRecomp.Assets;

/// <summary>
/// A material's TEV stages run for one pixel: each stage mixes its four inputs as d ± lerp(a, b, c), adds its bias,
/// scales and clamps, and writes one of the four registers; the last value of the previous-stage register is the
/// pixel's colour.
/// </summary>
public static class GxTev
{
    /// <summary>What a pixel feeds the stages: the rasterised colour and alpha, and each texture unit's sample.</summary>
    public struct Inputs
    {
        public Vector3 Rasc;
        public float Rasa;
        public Func<int, Vector4> Tex;
    }

    public static Vector4 Evaluate(GxMaterial m, in Inputs inputs)
    {
        // Register 0 is the previous stage's, 1 to 3 the material's colour registers.
        var reg = (Vector4[])m.Reg.Clone();
        var ras = new Vector4(inputs.Rasc, inputs.Rasa);
        for (int s = 0; s < m.NumTevStage && s < m.Stages.Length; s++)
        {
            GxTevStage st = m.Stages[s];
            Vector4 tex = st.TexMap >= 0 && inputs.Tex != null ? Swap(m, st.TexSwap, inputs.Tex(st.TexMap)) : Vector4.One;
            Vector4 r = Swap(m, st.RasSwap, ras);
            Vector3 kc = KonstColor(m, st.KcSel);
            float ka = KonstAlpha(m, st.KaSel);
            Vector3 C(int i) => i switch
            {
                0 => Rgb(reg[0]), 1 => new(reg[0].W), 2 => Rgb(reg[1]), 3 => new(reg[1].W), 4 => Rgb(reg[2]), 5 => new(reg[2].W),
                6 => Rgb(reg[3]), 7 => new(reg[3].W), 8 => Rgb(tex), 9 => new(tex.W), 10 => Rgb(r), 11 => new(r.W),
                12 => Vector3.One, 13 => new(0.5f), 14 => kc, _ => Vector3.Zero,
            };
            float A(int i) => i switch
            {
                0 => reg[0].W, 1 => reg[1].W, 2 => reg[2].W, 3 => reg[3].W, 4 => tex.W, 5 => r.W, 6 => ka, _ => 0,
            };
            Vector3 cv = Combine(C(st.Ca), C(st.Cb), C(st.Cc), C(st.Cd), st.Cop, st.Cbias, st.Cscale, st.Cclamp);
            float av = Combine(new Vector3(A(st.Aa)), new Vector3(A(st.Ab)), new Vector3(A(st.Ac)), new Vector3(A(st.Ad)),
                st.Aop, st.Abias, st.Ascale, st.Aclamp).X;
            reg[st.Cdest & 3] = new Vector4(cv, reg[st.Cdest & 3].W);
            reg[st.Adest & 3].W = av;
        }
        return reg[0];
    }

    private static Vector3 Rgb(Vector4 v) => new(v.X, v.Y, v.Z);

    /// <summary>d + (1 - c) a + c b, or d minus it; then the bias (0, +0.5 or -0.5), the scale (1, 2, 4 or 0.5), and
    /// with clamp, 0 to 1.</summary>
    private static Vector3 Combine(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int op, int bias, int scale, int clamp)
    {
        Vector3 mix = (Vector3.One - c) * a + c * b;
        Vector3 v = (op == 1 ? d - mix : d + mix) + new Vector3(bias == 1 ? 0.5f : bias == 2 ? -0.5f : 0);
        v *= scale switch { 1 => 2, 2 => 4, 3 => 0.5f, _ => 1 };
        return clamp != 0 ? Vector3.Clamp(v, Vector3.Zero, Vector3.One) : v;
    }

    /// <summary>A swap table's reordering of the four channels.</summary>
    private static Vector4 Swap(GxMaterial m, int table, Vector4 v)
    {
        Span<float> c = [v.X, v.Y, v.Z, v.W];
        int t = table & 3;
        return new Vector4(c[m.Swap[t, 0] & 3], c[m.Swap[t, 1] & 3], c[m.Swap[t, 2] & 3], c[m.Swap[t, 3] & 3]);
    }

    /// <summary>0-7 the constants 1, 7/8 … 1/8; 12-15 a konst colour; 16-31 one channel (R, G, B, A) of a konst
    /// colour, spread; anything else white.</summary>
    private static Vector3 KonstColor(GxMaterial m, int sel) => sel switch
    {
        >= 0 and <= 7 => new Vector3((8 - sel) / 8f),
        >= 12 and <= 15 => Rgb(m.Konst[sel - 12]),
        >= 16 and <= 31 => new Vector3(Channel(m.Konst[(sel - 16) % 4], (sel - 16) / 4)),
        _ => Vector3.One,
    };

    private static float KonstAlpha(GxMaterial m, int sel) => sel switch
    {
        >= 0 and <= 7 => (8 - sel) / 8f,
        >= 16 and <= 31 => Channel(m.Konst[(sel - 16) % 4], (sel - 16) / 4),
        _ => 1,
    };

    private static float Channel(Vector4 v, int i) => i switch { 0 => v.X, 1 => v.Y, 2 => v.Z, _ => v.W };
}
