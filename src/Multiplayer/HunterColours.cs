/*
 * Builds four extra recolors ("copies") for each hunter model and maps a model and copy number to
 * the index of its variant. Build takes a model's existing recolors and derives new ones by
 * editing the 15-bit palette entries, and direct-colour texels where Map is used, in HSV space,
 * following the per-hunter spec strings. It then records the original recolor count in _start.
 * RecolorFor and SamusBallFor add offsets to that count, and fall back to the metadata count if
 * Build has not yet run for the model. Install runs its body once, calling LookAlikes.InstallHook
 * and then Read.RemoveModel for every handled model and the trail model.
 */
#pragma warning disable CS8618
using System;
using System.Collections.Generic;
using System.Globalization;
using MphRead;

namespace MphRecomp.Multiplayer
{
    public static class HunterColours
    {
        /// <summary>
        /// Number of variants appended per model; valid copy numbers are 0 to 3.
        /// </summary>
        public const int Copies = 4;
        /// <summary>
        /// Written only by the static constructor; afterwards it is read without the lock.
        /// </summary>
        private static readonly Dictionary<string, Hunter> ModelHunter = new(StringComparer.Ordinal);
        /// <summary>
        /// Original recolor count per model, recorded by Build, so variant i sits at index start +
        /// i; reads and writes take _lock.
        /// </summary>
        private static readonly Dictionary<string, int> _start = new(StringComparer.Ordinal);
        private static readonly object _lock = new();
        /// <summary>
        /// Set before the hook and the removals run, so a concurrent second Install returns at
        /// once, possibly before the first has finished.
        /// </summary>
        private static bool _installed;

        /// <summary>
        /// "two:src:a:ta:b:tb" takes 1-based source recolor src; hues nearer anchor a go to target
        /// ta and the others to tb. A target is "w" (whitened), "k" (darkened) or
        /// "hue*valueScale*saturation" with optional tails. Spire entries are "mode:hue".
        /// </summary>
        private static readonly Dictionary<Hunter, string[]> Specs = new()
        {
            [Hunter.Samus] = [
                "two:3:210:w:315:190",
                "two:3:210:50*1.35:315:0*1.2*0.55",
                "two:3:210:120*1.2:315:275",
                "two:3:210:k:315:50*1.3" ],
            [Hunter.Kanden] = [
                "two:2:290:130:220:185",
                "two:2:290:25*1.4:220:270",
                "two:2:290:330*1.25:220:w",
                "two:2:290:w:220:0" ],
            [Hunter.Trace] = [
                "two:4:255:235*1.4:300:30",
                "two:4:255:130:300:300",
                "two:4:255:w:300:195",
                "two:4:255:k:300:55" ],
            [Hunter.Sylux] = [
                "two:1:235:345:115:0",
                "two:1:235:235:115:w",
                "two:1:235:25:115:30",
                "two:1:235:240:115:235" ],
            [Hunter.Spire] = [
                "lights:0", "lights:220", "lights:275", "white:200" ],
            [Hunter.Noxus] = [
                "two:2:270:350:40:30",
                "two:2:270:45:40:0",
                "two:2:270:w:40:190",
                "two:2:270:120:40:55" ],
            [Hunter.Weavel] = [
                "two:4:60:w:185:25",
                "two:4:60:275:185:55",
                "two:4:60:175:185:330",
                "two:4:60:k:185:185" ],
        };
        /// <summary>
        /// Shell and line targets for Samus ball recolors 1 to 3, in the same target syntax as
        /// Specs.
        /// </summary>
        private static readonly string[] SamusBalls = ["275*1.0*0.55:190", "215:295", "k:245*1.15*0.22"];

        public const string TrailModel = "arcWelder1";

        static HunterColours()
        {
            // Guardian models are skipped, and TryAdd keeps the first hunter when a model name is
            // listed under two hunters.
            foreach (KeyValuePair<Hunter, IReadOnlyList<string>> entry in MphRead.Metadata.HunterModels)
            {
                if (entry.Key != Hunter.Guardian)
                {
                    foreach (string model in entry.Value)
                    {
                        ModelHunter.TryAdd(model, entry.Key);
                    }
                }
            }
            // These two models are mapped explicitly, on top of whatever the metadata lists.
            ModelHunter["KandenAlt_TailBomb"] = Hunter.Kanden;
            ModelHunter["WeavelAlt_Turret_lod0"] = Hunter.Weavel;
        }

