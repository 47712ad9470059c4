using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MphRecomp.Import.Hd;

/// <summary>
/// HD material recolouring. The metroid trophy's HD paste draws the Phendrana texture OVER the
/// galaxy-baked super-beam cells the converter left underneath it, so the beam comes out blue
/// where only some of it is paste (the two layers alpha-blend) and blue in full where the paste
/// does not hit. Clearing the baked colour instead (BasePirate's all-white recipe) left the
/// same blend but to white, washing the beam out. What glows beneath the paste is the recipe's:
/// textures of the role shell get the beam's curve remapped into this material's ramp, modulating
/// the texture's own luminance, so the readback and the standalone HD planet both show the
/// material's colour there. Textures not in the recolour table keep the composed look untouched
/// (pirate boot glass, thruster flares). In-game meshes still draw the HD paste as authored;
/// only this preview path (ModelView.SetDiffuseOverride reading HdImports.Snapshot) decodes these.
/// </summary>
public sealed class HdRecolor
{
    /// <summary>
    /// Tex is the texture key parsed from hex. Curve holds [lum, r, g, b] points and is only read
    /// for the shell role. Gain feeds Glow, while Color, Boost and Mix feed only the tint role.
    /// </summary>
    public sealed record Texture(ulong Tex, string Role, double[][] Curve, double Gain,
        double[] Color, double Boost, double Mix);

    // The neon look: mid / bright / core, 0..255.
    public double[] Mid = { 30, 150, 130 };
    public double[] Neon = { 74, 255, 189 };
    public double[] Hot = { 170, 255, 225 };

    /// <summary>
    /// Empty until Parse fills it, so Apply leaves every texture unchanged.
    /// </summary>
    public Texture[] Textures = System.Array.Empty<Texture>();

    private static double[] V(JsonElement e) =>
        e.EnumerateArray().Select(x => x.GetDouble()).ToArray();

    /// <summary>Reads the manifest's "recolor" object.</summary>
    public static HdRecolor Parse(JsonElement e)
    {
        var r = new HdRecolor();
        // The ramp is optional and otherwise keeps the defaults above. When present it must be
        // exactly three colours of three channels each.
        if (e.TryGetProperty("ramp", out var ramp))
        {
            var three = ramp.EnumerateArray().Select(V).ToArray();
            if (three.Length != 3 || three.Any(x => x.Length != 3))
            {
                throw new InvalidDataException("recolor ramp: three colours");
            }

            (r.Mid, r.Neon, r.Hot) = (three[0], three[1], three[2]);
        }

        var list = new List<Texture>();
        // "textures" is required, and GetProperty throws when it is absent.
        foreach (var t in e.GetProperty("textures").EnumerateArray())
        {
            var role = t.GetProperty("role").GetString() ?? "";
            if (role is not ("shell" or "glow" or "tint"))
            {
                throw new InvalidDataException($"recolor role '{role}'");
            }

            // Interp assumes the points are sorted by lum, but that order is not checked here. Two
            // points is the minimum because the shell step reads both ends of the range.
            var curve = t.TryGetProperty("curve", out var c) ? c.EnumerateArray().Select(V).ToArray()
                : System.Array.Empty<double[]>();
            if (role == "shell" && (curve.Length < 2 || curve.Any(p => p.Length != 4)))
            {
                throw new InvalidDataException("recolor shell: a curve of [lum, r, g, b]");
            }

            // The tex key is bare hex digits, so a "0x" prefix or more than sixteen digits makes
            // the parse throw. Unset gain, boost and mix default to 1, and an unset colour
            // defaults to white.
            list.Add(new Texture(ulong.Parse(t.GetProperty("tex").GetString()!, NumberStyles.HexNumber,
                CultureInfo.InvariantCulture), role, curve,
                t.TryGetProperty("gain", out var g) ? g.GetDouble() : 1.0,
                t.TryGetProperty("color", out var col) ? V(col) : new double[] { 255, 255, 255 },
                t.TryGetProperty("boost", out var bo) ? bo.GetDouble() : 1.0,
                t.TryGetProperty("mix", out var mx) ? mx.GetDouble() : 1.0));
        }

        r.Textures = list.ToArray();
        return r;
    }

    private static double Lum(double r, double g, double b) => r * 0.299 + g * 0.587 + b * 0.114;
    private static double Clamp01(double v) => System.Math.Clamp(v, 0, 1);

