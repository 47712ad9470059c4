namespace MphRecomp.Multiplayer;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MphRead;
using MphRead.Entities;
using MphRecomp.Config;
using MphRecomp.Render;
using OpenTK.Mathematics;

// Gives the Hyper Mode pickup its own on-floor model. A weapon pickup model is loaded,
// its tinted palettes are shifted towards blue and its colour commands set to a glow colour.
// The lit mesh is replaced by a flat emblem in the outline of the visor.
public static class HyperPickup
{
    public const string ModelName = "pick_wpn_hyper";

    // Which weapon pickup model the Hyper pickup is built from.
    public enum Look
    {
        A, B, C, D, E, F, G,
    }

    public const Look Current = Look.E;

    private static string KitOf(Look look) => look switch
    {
        Look.A => "pick_wpn_shotgun",
        Look.B => $"pick_wpn_snipergun",
        Look.C => $"pick_wpn_jackhammer",
        Look.D => $"pick_wpn_electro",
        Look.E => $"pick_wpn_mortar",
        Look.F => $"pick_wpn_ghostbuster",
        _ => $"pick_wpn_all",
    };

    // MPH_DEV_HYPER_LINEUP=1: each Hyper pickup renders a different look, in the order the
    // pickups are first seen, for review only.
    // MPH_DEV_HYPER_PICKUP=A..G: one look for every Hyper pickup.
    private static readonly List<Vector3> _lineup = [];

    // The glow colour written into the model's colour commands.
    private static (int R, int G, int B) Glow = (33, 132, 255);

    [ModuleInitializer]
    internal static void Init()
    {
        // Chains the hook that was already installed, so other model names still resolve through
        // it.
        Func<string, Model?>? previous = Read.HostBuildModel;
        Read.HostBuildModel = name =>
        {
            if (name == ModelName)
            {
                // The plain name always builds look E. Suffixed names such as "pick_wpn_hyper_B"
                // select a look, matched case-sensitively.
                return Build(Look.E);
            }
            if (name.StartsWith($"{ModelName}_", System.StringComparison.Ordinal)
                && Enum.TryParse(name[(ModelName.Length + 1)..], out Look formed))
            {
                return Build(formed);
            }
            return previous?.Invoke(name);
        };

        bool lineup = Environment.GetEnvironmentVariable("MPH_DEV_HYPER_LINEUP") == "1";
        // Matched case-insensitively. If the lineup is also on, the lineup wins.
        bool pinned = Enum.TryParse(Environment.GetEnvironmentVariable("MPH_DEV_HYPER_PICKUP"),
            ignoreCase: true, out Look single);
        if (lineup || pinned)
        {
            Func<ItemType, Vector3, string?>? previousItem = ItemInstanceEntity.HostItemModel;
            ItemInstanceEntity.HostItemModel = (type, pos) =>
            {
                // Public builds and other item types always go through the earlier hook.
                if (type != ItemType.Hyper || RecompSettings.PublicBuild)
                {
                    return previousItem?.Invoke(type, pos);
                }
                // Pickups are told apart by position, so each keeps its look for as long as it exists.
                return lineup ? LineupModel(pos) : $"{ModelName}_{single}";
            };
        }
    }

    private static string? LineupModel(Vector3 pos)
    {
        // Positions within 0.1 units count as the same pickup. Entries are never removed, so a
        // pickup keeps its index.
        int i = _lineup.FindIndex(p => (p - pos).LengthSquared < 0.01f);
        if (i < 0) { i = _lineup.Count; _lineup.Add(pos); }
        var looks = Enum.GetValues<Look>();
        // Wraps after seven looks: the eighth new pickup gets A again.
        return $"{ModelName}_{looks[i % looks.Length]}";
    }