        public static void Install()
        {
            lock (_lock)
            {
                if (_installed)
                {
                    return;
                }
                _installed = true;
            }
            LookAlikes.InstallHook();
            foreach (string model in ModelHunter.Keys)
            {
                Read.RemoveModel(model, resetProgs: false);
            }
            Read.RemoveModel(TrailModel, resetProgs: false);
        }

        /// <summary>
        /// Takes the sixth field, the second target, of the Sylux spec for the clamped copy; for
        /// example, copy 1 gives "w", which is white (1, 1, 1). Build also uses it to tint the
        /// trail model.
        /// </summary>
        public static (float R, float G, float B) SyluxBombColor(int copy)
        {
            string target = Specs[Hunter.Sylux][Math.Clamp(copy, 0, 3)].Split(':')[5];
            return Target(target);
        }

        public static int RecolorFor(string model, int copy)
        {
            // Unknown models and out-of-range copies give -1, so callers can keep the original
            // recolor.
            if (copy is < 0 or >= Copies || (!ModelHunter.ContainsKey(model) && model != TrailModel))
            {
                return -1;
            }
            lock (_lock)
            {
                if (_start.TryGetValue(model, out int start))
                {
                    return start + copy;
                }
            }
            // Before Build has recorded a start, the variant index is predicted from the metadata
            // count; for example, 2 existing recolors and copy 3 give 5.
            ModelMetadata? meta = MphRead.Metadata.GetModelByName(model);
            if (meta == null)
            {
                return -1;
            }
            return meta.Recolors.Count + copy;
        }

        /// <summary>
        /// Ball recolors follow the four copies; for example, start 4 and recolor 1 give 4 + 4 + 0
        /// = 8. Only the first three Samus models and recolors 1 to 3 qualify.
        /// </summary>
        public static int SamusBallFor(string model, int recolor)
        {
            if (recolor is < 1 or > 3)
            {
                return -1;
            }
            IReadOnlyList<string> samus = MphRead.Metadata.HunterModels[Hunter.Samus];
            if (model != samus[0] && model != samus[1] && model != samus[2])
            {
                return -1;
            }
            int start = RecolorFor(model, 0);
            return start < 0 ? -1 : start + Copies + recolor - 1;
        }

