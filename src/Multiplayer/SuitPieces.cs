/*
 * Recolours suit textures and decides which texture files a skin spec covers. File paths are
 * reduced to a bare file name and matched case-insensitively against the prefixes in a Spec, and
 * GlowOf and Covers share that matching. Compose walks a Split, whose parallel per-pixel arrays
 * say how each pixel is rebuilt. It produces a new packed pixel array from the zone colours,
 * reference values and a blend strength. Pixels keep red in the low byte, then green and blue, and
 * alpha in the top byte is copied from the source.
 */
using System;
using System.IO;
using System.Numerics;

namespace MphRecomp.Multiplayer
{
    /// <summary>
    /// Per-suit texture recolouring: which texture files belong to which piece,
    /// and how a classified texture is repainted.
    /// </summary>
    public static class SuitPieces
    {
        /// <summary>
        /// Reference glow colour, linear 0-1.
        /// </summary>
        private const float S0r = 0.09411765f, S0g = 0.74509805f, S0b = 0.7058824f;

        private static string Name(string png)
        {
            // Backslashes become forward slashes first, so directory parts are stripped on any
            // platform before the prefix test.
            return Path.GetFileName(png.Replace('\\', '/'));
        }

        private static bool Is(string name, string prefix)
        {
            return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the Glow entry of the first pair whose prefix matches, so earlier pairs win when
        /// prefixes overlap; null when none matches.
        /// </summary>
        public static string GlowOf(Spec spec, string png)
        {
            string name = Name(png);
            foreach ((string Pair, string Glow) pair in spec.Pairs)
            {
                if (Is(name, pair.Pair))
                {
                    return pair.Glow;
                }
            }
            return null;
        }

        /// <summary>
        /// True when the name matches any pair prefix or any prefix in Whole, Chest or Glow.
        /// </summary>
        public static bool Covers(Spec spec, string png)
        {
            string name = Name(png);
            foreach ((string Pair, string Glow) pair in spec.Pairs)
            {
                if (Is(name, pair.Pair))
                {
                    return true;
                }
            }
            return Array.Exists(spec.Whole, g => Is(name, g))
                || Array.Exists(spec.Chest, g => Is(name, g))
                || Array.Exists(spec.Glow, g => Is(name, g));
        }

        /// <summary>
        /// Unpacks the low three bytes as red, green and blue in 0-1; the top byte is ignored.
        /// </summary>
        private static void Rgb(int pixel, out float r, out float g, out float b)
        {
            r = (pixel & 255) / 255f;
            g = (pixel >> 8 & 255) / 255f;
            b = (pixel >> 16 & 255) / 255f;
        }

        private static float Hue(float r, float g, float b, out float s, out float v)
        {
            v = MathF.Max(r, MathF.Max(g, b));
            float delta = v - MathF.Min(r, MathF.Min(g, b));
            s = v > 0f ? delta / v : 0f;
            if (delta <= 0f)
            {
                return 0f;
            }
            float hue = v == r ? (g - b) / delta % 6f
                : v == g ? (b - r) / delta + 2f
                : (r - g) / delta + 4f;
            hue *= 60f;
            return hue < 0f ? hue + 360f : hue;
        }

        private static float Hd(float a, float b)
        {
            float d = MathF.Abs(a - b) % 360f;
            return MathF.Min(d, 360f - d);
        }

        private static float Lum(float r, float g, float b)
        {
            return 0.299f * r + 0.587f * g + 0.114f * b;
        }

        /// <summary>
        /// Gives a brightness the light's tint: the light is scaled to unit luminance, so lum is
        /// kept while the hue changes. Channels above 1 are clipped, and the excess, divided by the
        /// strongest scaled channel and halved, lifts every channel toward white. Example: light
        /// (1,0,0) and lum 0.5 give r 1.672 and whiten about 0.10, so the result is about (1, 0.10,
        /// 0.10).
        /// </summary>
        private static void GlowCol(float lum, Vector3f light, out float r, out float g, out float b)
        {
            // The floor keeps a black light from causing a division by zero.
            float lightLum = MathF.Max(Lum(light.X, light.Y, light.Z), 0.001f);
            float nr = light.X / lightLum;
            float ng = light.Y / lightLum;
            float nb = light.Z / lightLum;
            float peak = MathF.Max(nr, MathF.Max(ng, nb));
            r = lum * nr;
            g = lum * ng;
            b = lum * nb;
            float whiten = Math.Clamp(MathF.Max(MathF.Max(r, MathF.Max(g, b)) - 1f, 0f) / peak, 0f, 1f) * 0.5f;
            r = Math.Clamp(r, 0f, 1f);
            g = Math.Clamp(g, 0f, 1f);
            b = Math.Clamp(b, 0f, 1f);
            r = r + (1f - r) * whiten;
            g = g + (1f - g) * whiten;
            b = b + (1f - b) * whiten;
        }

        /// <summary>
        /// Zone 2 is glow and takes its brightness from the pixel's luminance; other zones tint
        /// col[zone] by the pixel's brightest channel relative to refs[zone].
        /// </summary>
        private static void Paint(int pixel, int zone, Vector3f[] col, float[] refs, out float r, out float g, out float b)
        {
            Rgb(pixel, out float pr, out float pg, out float pb);
            if (zone == 2)
            {
                GlowCol(Lum(pr, pg, pb), col[2], out r, out g, out b);
                return;
            }
            float value = MathF.Max(pr, MathF.Max(pg, pb));
            // Maps value from 0 to refs[zone] onto 0.35-1.0, so a pixel as bright as the reference
            // gets exactly col[zone]; value 0.25 with ref 0.5 gives 0.675. Brighter pixels
            // overshoot and are clamped below.
            float scale = 0.35f + 0.65f * value / MathF.Max(refs[zone], 0.01f);
            r = Math.Clamp(col[zone].X * scale, 0f, 1f);
            g = Math.Clamp(col[zone].Y * scale, 0f, 1f);
            b = Math.Clamp(col[zone].Z * scale, 0f, 1f);
        }

        public static int[] Compose(Split s, Vector3f[] col, float[] refs, float strength)
        {
            // Src, K, Z, P, A and B are indexed together and must each hold at least W*H entries.
            int count = s.W * s.H;
            int[] result = new int[count];
            for (int i = 0; i < count; i++)
            {
                int src = s.Src[i];
                float red, green, blue;
                // Kinds other than 1 to 4 copy the source pixel untouched and skip strength
                // blending.
                switch (s.K[i])
                {
                    case 1:
                    case 4:
                        Paint(s.P[i], s.Z[i], col, refs, out red, out green, out blue);
                        break;
                    // A removes part of the painted base and B adds glow at the fixed brightness
                    // of the reference glow colour, clamped per channel.
                    case 2:
                        Paint(s.P[i], s.Z[i], col, refs, out float baseR, out float baseG, out float baseB);
                        GlowCol(Lum(S0r, S0g, S0b), col[2], out float glowR, out float glowG, out float glowB);
                        float keep = s.A[i];
                        float add = s.B[i];
                        red = Math.Clamp((1f - keep) * baseR + add * glowR, 0f, 1f);
                        green = Math.Clamp((1f - keep) * baseG + add * glowG, 0f, 1f);
                        blue = Math.Clamp((1f - keep) * baseB + add * glowB, 0f, 1f);
                        break;
                    // Recolours the source pixel itself as glow, ignoring P and Z.
                    case 3:
                        Rgb(src, out float sr, out float sg, out float sb);
                        GlowCol(Lum(sr, sg, sb), col[2], out red, out green, out blue);
                        break;
                    default:
                        result[i] = src;
                        continue;
                }
                // Strength below 1 moves only part of the way from the source colour to the
                // repaint, and 0 keeps the source RGB; 1 or more uses the repaint as is.
                if (strength < 1f)
                {
                    Rgb(src, out float or, out float og, out float ob);
                    red = or + (red - or) * strength;
                    green = og + (green - og) * strength;
                    blue = ob + (blue - ob) * strength;
                }
                // Adding 0.5 before truncating rounds each 0-1 channel to the nearest byte.
                result[i] = (src & unchecked((int)0xFF000000))
                    | (int)(blue * 255f + 0.5f) << 16
                    | (int)(green * 255f + 0.5f) << 8
                    | (int)(red * 255f + 0.5f);
            }
            return result;
        }

        /// <summary>
        /// Which texture files make up the pieces of one skin, by file-name prefix.
        /// </summary>
        public sealed record Spec(
            (string Pair, string Glow)[] Pairs,
            string[] Whole,
            string[] Chest,
            string[] Glow);

        /// <summary>
        /// One entry per pixel: Src the original pixel, K the kind, Z the zone, P the pixel Paint
        /// reads, and A and B the kind-2 mix weights.
        /// </summary>
        public sealed class Split
        {
            public int W;
            public int H;
            public int[] Src = Array.Empty<int>();
            public byte[] K = Array.Empty<byte>();
            public sbyte[] Z = Array.Empty<sbyte>();
            public int[] P = Array.Empty<int>();
            public float[] A = Array.Empty<float>();
            public float[] B = Array.Empty<float>();
        }

        public readonly record struct Vector3f(float X, float Y, float Z);
    }
}