    private static Model? Build(Look look)
    {
        // MPH_DEV_HYPER_GLOW=R,G,B: overrides the glow colour outside public builds.
        if (!RecompSettings.PublicBuild
            && Environment.GetEnvironmentVariable("MPH_DEV_HYPER_GLOW") is string glowSetting
            && glowSetting.Split(',') is [var gr, var gg, var gb]
            && int.TryParse(gr, out int r) && int.TryParse(gg, out int g) && int.TryParse(gb, out int b))
        {
            // Stored in the static field, so it also applies to later builds of any look.
            Glow = (r, g, b);
        }

        ModelMetadata? meta = Metadata.GetModelByName(KitOf(look), MetaDir.Models);
        if (meta == null)
        {
            return null;
        }
        Model model = Read.ReadModelFile(ModelName, meta.ModelPath, null, false);
        if (model.RenderInstructionLists is not List<IReadOnlyList<RenderInstruction>> lists)
        {
            return null;
        }

        // Exactly one lit mesh becomes the emblem; the other meshes are the body.
        int litIndex = -1;
        List<Mesh> bodyMeshes = [];
        // The lit mesh's and the "pick_wpn_m" meshes' palettes stay untouched, even when a body
        // mesh shares them.
        HashSet<int> keptPalettes = [];
        for (int t = 0; t < model.Meshes.Count; t++)
        {
            Mesh mesh = model.Meshes[t];
            Material material = model.Materials[mesh.MaterialId];
            if (material.Lighting != 0)
            {
                if (litIndex >= 0)
                {
                    // More than one lit mesh leaves no single emblem, so no model is built.
                    return null;
                }
                litIndex = t;
                keptPalettes.Add(material.PaletteId);
            }
            else if (!material.Name.EndsWith("pick_wpn_m", StringComparison.Ordinal))
            {
                bodyMeshes.Add(mesh);
            }
            else
            {
                keptPalettes.Add(material.PaletteId);
            }
        }

        var palettes = model.Recolors[0].PaletteData as List<IReadOnlyList<PaletteData>>;
        HashSet<int> recoloured = [];
        foreach (Mesh mesh in bodyMeshes)
        {
            int paletteId = model.Materials[mesh.MaterialId].PaletteId;
            bool tinted = palettes != null && paletteId >= 0 && paletteId < palettes.Count
                && !keptPalettes.Contains(paletteId) && Tinted(palettes[paletteId]);
            // A palette shared by several meshes is shifted only once. Shifting an already blue
            // palette again would move it further.
            if (tinted && recoloured.Add(paletteId))
            {
                palettes![paletteId] = palettes[paletteId]
                    .Select(c => new PaletteData(ToHyperHue(c.Data, 0.4f, look == Look.E))).ToList();
            }
            // Tinted meshes get white, so the colour command does not tint the already recoloured
            // texture again. Untinted ones take the glow, e.g. (33, 132, 255) gives (4, 16, 31).
            uint glow = tinted ? Rgb15((255, 255, 255)) : Rgb15(Glow);
            lists[mesh.DlistId] = lists[mesh.DlistId]
                .Select(ins => ins.Code == InstructionCode.COLOR ? new RenderInstruction(InstructionCode.COLOR, [glow]) : ins)
                .ToList();
        }

        if (litIndex < 0)
        {
            return null;
        }
        Mesh lit = model.Meshes[litIndex];
        Material litMaterial = model.Materials[lit.MaterialId];
        if (litMaterial.TextureId < 0)
        {
            return null;
        }
        Texture texture = model.Recolors[0].Textures[litMaterial.TextureId];
        float[] vertices = DsDisplayList.Decode(model, lit, false, false);
        float faceZ = float.MinValue;
        // Decoded vertices are 13 floats each with z at offset 2. The largest z is the lit mesh's
        // front face.
        for (int z = 2; z < vertices.Length; z += 13)
        {
            faceZ = MathF.Max(faceZ, vertices[z]);
        }
        if (faceZ == float.MinValue)
        {
            return null;
        }
        // The emblem reuses the lit mesh's first colour or material command. If there is none, it
        // is drawn without one.
        RenderInstruction? color = lists[lit.DlistId]
            .FirstOrDefault(ins => ins.Code == InstructionCode.COLOR || ins.Code == InstructionCode.DIF_AMB);
        lists[lit.DlistId] = Emblem(faceZ, color, texture.Width, texture.Height);
        return model;
    }

    // A palette counts as tinted if any colour in it is both saturated and bright.
    private static bool Tinted(IReadOnlyList<PaletteData> palette)
        => palette.Any(c =>
        {
            (float _, float saturation, float value) = Hsv(c.Data);
            return saturation > 0.5f && value > 0.3f;
        });