        public static List<Recolor> Build(string name, IReadOnlyList<Recolor> recolors)
        {
            var staged = new List<Recolor>();
            // With no source recolors nothing is staged and no start is recorded, so RecolorFor
            // falls back to the metadata.
            if (recolors.Count == 0)
            {
                return staged;
            }
            if (name == TrailModel)
            {
                // The trail variants tint the third source recolor, so fewer than three source
                // recolors leaves nothing to build.
                if (recolors.Count < 3)
                {
                    return staged;
                }
                for (int i = 0; i < Copies; i++)
                {
                    staged.Add(Colourize(recolors[2], SyluxBombColor(i), $"hc_trail_{i}"));
                }
            }
            else if (ModelHunter.TryGetValue(name, out Hunter hunter) && Specs.TryGetValue(hunter, out string[]? specs))
            {
                // Trace's fourth model and Samus's third model take special paths below, and any
                // other model of those hunters uses Two.
                bool trace = hunter == Hunter.Trace && name == MphRead.Metadata.HunterModels[hunter][3];
                bool samus = hunter == Hunter.Samus && name == MphRead.Metadata.HunterModels[hunter][2];
                for (int i = 0; i < Copies; i++)
                {
                    string[] p = specs[i].Split(':');
                    if (samus && p[0] == "two")
                    {
                        // For the Samus ball model, the first target paints the shell, the second
                        // paints the lines, and the glow is the second target's hue minus anchor
                        // b. For example, "two:3:210:w:315:190" gives glow 190 - 315 = -125.
                        staged.Add(Ball(recolors[Math.Clamp(int.Parse(p[1], CultureInfo.InvariantCulture) - 1, 0, recolors.Count - 1)],
                            p[3], p[5], F(p[5].Split('*')[0]) - F(p[4]), $"hc_{i}"));
                        continue;
                    }
                    if (trace && p[0] == "two")
                    {
                        Recolor src = recolors[Math.Clamp(int.Parse(p[1], CultureInfo.InvariantCulture) - 1, 0, recolors.Count - 1)];
                        staged.Add(Whole(src, F(p[2]), p[3], F(p[4]), p[5], $"hc_{i}"));
                        continue;
                    }
                    // The source index is 1-based and is clamped into range, so a spec naming
                    // recolor 3 on a model with two recolors uses the last one.
                    staged.Add(p[0] == "two"
                        ? Two(recolors[Math.Clamp(int.Parse(p[1], CultureInfo.InvariantCulture) - 1, 0, recolors.Count - 1)],
                            F(p[2]), p[3], F(p[4]), p[5], $"hc_{i}")
                        : Spire(recolors[0], p[0], F(p[1]), name == MphRead.Metadata.HunterModels[hunter][3], $"hc_{i}"));
                }
                if (hunter == Hunter.Samus)
                {
                    // The entries are added only while a matching source recolor exists, so the
                    // count here depends on recolors.Count.
                    for (int i = 1; i <= 3 && i < recolors.Count; i++)
                    {
                        string[] p = SamusBalls[i - 1].Split(':');
                        // Samus models other than the ball model get unchanged copies under the
                        // same names, so ball entries exist after their four copies as well.
                        staged.Add(samus
                            ? Ball(recolors[i], p[0], p[1], 0, $"hc_ball_{i}")
                            : new Recolor($"hc_ball_{i}", recolors[i].Textures, recolors[i].Palettes,
                                recolors[i].TextureData, recolors[i].PaletteData));
                    }
                }
            }
            else
            {
                return staged;
            }
            lock (_lock)
            {
                // Recorded last, so RecolorFor uses the metadata fallback until staging has
                // finished.
                _start[name] = recolors.Count;
            }
            return staged;
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// A numeric target becomes a bright colour of that hue, quantised through the 5-bit
        /// packing. The result is then unpacked to 0 to 1 floats in R, G, B order.
        /// </summary>
        private static (float R, float G, float B) Target(string t)
        {
            if (t == "w")
            {
                return (1f, 1f, 1f);
            }
            if (t == "k")
            {
                return (0.25f, 0.25f, 0.28f);
            }
            ushort packed = Rgb(F(t.Split('*')[0]) % 360f, 0.85f, 1f, 0);
            return ((packed & 31) / 31f, (packed >> 5 & 31) / 31f, (packed >> 10 & 31) / 31f);
        }

        /// <summary>
        /// Greys with saturation below 0.2 are kept. Other colours follow whichever anchor hue is
        /// nearer, with ties going to a. A numeric target rotates the hue by target minus anchor,
        /// which keeps the offset from the anchor; for example, h 200, anchor 210 and "50*1.35"
        /// give hue 40 and value times 1.35, capped at 1.
        /// </summary>
        private static Recolor Two(Recolor src, float a, string ta, float b, string tb, string name) =>
            Map(src, c =>
            {
                (float h, float s, float v) = Hsv(c);
                if (s < 0.2f)
                {
                    return c;
                }
                bool ca = HueDist(h, a) <= HueDist(h, b);
                float hc = ca ? a : b;
                string t = ca ? ta : tb;
                if (t == "w") { s *= 0.12f; v = MathF.Min(1f, 0.3f + 0.75f * v); }
                else if (t == "k") { s *= 0.3f; v *= 0.35f; }
                else
                {
                    string[] p = t.Split('*');
                    h = (h + F(p[0]) - hc + 720f) % 360f;
                    if (p.Length > 1) v = MathF.Min(1f, v * F(p[1]));
                }
                return Rgb(h, s, v, c);
            }, name);

        /// <summary>
        /// Edits palettes by position: 0 is the shell, 5 is the lines, and 1 is hue-rotated by
        /// glow, while the other palettes and all texture data are reused unchanged.
        /// </summary>
        private static Recolor Ball(Recolor src, string shell, string lines, float glow, string name)
        {
            var pd = new List<IReadOnlyList<PaletteData>>(src.PaletteData.Count);
            for (int p = 0; p < src.PaletteData.Count; p++)
            {
                IReadOnlyList<PaletteData> list = src.PaletteData[p];
                Func<ushort, ushort> fn;
                if (p == 5) fn = c => Paint(c, lines);
                else if (p == 0) fn = c => Paint(c, shell);
                else if (p != 1) fn = c => c;
                else fn = c =>
                {
                    (float h, float s, float v) = Hsv(c);
                    return s < 0.2f || glow == 0 ? c : Rgb((h + glow + 720f) % 360f, s, v, c);
                };
                var qd = new PaletteData[list.Count];
                for (int q = 0; q < list.Count; q++)
                {
                    qd[q] = new PaletteData(fn(list[q].Data));
                }
                pd.Add(qd);
            }
            return new Recolor(name, src.Textures, src.Palettes, src.TextureData, pd);
        }
        /// <summary>
        /// Unlike Two, Paint sets the hue outright rather than rotating it. Without a third field,
        /// low saturations are raised toward 0.5; for example, s 0.2 becomes 0.6.
        /// </summary>
        private static ushort Paint(ushort c, string t)
        {
            (float h, float s, float v) = Hsv(c);
            if (t == "w")
            {
                return Rgb(h, s * 0.12f, MathF.Min(1f, 0.3f + 0.75f * v), c);
            }
            if (t == "k")
            {
                return Rgb(h, s * 0.3f, 0.06f + v * 0.35f, c);
            }
            string[] p = t.Split('*');
            if (p.Length > 1) v = MathF.Min(1f, v * F(p[1]));
            if (p.Length > 2) s = F(p[2]); else if (s < 0.5f) s = 0.5f + s * 0.5f;
            return Rgb(F(p[0]) % 360f, s, v, c);
        }
        private static Recolor Whole(Recolor src, float a, string ta, float b, string tb, string name)
        {
            // Sums a saturation-weighted unit vector per coloured palette entry, so the angle of
            // the total is the dominant hue. If the sum is zero, anchor a stands in.
            float sx = 0, sy = 0;
            foreach (IReadOnlyList<PaletteData> l in src.PaletteData)
            foreach (PaletteData d in l)
            {
                (float h, float s, _) = Hsv(d.Data);
                if (s < 0.2f)
                {
                    continue;
                }
                sx += s * MathF.Cos(h * MathF.PI / 180);
                sy += s * MathF.Sin(h * MathF.PI / 180);
            }
            float peak = sx == 0 && sy == 0 ? a : (MathF.Atan2(sy, sx) * 180 / MathF.PI + 360) % 360;
            string t = ta;
            string[] tm = t.Split('*');
            // Every colour, greys included, is rotated by the same amount, so the dominant hue
            // lands on the target; for example, peak 120 and "235*1.4" shift hues by 115.
            return Map(src, c =>
            {
                (float h, float s, float v) = Hsv(c);
                if (t == "w") { s *= 0.12f; v = MathF.Min(1f, 0.3f + 0.75f * v); }
                else if (t == "k") { s *= 0.3f; v *= 0.35f; }
                else
                {
                    h = (h + F(tm[0]) - peak + 720f) % 360f;
                    if (tm.Length > 1) v = MathF.Min(1f, v * F(tm[1]));
                }
                return Rgb(h, s, v, c);
            }, name);
        }
        private static Recolor Spire(Recolor src, string mode, float target, bool gun, string name)
        {
            var pd = new List<IReadOnlyList<PaletteData>>(src.PaletteData.Count);
            // Palettes with more than 16 entries go to Sheet, palettes averaging saturation above
            // 0.7 go to Lights, and the rest go to Rock; texture data is kept as is.
            foreach (IReadOnlyList<PaletteData> list in src.PaletteData)
            {
                float sat = 0;
                foreach (PaletteData d in list)
                {
                    sat += Hsv(d.Data).S;
                }
                sat /= Math.Max(1, list.Count);
                Func<ushort, ushort> fn;
                if (list.Count > 16) fn = c => Sheet(c, mode, target);
                else if (sat > 0.7f) fn = c => Lights(c, mode, target);
                else fn = c => Rock(c, mode, target, gun);
                var qd = new PaletteData[list.Count];
                for (int q = 0; q < list.Count; q++)
                {
                    qd[q] = new PaletteData(fn(list[q].Data));
                }
                pd.Add(qd);
            }
            return new Recolor(name, src.Textures, src.Palettes, src.TextureData, pd);
        }
        private static float Toward(float h, float target, float w)
        {
            // Signed shortest hue difference in the range -180 to 180; for example, h 350, target
            // 10 and w 0.5 give d 20 and a result of 0.
            float d = (target - h + 540f) % 360f - 180f;
            return (h + d * w + 360f) % 360f;
        }
        private static ushort Rock(ushort c, string mode, float target, bool gun)
        {
            static float Ch(ushort u, int k) => (u >> (5 * k) & 31) / 31f;
            (float h, float s, float v) = Hsv(c);
            if (s < 0.05f)
            {
                return c;
            }
            // Targets within 15 degrees of red use hue 345 for the gun, and its value is dimmed to
            // three quarters.
            bool red = target < 15 || target > 345;
            if (gun)
            {
                return mode == "white"
                    ? Rgb(h, s * 0.25f, MathF.Min(1, v * 1.1f), c)
                    : Rgb(red ? 345 : target, Math.Min(1, s * 1.3f), red ? v * 0.75f : v, c);
            }
            // The weight lit is 1 for values up to 0.3 and 0 from 0.6. The blend toward dst is
            // therefore strongest on dark colours; for example, v 0.45 gives lit 0.5 and, outside
            // white mode, blend 0.7.
            float lit = 1 - Math.Clamp((v - 0.3f) / 0.3f, 0, 1);
            float blend = mode == "white" ? 0.5f + 0.35f * lit : 0.45f + 0.5f * lit;
            ushort dst = mode == "white"
                ? Rgb(h, 0.04f, MathF.Min(1, v * 1.1f), c)
                : Rgb(target, s, v, c);
            return Pack(
                Ch(c, 0) + (Ch(dst, 0) - Ch(c, 0)) * blend,
                Ch(c, 1) + (Ch(dst, 1) - Ch(c, 1)) * blend,
                Ch(c, 2) + (Ch(dst, 2) - Ch(c, 2)) * blend, c);
        }
        private static ushort Sheet(ushort c, string mode, float target)
        {
            (float h, float s, float v) = Hsv(c);
            // Yellow-to-cyan hues that are not near black are desaturated, and outside white mode
            // they are also pulled halfway to the target; other colours are handled by Lights.
            if (h >= 40 && h <= 170 && v > 0.15f)
            {
                return Rgb(mode == "white" ? h : Toward(h, target, 0.5f),
                    s * (mode == "white" ? 0.2f : 0.35f), v, c);
            }
            return Lights(c, mode, target);
        }
        private static ushort Lights(ushort c, string mode, float target)
        {
            (float _, float s, float v) = Hsv(c);
            // Only colours that are both fairly saturated and bright are changed; every other
            // colour is returned as is.
            if (s <= 0.45f || v <= 0.4f)
            {
                return c;
            }
            float hue = target;
            if (mode == "white")
            {
                s *= 0.18f;
                v = MathF.Min(1f, v * 1.15f);
            }
            return Rgb(hue, s, v, c);
        }
        private static Recolor Colourize(Recolor src, (float R, float G, float B) col, string name) =>
            Map(src, c =>
            {
                // Scales the tint by the brightest channel. For channel maxima above 0.8, lift
                // rises to 0.5 at 1, mixing highlights halfway toward white; for example, red tint
                // at v 1 gives (1, 0.5, 0.5).
                float r = (c & 31) / 31f, g = (c >> 5 & 31) / 31f, b = (c >> 10 & 31) / 31f;
                float v = MathF.Max(r, MathF.Max(g, b));
                float lift = Math.Clamp((v - 0.8f) / 0.2f, 0f, 1f) * 0.5f;
                return Pack(
                    col.R * v + (v - col.R * v) * lift,
                    col.G * v + (v - col.G * v) * lift,
                    col.B * v + (v - col.B * v) * lift, c);
            }, name);
        private static Recolor Map(Recolor src, Func<ushort, ushort> map, string name)
        {
            var pd = new List<IReadOnlyList<PaletteData>>(src.PaletteData.Count);
            foreach (IReadOnlyList<PaletteData> list in src.PaletteData)
            {
                var qd = new PaletteData[list.Count];
                for (int q = 0; q < list.Count; q++)
                {
                    qd[q] = new PaletteData(map(list[q].Data));
                }
                pd.Add(qd);
            }
            var td = new List<IReadOnlyList<TextureData>>(src.TextureData.Count);
            for (int t = 0; t < src.TextureData.Count; t++)
            {
                IReadOnlyList<TextureData> list = src.TextureData[t];
                // Only DirectRgb texels carry colours of their own; other formats reuse the same
                // data list. Textures[t] must line up with TextureData[t].
                if (src.Textures[t].Format != TextureFormat.DirectRgb)
                {
                    td.Add(list);
                    continue;
                }
                var texels = new TextureData[list.Count];
                for (int q = 0; q < list.Count; q++)
                {
                    texels[q] = new TextureData(map((ushort)list[q].Data), list[q].Alpha);
                }
                td.Add(texels);
            }
            return new Recolor(name, src.Textures, src.Palettes, td, pd);
        }
        private static (float H, float S, float V) Hsv(ushort c)
        {
            // Colours are 15-bit with red in bits 0 to 4, green in bits 5 to 9 and blue in bits 10
            // to 14; bit 15 is ignored here.
            float r = (c & 31) / 31f, g = (c >> 5 & 31) / 31f, b = (c >> 10 & 31) / 31f;
            float mx = MathF.Max(r, MathF.Max(g, b)), mn = MathF.Min(r, MathF.Min(g, b)), d = mx - mn;
            float h = 0;
            if (d > 0)
            {
                h = mx == r ? 60 * ((g - b) / d % 6) : mx == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
            }
            // The remainder operator keeps the sign of its left operand, so the red-sector hue can
            // come out negative and is wrapped into the range 0 to 360.
            if (h < 0)
            {
                h += 360;
            }
            return (h, mx > 0 ? d / mx : 0, mx);
        }
        private static ushort Rgb(float h, float s, float v, ushort orig)
        {
            // Standard HSV-to-RGB conversion, which expects h in the range 0 to 360. The orig
            // argument only supplies bit 15 through Pack.
            float cc = v * s, x = cc * (1 - MathF.Abs(h / 60 % 2 - 1)), m = v - cc;
            (float r, float g, float b) = h < 60 ? (cc, x, 0f) : h < 120 ? (x, cc, 0f) : h < 180 ? (0f, cc, x)
                : h < 240 ? (0f, x, cc) : h < 300 ? (x, 0f, cc) : (cc, 0f, x);
            return Pack(r + m, g + m, b + m, orig);
        }
        /// <summary>
        /// Rounds each channel to 0 to 31 and clamps it, then copies bit 15 of the original colour.
        /// </summary>
        private static ushort Pack(float r, float g, float b, ushort orig) =>
            (ushort)(Math.Clamp((int)MathF.Round(r * 31), 0, 31)
                | (Math.Clamp((int)MathF.Round(g * 31), 0, 31) << 5)
                | (Math.Clamp((int)MathF.Round(b * 31), 0, 31) << 10) | (orig & 32768));
        private static float HueDist(float a, float b)
        {
            // Circular hue distance in the range 0 to 180; for example, 350 and 10 are 20 apart.
            float d = MathF.Abs(a - b) % 360;
            return d > 180 ? 360 - d : d;
        }
    }
}