    /// <summary>Recolours one decoded diffuse texture's RGBA8 pixels in place where the table
    /// says to; leaves it alone otherwise.</summary>
    public void Apply(ulong tex, byte[] rgba)
    {
        // With duplicate entries for one texture, only the first takes effect.
        var t = Textures.FirstOrDefault(x => x.Tex == tex);
        if (t is null)
        {
            return;
        }

        Span<double> o = stackalloc double[3];
        // Only whole four-byte pixels are touched. Alpha is never written, and the bytes of a
        // trailing partial pixel are skipped.
        for (int i = 0; i + 3 < rgba.Length; i += 4)
        {
            double r = rgba[i], g = rgba[i + 1], b = rgba[i + 2];
            switch (t.Role)
            {
                case "shell":
                    // The beam colour under this pixel follows the curve by luminance; outside the
                    // curve's range it is scaled along with the bake (within half to double).
                    double l = Lum(r, g, b);
                    double[] col = Interp(t.Curve, l);
                    // Inside the curve's range this is 1. With a range of 20..150, l = 200 gives
                    // 204 / 154 ≈ 1.32, and l = 5 gives 9 / 24 ≈ 0.38, which is clamped to 0.5.
                    // The +4 keeps a black pixel finite when the range starts at 0.
                    double scale = System.Math.Clamp(
                        (l + 4) / (System.Math.Clamp(l, t.Curve[0][0], t.Curve[^1][0]) + 4), 0.5, 2);
                    // Warm, vivid pixels take the neon ramp; neutral ones take the curve's colour.
                    double vivid = Clamp01((r - b) / (r + 1) * 2);
                    Glow(r, g, b, t.Gain, o);
                    for (int k = 0; k < 3; k++)
                    {
                        o[k] = col[k] * scale * (1 - vivid) + o[k] * vivid;
                    }

                    break;

                case "glow":
                    Glow(r, g, b, t.Gain, o);
                    break;

                default: // tint: the source's shading carried onto the ramp, optionally harder
                    // With a white Color, v = 0.5, Boost 1.5 and Mix 1, each channel comes out at
                    // about 191. Mix 0 returns the source unchanged.
                    double v = Lum(r, g, b) / 255;
                    double[] src = { r, g, b };
                    for (int k = 0; k < 3; k++)
                    {
                        o[k] = t.Color[k] * v * t.Boost * t.Mix + src[k] * (1 - t.Mix);
                    }

                    break;
            }

            // The value is clamped before the cast because a double outside 0..255 has no reliable
            // byte conversion. Math.Round rounds halves to even.
            rgba[i] = (byte)System.Math.Round(System.Math.Clamp(o[0], 0, 255));
            rgba[i + 1] = (byte)System.Math.Round(System.Math.Clamp(o[1], 0, 255));
            rgba[i + 2] = (byte)System.Math.Round(System.Math.Clamp(o[2], 0, 255));
        }
    }

    // The neon look: dark family colour, then bright, then the core accent, by brightness; the
    // metroid's yellow cores take the ramp too (hue is gone), colour staying in the saturation
    // a dark red-orange still carries (r >> b).
    private void Glow(double r, double g, double b, double gain, Span<double> o)
    {
        double v = Clamp01(Lum(r, g, b) / 255 * gain);
        // This is the weight of the ramp against the source, so grey pixels (r ≈ b) keep their own
        // colour.
        double sat = Clamp01((r - b) / (r + 1));
        // s1 rises over v 0..0.35, s2 over 0.35..0.8 and s3 over 0.8..1. At v = 0.5 the result is
        // two thirds Mid and one third Neon. At v = 0.9 it is half Neon and half Hot.
        double s1 = Clamp01(v / 0.35), s2 = Clamp01((v - 0.35) / 0.45), s3 = Clamp01((v - 0.8) * 5);
        double[] src = { r, g, b };
        for (int k = 0; k < 3; k++)
        {
            double n = System.Math.Clamp((Mid[k] * s1 * (1 - s2) + Neon[k] * s2) * (1 - s3) + Hot[k] * s3, 0, 255);
            o[k] = n * sat + src[k] * (1 - sat);
        }
    }

    /// <summary>Piecewise-linear interpolation of a [lum,r,g,b] curve, sorted by lum.</summary>
    private static double[] Interp(double[][] curve, double l)
    {
        // Below the first point and above the last, the end colour is held rather than
        // extrapolated.
        if (l <= curve[0][0])
        {
            return curve[0][1..];
        }

        for (int i = 1; i < curve.Length; i++)
        {
            if (l <= curve[i][0])
            {
                // The floor on the span keeps two points with equal lum from dividing by zero.
                double f = (l - curve[i - 1][0]) / System.Math.Max(curve[i][0] - curve[i - 1][0], 1e-9);
                return new[] { 1, 2, 3 }.Select(k => curve[i - 1][k] + (curve[i][k] - curve[i - 1][k]) * f)
                    .ToArray();
            }
        }

        return curve[^1][1..];
    }
}