    private static (float H, float S, float V) Hsv(ushort rgb15)
    {
        // Five bits per channel, red lowest. Bit 15 is kept apart by the caller.
        float r = (rgb15 & 31) / 31f;
        float g = ((rgb15 >> 5) & 31) / 31f;
        float b = ((rgb15 >> 10) & 31) / 31f;
        float max = MathF.Max(r, MathF.Max(g, b));
        float delta = max - MathF.Min(r, MathF.Min(g, b));
        float hue = delta == 0f ? 0f
            : max == r ? (g - b) / delta % 6f
            : max == g ? (b - r) / delta + 2f
            : (r - g) / delta + 4f;
        // Adding 360 wraps a negative red-sector hue, e.g. -30 becomes 330.
        return ((hue * 60f + 360f) % 360f, max == 0f ? 0f : delta / max, max);
    }

    // Moves a colour's hue into the blue range, keeping its brightness and the alpha bit.
    private static ushort ToHyperHue(ushort rgb15, float spread, bool lighter)
    {
        static int Ch(float v) => Math.Clamp((int)MathF.Round(v * 31f), 0, 31);

        (float hue, float saturation, float value) = Hsv(rgb15);
        // Hues above 180 become negative so reds near 360 sit next to 0, then everything is
        // clamped to -30..90.
        float signedHue = Math.Clamp(hue > 180f ? hue - 360f : hue, -30f, 90f);
        // t runs from 0 at hue 18.5 to 1 at hue 58, so oranges map to 0 and yellows to 1.
        float t = Math.Clamp((signedHue - 18.5f) / 39.5f, 0f, 1f);
        if (lighter)
        {
            saturation *= 1f - 0.55f * t;
        }
        // Target hue in degrees, divided by 60 to pick an HSV sector. Lighter path: 226 at t = 0
        // down to 220 at t = 1. Otherwise, with spread 0.4: hue 58 gives 228 - 39.5 × 0.4 = 212.2,
        // and hue -30 gives 247.4.
        float sector = (lighter ? 226f - 6f * t : (228f - (signedHue - 18.5f) * spread + 360f) % 360f) / 60f;
        float chroma = value * saturation;
        float x = chroma * (1f - MathF.Abs(sector % 2f - 1f));
        float m = value - chroma;
        (float r, float g, float b) = (int)sector switch
        {
            0 => (chroma, x, 0f),
            1 => (x, chroma, 0f),
            2 => (0f, chroma, x),
            3 => (0f, x, chroma),
            4 => (x, 0f, chroma),
            _ => (chroma, 0f, x),
        };
        // Keeps bit 15 of the source colour.
        return (ushort)(Ch(r + m) | (Ch(g + m) << 5) | (Ch(b + m) << 10) | (rgb15 & 0x8000));
    }

    /// <summary>
    /// Scales 0..255 to 0..31 with integer division: 132 becomes 16.
    /// </summary>
    private static uint Rgb15((int R, int G, int B) c)
        => (uint)((c.R * 31 / 255) | ((c.G * 31 / 255) << 5) | ((c.B * 31 / 255) << 10));

    // Traced half outline of the visor: horizontal offset from the midline, and height.
    private static readonly (float Dx, float Y)[] _visorTrace =
    [
        (80, 27), (75.5f, 46), (65.5f, 54), (54.5f, 62), (42, 70), (31.5f, 78), (25, 84),
        (21.5f, 89), (20, 94), (18.5f, 102), (16, 114), (13.5f, 126), (10.5f, 138),
        (8, 146), (4.5f, 150.5f), (0, 154),
    ];

    // Model units per outline unit.
    private const float Unit = 0.019f;
    private const float VisorDip = 52f;
    private static List<(float X, float Y)> VisorOutline()
    {
        // The traced half, scaled into a 32-unit face centred on X = 16.
        List<(float X, float Y)> quarter = [.. _visorTrace.Select(p => (
            16f + p.Dx * 0.19f, (p.Y - 27f) * 0.19f + 4f)
        )];
        // The mirrored first point and a notch at the top of the midline, then the traced
        // half, then the rest of the mirror image back towards the start.
        List<(float X, float Y)> half = [(32 - quarter[0].Item1, quarter[0].Item2), (16, 8.75f)];
        half.AddRange(quarter);
        // Mirrors the traced points back, skipping the last, which lies on the midline, and the
        // first, already added at the start.
        for (int b = quarter.Count - 2; b >= 1; b--)
        {
            half.Add((32 - quarter[b].Item1, quarter[b].Item2));
        }
        return half;
    }

    // Builds a flat emblem in the visor's outline at the lit mesh's front depth. The outline is
    // concave, so it is ear-clipped into triangles rather than fanned.
    private static List<RenderInstruction> Emblem(float faceZ, RenderInstruction? color, int texWidth, int texHeight)
    {
        // Centres on X = 16 and flips Y so the outline points up, then scales by Unit.
        List<(float X, float Y)> polygon = [.. VisorOutline().Select(p => ((p.X - 16) * Unit, (16 - p.Y) * Unit))];
        float area = 0;
        for (int s = 0; s < polygon.Count; s++)
        {
            (float ax, float ay) = polygon[s];
            (float bx, float by) = polygon[(s + 1) % polygon.Count];
            // Shoelace sum. A negative total means clockwise order, which is reversed so every
            // convex corner has Cross > 0.
            area += ax * by - bx * ay;
        }
        if (area < 0)
        {
            polygon.Reverse();
        }
        List<RenderInstruction> output = [new(InstructionCode.MTX_RESTORE, [0])];
        if (color != null)
        {
            output.Add(color);
        }
        output.Add(new(InstructionCode.NORMAL, [0x1FF00000u]));
        output.Add(new(InstructionCode.BEGIN_VTXS, [0]));
        List<int> remaining = [.. Enumerable.Range(0, polygon.Count)];
        while (remaining.Count > 2)
        {
            int ear = -1;
            for (int s = 0; s < remaining.Count && ear < 0; s++)
            {
                (float, float) a = polygon[remaining[(s + remaining.Count - 1) % remaining.Count]], b = polygon[remaining[s]], c = polygon[remaining[(s + 1) % remaining.Count]];
                // Reflex or flat corners cannot be ears.
                if (Cross(a, b, c) <= 0f)
                {
                    continue;
                }
                bool covered = false;
                foreach (int other in remaining)
                {
                    (float, float) p = polygon[other];
                    // Points are compared by coordinates, so any vertex sharing a corner's
                    // position is skipped.
                    if (p == a || p == b || p == c)
                    {
                        continue;
                    }
                    // Points on an edge count as inside, so that corner is not clipped.
                    if (Cross(a, b, p) >= 0f && Cross(b, c, p) >= 0f && Cross(c, a, p) >= 0f)
                    {
                        covered = true;
                        break;
                    }
                }
                if (!covered)
                {
                    ear = s;
                }
            }
            if (ear < 0)
            {
                ear = 0; // degenerate polygon
            }
            (float ax, float ay) = polygon[remaining[(ear + remaining.Count - 1) % remaining.Count]];
            (float bx, float by) = polygon[remaining[ear]];
            (float cx, float cy) = polygon[remaining[(ear + 1) % remaining.Count]];
            // A fallback ear may be reflex or flat, so it is drawn only if anticlockwise. Its
            // vertex is removed either way so the loop still ends.
            if (Cross((ax, ay), (bx, by), (cx, cy)) > 0f)
            {
                foreach ((float x, float y) in new[] { (ax, ay), (bx, by), (cx, cy) })
                {
                    output.Add(new(InstructionCode.TEXCOORD,
                            [TexCoord(x, y, texWidth, texHeight)]));
                    output.Add(new(InstructionCode.VTX_16, [Fx(x) | (Fx(y) << 16), Fx(faceZ)]));
                }
            }
            remaining.RemoveAt(ear);
        }
        output.Add(new(InstructionCode.END_VTXS, []));
        return output;
    }

    // Cross product of the ear's own two edges: positive for anticlockwise winding.
    internal static float Cross((float X, float Y) a, (float X, float Y) b, (float X, float Y) c)
        => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    // 4.12 fixed point, in the low 16 bits.
    private static uint Fx(float v) => (uint)((int)MathF.Round(v * 4096f) & 0xffff);

    // Texture coordinate in 1/16 texels: s in the low half, t in the high half.
    private static uint TexCoord(float x, float y, int w, int h)
    {
        // Mirrors x and scales the emblem onto the texture. x spans about ±0.289, so u runs
        // 0.08..0.92. y spans about ±0.23, so v runs 0.25..0.74.
        float u = 0.5f - x * 1.45f, v = 0.5f + y * 1.07f;
        // E.g. u = 0.5 on a 32-wide texture gives 256.
        return (uint)(((int)MathF.Round(u * w * 16) & 0xffff) | (((int)MathF.Round(v * h * 16) & 0xffff) << 16));
    }
}
